/*
 * Replaces the girl's rendered mesh with a static posed copy of Plugin.Prefab, parented to a
 * separate holder object that follows her. Initialize bakes each skinned mesh into a plain
 * MeshRenderer, measures the baked height and shifts the model so its floor sits at the holder
 * origin. It throws if any step yields nothing usable. LateUpdate then moves, turns and scales the
 * holder each frame, keeps the original renderers forced off, and shows the replacements only to
 * the haunted local player. SetVisible feeds the game's own show and hide requests in, and
 * OnDestroy restores the originals' forceRenderingOff values.
 */
using System.Linq;
using UnityEngine;

namespace BoiledOneMod;

public sealed class BoiledVisual : MonoBehaviour
{
    DressGirlAI girl;
    Renderer[] originals, replacements;
    /// <summary>
    /// Each original's forceRenderingOff value before takeover, in the same order as originals;
    /// OnDestroy writes them back.
    /// </summary>
    bool[] previousForceOff;
    GameObject visual;
    Transform holder;
    bool requestedVisible;
    /// <summary>
    /// Height of the baked model in holder space at scale 1; every scale computation divides by it.
    /// </summary>
    float authoredHeight;
    readonly System.Collections.Generic.List<Mesh> bakedMeshes = new System.Collections.Generic.List<Mesh>();
    Vector3 groundCenter;
    internal GameObject CreateScare(Camera camera)
    {
        // Copies the holder with its offset model under the camera, scaled to 2.5 units tall; for
        // example, an authoredHeight of 2 gives a scale of 1.25. The copy is not in replacements,
        // so LateUpdate never hides it again, which is why its renderers are switched on and put
        // on layer 19 here.
        if (!holder || !camera || authoredHeight <= 0) return null;
        GameObject copy = UnityEngine.Object.Instantiate(holder.gameObject, camera.transform, false);
        copy.name = "BoiledOneFinalScare";
        copy.SetActive(true);
        copy.transform.localScale = Vector3.one * (2.5f / authoredHeight);
        copy.transform.localRotation = Quaternion.Euler(0f, Plugin.Instance.Yaw.Value, 0f);
        copy.transform.localPosition = new Vector3(0f, -2.1f, 0.7f);
        foreach (var rendererComponent in copy.GetComponentsInChildren<MeshRenderer>(true))
        {
            rendererComponent.enabled = true;
            rendererComponent.forceRenderingOff = false;
            rendererComponent.gameObject.layer = 19;
        }
        return copy;
    }
    public void SetVisible(bool visible) => requestedVisible = visible;
    public void Initialize(DressGirlAI owner)
    {
        girl = owner;
        originals = owner.GetComponentsInChildren<Renderer>(true).Where(r => r is SkinnedMeshRenderer || r is MeshRenderer).ToArray();
        if (originals.Length == 0) throw new System.Exception("Ghost Girl has no mesh renderers");
        previousForceOff = originals.Select(r => r.forceRenderingOff).ToArray();
        // Starts visible only if an original renderer is already shown on layer 19, the layer the
        // replacements use when visible.
        requestedVisible = originals.Any(r => r && r.enabled && r.gameObject.activeInHierarchy && r.gameObject.layer == 19);

        holder = new GameObject("BoiledOneVisualAnchor").transform;
        visual = Instantiate(Plugin.Prefab, holder, false);
        visual.transform.localPosition = Vector3.zero;
        // Animators and colliders are turned off, so the model neither leaves its authored pose
        // nor collides.
        foreach (var animator in visual.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
        foreach (var collider in visual.GetComponentsInChildren<Collider>(true)) collider.enabled = false;

        var stableRenderers = new System.Collections.Generic.List<Renderer>();
        foreach (var skinned in visual.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            // Every baked mesh is kept in bakedMeshes so OnDestroy can free it.
            Mesh posedMesh = new Mesh { name = "BoiledOneFixedPose" };
            bakedMeshes.Add(posedMesh);
            skinned.BakeMesh(posedMesh); // static authored pose
            if (posedMesh.vertexCount == 0) throw new System.Exception("Cannot bake Boiled One mesh");
            posedMesh.RecalculateBounds();
            var rigidObject = new GameObject("BoiledOneFixedMesh");
            rigidObject.transform.SetParent(skinned.transform, false);
            rigidObject.AddComponent<MeshFilter>().sharedMesh = posedMesh;
            var rigidRenderer = rigidObject.AddComponent<MeshRenderer>();
            rigidRenderer.sharedMaterials = skinned.sharedMaterials;
            rigidRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            rigidRenderer.receiveShadows = skinned.receiveShadows;
            rigidRenderer.renderingLayerMask = skinned.renderingLayerMask;
            rigidRenderer.lightProbeUsage = skinned.lightProbeUsage;
            rigidRenderer.reflectionProbeUsage = skinned.reflectionProbeUsage;
            // The skinned renderer is disabled and its baked twin added to stableRenderers, so
            // only the fixed pose draws.
            skinned.enabled = false;
            stableRenderers.Add(rigidRenderer);
        }
        foreach (var meshRenderer in visual.GetComponentsInChildren<MeshRenderer>(true))
            if (!stableRenderers.Contains(meshRenderer)) stableRenderers.Add(meshRenderer);
        replacements = stableRenderers.ToArray();
        if (replacements.Length == 0) throw new System.Exception("Boiled One has no usable renderers");

        // Measure the stable mesh itself in the holder's local space.
        Bounds bounds = new Bounds();
        // noCorners lets the first corner seed bounds, since a default Bounds would also enclose
        // the origin.
        bool noCorners = true;
        foreach (var renderer in replacements)
        {
            var filter = renderer.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh) continue;
            Bounds local = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // The three low bits of i pick a sign per axis, so i = 5 gives (+x, −y, +z) and
                // the loop covers all 8 box corners. Each corner is moved from mesh space through
                // world space into holder space.
                Vector3 corner = local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                corner = holder.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                if (noCorners) { bounds = new Bounds(corner, Vector3.zero); noCorners = false; }
                else bounds.Encapsulate(corner);
            }
        }
        authoredHeight = bounds.size.y;
        if (noCorners || authoredHeight < .00001f || float.IsNaN(authoredHeight) || float.IsInfinity(authoredHeight))
            throw new System.Exception("Boiled One geometry has invalid height");
        // Put the floor of the model on the holder origin.
        groundCenter = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
        visual.transform.localPosition = -groundCenter;
        // The replacement renderers stay hidden until the model is selected
        // for rendering.
        foreach (var renderer in replacements) renderer.enabled = false;
        // Runs once so holder.localScale is set before the report below reads it.
        LateUpdate();
        Plugin.Instance.Report("Boiled One fixed pose ready; authored height=" +
            authoredHeight + " units; requested height=" + Plugin.Instance.Height.Value +
            "m equivalent; applied height=" + (authoredHeight * holder.localScale.y) +
            " game units; enemy scale=" + owner.transform.lossyScale);
    }

    void LateUpdate()
    {
        if (!girl || !visual || originals == null) return;

        // Skip a degenerate height rather than dividing by zero.
        if (authoredHeight <= 0) return;
        holder.position = girl.transform.position + Vector3.up * Plugin.Instance.YOffset.Value;
        holder.rotation = Quaternion.Euler(0, girl.transform.eulerAngles.y + 180f + Plugin.Instance.Yaw.Value, 0);
        // The size follows the local player's controller scale.
        var localPlayer = GameNetworkManager.Instance ? GameNetworkManager.Instance.localPlayerController : null;
        // Falls back to 1 when there is no local controller.
        float localRescale = localPlayer && localPlayer.thisController
            ? Mathf.Abs(localPlayer.thisController.transform.lossyScale.y) : 1f;
        // The game's normal height is its 2.5-unit CharacterController.
        const float gameStandingHeight = 2.5f, referencePlayerMeters = 1.8f;
        // Height is clamped to 0.1–20 and converted at 2.5 units per 1.8 m. The default 1.93 at
        // rescale 1 gives 1.93 × 2.5 / 1.8 ≈ 2.68 units. With authoredHeight 2 and ScaleMultiplier
        // 1, the holder scale is about 1.34.
        float targetHeight = Mathf.Clamp(Plugin.Instance.Height.Value, .1f, 20f) *
            (gameStandingHeight * localRescale / referencePlayerMeters);
        holder.localScale = Vector3.one * (targetHeight / authoredHeight) *
            Mathf.Clamp(Plugin.Instance.Scale.Value, .01f, 20f);
        // Only the haunted, living local player sees the model; everyone else gets renderers that
        // are disabled and moved to layer 23.
        bool visible = requestedVisible && !ComaManager.Holds(girl) && !girl.isEnemyDead &&
            GameNetworkManager.Instance && GameNetworkManager.Instance.localPlayerController &&
            !GameNetworkManager.Instance.localPlayerController.isPlayerDead &&
            girl.hauntingPlayer == GameNetworkManager.Instance.localPlayerController;
        // Originals are forced off every frame, even while the replacement is hidden.
        foreach (var original in originals) if (original) original.forceRenderingOff = true;
        foreach (var replacement in replacements)
        {
            replacement.gameObject.layer = visible ? 19 : 23;
            replacement.enabled = visible;
        }
    }

    /// <summary>
    /// The holder is not a child of the girl, so it is switched on and off together with this
    /// component.
    /// </summary>
    void OnDisable() { if (holder) holder.gameObject.SetActive(false); }
    void OnEnable() { if (holder) holder.gameObject.SetActive(true); }
    void OnDestroy()
    {
        if (originals != null && previousForceOff != null)
            for (int i = 0; i < originals.Length; i++)
                if (originals[i]) originals[i].forceRenderingOff = previousForceOff[i];
        if (holder) Destroy(holder.gameObject);
        foreach (var mesh in bakedMeshes) if (mesh) Destroy(mesh);
    }
}
