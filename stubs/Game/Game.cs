// Stand-in for the game's own types, with only the members that the mods read.
using System.Collections.Generic;
using UnityEngine;

public class NetworkSingleton<T>
{
    public static T Instance { get; set; }
}

public class RunManager : NetworkSingleton<RunManager>
{
    public bool runHasStarted;
}

public enum StatType
{
    ManaGain,
}

public class PlayerStats
{
    public readonly Dictionary<StatType, float> Values = new Dictionary<StatType, float>();

    public float GetCharacterValue(StatType stat) => Values[stat];
}

public class GameplayPlayerIdentity : Behaviour
{
    public PlayerStats Stats;
    public bool IsOwner;

    public string GetDisplayName() => gameObject.name;
}

public class GameplayPlayerOverviewUI : Behaviour
{
    public GameplayPlayerIdentity Identity;
}

public class SpellSlotsDisplay : Behaviour
{
}
