/*
 * Runs xUnit scenes in which Host spawns a ghost haunting a local player and checks the mod's
 * audio for it. The ghost's own clips must all be Plugin.Silence, with its voice and SFX muted,
 * while a hand-built ordinary enemy still sounds. A separate haunting source plays a different
 * trumpet clip on each stare and the chase speech while chasing. It stays quiet while the ghost is
 * hidden, after death, for another target or before the clips load.
 */
using BoiledOneMod.Example;
using UnityEngine;
using Xunit;

namespace BoiledOneMod.Tests;

public sealed class AudioTests : Scene
{
    public AudioTests(Game game) : base(game) { }

    [Fact]
    public void GhostIsSilencedStaresPlayTrumpetsAndTheChasePlaysTheSpeech()
    {
        var girl = Host.SpawnGhost(Host.MakePlayer(0, true), Vector3.zero);
        var events = girl.GetComponentsInChildren<PlayAudioAnimationEvent>(true)[0];
        Host.Run(0.1f);
        Assert.All(new[] { girl.appearStaringSFX[0], girl.skipWalkSFX, girl.breathingSFX, events.audioClip, events.audioClip3, events.randomClips2[0] },
            clip => Assert.Same(Plugin.Silence, clip));
        Assert.Equal((true, true, false), (girl.creatureVoice.mute, girl.creatureSFX.mute, girl.heartbeatMusic.mute));
        girl.creatureVoice.clip = Host.Clip("StateSound");
        girl.PlayAudioOfCurrentState();
        events.PlayAudio1();
        // Even with a real clip put on the voice source, the state sound and the first animation
        // event start nothing on the ghost.
        Assert.Equal((false, false), (girl.creatureVoice.isPlaying, girl.creatureSFX.isPlaying));

        // Control case: a plain EnemyAI with its own sources makes the same calls, so the test
        // tells the ghost's silencing apart from any change to EnemyAI or PlayAudioAnimationEvent
        // in general.
        var other = new GameObject("OtherEnemy").AddComponent<EnemyAI>();
        other.creatureVoice = other.gameObject.AddComponent<AudioSource>();
        other.creatureVoice.clip = Host.Clip("StateSound");
        var otherEvents = other.gameObject.AddComponent<PlayAudioAnimationEvent>();
        otherEvents.audioToPlay = other.gameObject.AddComponent<AudioSource>();
        otherEvents.audioClip = Host.Clip("Step");
        other.PlayAudioOfCurrentState();
        otherEvents.PlayAudio1();
        Assert.Equal((true, true), (other.creatureVoice.isPlaying, otherEvents.audioToPlay.isPlaying));

        var source = Host.HauntingSource(girl);
        string previous = null;
        // Twelve stares 0.1 s apart; previous starts as null, so the first clip always differs,
        // and each later clip must differ from the one before, which rules out back-to-back
        // repeats but not returns to an earlier clip.
        for (int stare = 0; stare < 12; stare++)
        {
            girl.SetHauntStarePosition(new Vector3(stare, 0, 5));
            Assert.True(source.isPlaying);
            Assert.Equal(0.4f, source.volume);
            Assert.StartsWith("BoiledOne_Trumpet_", source.clip.name);
            Assert.NotEqual(previous, source.clip.name);
            previous = source.clip.name;
            Host.Run(0.1f);
        }

        girl.BeginChasing();
        Host.Run(0.5f);
        girl.SetHauntStarePosition(Vector3.zero);
        Assert.Equal(("BoiledOne_ChaseSpeech", 1f, true), (source.clip.name, source.volume, source.isPlaying));
        girl.StopChasing();
        Assert.False(source.isPlaying);
    }

    [Fact]
    public void HidingDeathOrAnotherTargetStopsTheSound()
    {
        var player = Host.MakePlayer(0, true);
        var girl = Host.SpawnGhost(player, Vector3.zero);
        Host.Run(0.1f);
        var source = Host.HauntingSource(girl);
        girl.SetHauntStarePosition(Vector3.zero);
        girl.EnableEnemyMesh(false);
        Assert.False(source.isPlaying);

        girl.BeginChasing();
        girl.hauntingPlayer = Host.MakePlayer(1, false);
        Host.Run(0.1f);
        Assert.False(source.isPlaying);

        girl.hauntingPlayer = player;
        Host.Run(0.1f);
        Assert.True(source.isPlaying);
        player.KillPlayer(Vector3.zero);
        Host.Run(0.1f);
        Assert.False(source.isPlaying);
    }

    [Fact]
    public void StareBeforeTheClipsLoadPlaysOnceTheyHave()
    {
        var girl = Host.SpawnGhost(Host.MakePlayer(0, true), Vector3.zero);
        Host.Run(0.1f);
        // AudioLoaded is static, so the finally block restores it even when an assertion fails,
        // keeping later tests from starting with the clips marked unloaded.
        Plugin.AudioLoaded = false;
        try
        {
            girl.SetHauntStarePosition(Vector3.zero);
            Host.Run(0.1f);
            Assert.False(Host.HauntingSource(girl).isPlaying);
            Plugin.AudioLoaded = true;
            Host.Run(0.1f);
            Assert.True(Host.HauntingSource(girl).isPlaying);
        }
        finally { Plugin.AudioLoaded = true; }
    }
}
