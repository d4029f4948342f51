/*
 * BepInEx entry point that loads configuration, the replacement prefab and the audio clips, and
 * installs Harmony patches on DressGirlAI, EnemyAI and PlayAudioAnimationEvent. Awake starts the
 * two audio coroutines before loading the asset bundle, so clips load even if the bundle fails,
 * but patches and ComaManager are installed only once the prefab loads. The patches silence the
 * girl's vanilla audio and attach BoiledHauntAudio and BoiledVisual when her Start runs. They then
 * forward mesh show and hide, chase start and stop, and haunt stare events to those components.
 * Other classes read the static clips, flags and config entries, the latter through Instance.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace BoiledOneMod;

[BepInPlugin("modder.boiledone.visual", "Boiled One Visual", "0.3.3")]
public sealed class Plugin : BaseUnityPlugin
{
    internal static Plugin Instance;
    internal static GameObject Prefab;
    internal ConfigEntry<float> Scale, YOffset, Yaw, Height;
    AssetBundle bundle;
    Harmony harmony;

    readonly System.Random soundRandom = new System.Random();
    /// <summary>
    /// Index of the last trumpet returned, −1 before the first; NextTrumpet uses it to avoid
    /// repeats.
    /// </summary>
    int previousTrumpet = -1;
  internal static AudioClip Silence;
  internal static readonly System.Collections.Generic.List<AudioClip> Trumpets = new System.Collections.Generic.List<AudioClip>();
    /// <summary>
    /// Set once LoadTrumpets has tried all seven files, whether or not any loaded; BoiledHauntAudio
    /// defers haunts until then.
    /// </summary>
    internal static bool AudioLoaded;
    internal static AudioClip ChaseSpeech;
  internal ConfigEntry<float> TrumpetVolume, ChaseVolume;

    void Awake()
    {
        Instance = this;
        Scale = Config.Bind("Visual", "ScaleMultiplier", 1f, "Multiplier on the authored prefab size.");
        Height = Config.Bind("Visual", "TargetHeightMeters", 1.93f, "Proportional height using a 1.8m reference player; converted to the game's 2.5-unit standing controller height.");
        YOffset = Config.Bind("Visual", "VerticalOffset", 0f, "Vertical adjustment in meters.");
        Yaw = Config.Bind("Visual", "YawOffset", 0f, "Facing adjustment in degrees.");
        InitializeHauntingAudio();

        try
        {
            bundle = AssetBundle.LoadFromFile(System.IO.Path.Combine(
                System.IO.Path.GetDirectoryName(Info.Location), "boiledoneassets"));
            // Any failure here throws to the catch, which logs it and leaves Harmony unpatched and
            // no ComaManager added.
            if (!bundle)
                throw new System.Exception("Cannot load boiledoneassets next to the plugin DLL");
            Prefab = bundle.LoadAsset<GameObject>("Assets/BoiledOne/Prefabs/BoiledOneVisual.prefab");
            if (!Prefab)
                throw new System.Exception("BoiledOneVisual prefab missing from asset bundle");
            harmony = new Harmony("modder.boiledone.visual");
            harmony.PatchAll(typeof(Plugin).Assembly);
            gameObject.AddComponent<ComaManager>();
            Logger.LogInfo("Boiled One visual, audio and pseudocoma ready (0.3.3).");
        }
        catch (System.Exception e)
        {
            Logger.LogError(e);
        }
    }

    internal void Report(string message) => Logger.LogInfo(message);

    void InitializeHauntingAudio()
    {
        TrumpetVolume = Config.Bind("Audio", "HauntingVolume", 1f, "Trumpet volume, 0 to 1.");
        ChaseVolume = Config.Bind("Audio", "ChaseVolume", 1f, "Chase speech volume, 0 to 1.");
        // 441 samples at 44100 Hz on one channel make a 0.01 s clip that stands in for the girl's
        // vanilla sounds.
        Silence = AudioClip.Create("BoiledOne_Silence", 441, 1, 44100, false);
        StartCoroutine(LoadTrumpets());
    StartCoroutine(LoadChaseSpeech());
    }

    System.Collections.IEnumerator LoadChaseSpeech()
    {
    string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location),
      "HauntingSounds", "chase-speech.mp3");
    if (!System.IO.File.Exists(path)) { Logger.LogError("Missing chase speech: " + path); yield break; }
    // The local path becomes a file URI for UnityWebRequestMultimedia. On any failure ChaseSpeech
    // stays null, and BoiledHauntAudio then plays no chase speech.
    using (var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
      new System.Uri(path).AbsoluteUri, AudioType.MPEG))
    {
      yield return request.SendWebRequest();
      if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
      { Logger.LogError("Cannot load chase speech: " + request.error); yield break; }
      AudioClip clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
      if (!clip || clip.samples == 0) { Logger.LogError("Chase speech is empty."); yield break; }
      ChaseSpeech = clip; clip.name = "BoiledOne_ChaseSpeech";
      Logger.LogInfo("Boiled One chase speech loaded.");
    }
    }

    System.Collections.IEnumerator LoadTrumpets()
    {
        string folder = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "HauntingSounds");
        // Files trumpet-01.mp3 to trumpet-07.mp3 load one after another. A missing, failed or
        // empty file is logged and skipped, so Trumpets can hold fewer than seven clips, kept in
        // file order.
        for (int i = 1; i <= 7; i++)
        {
            string path = System.IO.Path.Combine(folder, "trumpet-" + i.ToString("00") + ".mp3");
            if (!System.IO.File.Exists(path)) { Logger.LogError("Missing haunting clip: " + path); continue; }
            using (var request = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(
                new System.Uri(path).AbsoluteUri, AudioType.MPEG))
            {
                yield return request.SendWebRequest();
                if (request.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                { Logger.LogError("Cannot load " + System.IO.Path.GetFileName(path) + ": " + request.error); continue; }
                var clip = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(request);
                if (!clip || clip.samples == 0) { Logger.LogError("Empty haunting clip: " + path); continue; }
                clip.name = "BoiledOne_Trumpet_" + i.ToString("00");
                Trumpets.Add(clip);
            }
        }
        AudioLoaded = true;
        Logger.LogInfo("Boiled One loaded " + Trumpets.Count + "/7 haunting trumpets.");
    }

    internal AudioClip NextTrumpet()
    {
        if (Trumpets.Count == 0) return null;
        int index;
        // After the first pick with two or more clips, the draw is from Count − 1 slots and
        // shifted past the previous index, so a clip never plays twice in a row. For example, with
        // 7 clips and previous 3, Next(6) gives 0–5, and values 3–5 become 4–6.
        if (Trumpets.Count == 1) index = 0;
        else if (previousTrumpet < 0) index = soundRandom.Next(Trumpets.Count);
        else { index = soundRandom.Next(Trumpets.Count - 1); if (index >= previousTrumpet) index++; }
        previousTrumpet = index;
        Logger.LogDebug("Haunting sound: " + Trumpets[index].name);
        return Trumpets[index];
    }

  /// <summary>
  /// Replaces the girl's stare, walk and breathing clips and every animation event clip on her
  /// children with Silence, and stops and mutes her voice and SFX sources. It runs before her Start
  /// and before each haunt stare position.
  /// </summary>
  static void SilenceGirl(DressGirlAI girl)
  {
    girl.appearStaringSFX = new AudioClip[] { Silence };
    girl.skipWalkSFX = Silence;
    girl.breathingSFX = Silence;
    if (girl.creatureVoice) { girl.creatureVoice.Stop(); girl.creatureVoice.mute = true; }
    if (girl.creatureSFX) { girl.creatureSFX.Stop(); girl.creatureSFX.mute = true; }
    foreach (var animationEvent in girl.GetComponentsInChildren<PlayAudioAnimationEvent>(true))
    {
      animationEvent.audioClip = animationEvent.audioClip2 = animationEvent.audioClip3 = Silence;
      animationEvent.randomClips = new AudioClip[] { Silence };
      animationEvent.randomClips2 = new AudioClip[] { Silence };
    }
  }

    [HarmonyPatch(typeof(EnemyAI), "EnableEnemyMesh")]
    static class VisibilityPatch
    {
        static void Postfix(EnemyAI __instance, bool __0)
        {
            // __0 is EnableEnemyMesh's bool argument. The request is ignored while
            // overrideSettingEnemyMeshes is set, and hiding also cuts a haunt trumpet.
            if (__instance is DressGirlAI && !__instance.overrideSettingEnemyMeshes)
            {
                __instance.GetComponent<BoiledVisual>()?.SetVisible(__0);
                if (!__0) __instance.GetComponent<BoiledHauntAudio>()?.StopHaunt();
            }
        }
    }

  [HarmonyPatch(typeof(DressGirlAI), "BeginChasing")]
  static class ChasePatch
  {
    static void Postfix(DressGirlAI __instance)
    {
            // Syncs at once rather than waiting for the next frame, and forces the model visible
            // when the state index is 1.
            __instance.GetComponent<BoiledHauntAudio>()?.SyncChase();
            if (__instance.currentBehaviourStateIndex == 1)
                __instance.GetComponent<BoiledVisual>()?.SetVisible(true);
    }
  }

  [HarmonyPatch(typeof(DressGirlAI), "Start")]
  static class SpawnPatch
  {
    static void Prefix(DressGirlAI __instance) { SilenceGirl(__instance); }

    static void Postfix(DressGirlAI __instance)
    {
      // Each component is added only once, and the visual needs the prefab. If its Initialize
      // throws, the partial component is destroyed so its OnDestroy can restore the originals and
      // free the holder.
      if (!__instance.GetComponent<BoiledHauntAudio>()) __instance.gameObject.AddComponent<BoiledHauntAudio>().Initialize(__instance);
      if (!Prefab || __instance.GetComponent<BoiledVisual>()) return;
      try { __instance.gameObject.AddComponent<BoiledVisual>().Initialize(__instance); }
      catch (System.Exception e) { Instance.Logger.LogError(e); var bad = __instance.GetComponent<BoiledVisual>(); if (bad) Destroy(bad); }
    }
  }

    [HarmonyPatch(typeof(EnemyAI), "PlayAudioOfCurrentState")]
    static class StateAudioPatch
    {
        /// <summary>
        /// Returning false skips the original method, so no state audio plays for any DressGirlAI.
        /// </summary>
        static bool Prefix(EnemyAI __instance) => !(__instance is DressGirlAI);
    }

  [HarmonyPatch]
  static class AnimationAudioPatch
  {
    static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
            // Targets every declared instance method whose name starts with PlayAudio, public or
            // not.
            foreach (var method in typeof(PlayAudioAnimationEvent).GetMethods(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
                if (method.Name.StartsWith("PlayAudio", System.StringComparison.Ordinal)) yield return method;
        }
    /// <summary>
    /// Those calls are skipped for events under a DressGirlAI and run as usual elsewhere.
    /// </summary>
    static bool Prefix(PlayAudioAnimationEvent __instance) => !__instance.GetComponentInParent<DressGirlAI>();
    }

  [HarmonyPatch(typeof(DressGirlAI), "SetHauntStarePosition")]
  static class HauntSoundPatch
  {
    static void Prefix(DressGirlAI __instance) { SilenceGirl(__instance); }

    static void Postfix(DressGirlAI __instance)
    {
      // The trumpet starts after the stare position is set, by which time the prefix has already
      // replaced the vanilla stare clips.
      __instance.GetComponent<BoiledHauntAudio>()?.PlayHaunt();
    }
  }

  [HarmonyPatch(typeof(DressGirlAI), "StopChasing")]
  static class StopChaseSoundPatch
  {
    /// <summary>
    /// Chase audio keeps playing while ComaManager.Holds the girl.
    /// </summary>
    static void Postfix(DressGirlAI __instance) { if (!ComaManager.Holds(__instance)) __instance.GetComponent<BoiledHauntAudio>()?.StopAudio(); }
  }
}
