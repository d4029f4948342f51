/*
 * Runs xUnit scenes checking that the ghost's kill becomes a coma instead of an immediate death.
 * After a first collision and a second one a second later, the local player is held with input
 * disabled and a white scene on the camera. Movement, look, jumps, damage and death are then held
 * off until the player dies about thirty seconds after the first collision, when everything is
 * restored. A new round must clear the coma, and without a free layer the coma must run without
 * the white scene.
 */
using System;
using System.Linq;
using BoiledOneMod.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;
using Object = UnityEngine.Object;

namespace BoiledOneMod.Tests;

public sealed class ComaTests : Scene
{
    public ComaTests(Game game) : base(game) { }

    /// <summary>
    /// Searches inactive objects too; gives null when no object has the name and throws when more
    /// than one does.
    /// </summary>
    static GameObject Find(string name) => Object.FindObjectsOfType<Transform>(true).SingleOrDefault(t => t.name == name)?.gameObject;

    /// <summary>The centre of the white scene model's eyes, in the camera's space.</summary>
    static Vector3 Face(Camera camera)
    {
        // Single throws unless exactly one renderer under the scare model is enabled; FindIndex
        // gives -1 when no material name contains "Eye", and GetIndices then fails.
        var renderer = Find("BoiledOneFinalScare").GetComponentsInChildren<MeshRenderer>(true).Single(r => r.enabled);
        var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
        int eyes = Array.FindIndex(renderer.sharedMaterials, m => m.name.Contains("Eye"));
        // Each index is mapped from mesh space to world space and then into camera space, so a
        // vertex shared by several triangles weighs once per use in the average.
        var points = mesh.GetIndices(eyes).Select(i => camera.transform.InverseTransformPoint(renderer.transform.TransformPoint(mesh.vertices[i]))).ToArray();
        return new Vector3(points.Average(p => p.x), points.Average(p => p.y), points.Average(p => p.z));
    }

