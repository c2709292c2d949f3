// Stand-in for the game: a started run with its HUD, a badge per player and the loaded icon
// sprites, played frame by frame with the loader in it.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;

public class GameScene
{
    public readonly RunManager Run = new RunManager { runHasStarted = true };
    public readonly Canvas Hud;
    public readonly Transform Level;
    public readonly List<GameplayPlayerIdentity> Players = new List<GameplayPlayerIdentity>();
    public readonly List<GameplayPlayerOverviewUI> Badges = new List<GameplayPlayerOverviewUI>();

    /// <summary>
    /// Players as Name=ManaGain, the first being you.
    /// </summary>
    public GameScene(IEnumerable<string> players)
    {
        NetworkSingleton<RunManager>.Instance = Run;
        Hud = Make("HUD", null).gameObject.AddComponent<Canvas>();
        Hud.transform.localScale = new Vector3(2f, 2f, 1f);
        Make("SpellSlots", Hud.transform).gameObject.AddComponent<SpellSlotsDisplay>();
        Level = Make("Level", Make("Bar", Make("LevelDisplay_Panel", Hud.transform)));
        // The badges stand at half the HUD's scale.
        Transform panel = Make("Badges", Hud.transform);
        panel.localScale = new Vector3(0.5f, 0.5f, 1f);
        foreach (string player in players)
        {
            string[] parts = player.Split('=');
            GameplayPlayerIdentity identity = new GameObject(parts[0]).AddComponent<GameplayPlayerIdentity>();
            identity.Stats = new PlayerStats();
            identity.Stats.Values[StatType.ManaGain] = float.Parse(parts[1], CultureInfo.InvariantCulture);
            identity.IsOwner = Players.Count == 0;
            Players.Add(identity);
            Transform badge = Make(parts[0], panel);
            Make("PlayerPortrait_Panel", badge);
            GameplayPlayerOverviewUI overview = badge.gameObject.AddComponent<GameplayPlayerOverviewUI>();
            overview.Identity = identity;
            Badges.Add(overview);
        }
        // Blank sprites by the names the game gives them; the herding icon is wider than high.
        new Sprite { name = "ui_ping_magnet", rect = new Rect(64f, 64f) };
        new Sprite { name = "ui_objective_icon_herding", rect = new Rect(128f, 64f) };
        new Sprite { name = "ui_ping_objective_herding", rect = new Rect(64f, 64f) };
    }

    private static Transform Make(string name, Transform parent)
    {
        RectTransform rect = new GameObject(name).AddComponent<RectTransform>();
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>
    /// Sixty frames a second, the loader updating every mod in each.
    /// </summary>
    public static void Play(float seconds)
    {
        for (int frame = 0; frame < seconds * 60f; frame++)
        {
            Time.unscaledTime += 1f / 60f;
            Loader.Update();
        }
    }

    public Image BadgeIcon(int player) => Icon(Badges[player].transform.Find("PlayerPortrait_Panel"));

    public Image YouIcon() => Icon(Level);

    private static Image Icon(Transform parent) => parent.Find("ManaMagnetIcon")?.GetComponent<Image>();

    public string Report()
    {
        var report = new StringBuilder();
        for (int player = 0; player < Badges.Count; player++)
        {
            report.AppendLine($"{Players[player].gameObject.name}'s badge: {Describe(BadgeIcon(player))}");
        }
        report.AppendLine($"Your level: {Describe(YouIcon())}");
        return report.ToString();
    }

    private static string Describe(Image icon)
    {
        if (icon == null || !icon.gameObject.activeSelf)
        {
            return "off";
        }
        RectTransform rect = icon.rectTransform;
        return $"on, {icon.sprite.name} {rect.sizeDelta.x}x{rect.sizeDelta.y} at ({rect.anchoredPosition.x}, {rect.anchoredPosition.y}), scale {rect.localScale.x}";
    }
}
