/*
 * Exercises the mana gain leader mod inside a simulated game through the GameTest helpers. Some
 * tests call Load and then read the saved preferences file and the log. Others build a scene with
 * Leaders() and advance time with GameScene.Play before checking the badge icons, your own icon,
 * the logged mana gain list and the retry after a failure. Preference values are changed between
 * plays to show how the icons follow them.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ManaGainLeader.Tests;

public class ManaGainLeaderTests : GameTest
{
    /// <summary>
    /// A relative path, so the file is written under the working directory of the test run.
    /// </summary>
    private const string Saved = "UserData/MelonPreferences.cfg";

    [Fact]
    public void LoadSavesTheSettingsWithTheirDefaults()
    {
        Load();
        string saved = File.ReadAllText(Saved);
        // Assert.Contains checks substrings of the whole file, so the order of these lines and any
        // other lines in the file do not matter.
        foreach (string line in new[] { "[ManaGainLeader]", "Enabled = true", "Icon = \"Mana Magnet\"", "TeammateSize = 1.3",
            "TeammateX = 8.0", "TeammateY = -8.0", "YouSize = 2.0", "YouX = 0.0", "YouY = 0.0" })
        {
            Assert.Contains(line, saved);
        }
        // The range of -11 to 414 allowed for TeamX is what caps the out-of-range value set in the
        // badge test.
        Assert.Equal((-11f, 414f), (ManaGainLeaderMod.TeamX.Validator.MinValue, ManaGainLeaderMod.TeamX.Validator.MaxValue));
        Assert.Contains("[Mana Gain Leader] ready", Log.ToString());
    }

    [Fact]
    public void AnOlderSavedFileIsMigratedOnce()
    {
        Directory.CreateDirectory("UserData");
        // Holds older values: an old icon name, sizes of 1.0, zero teammate offsets and YouX 30.
        File.WriteAllText(Saved, "[ManaGainLeader]\nIcon = \"Old\"\nTeammateSize = 1.0\nYouSize = 1.0\nTeammateX = 0.0\nTeammateY = 0.0\nYouX = 30.0\n");
        Load();
        // After one Load, the old values become Mana Beast, 1.3, 2, 8, -8 and 0.
        Assert.Equal(("Mana Beast", 1.3f, 2f, 8f, -8f, 0f), (ManaGainLeaderMod.Icon.Value, ManaGainLeaderMod.TeamSize.Value,
            ManaGainLeaderMod.YouSize.Value, ManaGainLeaderMod.TeamX.Value, ManaGainLeaderMod.TeamY.Value, ManaGainLeaderMod.YouX.Value));

        // Saved with every migration done, the same values no longer move.
        File.WriteAllText(Saved, File.ReadAllText(Saved).Replace("TeammateSize = 1.3", "TeammateSize = 1.0").Replace("YouX = 0.0", "YouX = 30.0"));
        // The second Load asserts that TeammateSize 1.0 and YouX 30 are kept as saved.
        Load();
        Assert.Equal((1f, 30f), (ManaGainLeaderMod.TeamSize.Value, ManaGainLeaderMod.YouX.Value));
    }

    [Fact]
    public void LeadersWithinTheTieGetTheIconPlacedInHudPixels()
    {
        GameScene scene = Leaders();
        // In this scene Ann has 1.30, Bob 1.27 and Cid 1.10. The first two count as leaders and
        // Cid does not.
        Assert.Equal(new[] { true, true, false }, Enumerable.Range(0, 3).Select(player => scene.BadgeIcon(player).gameObject.activeSelf));
        RectTransform icon = scene.BadgeIcon(1).rectTransform;
        // The badges stand at half the HUD's scale, so size and offset are doubled.
        Assert.Equal((new Vector2(0f, 1f), new Vector3(2.6f, 2.6f, 1f), new Vector2(16f, -16f)), (icon.anchorMin, icon.localScale, icon.anchoredPosition));
        RectTransform you = scene.YouIcon().rectTransform;
        // Your icon is anchored top right with YouSize 2 as its scale, not doubled.
        Assert.Equal((true, new Vector2(1f, 1f), new Vector3(2f, 2f, 1f)), (you.gameObject.activeSelf, you.anchorMin, you.localScale));

        // A value of 500 lies above the maximum of 414, and after play the icon sits at 414
        // doubled, 828 pixels.
        ManaGainLeaderMod.TeamX.Value = 500f;
        GameScene.Play(1f);
        Assert.Equal(414f * 2f, icon.anchoredPosition.x);

        // A badge hidden for a moment gets one icon again, not a second beside the old one.
        scene.Badges[0].gameObject.SetActive(false);
        GameScene.Play(1.5f);
        scene.Badges[0].gameObject.SetActive(true);
        GameScene.Play(1.5f);
        // Four icons are expected: one for each of the three badges, including Cid's inactive one,
        // plus yours. FindObjectsOfTypeAll also counts inactive objects.
        Assert.Equal(4, Resources.FindObjectsOfTypeAll<Image>().Count(image => image.gameObject.name == "ManaMagnetIcon"));
    }

    [Fact]
    public void IconsHideWhenDisabledOutOfARunWithoutTheHudOrAlone()
    {
        GameScene scene = Leaders();
        // Checks every badge's icon and your icon together.
        bool AnyOn() => scene.Badges.Select((_, player) => scene.BadgeIcon(player)).Append(scene.YouIcon()).Any(icon => icon.gameObject.activeSelf);
        // Each show action must restore the scene, because the next case begins by asserting that
        // some icon is on.
        var cases = new (Action Hide, Action Show)[]
        {
            (() => ManaGainLeaderMod.Enabled.Value = false, () => ManaGainLeaderMod.Enabled.Value = true),
            (() => scene.Run.runHasStarted = false, () => scene.Run.runHasStarted = true),
            (() => scene.Hud.gameObject.SetActive(false), () => scene.Hud.gameObject.SetActive(true)),
            (() => scene.Players.Skip(1).ToList().ForEach(player => player.gameObject.SetActive(false)),
                () => scene.Players.ForEach(player => player.gameObject.SetActive(true))),
        };
        foreach ((Action hide, Action show) in cases)
        {
            Assert.True(AnyOn());
            hide();
            GameScene.Play(1.5f);
            Assert.False(AnyOn());
            show();
            GameScene.Play(1.5f);
        }
    }

    [Fact]
    public void TheManaGainListIsLoggedOncePerChange()
    {
        GameScene scene = Leaders();
        GameScene.Play(1f);
        // Cid's 1.5 now tops Ann's 1.30, which changes the leaders and logs a second line. The
        // earlier Play(1f) adds no line because nothing changed.
        scene.Players[2].Stats.Values[StatType.ManaGain] = 1.5f;
        GameScene.Play(2f);
        // A star marks each leader in the list.
        Assert.Equal(new[] { "Ann 1.30*, Bob 1.27*, Cid 1.10", "Ann 1.30, Bob 1.27, Cid 1.50*" },
            Log.ToString().Split('\n').Where(line => line.Contains("Mana Gain: ")).Select(line => line.Split("Mana Gain: ")[1].Trim()));
    }

    [Fact]
    public void ManaBeastTakesTheFirstHerdingSpriteFoundAndAWideOneWidensTheBox()
    {
        GameScene scene = Leaders();
        ManaGainLeaderMod.Icon.Value = "Mana Beast";
        GameScene.Play(0.5f);
        Image icon = scene.BadgeIcon(0);
        // The first herding sprite found here is 128 by 64, so the box widens to match it.
        Assert.Equal(("ui_objective_icon_herding", new Vector2(128f, 64f)), (icon.sprite.name, icon.rectTransform.sizeDelta));

        // Destroying that sprite makes the next lookup find another herding sprite. That one is
        // square, and the box returns to 64 by 64.
        UnityEngine.Object.Destroy(icon.sprite);
        GameScene.Play(1.5f);
        Assert.Equal(("ui_ping_objective_herding", new Vector2(64f, 64f)), (icon.sprite.name, icon.rectTransform.sizeDelta));
    }

    [Fact]
    public void AFailingCheckIsLoggedOnceHidesTheIconsAndIsTriedAgainThreeSecondsLater()
    {
        GameScene scene = Leaders();
        // Bob leaves, but his badge still points at him.
        UnityEngine.Object.Destroy(scene.Players[1]);
        GameScene.Play(3.5f);
        // Only one error line appears over 3.5 seconds, even though the check keeps failing.
        Assert.Single(Log.ToString().Split('\n'), line => line.Contains("[Error]"));
        Assert.False(scene.BadgeIcon(0).gameObject.activeSelf);

        // Hiding Bob's badge removes the failing reference.
        scene.Badges[1].gameObject.SetActive(false);
        GameScene.Play(2f);
        // Two seconds later the icon is still off, because the retry has not come yet.
        Assert.False(scene.BadgeIcon(0).gameObject.activeSelf);
        GameScene.Play(1.5f);
        // After 3.5 seconds in all, the retry runs and the icon is shown again.
        Assert.True(scene.BadgeIcon(0).gameObject.activeSelf);
    }
}
