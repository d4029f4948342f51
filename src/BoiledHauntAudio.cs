/*
 * Replaces a DressGirlAI's audio with one added 3D AudioSource. That source plays either a random
 * trumpet when she sets a haunt stare position or a single chase speech clip. Initialize must run
 * first to build the source and mute her other sources. Each frame, Update and LateUpdate keep the
 * vanilla sources muted and call SyncChase, so the patched game calls and the frame updates share
 * the pending, chasing and speechStarted flags. Sound plays only while CanHear holds for the local
 * player.
 */
using UnityEngine;

namespace BoiledOneMod;

// The only sound coupled to chase: it belongs to the creature, fades with its
// position, and disappears as soon as its holder is removed or hides.
public sealed class BoiledHauntAudio : MonoBehaviour
{
  /// <summary>
  /// pending marks a haunt requested before Plugin.AudioLoaded; chasing and speechStarted make the
  /// chase speech start once per chase, until StopAudio clears them.
  /// </summary>
  DressGirlAI girl; AudioSource trumpet; bool pending, chasing, speechStarted;
  AudioSource[] originalSources;

  public void Initialize(DressGirlAI owner)
  {
    girl = owner;
    // Collected once, including inactive children, before the trumpet source is added, so the list
    // never contains it and MuteOriginalEffects leaves it audible.
    originalSources = owner.GetComponentsInChildren<AudioSource>(true);
    var go = new GameObject("BoiledOneHauntingAudio");
    go.transform.SetParent(owner.transform, false);
    trumpet = go.AddComponent<AudioSource>();
    trumpet.playOnAwake = false; trumpet.loop = false; trumpet.spatialBlend = 1f;
    trumpet.dopplerLevel = 0f; trumpet.rolloffMode = AudioRolloffMode.Linear;
    trumpet.minDistance = 5f; trumpet.maxDistance = 60f;
    if (owner.creatureVoice)
    {
      trumpet.outputAudioMixerGroup = owner.creatureVoice.outputAudioMixerGroup;
      trumpet.minDistance = owner.creatureVoice.minDistance; trumpet.maxDistance = owner.creatureVoice.maxDistance;
      trumpet.rolloffMode = owner.creatureVoice.rolloffMode;
      if (trumpet.rolloffMode == AudioRolloffMode.Custom)
        trumpet.SetCustomCurve(AudioSourceCurveType.CustomRolloff, owner.creatureVoice.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
    }
    MuteOriginalEffects();
  }

  void MuteOriginalEffects()
  {
    if (!girl || originalSources == null) return;
    // heartbeatMusic is the one source left alone; every other source is muted and stopped again
    // on each LateUpdate in case the game restarts it.
    foreach (var source in originalSources)
      if (source && source != girl.heartbeatMusic) { source.mute = true; if (source.isPlaying) source.Stop(); }
  }

  void LateUpdate()
  {
    MuteOriginalEffects();
    SyncChase();
  }

  bool CanHear()
  {
    return girl && !girl.isEnemyDead && GameNetworkManager.Instance &&
      GameNetworkManager.Instance.localPlayerController && !GameNetworkManager.Instance.localPlayerController.isPlayerDead &&
      girl.hauntingPlayer == GameNetworkManager.Instance.localPlayerController;
  }

  // Vanilla stare/haunt sounds are replaced by the trumpets; chase audio
  // comes from chase-speech.mp3.
  public void PlayHaunt()
  {
    // Haunt trumpets are skipped at behaviour state index 1 or while ComaManager.Holds the girl,
    // when SyncChase uses the source instead.
    if (!CanHear() || ComaManager.Holds(girl) || girl.currentBehaviourStateIndex == 1) return;
    if (!Plugin.AudioLoaded) { pending = true; return; }   // never skip an early haunt
    pending = false;
    var clip = Plugin.Instance.NextTrumpet();
    if (!clip || !trumpet) return;
    trumpet.Stop(); trumpet.clip = clip;
    trumpet.volume = Mathf.Clamp01(Plugin.Instance.TrumpetVolume.Value);
    trumpet.Play();
  }

  public void StopAudio() { pending = false; chasing = false; speechStarted = false; if (trumpet) trumpet.Stop(); }
  /// <summary>
  /// Keeps the chase speech running, so only a haunt trumpet is cut when the mesh is hidden.
  /// </summary>
  public void StopHaunt() { pending = false; if (!chasing && trumpet) trumpet.Stop(); }

  // Normal phase: exactly one chase voice, played continuously, never looped.
  // Chase-position trumpets are intentionally not played.
  public void SyncChase()
  {
    if (!(CanHear() && (ComaManager.Holds(girl) || girl.currentBehaviourStateIndex == 1)))
    { if (chasing) StopAudio(); return; }
    // Entering chase clears any trumpet and resets speechStarted through StopAudio before chasing
    // is set; if ChaseSpeech has not loaded yet, the check below retries on later frames.
    if (!chasing) { StopAudio(); chasing = true; }
    if (!speechStarted && Plugin.ChaseSpeech && trumpet)
    {
      speechStarted = true; trumpet.clip = Plugin.ChaseSpeech;
      trumpet.volume = Mathf.Clamp01(Plugin.Instance.ChaseVolume.Value); trumpet.Play();
    }
  }

  void Update()
  {
    if (girl && girl.creatureSFX) girl.creatureSFX.mute = true;
    if (girl && girl.creatureVoice) girl.creatureVoice.mute = true;
    if (!CanHear()) { StopAudio(); return; }
    SyncChase();
    if (pending && Plugin.AudioLoaded) PlayHaunt();
  }
  void OnDisable() { StopAudio(); }
  void OnDestroy() { if (trumpet) Destroy(trumpet.gameObject); }
}
