using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;

namespace BoiledOneMod.Example;

/// <summary>
/// BepInEx's and the game's part, on the stand-ins in stubs/: loads a plug-in as the chainloader
/// does, starts a networked round, makes players and a Ghost Girl, and runs frames.
/// </summary>
public static class Host
{
    /// <summary>
    /// As BepInEx's chainloader: records the plug-in's DLL path under its GUID, then adds the plug-in
    /// to a manager GameObject, which runs its Awake.
    /// </summary>
    public static BaseUnityPlugin LoadPlugin(Type pluginType, string location, string configFolder)
    {
        Paths.ConfigPath = configFolder;
        var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
        Chainloader.PluginInfos[metadata.GUID] = new PluginInfo { Location = location };
        return (BaseUnityPlugin)new GameObject("BepInEx_Manager").AddComponent(pluginType);
    }

    /// <summary>The round's singletons and a listening network host as the local game.</summary>
    public static NetworkManager StartRound()
    {
        var network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        network.SetSingleton();
        network.StartHost();
        var game = new GameObject("GameSystems");
        game.AddComponent<GameNetworkManager>();
        game.AddComponent<HUDManager>();
        game.AddComponent<StartOfRound>().voiceChatModule = game.AddComponent<DissonanceComms>();
        return network;
    }

    /// <summary>A player with a body, camera, first-person arms, visor and HUD; the local one is owned here.</summary>
    public static PlayerControllerB MakePlayer(ulong clientId, bool local)
    {
        var body = new GameObject("Player" + clientId);
        var player = body.AddComponent<PlayerControllerB>();
        player.playerClientId = player.actualClientId = clientId;
        player.IsOwner = local;
        player.thisPlayerBody = body.transform;
        player.thisController = body.AddComponent<CharacterController>();
        player.quickMenuManager = body.AddComponent<QuickMenuManager>();
        var camera = Child(body, "MainCamera", new Vector3(0, 2.3f, 0));
        player.gameplayCamera = camera.AddComponent<Camera>();
        camera.AddComponent<HDAdditionalCameraData>();
        var arms = Child(camera, "ScavengerModelArms", Vector3.zero);
        arms.layer = 5;
        player.thisPlayerModelArms = arms.AddComponent<SkinnedMeshRenderer>();
        player.localArmsTransform = arms.transform;
        var visor = Child(camera, "PlayerVisor", Vector3.zero);
        visor.AddComponent<MeshRenderer>();
        player.localVisor = visor.transform;
        var hud = Child(camera, "PlayerHUD", Vector3.zero);
        hud.AddComponent<Canvas>();
        player.playerHudUIContainer = hud.transform;
        var round = StartOfRound.Instance;
        round.allPlayerScripts = round.allPlayerScripts.Append(player).ToArray();
        if (local) GameNetworkManager.Instance.localPlayerController = player;
        return player;
    }

    /// <summary>A Ghost Girl with her own model, sounds and animation events, haunting the given player.</summary>
    public static DressGirlAI SpawnGhost(PlayerControllerB haunted, Vector3 position)
    {
        var root = new GameObject("DressGirl(Clone)");
        root.transform.position = position;
        root.AddComponent<NavMeshAgent>();
        var model = Child(root, "DressGirlModel", Vector3.zero);
        model.AddComponent<SkinnedMeshRenderer>();
        var girl = root.AddComponent<DressGirlAI>();
        girl.hauntingPlayer = haunted;
        girl.creatureVoice = root.AddComponent<AudioSource>();
        girl.creatureSFX = root.AddComponent<AudioSource>();
        girl.heartbeatMusic = root.AddComponent<AudioSource>();
        girl.appearStaringSFX = new[] { Clip("GirlStare") };
        girl.skipWalkSFX = Clip("GirlSkip");
        girl.breathingSFX = Clip("GirlBreathing");
        var events = model.AddComponent<PlayAudioAnimationEvent>();
        events.audioToPlay = girl.creatureSFX;
        events.audioClip = events.audioClip2 = events.audioClip3 = Clip("GirlStep");
        events.randomClips = events.randomClips2 = new[] { Clip("GirlGiggle") };
        return girl;
    }

    /// <summary>The source that the plug-in adds to a ghost for its trumpets and chase speech.</summary>
    public static AudioSource HauntingSource(DressGirlAI girl) =>
        Array.Find(girl.GetComponentsInChildren<AudioSource>(true), s => s.gameObject.name == "BoiledOneHauntingAudio");

    public static AudioClip Clip(string name) => AudioClip.Create(name, 44100, 1, 44100, false);

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child;
    }

    /// <summary>Runs the game's frames, 30 a second.</summary>
    public static void Run(float seconds) => EngineLoop.Run(seconds);

    public static string PluginFolder => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
}
