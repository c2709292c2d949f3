/*
 * Tests the mod's menu page and the BrigadeModMenu helpers against MelonLoader preferences. These
 * include the labels and title of the mod's page and slider changes that show icons without any
 * play. They also cover the ModMenuCompat calls that move entries and categories onto a page, and
 * language switching through LangBridge with a translation file. Each test starts from Load or
 * Start, and only then are Menu.Pages and the icons read.
 */
using System.IO;
using System.Linq;
using BrigadeModMenu;
using MelonLoader;
using UnityEngine;
using Xunit;

namespace ManaGainLeader.Tests;

public class MenuTests : GameTest
{
    /// <summary>
    /// Single throws unless exactly one page starts with the Enabled entry.
    /// </summary>
    private static Page ModPage() => Menu.Pages.Single(page => page.Entries.Count > 0 && page.Entries[0].Raw == ManaGainLeaderMod.Enabled);

    [Fact]
    public void TheModsVisibleSettingsTakeAPageOfTheirOwn()
    {
        Load();
        // The labels are listed in the order the entries sit on the page.
        Assert.Equal(new[] { "Show Mana Gain Leader", "Icon", "Teammate Icon Size", "Teammate Icon Left / Right", "Teammate Icon Up / Down",
            "Your Icon Size", "Your Icon Left / Right", "Your Icon Up / Down" }, ModPage().Entries.Select(entry => entry.Label()));
        Assert.Equal("Mana Gain Leader", ModPage().Title());
    }

    [Fact]
    public void SliderChangesShowTheIconsAtOnceAndRecordTheirSprite()
    {
        // Bob leads, so neither your badge nor your level shows the icon by itself.
        GameScene scene = Start("Ann=1.10", "Bob=1.30");
        // No GameScene.Play is called, so the change shows at once. TeamX 20 doubled gives 40
        // pixels.
        ManaGainLeaderMod.TeamX.Value = 20f;
        Assert.Equal((true, 40f), (scene.BadgeIcon(0).gameObject.activeSelf, scene.BadgeIcon(0).rectTransform.anchoredPosition.x));
        Assert.False(scene.YouIcon().gameObject.activeSelf);
        // YouX is not doubled, so a value of 5 places your icon at 5 pixels, and the change also
        // turns it on.
        ManaGainLeaderMod.YouX.Value = 5f;
        Assert.Equal((true, 5f), (scene.YouIcon().gameObject.activeSelf, scene.YouIcon().rectTransform.anchoredPosition.x));

        // Once no loaded sprite holds its name, the recorded one serves.
        Sprite magnet = scene.YouIcon().sprite;
        // After the rename no loaded sprite carries the Mana Magnet name. Switching icons away and
        // back then makes WantedSprite fall back to the sprite it recorded.
        magnet.name = "unlisted";
        ManaGainLeaderMod.Icon.Value = "Mana Beast";
        ManaGainLeaderMod.Icon.Value = "Mana Magnet";
        Assert.Same(magnet, ManaGainLeaderMod.WantedSprite());
    }

    [Fact]
    public void CompatPutsEntriesAndCategoriesOnAPageAndTakesThemFromTheListing()
    {
        Load();
        // The third argument hides the Quiet category, so it gets no page.
        MelonPreferences.CreateCategory("Quiet", "Quiet", true, false).CreateEntry("Any", 0);
        MelonPreferences_Category other = MelonPreferences.CreateCategory("Other", "Other Mod", false, false);
        MelonPreferences_Entry<int> shown = other.CreateEntry("Shown", 1, "Shown Setting");
        other.CreateEntry("Secret", 2, is_hidden: true);
        // The last two pages are Brigade Mod Menu and Other Mod, with Quiet left out.
        Assert.Equal(new[] { "Brigade Mod Menu", "Other Mod" }, Menu.Pages.Skip(Menu.Pages.Count - 2).Select(page => page.Title()));
        // Secret is hidden, so Other Mod's page holds only Shown.
        Assert.Single(Menu.Pages.Last().Entries);

        Page page = new Page(() => "Test").Entry(shown);
        // The null entry and the null category add nothing. Category(other) adds Shown again under
        // its display name.
        ModMenuCompat.Entry(page, shown, () => "Given").Entry((MelonPreferences_Entry)null).Category(other).Category(null);
        Assert.Equal(new[] { "Shown Setting", "Given", "Shown Setting" }, page.Entries.Select(entry => entry.Label()));
        // After Category(other), Other Mod no longer has a page of its own.
        Assert.DoesNotContain(Menu.Pages, listed => listed.Title() == "Other Mod");
    }

    [Fact]
    public void LangBridgeReachesTheChosenLanguage()
    {
        Load();
        // Version goes up by one when the chosen language changes, as the assertion below checks.
        int english = LangBridge.Version;
        Directory.CreateDirectory("UserData/BrigadeModMenu");
        // Each line maps an English text to its translation. The third pattern refers to {2},
        // which has no argument for two values.
        File.WriteAllText("UserData/BrigadeModMenu/Deutsch.txt", "Mana Gain Leader=Mana-Anführer\nLevel {0}=Stufe {0}\n{0} of {1}={0} von {2}\n");
        ((MelonPreferences_Entry<string>)MelonPreferences.Categories.Find(category => category.Identifier == "BrigadeModMenu").Entries[0]).Value = "Deutsch";

        Assert.Equal((english + 1, "Mana-Anführer", "Mana-Anführer"), (LangBridge.Version, LangBridge.Translate("Mana Gain Leader"), ModPage().Title()));
        // A translated pattern with bad placeholders falls back to the English one.
        Assert.Equal(("Stufe 3", "1 of 2"), (LangBridge.FormatTranslated("Level {0}", 3), LangBridge.FormatTranslated("{0} of {1}", 1, 2)));
        Assert.Equal("", LangBridge.Translate(""));
    }
}
