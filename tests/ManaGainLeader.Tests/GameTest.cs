using System;
using System.IO;
using BrigadeModMenu;
using MelonLoader;
using UnityEngine;
using Xunit;

// The loader, the menu and the mod keep static state, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManaGainLeader.Tests;

/// <summary>
/// Each test is a new game: a folder of its own, an empty world and a clock past every wait.
/// </summary>
public abstract class GameTest
{
    protected readonly StringWriter Log = new StringWriter();

    protected GameTest()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        Console.SetOut(Log);
        foreach (UnityEngine.Object loaded in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
        {
            UnityEngine.Object.Destroy(loaded);
        }
        Time.unscaledTime += 100f;
    }

    /// <summary>
    /// As the loader takes Mods/: the menu, then the mod.
    /// </summary>
    protected static void Load()
    {
        Loader.Start(new[] { typeof(Menu).Assembly, typeof(ManaGainLeaderMod).Assembly });
    }

    protected static GameScene Start(params string[] players)
    {
        var scene = new GameScene(players);
        Load();
        GameScene.Play(1f);
        return scene;
    }

    protected static GameScene Leaders() => Start("Ann=1.30", "Bob=1.27", "Cid=1.10");
}
