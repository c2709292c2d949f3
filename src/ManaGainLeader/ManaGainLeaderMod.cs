/*
 * Marks the player or players with the highest Mana Gain stat: an icon goes on each leading
 * teammate's badge and one beside the local player's level number. OnUpdate runs Tick every 0.25
 * seconds, or every frame while a slider edit is being previewed, and waits three seconds after an
 * exception. Tick finds the run and the HUD canvas, reads each player's gain and picks the leaders
 * within a tie margin. It then creates, shows or hides one cached icon per badge plus one for you.
 * LiveTeam and LiveYou let the menu preview placement.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using MelonLoader;
using MelonLoader.Preferences;
using UnityEngine;
using UnityEngine.UI;

[assembly: MelonInfo(typeof(ManaGainLeader.ManaGainLeaderMod), "Mana Gain Leader", "1.1.0")]

namespace ManaGainLeader;

/// <summary>
/// Marks the player with the most Mana Gain: an icon on each leading
/// teammate's badge and one beside your own level number.
/// </summary>
public class ManaGainLeaderMod : MelonMod
{
    internal static MelonLogger.Instance Log;
    internal static MelonPreferences_Entry<bool> Enabled;
    internal static MelonPreferences_Entry<string> Icon;
    internal static MelonPreferences_Entry<float> TeamSize;
    internal static MelonPreferences_Entry<float> TeamX;
    internal static MelonPreferences_Entry<float> TeamY;
    internal static MelonPreferences_Entry<float> YouSize;
    internal static MelonPreferences_Entry<float> YouX;
    internal static MelonPreferences_Entry<float> YouY;

    internal const string MagnetSprite = "ui_ping_magnet";
    /// <summary>
    /// These bounds serve both as the preference range and as the clamp in PlaceTeam, so a value
    /// edited outside the range in the saved file still lands inside them.
    /// </summary>
    internal const float TeamMinX = -11f;
    internal const float TeamMaxX = 414f;
    internal const float TeamMinY = -110f;
    internal const float TeamMaxY = 10f;
    internal const float DefaultSize = 1.3f;
    internal const float YouDefaultSize = 2f;
    internal const float TeamDefaultX = 8f;
    internal const float TeamDefaultY = -8f;
    internal const float BaseSize = 64f;
    internal const string BadgePortrait = "PlayerPortrait_Panel";
    internal const string LevelPath = "LevelDisplay_Panel/Bar/Level";
    /// <summary>
    /// CheckEvery spaces out ordinary Ticks; Tie is the Mana Gain margin within which players count
    /// as joint leaders.
    /// </summary>
    private const float CheckEvery = 0.25f;
    private const float Tie = 0.05f;

    internal static readonly string[] IconChoices = { "Mana Magnet", "Mana Beast" };
    internal static readonly string[] BeastSprites = { "ui_objective_icon_herding", "ui_ping_objective_herding" };
    internal static readonly Vector2 TeamCorner = new Vector2(0f, 1f);
    internal static readonly Vector2 YouCorner = new Vector2(1f, 1f);

    /// <summary>
    /// Static so that LiveTeam, LiveYou and WantedSprite can reach them: _instance points at the
    /// running mod, the edit deadlines keep preview icons up, and the sprite fields cache the
    /// chosen sprite and space out failed searches.
    /// </summary>
    private static ManaGainLeaderMod _instance;
    private static bool _hasMenu;
    private static float _editTeamUntil;
    private static float _editYouUntil;
    private static Sprite _wanted;
    private static float _nextSpriteSearch;
    private static float _spriteSearchGap = 1f;

    /// <summary>
    /// Timers here are in unscaled seconds; badge icons are keyed by each badge's Pointer so that
    /// the same badge reuses its icon across Ticks.
    /// </summary>
    private float _nextCheck;
    private float _retryAt;
    private float _nextHudSearch;
    private string _lastError;
    private string _lastSummary = "";
    private Canvas _hud;
    private Image _youIcon;
    private readonly Dictionary<nint, Image> _badgeIcons = new Dictionary<nint, Image>();

    public override void OnInitializeMelon()
    {
        Log = LoggerInstance;
        _instance = this;
        MelonPreferences_Category category = MelonPreferences.CreateCategory("ManaGainLeader", "Mana Gain Leader", false, false);
        Enabled = category.CreateEntry("Enabled", true, "Show Mana Gain Leader",
            "In multiplayer, mark the player with the most Mana Gain: they get the most mana out of each orb and magnet");
        Icon = category.CreateEntry("Icon", IconChoices[0], "Icon", "Mana Magnet or Mana Beast");
        TeamSize = category.CreateEntry("TeammateSize", DefaultSize, "Teammate Icon Size",
            "Size of the icon on a teammate's badge", false, false, new ValueRange<float>(0.5f, 1.8f));
        TeamX = category.CreateEntry("TeammateX", TeamDefaultX, "Teammate Icon Left / Right",
            "From the top-left corner of the teammate's picture (the same on every teammate's badge)", false, false,
            new ValueRange<float>(TeamMinX, TeamMaxX));
        TeamY = category.CreateEntry("TeammateY", TeamDefaultY, "Teammate Icon Up / Down",
            "From the top-left corner of the teammate's picture (the same on every teammate's badge)", false, false,
            new ValueRange<float>(TeamMinY, TeamMaxY));
        YouSize = category.CreateEntry("YouSize", YouDefaultSize, "Your Icon Size",
            "Size of the icon by your level number", false, false, new ValueRange<float>(0.5f, 3f));
        YouX = category.CreateEntry("YouX", 0f, "Your Icon Left / Right",
            "From the top-right corner of your level number", false, false, new ValueRange<float>(-1000f, 4000f));
        YouY = category.CreateEntry("YouY", 0f, "Your Icon Up / Down",
            "From the top-right corner of your level number", false, false, new ValueRange<float>(-1000f, 2000f));

        // Changing the icon choice drops the cached sprite and resets the search schedule, so the
        // next Tick searches for the new sprite at once instead of waiting out a grown gap.
        Icon.OnEntryValueChanged.Subscribe((_, _) =>
        {
            _wanted = null;
            _nextSpriteSearch = 0f;
            _spriteSearchGap = 1f;
        }, 0, false);

        // One-time migrations of older saved defaults.
        MelonPreferences_Entry<bool> biggerDefault = category.CreateEntry("BiggerDefault", false, is_hidden: true);
        // Runs once per saved file: sizes still at the old default of 1 become 1.3, and the hidden
        // flag is saved so that later starts skip this block.
        if (!biggerDefault.Value)
        {
            if (Mathf.Approximately(TeamSize.Value, 1f))
            {
                TeamSize.Value = DefaultSize;
            }
            if (Mathf.Approximately(YouSize.Value, 1f))
            {
                YouSize.Value = DefaultSize;
            }
            biggerDefault.Value = true;
            category.SaveToFile(false);
        }

        MelonPreferences_Entry<bool> defaults110 = category.CreateEntry("Defaults110", false, is_hidden: true);
        // Runs after the pass above, so a size moved from 1 to 1.3 there moves on to 2 here. An
        // icon value not among IconChoices becomes Mana Beast, and a teammate offset of exactly 0,
        // 0 becomes 8, -8.
        if (!defaults110.Value)
        {
            if (Array.IndexOf(IconChoices, Icon.Value) < 0)
            {
                Icon.Value = IconChoices[1];
            }
            if (Mathf.Approximately(YouSize.Value, DefaultSize))
            {
                YouSize.Value = YouDefaultSize;
            }
            if (Mathf.Approximately(TeamX.Value, 0f) && Mathf.Approximately(TeamY.Value, 0f))
            {
                TeamX.Value = TeamDefaultX;
                TeamY.Value = TeamDefaultY;
            }
            defaults110.Value = true;
            category.SaveToFile(false);
        }

        MelonPreferences_Entry<bool> topLeftCorner = category.CreateEntry("TopLeftCorner", false, is_hidden: true);
        // Unlike the passes above, this one resets all four offsets once whatever their saved
        // values, to match offsets measured from TeamCorner and YouCorner.
        if (!topLeftCorner.Value)
        {
            TeamX.Value = TeamDefaultX;
            TeamY.Value = TeamDefaultY;
            YouX.Value = 0f;
            YouY.Value = 0f;
            topLeftCorner.Value = true;
            category.SaveToFile(false);
        }

        // Only assemblies already loaded at this point are seen. _hasMenu also gates
        // MenuPage.Recorded in WantedSprite, and a failure while registering is logged as a
        // warning without stopping the mod.
        if (Array.Exists(AppDomain.CurrentDomain.GetAssemblies(), assembly => assembly.GetName().Name == "BrigadeModMenu"))
        {
            _hasMenu = true;
            try
            {
                RegisterMenu();
            }
            catch (Exception ex)
            {
                Log.Warning("Mod Menu page: " + ex.Message);
            }
        }
        Log.Msg("ready");
    }

    // Kept apart so the menu assembly is only loaded when it is present.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RegisterMenu()
    {
        MenuPage.Register();
    }

    public override void OnUpdate()
    {
        float now = Time.unscaledTime;
        // After a Tick exception nothing runs until _retryAt. While either edit deadline is
        // pending, the 0.25-second throttle is skipped so that a dragged slider moves the icon
        // every frame.
        if (now < _retryAt)
        {
            return;
        }
        bool editing = now < _editTeamUntil || now < _editYouUntil;
        if (!editing && now < _nextCheck)
        {
            return;
        }
        _nextCheck = now + CheckEvery;
        try
        {
            Tick();
        }
        catch (Exception ex)
        {
            // The exception type plus the first stack line identifies a repeating error, so the
            // same fault thrown on every retry is logged only once until a different one occurs.
            string signature = ex.GetType().Name + ex.StackTrace?.Split('\n')[0];
            if (_lastError != signature)
            {
                _lastError = signature;
                Log.Error($"mana magnet: {ex}");
            }
            _retryAt = Time.unscaledTime + 3f;
            HideAll();
        }
    }

    private void Tick()
    {
        RunManager run = NetworkSingleton<RunManager>.Instance;
        // Without a started run or a HUD canvas, every icon is hidden and nothing else is read.
        if (run == null || !run.runHasStarted || !EnsureHud())
        {
            HideAll();
            return;
        }

        var leaders = new HashSet<nint>();
        var players = new List<(GameplayPlayerIdentity Player, float Gain)>();
        if (Enabled.Value)
        {
            foreach (GameplayPlayerIdentity player in UnityEngine.Object.FindObjectsByType<GameplayPlayerIdentity>(FindObjectsSortMode.None))
            {
                if (player != null && player.Stats is not null)
                {
                    players.Add((player, ManaGain(player)));
                }
            }
            // Leaders are picked only when there are two or more players, so a solo run marks
            // nobody. Example: gains 1.50, 1.46 and 1.20 give best 1.50 and threshold 1.45, so the
            // first two both count as leaders.
            if (players.Count > 1)
            {
                float best = float.MinValue;
                foreach (var entry in players)
                {
                    best = Mathf.Max(best, entry.Gain);
                }
                foreach (var entry in players)
                {
                    if (entry.Gain >= best - Tie)
                    {
                        leaders.Add(entry.Player.Pointer);
                    }
                }
            }
        }
        LogTop(players, leaders);

        Sprite sprite = WantedSprite();
        // While the teammate sliders are being dragged, the first badge shows the icon.
        bool editingTeam = Time.unscaledTime < _editTeamUntil;
        // forcedOne limits the edit preview to the first active badge in enumeration order,
        // whatever its player's standing.
        bool forcedOne = false;
        var seen = new HashSet<nint>();
        foreach (GameplayPlayerOverviewUI badge in UnityEngine.Object.FindObjectsByType<GameplayPlayerOverviewUI>(FindObjectsSortMode.None))
        {
            if (badge == null || !badge.isActiveAndEnabled)
            {
                continue;
            }
            // Only badges found active in this Tick are recorded in seen; any cached icon for a
            // badge not seen is destroyed below.
            seen.Add(badge.Pointer);
            GameplayPlayerIdentity identity = badge.Identity;
            bool on = identity != null && leaders.Contains(identity.Pointer);
            if (editingTeam && !forcedOne)
            {
                on = true;
                forcedOne = true;
            }
            Image icon = BadgeIcon(badge);
            if (icon == null)
            {
                continue;
            }
            Show(icon, on, sprite);
            if (on)
            {
                PlaceTeam(icon.rectTransform, _hud.transform);
            }
        }

        // Keys are gathered first and removed after the loop, because the dictionary can't be
        // changed while it is being enumerated.
        var stale = new List<nint>();
        foreach (KeyValuePair<nint, Image> pair in _badgeIcons)
        {
            if (!seen.Contains(pair.Key) || pair.Value == null || pair.Value.WasCollected)
            {
                stale.Add(pair.Key);
                // Its icon goes too, or a badge shown again would keep it beside the new one.
                if (pair.Value != null && !pair.Value.WasCollected)
                {
                    UnityEngine.Object.Destroy(pair.Value.gameObject);
                }
            }
        }
        foreach (nint key in stale)
        {
            _badgeIcons.Remove(key);
        }

        // The local player is the entry whose IsOwner is set. If several are, the last one wins;
        // with no match, your icon shows only during editing.
        GameplayPlayerIdentity you = null;
        foreach (var entry in players)
        {
            if (entry.Player.IsOwner)
            {
                you = entry.Player;
            }
        }
        // Your icon uses its own edit deadline, so previewing your position doesn't force a
        // teammate icon on, and the other way round.
        bool youOn = (you != null && leaders.Contains(you.Pointer)) || Time.unscaledTime < _editYouUntil;
        Image youIcon = YouIcon();
        if (youIcon != null)
        {
            Show(youIcon, youOn, sprite);
            if (youOn)
            {
                PlaceYou(youIcon.rectTransform, _hud.transform);
            }
        }
    }

    /// <summary>
    /// Logs every player's Mana Gain, leaders starred, whenever the list changes.
    /// </summary>
    private void LogTop(List<(GameplayPlayerIdentity Player, float Gain)> players, HashSet<nint> top)
    {
        // Below two players nothing is logged and _lastSummary is kept, so returning later to the
        // same list is not logged again.
        if (players.Count < 2)
        {
            return;
        }
        var parts = new List<string>();
        foreach (var entry in players)
        {
            string name;
            try
            {
                name = entry.Player.GetDisplayName();
            }
            catch
            {
                name = "?";
            }
            // Two decimals, enough to tell gains apart at the 0.05 tie margin.
            parts.Add($"{name} {entry.Gain:0.00}{(top.Contains(entry.Player.Pointer) ? "*" : "")}");
        }
        string summary = string.Join(", ", parts);
        // Comparing the joined text means a log line appears only when a name, a rounded gain or a
        // star changes, not every 0.25 seconds.
        if (summary == _lastSummary)
        {
            return;
        }
        _lastSummary = summary;
        Log.Msg("Mana Gain: " + summary);
    }

    /// <summary>
    /// Any exception counts as a gain of 0; if every player reads 0, all of them tie and all are
    /// marked.
    /// </summary>
    private static float ManaGain(GameplayPlayerIdentity id)
    {
        try
        {
            return id.Stats.GetCharacterValue(StatType.ManaGain);
        }
        catch
        {
            return 0f;
        }
    }

    private bool EnsureHud()
    {
        // A cached canvas is reused while it is alive and active; otherwise it is dropped and a
        // new search runs at most once a second.
        if (_hud != null && !_hud.WasCollected && _hud.isActiveAndEnabled)
        {
            return true;
        }
        _hud = null;
        if (Time.unscaledTime < _nextHudSearch)
        {
            return false;
        }
        _nextHudSearch = Time.unscaledTime + 1f;
        foreach (SpellSlotsDisplay display in UnityEngine.Object.FindObjectsOfType<SpellSlotsDisplay>())
        {
            // The HUD is taken to be the root canvas above a SpellSlotsDisplay; the first one that
            // has a canvas wins.
            _hud = display.GetComponentInParent<Canvas>()?.rootCanvas;
            if (_hud != null)
            {
                break;
            }
        }
        return _hud != null;
    }

    private Image BadgeIcon(GameplayPlayerOverviewUI badge)
    {
        // Icons are created once per badge and reused. A missing portrait child gives null, and
        // the caller then skips that badge.
        if (_badgeIcons.TryGetValue(badge.Pointer, out Image icon) && icon != null && !icon.WasCollected)
        {
            return icon;
        }
        Transform portrait = badge.transform.Find(BadgePortrait);
        if (portrait == null)
        {
            return null;
        }
        icon = MakeIcon(portrait, TeamCorner);
        _badgeIcons[badge.Pointer] = icon;
        return icon;
    }

    private Image YouIcon()
    {
        if (_youIcon != null && !_youIcon.WasCollected)
        {
            return _youIcon;
        }
        // Your icon hangs under the level text, found by path from the HUD root. It returns null
        // when the path is absent, and the lookup is tried again on the next Tick.
        Transform level = _hud.transform.Find(LevelPath);
        if (level == null)
        {
            return null;
        }
        _youIcon = MakeIcon(level, YouCorner);
        return _youIcon;
    }

    private static void Show(Image icon, bool on, Sprite sprite)
    {
        // No sprite means no icon, so a leader stays hidden until WantedSprite finds one. The
        // sprite is set and reshaped only when it changes, and SetActive is called only when the
        // state really changes.
        on &= sprite != null;
        if (on && icon.sprite != sprite)
        {
            icon.sprite = sprite;
            Shape(icon);
        }
        if (icon.gameObject.activeSelf != on)
        {
            icon.gameObject.SetActive(on);
        }
    }

    private void HideAll()
    {
        foreach (Image icon in _badgeIcons.Values)
        {
            if (icon != null && !icon.WasCollected)
            {
                icon.gameObject.SetActive(false);
            }
        }
        if (_youIcon != null && !_youIcon.WasCollected)
        {
            _youIcon.gameObject.SetActive(false);
        }
    }

    internal static Image MakeIcon(Transform parent, Vector2 corner)
    {
        // The new icon sits centred on the given corner of its parent at 64 by 64 and keeps the
        // sprite's aspect. It doesn't take raycasts, so clicks pass through, and it starts
        // inactive until Show turns it on.
        RectTransform rect = new GameObject("ManaMagnetIcon").AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = corner;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = new Vector2(BaseSize, BaseSize);
        Image image = rect.gameObject.AddComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;
        rect.gameObject.SetActive(false);
        return image;
    }

    /// <summary>
    /// Widens the icon's box for wide sprites so they keep their height.
    /// </summary>
    internal static void Shape(Image icon)
    {
        Sprite sprite = icon.sprite;
        // Example: a 128 by 64 sprite has aspect 2, which is above 1.2, so the box becomes 128 by
        // 64. A sprite with zero height is treated as square.
        float aspect = sprite != null && sprite.rect.height > 0f
            ? sprite.rect.width / sprite.rect.height
            : 1f;
        icon.rectTransform.sizeDelta = aspect > 1.2f
            ? new Vector2(BaseSize * aspect, BaseSize)
            : new Vector2(BaseSize, BaseSize);
    }

    internal static void PlaceTeam(RectTransform icon, Transform hudRoot)
    {
        // Teammate offsets are clamped to the fixed bounds, while your offsets are passed through
        // without a clamp.
        Place(icon, hudRoot, TeamSize.Value,
            Mathf.Clamp(TeamX.Value, TeamMinX, TeamMaxX),
            Mathf.Clamp(TeamY.Value, TeamMinY, TeamMaxY));
    }

    internal static void PlaceYou(RectTransform icon, Transform hudRoot)
    {
        Place(icon, hudRoot, YouSize.Value, YouX.Value, YouY.Value);
    }

    /// <summary>
    /// Sizes and offsets in HUD pixels, undoing the scale of the icon's parent.
    /// </summary>
    private static void Place(RectTransform icon, Transform hudRoot, float size, float x, float y)
    {
        float scale = 1f;
        // scale is the parent's world scale relative to the HUD root, so size and offsets act in
        // HUD units. Example: a parent at 0.5 and a root at 1 give scale 0.5, so size 1.3 becomes
        // local scale 2.6 and an x of 8 becomes 16. A near-zero root or ratio falls back to 1.
        if (icon.parent != null && hudRoot != null && hudRoot.lossyScale.x > 1e-6f)
        {
            scale = icon.parent.lossyScale.x / hudRoot.lossyScale.x;
        }
        if (scale < 0.0001f)
        {
            scale = 1f;
        }
        icon.localScale = new Vector3(size / scale, size / scale, 1f);
        icon.anchoredPosition = new Vector2(x, y) / scale;
    }

    /// <summary>
    /// The sprite for the chosen icon, searched for with a growing gap (up to
    /// 30 seconds) until it is found.
    /// </summary>
    internal static Sprite WantedSprite()
    {
        if (_wanted != null && !_wanted.WasCollected)
        {
            _spriteSearchGap = 1f;
            return _wanted;
        }
        _wanted = null;
        if (Time.unscaledTime < _nextSpriteSearch)
        {
            return null;
        }
        // The wait between failed searches grows 1, 2, 4, 8, 16, then 30 seconds. It returns to 1
        // once a sprite is cached or the icon choice changes.
        _nextSpriteSearch = Time.unscaledTime + _spriteSearchGap;
        _spriteSearchGap = Mathf.Min(_spriteSearchGap * 2f, 30f);

        string[] names = UseBeast ? BeastSprites : new[] { MagnetSprite };
        var found = new Dictionary<string, Sprite>();
        // Every loaded Sprite is scanned and the first match per wanted name is kept. The order of
        // names then sets priority, and the menu's recorded sprite is tried for a name only after
        // the scan misses it.
        foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
        {
            if (sprite != null && Array.IndexOf(names, sprite.name) >= 0 && !found.ContainsKey(sprite.name))
            {
                found[sprite.name] = sprite;
            }
        }
        foreach (string name in names)
        {
            if (found.TryGetValue(name, out Sprite sprite))
            {
                return _wanted = sprite;
            }
            if (_hasMenu)
            {
                Sprite recorded = MenuPage.Recorded(name);
                if (recorded is not null)
                {
                    return _wanted = recorded;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Any stored value other than the second choice, including text not among IconChoices, selects
    /// the magnet sprite.
    /// </summary>
    internal static bool UseBeast => Icon.Value == IconChoices[1];

    /// <summary>
    /// Shows a teammate icon for a moment while its sliders are being edited
    /// and returns it, or null when none is shown.
    /// </summary>
    internal static RectTransform LiveTeam()
    {
        // The deadline is set before Tick runs, so this very Tick forces the first badge's icon on
        // and places it with the current slider values, without waiting for OnUpdate.
        _editTeamUntil = Time.unscaledTime + 0.3f;
        ManaGainLeaderMod mod = _instance;
        if (mod == null)
        {
            return null;
        }
        mod.Tick();
        // Returns the first active cached icon, which may belong to a real leader rather than to
        // the forced badge.
        foreach (Image icon in mod._badgeIcons.Values)
        {
            if (icon != null && !icon.WasCollected && icon.gameObject.activeSelf)
            {
                return icon.rectTransform;
            }
        }
        return null;
    }

    /// <summary>
    /// Shows your icon for a moment while its sliders are being edited and
    /// returns it, or null when it is not shown.
    /// </summary>
    internal static RectTransform LiveYou()
    {
        // Works like LiveTeam for your icon. It returns null when the level text is missing or no
        // sprite has been found yet.
        _editYouUntil = Time.unscaledTime + 0.3f;
        ManaGainLeaderMod mod = _instance;
        if (mod == null)
        {
            return null;
        }
        mod.Tick();
        if (mod._youIcon == null || mod._youIcon.WasCollected || !mod._youIcon.gameObject.activeSelf)
        {
            return null;
        }
        return mod._youIcon.rectTransform;
    }
}
