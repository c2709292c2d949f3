// Stand-in for MelonLoader's preferences: categories of entries kept in
// UserData/MelonPreferences.cfg as TOML, through the Tomlet package.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Preferences;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader;

public static class MelonPreferences
{
    internal const string FilePath = "UserData/MelonPreferences.cfg";

    public static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

    public static MelonPreferences_Category CreateCategory(string identifier, string display_name, bool is_hidden, bool is_inlined)
    {
        var category = new MelonPreferences_Category(identifier, display_name, is_hidden);
        Categories.Add(category);
        return category;
    }

    internal static TomlDocument Read() => File.Exists(FilePath) ? TomlParser.ParseFile(FilePath) : TomlDocument.CreateEmpty();
}

public class MelonPreferences_Category
{
    /// <summary>
    /// This category's section of the file as it was when the category was made.
    /// </summary>
    private readonly TomlTable _saved;

    internal MelonPreferences_Category(string identifier, string displayName, bool isHidden)
    {
        Identifier = identifier;
        DisplayName = displayName;
        IsHidden = isHidden;
        _saved = MelonPreferences.Read().TryGetValue(identifier, out TomlValue section) ? section as TomlTable : null;
    }

    public string Identifier { get; }
    public string DisplayName { get; }
    public bool IsHidden { get; }
    public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

    /// <summary>
    /// A new entry takes its saved value when the file has one.
    /// </summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
        string description = null, bool is_hidden = false, bool dont_save_default = false, ValueRange<T> validator = null)
    {
        T value = default_value;
        if (_saved != null && _saved.TryGetValue(identifier, out TomlValue found))
        {
            value = TomletMain.To<T>(found);
        }
        var entry = new MelonPreferences_Entry<T>(identifier, display_name ?? identifier, is_hidden, value, validator);
        Entries.Add(entry);
        return entry;
    }

    /// <summary>
    /// Writes this category back, keeping the others in the file.
    /// </summary>
    public void SaveToFile(bool printmsg)
    {
        TomlDocument file = MelonPreferences.Read();
        var table = new TomlTable();
        foreach (MelonPreferences_Entry entry in Entries)
        {
            table.PutValue(entry.Identifier, entry.Saved());
        }
        file.PutValue(Identifier, table);
        foreach (KeyValuePair<string, TomlValue> pair in file)
        {
            // Each category as a [section] rather than an inline table.
            if (pair.Value is TomlTable section)
            {
                section.ForceNoInline = true;
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(MelonPreferences.FilePath));
        File.WriteAllText(MelonPreferences.FilePath, file.SerializedValue);
    }
}

public abstract class MelonPreferences_Entry
{
    protected MelonPreferences_Entry(string identifier, string displayName, bool isHidden)
    {
        Identifier = identifier;
        DisplayName = displayName;
        IsHidden = isHidden;
    }

    public string Identifier { get; }
    public string DisplayName { get; }
    public bool IsHidden { get; }

    /// <summary>
    /// The entry itself, untyped, for a menu that edits it.
    /// </summary>
    public object Raw => this;

    internal abstract TomlValue Saved();
}

public class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    private T _value;

    internal MelonPreferences_Entry(string identifier, string displayName, bool isHidden, T value, ValueRange<T> validator)
        : base(identifier, displayName, isHidden)
    {
        _value = value;
        Validator = validator;
    }

    public ValueRange<T> Validator { get; }
    public MelonEvent<T, T> OnEntryValueChanged { get; } = new MelonEvent<T, T>();

    public T Value
    {
        get => _value;
        set
        {
            T old = _value;
            _value = value;
            if (!EqualityComparer<T>.Default.Equals(old, value))
            {
                OnEntryValueChanged.Invoke(old, value);
            }
        }
    }

    // A float is written as its shortest text, 1.3 rather than 1.2999999523162842.
    internal override TomlValue Saved() => _value is float single
        ? TomletMain.ValueFrom(double.Parse(single.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
        : TomletMain.ValueFrom(_value);
}
