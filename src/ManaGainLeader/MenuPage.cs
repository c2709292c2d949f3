using System.Collections.Generic;
using BrigadeModMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

namespace ManaGainLeader;

/// <summary>
/// The mod's page in the mod menu, its live preview and the sprites that it has shown. Only
/// reached when the menu's assembly is loaded.
/// </summary>
internal static class MenuPage
{
    /// <summary>
    /// Keyed by sprite name, so an icon can still be found once its sprite leaves the loaded ones.
    /// </summary>
    private static readonly Dictionary<string, Sprite> _recorded = new Dictionary<string, Sprite>();

    internal static void Register()
    {
        Menu.AddPage(() => LangBridge.Translate("Mana Gain Leader"))
            .Category(MelonPreferences.Categories.Find(category => category.Identifier == "ManaGainLeader"));
        // Each slider change previews its icon at once.
        foreach (MelonPreferences_Entry<float> entry in new[] { ManaGainLeaderMod.TeamSize, ManaGainLeaderMod.TeamX, ManaGainLeaderMod.TeamY })
        {
            entry.OnEntryValueChanged.Subscribe((_, _) => Record(ManaGainLeaderMod.LiveTeam()), 0, false);
        }
        foreach (MelonPreferences_Entry<float> entry in new[] { ManaGainLeaderMod.YouSize, ManaGainLeaderMod.YouX, ManaGainLeaderMod.YouY })
        {
            entry.OnEntryValueChanged.Subscribe((_, _) => Record(ManaGainLeaderMod.LiveYou()), 0, false);
        }
    }

    private static void Record(RectTransform icon)
    {
        Sprite sprite = icon == null ? null : icon.GetComponent<Image>().sprite;
        if (sprite != null)
        {
            _recorded[sprite.name] = sprite;
        }
    }

    /// <summary>
    /// The sprite recorded under this name while it is not collected, else null.
    /// </summary>
    internal static Sprite Recorded(string name)
    {
        return _recorded.TryGetValue(name, out Sprite sprite) && !sprite.WasCollected ? sprite : null;
    }
}
