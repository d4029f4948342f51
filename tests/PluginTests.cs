/*
 * Checks plugin startup in two setups: a normal load, and a load with no asset bundle beside the
 * DLL. The normal load must bind default settings and write them to the config file. It must also
 * load the model prefab, patch every listed game method, put ComaManager on the plugin's own
 * object, and decode all seven trumpet clips and the chase speech. Without the bundle, nothing may
 * be patched, and each missing sound is logged and skipped.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace BoiledOneMod.Tests;

public sealed class PluginTests : Scene
{
    public PluginTests(Game game) : base(game) { }

    [Fact]
    public void LoadBindsSettingsLoadsTheModelPatchesAndLoadsSounds()
    {
        var plugin = Plugin.Instance;
        // These defaults also feed the visual tests' expected height and offset.
        Assert.Equal((1f, 1.93f, 0.5f, 90f), (plugin.Scale.Value, plugin.Height.Value, plugin.YOffset.Value, plugin.Yaw.Value));
        Assert.Equal((0.4f, 1f), (plugin.TrumpetVolume.Value, plugin.ChaseVolume.Value));
        string written = File.ReadAllText(Game.ConfigFile);
        // The config file uses its own key names, such as TargetHeightMeters and VerticalOffset,
        // rather than the property names.
        Assert.Contains("TargetHeightMeters = 1.93", written);
        Assert.Contains("VerticalOffset = 0.5", written);

        Assert.Equal("BoiledOneVisual", Plugin.Prefab.name);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        string[] targets = { "EnemyAI.EnableEnemyMesh", "DressGirlAI.BeginChasing", "DressGirlAI.Start", "EnemyAI.PlayAudioOfCurrentState",
            "PlayAudioAnimationEvent.PlayAudio1", "PlayAudioAnimationEvent.PlayAudioRandom2", "DressGirlAI.SetHauntStarePosition",
            "DressGirlAI.StopChasing", "DressGirlAI.OnCollideWithPlayer", "EnemyAI.OnCollideWithPlayer", "DressGirlAI.Update",
            "PlayerControllerB.KillPlayer", "PlayerControllerB.DamagePlayer", "EnemyAI.PlayerIsTargetable",
            "PlayerControllerB.IVisibleThreat.IsThreatDead", "EnemyAI.MeetsStandardPlayerCollisionConditions",
            "EnemyAI.CheckLineOfSightForPlayer", "EnemyAI.CheckLineOfSightForClosestPlayer", "PlayerControllerB.Jump_performed",
            "PlayerControllerB.Emote2_performed", "PlayerControllerB.Look_performed", "DissonanceComms.set_IsMuted", "StartOfRound.ReviveDeadPlayers" };
        // Except passes when every target is patched. Other patched methods are allowed.
        Assert.Empty(targets.Except(patched));
        Assert.Same(plugin.gameObject, ComaManager.Instance.gameObject);

        Assert.Equal(7, Plugin.Trumpets.Count);
        // A positive sample count means each clip decoded to real audio, not an empty placeholder.
        Assert.All(Plugin.Trumpets, clip => Assert.True(clip.samples > 0));
        Assert.True(Plugin.ChaseSpeech.samples > 0);
        Assert.Contains("Boiled One visual, audio and pseudocoma ready (0.3.3).", Game.Log.ToString());
        Assert.Contains("Boiled One loaded 7/7 haunting trumpets.", Game.Log.ToString());
    }

    [Fact]
    public void WithoutTheBundleNothingIsPatchedAndBadSoundsAreSkipped()
    {
        // Game loads a second instance without the bundle and records its patch count and log
        // separately.
        Assert.Equal(0, Game.PatchedWithoutBundle);
        Assert.Contains("Cannot load boiledoneassets next to the plugin DLL", Game.LogWithoutBundle);
        // The ready message must be absent, so a failed bundle load stops startup before the
        // patching and ComaManager steps.
        Assert.DoesNotContain("pseudocoma ready", Game.LogWithoutBundle);
        Assert.Contains("Cannot load trumpet-01.mp3", Game.LogWithoutBundle);
        Assert.Contains("Missing haunting clip", Game.LogWithoutBundle);
        Assert.Contains("Cannot load chase speech", Game.LogWithoutBundle);
        // Sounds are still attempted without the bundle. Each failure is logged, and the count
        // ends at 0 of 7.
        Assert.Contains("Boiled One loaded 0/7 haunting trumpets.", Game.LogWithoutBundle);
    }
}
