// Stand-in for the MelonLoader mod loader: the members the mods call, and a loader that loads
// every assembly in Mods/, creates each one's MelonInfo type, initialises each, then updates each
// every frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace MelonLoader;

[AttributeUsage(AttributeTargets.Assembly)]
public class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(Type type, string name, string version)
    {
        Type = type;
        Name = name;
        Version = version;
    }

    public Type Type { get; }
    public string Name { get; }
    public string Version { get; }
}

public abstract class MelonMod
{
    public MelonLogger.Instance LoggerInstance { get; internal set; }

    public virtual void OnInitializeMelon()
    {
    }

    public virtual void OnUpdate()
    {
    }
}

public static class MelonLogger
{
    /// <summary>
    /// Writes console lines tagged with the mod's name.
    /// </summary>
    public class Instance
    {
        private readonly string _name;

        public Instance(string name)
        {
            _name = name;
        }

        public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
        public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
        public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
    }
}

public class MelonEvent<T1, T2>
{
    private readonly List<Action<T1, T2>> _subscribers = new List<Action<T1, T2>>();

    /// <summary>
    /// Every caller here passes priority 0 and keeps its subscription, so both are taken as given.
    /// </summary>
    public void Subscribe(Action<T1, T2> action, int priority, bool unsubscribeOnFirstInvocation)
    {
        _subscribers.Add(action);
    }

    internal void Invoke(T1 oldValue, T2 newValue)
    {
        foreach (Action<T1, T2> action in _subscribers.ToArray())
        {
            action(oldValue, newValue);
        }
    }
}

public static class Loader
{
    private static readonly List<MelonMod> _melons = new List<MelonMod>();

    public static void LoadMods(string folder)
    {
        Start(Directory.GetFiles(folder, "*.dll").OrderBy(path => path).Select(Assembly.LoadFrom).ToList());
    }

    /// <summary>
    /// A new game: the preferences start empty and every melon of these assemblies is initialised.
    /// </summary>
    public static void Start(IEnumerable<Assembly> assemblies)
    {
        MelonPreferences.Categories.Clear();
        _melons.Clear();
        foreach (Assembly assembly in assemblies)
        {
            MelonInfoAttribute info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null)
            {
                continue;
            }
            var melon = (MelonMod)Activator.CreateInstance(info.Type);
            melon.LoggerInstance = new MelonLogger.Instance(info.Name);
            _melons.Add(melon);
            Console.WriteLine($"Loaded {info.Name} v{info.Version}");
        }
        foreach (MelonMod melon in _melons)
        {
            melon.OnInitializeMelon();
        }
    }

    public static void Update()
    {
        foreach (MelonMod melon in _melons)
        {
            melon.OnUpdate();
        }
    }
}
