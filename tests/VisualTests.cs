/*
 * Checks the replacement model the plugin attaches to a ghost. It checks when the model is shown,
 * its size and placement, and its removal. Model finds the single anchor object, including
 * inactive ones, and returns its mesh renderers. WorldBox turns their mesh vertices into world
 * space and takes the axis-aligned minimum and maximum, so size and position are measured from
 * geometry rather than transform values.
 */
using System.Linq;
using BoiledOneMod.Example;
using UnityEngine;
using Xunit;

namespace BoiledOneMod.Tests;

public sealed class VisualTests : Scene
{
    public VisualTests(Game game) : base(game) { }

    static MeshRenderer[] Model() => Object.FindObjectsOfType<Transform>(true).Single(t => t.name == "BoiledOneVisualAnchor").GetComponentsInChildren<MeshRenderer>(true);

    static (Vector3 Low, Vector3 High) WorldBox(MeshRenderer[] model)
    {
        var points = model.SelectMany(r => r.GetComponent<MeshFilter>().sharedMesh.vertices.Select(r.transform.TransformPoint)).ToArray();
        return (new Vector3(points.Min(p => p.x), points.Min(p => p.y), points.Min(p => p.z)), new Vector3(points.Max(p => p.x), points.Max(p => p.y), points.Max(p => p.z)));
    }

    [Fact]
    public void ModelIsScaledPlacedAndShownOnlyToTheHauntedLivingLocalPlayer()
    {
        var player = Host.MakePlayer(0, true);
        var girl = Host.SpawnGhost(player, new Vector3(3, 1, 5));
        girl.transform.localRotation = Quaternion.Euler(0, 30, 0);
        var own = girl.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0];
        Host.Run(0.1f);
        var model = Model();
        // Before the ghost's mesh is enabled, every model renderer is off and on layer 23.
        Assert.All(model, r => Assert.Equal((false, 23), (r.enabled, r.gameObject.layer)));

        girl.EnableEnemyMesh(true);
        Host.Run(0.1f);
        // Once shown, the renderers switch on and move to layer 19, and the ghost's own skinned
        // mesh is forced off.
        Assert.All(model, r => Assert.Equal((true, 19), (r.enabled, r.gameObject.layer)));
        Assert.True(own.forceRenderingOff);
        var (low, high) = WorldBox(model);
        // Expected height is 2.5 × 1.93 / 1.8 ≈ 2.681 units, using the 1.93 height setting.
        Assert.Equal(2.5f * 1.93f / 1.8f, high.y - low.y, 3);
        // The bottom sits at 1.5: the ghost's y of 1 plus the 0.5 vertical offset.
        Assert.Equal(1.5f, low.y, 3);
        Assert.InRange((low.x + high.x) / 2, 2.95f, 3.05f);
        // With the ghost turned 30 degrees, the renderer's grandparent must face 300 degrees.
        Assert.Equal(300f, model[0].transform.parent.parent.eulerAngles.y, 2);

        player.transform.localScale = new Vector3(2, 2, 2);
        Host.Run(0.1f);
        (low, high) = WorldBox(model);
        // Doubling the player's scale doubles the height to ≈ 5.361, so size follows the haunted
        // player's scale.
        Assert.Equal(2 * 2.5f * 1.93f / 1.8f, high.y - low.y, 3);

        girl.hauntingPlayer = Host.MakePlayer(1, false);
        Host.Run(0.1f);
        // The model hides while another player is haunted, and again after the haunted player
        // dies.
        Assert.All(model, r => Assert.Equal((false, 23), (r.enabled, r.gameObject.layer)));
        girl.hauntingPlayer = player;
        player.KillPlayer(Vector3.zero);
        Host.Run(0.1f);
        Assert.All(model, r => Assert.Equal((false, 23), (r.enabled, r.gameObject.layer)));

        Object.Destroy(girl.GetComponent<BoiledVisual>());
        // Destroying the component restores the ghost's own renderer and removes the anchor.
        Assert.False(own.forceRenderingOff);
        Assert.DoesNotContain(Object.FindObjectsOfType<Transform>(true), t => t.name == "BoiledOneVisualAnchor");
    }

    [Fact]
    public void PrefabWithoutMeshesIsLoggedAndTheGhostKeepsItsOwnLook()
    {
        var prefab = Plugin.Prefab;
        // Plugin.Prefab is static and shared by every test. The finally block puts the real prefab
        // back, so later tests still get it.
        Plugin.Prefab = new GameObject("EmptyPrefab");
        try
        {
            var girl = Host.SpawnGhost(Host.MakePlayer(0, true), Vector3.zero);
            Host.Run(0.1f);
            // With no mesh renderers to copy, no BoiledVisual is added, and the ghost keeps
            // rendering itself.
            Assert.Null(girl.GetComponent<BoiledVisual>());
            Assert.False(girl.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].forceRenderingOff);
            Assert.Contains("Boiled One has no usable renderers", Game.Log.ToString());
        }
        finally { Plugin.Prefab = prefab; }
    }
}
