using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BoiledOneMod.Example;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace BoiledOneMod.Tests;

/// <summary>
/// One game for all tests, as in a real session: the round starts, BepInEx first loads the plug-in
/// from a folder without its bundle or with broken sounds, then from its own folder over a .cfg
/// file that the test wrote.
/// </summary>
public sealed class Game
{
    public readonly StringWriter Log = new StringWriter();
    public readonly string ConfigFile, LogWithoutBundle;
    public readonly int PatchedWithoutBundle;
    public readonly NetworkManager Network;

    public Game()
    {
        Console.SetOut(Log);
        string folder = Directory.CreateTempSubdirectory("boiledone").FullName;
        ConfigFile = Path.Combine(folder, "modder.boiledone.visual.cfg");
        File.WriteAllText(ConfigFile, "[Visual]\nVerticalOffset = 0.5\nYawOffset = 90\n\n[Audio]\nHauntingVolume = 0.4\n");
        Network = Host.StartRound();

        Directory.CreateDirectory(Path.Combine(folder, "HauntingSounds"));
        File.WriteAllText(Path.Combine(folder, "HauntingSounds", "trumpet-01.mp3"), "");
        File.WriteAllText(Path.Combine(folder, "HauntingSounds", "chase-speech.mp3"), "not audio");
        var broken = Host.LoadPlugin(typeof(Plugin), Path.Combine(folder, "BoiledOneMod.dll"), folder);
        EngineLoop.Run(0.5f);
        PatchedWithoutBundle = Harmony.GetAllPatchedMethods().Count();
        LogWithoutBundle = Log.ToString();
        UnityEngine.Object.Destroy(broken.gameObject);

        Host.LoadPlugin(typeof(Plugin), typeof(Plugin).Assembly.Location, folder);
        EngineLoop.Run(1);
    }
}

[CollectionDefinition("Game")]
public sealed class GameCollection : ICollectionFixture<Game> { }

/// <summary>Each test's players, ghosts and objects, removed after it with any coma it left.</summary>
[Collection("Game")]
public abstract class Scene : IDisposable
{
    protected readonly Game Game;
    readonly HashSet<GameObject> before;

    protected Scene(Game game) { Game = game; before = Roots().ToHashSet(); }

    static IEnumerable<GameObject> Roots() => UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => !t.parent).Select(t => t.gameObject);

    public void Dispose()
    {
        ComaManager.Instance.ResetAll();
        foreach (var root in Roots().Where(r => !before.Contains(r)).ToArray()) UnityEngine.Object.Destroy(root);
        StartOfRound.Instance.allPlayerScripts = new PlayerControllerB[0];
        Game.Network.SetSingleton();
        Host.Run(0.1f);
    }

    protected static void Send(NetworkManager from, string message, ulong to, ulong player, bool? active)
    {
        using var writer = new FastBufferWriter(16, Allocator.Temp);
        writer.WriteValueSafe(player);
        if (active.HasValue) writer.WriteValueSafe(active.Value);
        from.CustomMessagingManager.SendNamedMessage(message, to, writer);
    }
}
