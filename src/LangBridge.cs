/*
 * Looks up a translation function and a version number in the mod menu's assembly by reflection,
 * and falls back to English when they are absent. Find caches the two delegates once both are
 * found. Until then it searches again only after five seconds of unscaled time, so every call in
 * between returns false cheaply. Translate, FormatTranslated and Version each call Find first, and
 * fall back to the English text or to zero.
 */
using System;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Reaches the mod menu's translations by reflection, so the mod still runs
/// when the menu is not installed. Looks again at most every five seconds.
/// </summary>
internal static class LangBridge
{
    private static Func<string, string> _translate;
    private static Func<int> _version;
    private static float _nextLook;
    private static bool _found;

    private static bool Find()
    {
        if (_found)
        {
            return true;
        }
        float now = Time.unscaledTime;
        if (now < _nextLook)
        {
            return false;
        }
        // The next look is scheduled before searching, so a lookup that fails or throws also waits
        // five seconds; _nextLook starts at zero, so the first call searches at once.
        _nextLook = now + 5f;
        try
        {
            Type lang = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.GetName().Name == "BrigadeModMenu")
                {
                    lang = assembly.GetType("BrigadeModMenu.Lang");
                    break;
                }
            }
            MethodInfo translate = lang?.GetMethod("T", BindingFlags.Static | BindingFlags.Public, null, new[] { typeof(string) }, null);
            MethodInfo version = lang?.GetProperty("Version", BindingFlags.Static | BindingFlags.Public)?.GetGetMethod();
            if (translate == null || version == null)
            {
                return false;
            }
            _translate = (Func<string, string>)Delegate.CreateDelegate(typeof(Func<string, string>), translate);
            _version = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), version);
            _found = true;
        }
        catch
        {
        }
        return _found;
    }

    public static string Translate(string english)
    {
        if (string.IsNullOrEmpty(english) || !Find())
        {
            return english;
        }
        try
        {
            return _translate(english);
        }
        catch
        {
            return english;
        }
    }

    /// <summary>
    /// If the translated pattern doesn't fit the arguments, the English pattern is used instead; a
    /// FormatException from the English pattern itself reaches the caller.
    /// </summary>
    public static string FormatTranslated(string englishPattern, params object[] args)
    {
        try
        {
            return string.Format(Translate(englishPattern), args);
        }
        catch (FormatException)
        {
            return string.Format(englishPattern, args);
        }
    }

    public static int Version
    {
        get
        {
            if (!Find())
            {
                return 0;
            }
            try
            {
                return _version();
            }
            catch
            {
                return 0;
            }
        }
    }
}