    [Fact]
    public void KillBecomesAThirtySecondWhiteComaThenDeath()
    {
        var player = Host.MakePlayer(0, true);
        var girl = Host.SpawnGhost(player, new Vector3(0, 0, 3));
        // The ghost stands 3 units along z, turned 180 degrees about y so that its forward axis
        // points back toward the player at the origin.
        girl.transform.localRotation = Quaternion.Euler(0, 180, 0);
        Host.Run(0.1f);
        var camera = player.gameplayCamera;
        var voice = StartOfRound.Instance.voiceChatModule;
        Assert.Same(player, girl.CheckLineOfSightForPlayer());
        girl.OnCollideWithPlayer(player.thisController);
        Assert.Equal((false, true, 0f), (player.isPlayerDead, ComaManager.Holds(girl), girl.agent.speed));
        Host.Run(1);
        girl.OnCollideWithPlayer(player.thisController);

        Assert.Equal((true, true, true), (player.disableMoveInput, player.disableLookInput, player.disableInteract));
        // 1 << 31 | 1 << 5 keeps only layers 31 and 5; as an int it is -2147483648 + 32 =
        // -2147483616.
        Assert.Equal((CameraClearFlags.SolidColor, Color.white, 1 << 31 | 1 << 5), (camera.clearFlags, camera.backgroundColor, camera.cullingMask));
        Assert.Equal(31, player.localVisor.gameObject.layer);
        var volume = Find("BoiledOneWhiteVolume").GetComponent<Volume>();
        var fog = volume.sharedProfile.components.OfType<Fog>().Single();
        var exposure = volume.sharedProfile.components.OfType<Exposure>().Single();
        Assert.Equal((true, true, false, ExposureMode.Fixed, 0f), (volume.isGlobal, fog.enabled.overrideState, fog.enabled.value, exposure.mode.value, exposure.fixedExposure.value));
        var face = Face(camera);
        Assert.Equal((0f, 0f, 2.2f), (MathF.Round(face.x, 3), MathF.Round(face.y, 3), MathF.Round(face.z, 3)));

        // Each of the next lines tries to break the coma: another state, a faster agent, a
        // teleport, a jump, a large look delta, unmuting, lethal damage and a kill.
        girl.currentBehaviourStateIndex = 1;
        girl.agent.speed = 2;
        player.transform.position = new Vector3(9, 0, 9);
        player.Jump_performed(default);
        player.Look_performed(new InputAction.CallbackContext(new Vector2(10000, 10000)));
        voice.IsMuted = false;
        player.DamagePlayer(500);
        player.KillPlayer(Vector3.zero);
        Host.Run(0.1f);
        Assert.Equal((0f, 0f, 0f), (player.transform.position.x, player.transform.position.y, player.transform.position.z));
        Assert.Equal((null, false), (player.lastAction, player.isJumping));
        var look = camera.transform.localRotation.eulerAngles;
        // eulerAngles reports 0 to 360, so an x between 355 and 357 is a tilt of 3 to 5 degrees
        // the negative way; the huge look input moved the view only a few degrees.
        Assert.InRange(look.y, 4f, 7f);
        Assert.InRange(look.x, 355f, 357f);
        Assert.Equal((true, 100, false), (voice.IsMuted, player.health, player.isPlayerDead));
        Assert.Equal(3f, girl.transform.position.z);
        Assert.False(girl.PlayerIsTargetable(player));
        Assert.Null(girl.CheckLineOfSightForPlayer());
        Assert.Null(girl.MeetsStandardPlayerCollisionConditions(player.thisController));
        Assert.True(((IVisibleThreat)player).IsThreatDead());

        // Counting from the first collision, 1 + 0.1 + 28.5 gives 29.6 s here, with the player
        // alive and the eyes closer than 2.2; the next half second reaches 30.1 s, by which the
        // player has died.
        Host.Run(28.5f);
        Assert.True(Find("BoiledOneFinalScare").GetComponent<AudioSource>().isPlaying);
        Assert.InRange(Face(camera).z, 0.7f, 2.1f);
        Assert.False(player.isPlayerDead);
        Host.Run(0.5f);
        Assert.True(player.isPlayerDead);
        Assert.Equal((CameraClearFlags.Skybox, -1, 0), (camera.clearFlags, camera.cullingMask, player.localVisor.gameObject.layer));
        Assert.Equal((false, false, false, false), (player.disableMoveInput, player.disableLookInput, player.disableInteract, voice.IsMuted));
        Assert.Equal((3.5f, false), (girl.agent.speed, ComaManager.Holds(girl)));
        Assert.Null(Find("BoiledOneWhiteVolume"));
        Assert.Null(Find("BoiledOneWhiteStage"));
    }

    [Fact]
    public void NewRoundClearsAComaInProgress()
    {
        var player = Host.MakePlayer(0, true);
        var girl = Host.SpawnGhost(player, Vector3.zero);
        Host.Run(0.1f);
        girl.OnCollideWithPlayer(player.thisController);
        Host.Run(1);
        StartOfRound.Instance.ReviveDeadPlayers();
        Assert.Equal((false, false, false), (ComaManager.Holds(girl), ComaManager.Has(player), player.disableMoveInput));
        Assert.Equal(CameraClearFlags.Skybox, player.gameplayCamera.clearFlags);
    }

    [Fact]
    public void WithoutAFreeLayerTheComaRunsWithoutTheWhiteScene()
    {
        // Puts a renderer on every layer from 8 to 31 so that none of them is free for the white
        // scene.
        for (int layer = 8; layer < 32; layer++) new GameObject("Layer" + layer) { layer = layer }.AddComponent<MeshRenderer>();
        var player = Host.MakePlayer(0, true);
        var girl = Host.SpawnGhost(player, Vector3.zero);
        Host.Run(0.1f);
        girl.OnCollideWithPlayer(player.thisController);
        Host.Run(1);
        Assert.Contains("White coma scene unavailable", Game.Log.ToString());
        Assert.Equal((true, true, false), (ComaManager.Holds(girl), player.disableMoveInput, player.isPlayerDead));
        Assert.Equal(CameraClearFlags.Skybox, player.gameplayCamera.clearFlags);
    }
}
