using MelonLoader;

[assembly: MelonInfo(typeof(BrigadeModMenu.BrigadeModMenuMod), "Brigade Mod Menu", "1.0.0")]

namespace BrigadeModMenu;

/// <summary>
/// Starts the menu: its Language setting, loaded into Lang now and again whenever it changes.
/// </summary>
public class BrigadeModMenuMod : MelonMod
{
    public override void OnInitializeMelon()
    {
        MelonPreferences_Category category = MelonPreferences.CreateCategory("BrigadeModMenu", "Brigade Mod Menu", false, false);
        MelonPreferences_Entry<string> language = category.CreateEntry("Language", "English", "Language");
        // Saved at once, so the file shows the setting to change.
        category.SaveToFile(false);
        Lang.Load(language.Value);
        language.OnEntryValueChanged.Subscribe((_, chosen) => Lang.Load(chosen), 0, false);
    }
}
