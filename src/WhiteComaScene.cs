/*
 * Shows a coma scare against a plain white background on the local player's gameplay camera. Begin
 * picks a render layer that no renderer, canvas or active terrain uses and moves HUD, visor,
 * held-item and camera renderers onto it. It places the scare model on a stage in front of the
 * camera with unlit copies of its materials, and adds a global volume on that layer that turns off
 * fog and fixes exposure. Tick enforces that state on each call and, after 29.55, pulls the
 * model's face toward the lens. Dispose restores the saved camera settings and layers and destroys
 * everything Begin created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace BoiledOneMod
{
    internal sealed class WhiteComaScene : IDisposable
    {
        /// <summary>
        /// Holds each moved object's layer from before its first move. The ContainsKey check means
        /// a second Keep over the same object cannot record the presentation layer as its original.
        /// </summary>
        readonly Dictionary<GameObject, int> layers = new Dictionary<GameObject, int>();
        readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Holds the arm renderers. They stay on their own layers, and the camera sees them through
        /// firstPersonMask instead.
        /// </summary>
        readonly HashSet<GameObject> firstPersonObjects = new HashSet<GameObject>();
        Camera camera;
        HDAdditionalCameraData hd;
        int mask, layer, firstPersonMask;
        CameraClearFlags clearFlags;
        Color background, hdBackground;
        LayerMask volumeMask;
        HDAdditionalCameraData.ClearColorMode clearMode;
        GameObject volumeObject;
        GameObject model;
        GameObject stage;
        VolumeProfile profile;
        Vector3 standingPosition, faceLocal;
        Quaternion stageRotation;
        Vector3 stagePosition;
        /// <summary>
        /// Set only after every camera value has been captured. If Begin throws earlier, Dispose
        /// therefore cannot write default values back to the camera.
        /// </summary>
        bool saved;
        internal GameObject Model { get { return model; } }

        internal void Begin(PlayerControllerB player, BoiledVisual visual)
        {
            if (!player || !visual) throw new InvalidOperationException("Coma visual unavailable.");
            camera = player.gameplayCamera;
            layer = FindUnusedLayer();
            hd = camera.GetComponent<HDAdditionalCameraData>();
            mask = camera.cullingMask; clearFlags = camera.clearFlags; background = camera.backgroundColor;
            if (hd) { volumeMask = hd.volumeLayerMask; clearMode = hd.clearColorMode; hdBackground = hd.backgroundColorHDR; }
            saved = true;
            // Arms are registered before any Keep call, so a Keep root that contains arm renderers
            // skips them rather than moving them.
            KeepFirstPerson(player.localArmsTransform);
            if (player.thisPlayerModelArms) KeepFirstPerson(player.thisPlayerModelArms.transform);
            Keep(player.playerHudUIContainer);
            Keep(player.localVisor);
            if (player.currentlyHeldObjectServer) Keep(player.currentlyHeldObjectServer.transform);
            Keep(camera.transform);
            if (HUDManager.Instance) Keep(HUDManager.Instance.transform);

            stage = new GameObject("BoiledOneWhiteStage");
            // The stage is frozen at the camera pose from Begin. Because the model is its child,
            // its local position is measured along the camera's view.
            stagePosition = camera.transform.position; stageRotation = camera.transform.rotation;
            stage.transform.SetPositionAndRotation(stagePosition, stageRotation);
            model = visual.CreateScare(camera);
            if (!model) throw new InvalidOperationException("Cannot create coma model.");
            model.transform.SetParent(stage.transform, false);
            // Renderers left off this layer would be culled once ApplyCamera narrows the culling
            // mask.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            SetUnlitMaterials();
            faceLocal = MeasureFace();
            // The face offset is scaled and rotated into stage space so the face, not the pivot,
            // ends up 2.2 ahead. For example, a rotatedFace of (0, 1.6, 0.1) gives a
            // standingPosition of (0, -1.6, 2.1).
            Vector3 rotatedFace = model.transform.localRotation * Vector3.Scale(faceLocal, model.transform.localScale);
            standingPosition = new Vector3(0f, 0f, 2.2f) - rotatedFace;
            model.transform.localPosition = standingPosition;

            volumeObject = new GameObject("BoiledOneWhiteVolume");
            volumeObject.layer = layer;
            Volume volume = volumeObject.AddComponent<Volume>();
            // The very high priority makes this volume win over other volumes that the camera's
            // volume mask still includes.
            volume.isGlobal = true; volume.priority = 10000f;
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            // Add(false) leaves every parameter unset, so only the fog toggle and the exposure
            // values overridden here take effect.
            var fog = profile.Add<Fog>(false); fog.enabled.Override(false);
            var exposure = profile.Add<Exposure>(false);
            exposure.mode.Override(ExposureMode.Fixed); exposure.fixedExposure.Override(0f);
            volume.sharedProfile = profile;
            ApplyCamera();
        }

        static int FindUnusedLayer()
        {
            // Inactive objects are counted too, so a layer is not picked just because its users
            // are currently hidden.
            HashSet<int> used = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<Renderer>(true).Select(r => r.gameObject.layer));
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>(true)) used.Add(canvas.gameObject.layer);
            foreach (Terrain terrain in Terrain.activeTerrains) used.Add(terrain.gameObject.layer);
            // Searches from 31 downward and never returns a layer below 8. If 31 and 30 are in
            // use, 29 is returned.
            for (int i = 31; i >= 8; i--) if (!used.Contains(i)) return i;
            throw new InvalidOperationException("No free presentation layer for the white scene.");
        }

        void KeepFirstPerson(Transform root)
        {
            if (!root) return;
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                firstPersonObjects.Add(r.gameObject);
                firstPersonMask |= 1 << r.gameObject.layer;
            }
        }

        /// <summary>
        /// Returns a point in model-local space. It uses the centre of all vertices in submeshes
        /// whose material name contains "eye", ignoring case. Without such submeshes it uses a
        /// point 85% up the whole bounds: a min.y of 0 and size.y of 2 give y = 1.7.
        /// </summary>
        Vector3 MeasureFace()
        {
            Bounds bounds = new Bounds(), eyes = new Bounds();
            bool any = false, eyesAny = false;
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                MeshFilter filter = renderer.GetComponent<MeshFilter>();
                if (!filter || !filter.sharedMesh) continue;
                Mesh mesh = filter.sharedMesh; Vector3[] vertices = mesh.vertices; Material[] sharedMaterials = renderer.sharedMaterials;
                for (int submesh = 0; submesh < mesh.subMeshCount; submesh++)
                {
                    // Submeshes beyond the material array have no material and never count as
                    // eyes.
                    bool eye = submesh < sharedMaterials.Length && sharedMaterials[submesh] && sharedMaterials[submesh].name.IndexOf("eye", StringComparison.OrdinalIgnoreCase) >= 0;
                    foreach (int i in mesh.GetIndices(submesh))
                    {
                        // Goes vertex to world to model space, so child transforms are included
                        // but the model's own rotation and scale are not. Begin and Tick apply
                        // those afterwards.
                        Vector3 point = model.transform.InverseTransformPoint(renderer.transform.TransformPoint(vertices[i]));
                        // The first point seeds the bounds. Encapsulating into the default Bounds
                        // would wrongly include the origin.
                        if (!any) { bounds = new Bounds(point, Vector3.zero); any = true; } else bounds.Encapsulate(point);
                        if (eye)
                        {
                            if (!eyesAny) { eyes = new Bounds(point, Vector3.zero); eyesAny = true; } else eyes.Encapsulate(point);
                        }
                    }
                }
            }
            if (!any) throw new InvalidOperationException("No readable coma geometry.");
            return eyesAny ? eyes.center : new Vector3(bounds.center.x, bounds.min.y + bounds.size.y * 0.85f, bounds.center.z);
        }

        void Keep(Transform root)
        {
            if (!root) return;
            foreach (Transform transform in root.GetComponentsInChildren<Transform>(true))
            {
                GameObject go = transform.gameObject;
                // Only objects with a Renderer, Canvas or CanvasRenderer are moved. Empty
                // transforms and arm renderers keep their layers.
                if (firstPersonObjects.Contains(go) || !(go.GetComponent<Renderer>() || go.GetComponent<Canvas>() || go.GetComponent<CanvasRenderer>())) continue;
                if (!layers.ContainsKey(go)) layers.Add(go, go.layer);
                go.layer = layer;
            }
        }

        void ApplyCamera()
        {
            // Everything outside the presentation layer and the arm layers disappears, which
            // leaves only the white clear colour behind them.
            camera.cullingMask = (1 << layer) | firstPersonMask;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.white;
            if (hd)
            {
                hd.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
                hd.backgroundColorHDR = Color.white;
                // Adds the layer to the saved mask, so the white volume applies while previously
                // included volumes still do.
                hd.volumeLayerMask = volumeMask.value | (1 << layer);
            }
        }

        void SetUnlitMaterials()
        {
            // When the HDRP unlit shader cannot be found, each copy keeps its original shader and
            // shows the texture through its emissive inputs instead.
            Shader unlit = Shader.Find("HDRP/Unlit");
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
                renderer.sharedMaterials = renderer.sharedMaterials.Select(original =>
                {
                    if (!original) return original;
                    // Copies the material so the originals, which other renderers may share, stay
                    // unchanged. The copy is tracked so Dispose can destroy it.
                    Material m = new Material(original); materials.Add(m);
                    // Prefers the HDRP base colour map and tint, and falls back to mainTexture and
                    // white.
                    Texture tex = original.HasProperty("_BaseColorMap") ? original.GetTexture("_BaseColorMap") : original.mainTexture;
                    Color color = original.HasProperty("_BaseColor") ? original.GetColor("_BaseColor") : Color.white;
                    if (unlit)
                    {
                        m.shader = unlit; m.SetTexture("_UnlitColorMap", tex); m.SetColor("_UnlitColor", color); m.SetFloat("_EmissiveExposureWeight", 0f);
                        if (original.HasProperty("_AlphaCutoffEnable"))
                        {
                            // Carries alpha clipping over so that parts cut out in the original
                            // stay cut out.
                            bool enabled = original.GetFloat("_AlphaCutoffEnable") > .5f;
                            m.SetFloat("_AlphaCutoffEnable", enabled ? 1f : 0f);
                            if (enabled) m.EnableKeyword("_ALPHATEST_ON"); else m.DisableKeyword("_ALPHATEST_ON");
                        }
                    }
                    else { m.SetTexture("_EmissiveColorMap", tex); m.SetColor("_EmissiveColor", color); m.SetFloat("_EmissiveExposureWeight", 0f); m.EnableKeyword("_EMISSIVE_COLOR_MAP"); }
                    return m;
                }).ToArray();
            }
        }

        internal void Tick(float elapsed)
        {
            if (!camera || !model) return;
            // The camera settings and object layers are written again on each call, which
            // overwrites any change made to them between calls.
            ApplyCamera();
            foreach (KeyValuePair<GameObject, int> item in layers) if (item.Key) item.Key.layer = layer;
            if (elapsed < 29.55f) { stage.transform.SetPositionAndRotation(stagePosition, stageRotation); model.transform.localPosition = standingPosition; return; }
            // From 29.55 onward the stage follows the live camera, so the approach stays in front
            // of the view.
            stage.transform.SetPositionAndRotation(camera.transform.position, camera.transform.rotation);
            // t rises from 0 to 1 over 0.1 of elapsed time; at 29.60 it is 0.5, halfway from the
            // standing spot to a face 0.62 ahead.
            float t = Mathf.Clamp01((elapsed - 29.55f) / .1f);
            Vector3 rotatedFace = model.transform.localRotation * Vector3.Scale(faceLocal, model.transform.localScale);
            model.transform.localPosition = Vector3.Lerp(standingPosition, new Vector3(0f, 0f, .62f) - rotatedFace, t);
        }

        public void Dispose()
        {
            // Camera values are restored only if Begin captured them.
            if (saved && camera)
            {
                camera.cullingMask = mask; camera.clearFlags = clearFlags; camera.backgroundColor = background;
                if (hd) { hd.clearColorMode = clearMode; hd.backgroundColorHDR = hdBackground; hd.volumeLayerMask = volumeMask; }
            }
            foreach (KeyValuePair<GameObject, int> item in layers) if (item.Key) item.Key.layer = item.Value;
            layers.Clear();
            // Destroying the stage also removes the model under it. The model is destroyed on its
            // own only when no stage exists.
            if (stage) UnityEngine.Object.Destroy(stage);
            else if (model) UnityEngine.Object.Destroy(model);
            if (volumeObject) UnityEngine.Object.Destroy(volumeObject);
            if (profile)
            {
                // Profile components are separate objects created by Add, so each one is destroyed
                // alongside the profile.
                foreach (VolumeComponent component in profile.components) UnityEngine.Object.Destroy(component);
                UnityEngine.Object.Destroy(profile);
            }
            foreach (Material material in materials) if (material) UnityEngine.Object.Destroy(material);
            materials.Clear();
            saved = false;
        }
    }
}
