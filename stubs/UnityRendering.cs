// Stand-in for Unity's rendering side (UnityEngine, UnityEngine.Rendering, HDRP) and the few other
// engine components that src/ touches. Nothing is drawn: renderers, meshes, materials, cameras and
// volumes only keep the state that the plug-in sets and reads. AssetBundle reads the placeholder
// bundle's plain text (OBJ-style lines) into a prefab of skinned meshes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public class Texture : Object { }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Any non-empty name gives a new shader here; Unity returns null when no shader of that
        /// name exists.
        /// </summary>
        public static Shader Find(string name) => string.IsNullOrEmpty(name) ? null : new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        internal Material(string name) => this.name = name;
        public Material(Material source)
        {
            name = source.name; shader = source.shader;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }
        public Shader shader { get; set; }
        public Texture mainTexture => GetTexture("_MainTex");
        public bool HasProperty(string property) => properties.ContainsKey(property);
        T Get<T>(string property) => properties.TryGetValue(property, out var v) ? (T)v : default;
        public Texture GetTexture(string property) => Get<Texture>(property);
        public Color GetColor(string property) => Get<Color>(property);
        public float GetFloat(string property) => Get<float>(property);
        public void SetTexture(string property, Texture value) => properties[property] = value;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class Mesh : Object
    {
        Vector3[] points = new Vector3[0];
        internal List<int[]> submeshes = new List<int[]>();
        public Vector3[] vertices { get => (Vector3[])points.Clone(); internal set { points = value; RecalculateBounds(); } }
        public int vertexCount => points.Length;
        public int subMeshCount => submeshes.Count;
        public int[] GetIndices(int submesh) => (int[])submeshes[submesh].Clone();
        public Bounds bounds { get; private set; }
        public void RecalculateBounds()
        {
            var b = new Bounds(points.FirstOrDefault(), Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            bounds = b;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public uint renderingLayerMask { get; set; } = 1;
        public Rendering.LightProbeUsage lightProbeUsage { get; set; } = Rendering.LightProbeUsage.BlendProbes;
        public Rendering.ReflectionProbeUsage reflectionProbeUsage { get; set; } = Rendering.ReflectionProbeUsage.BlendProbes;
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        // With no bones animated, the current pose is the mesh as authored.
        public void BakeMesh(Mesh mesh)
        {
            if (!sharedMesh) return;
            mesh.submeshes = sharedMesh.submeshes.Select(s => (int[])s.Clone()).ToList();
            mesh.vertices = sharedMesh.vertices;
        }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
    }

    public sealed class Canvas : Behaviour { }
    public sealed class CanvasRenderer : Component { }
    public sealed class Animator : Behaviour { }
    public class Collider : Component { public bool enabled { get; set; } = true; }
    public sealed class CharacterController : Collider { }

    public sealed class Terrain : Behaviour
    {
        public static Terrain[] activeTerrains => FindObjectsOfType<Terrain>(false);
    }

    /// <summary>
    /// Reads a placeholder bundle: "prefab PATH" starts an asset, "o NAME" a child with a skinned
    /// mesh, "v x y z" a vertex, "usemtl NAME" a submesh with that material, "f a b c" a face of
    /// 1-based vertex numbers. A missing file gives null, as Unity does.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Console.WriteLine("Unable to open archive file: " + path); return null; }
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            GameObject root = null;
            Mesh mesh = null;
            var vertices = new List<Vector3>();
            SkinnedMeshRenderer skinned = null;
            void Close()
            {
                if (mesh) mesh.vertices = vertices.ToArray();
                vertices.Clear();
            }
            foreach (var line in File.ReadLines(path))
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || words[0].StartsWith("#")) continue;
                float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
                switch (words[0])
                {
                    case "prefab":
                        Close(); mesh = null;
                        root = new GameObject(Path.GetFileNameWithoutExtension(words[1]), false);
                        bundle.assets[words[1]] = root;
                        break;
                    case "o":
                        Close();
                        var child = new GameObject(words[1], false);
                        child.transform.SetParent(root.transform, false);
                        skinned = child.AddComponent<SkinnedMeshRenderer>();
                        skinned.sharedMesh = mesh = new Mesh { name = words[1] };
                        break;
                    case "v": vertices.Add(new Vector3(Number(1), Number(2), Number(3))); break;
                    case "usemtl":
                        skinned.sharedMaterials = skinned.sharedMaterials.Append(new Material(words[1])).ToArray();
                        mesh.submeshes.Add(new int[0]);
                        break;
                    case "f":
                        var face = words.Skip(1).Select(w => int.Parse(w) - 1).ToArray();
                        var triangles = Enumerable.Range(1, face.Length - 2).SelectMany(i => new[] { face[0], face[i], face[i + 1] });
                        mesh.submeshes[mesh.submeshes.Count - 1] = mesh.submeshes.Last().Concat(triangles).ToArray();
                        break;
                }
            }
            Close();
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public bool overrideState { get; set; }
        public void Override(T x) { overrideState = true; value = x; }
    }

    public class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components { get; } = new List<VolumeComponent>();
        /// <summary>
        /// The overrides argument is ignored here, so parameters keep overrideState false; Unity
        /// sets every parameter's overrideState to it and throws when the profile already holds a
        /// component of type T.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent, new()
        {
            var component = CreateInstance<T>();
            components.Add(component);
            return component;
        }
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum ExposureMode { Fixed, Automatic }

    public sealed class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color, None }
        public LayerMask volumeLayerMask = -1;
        public ClearColorMode clearColorMode = ClearColorMode.Sky;
        public Color backgroundColorHDR;
    }

    public sealed class Fog : VolumeComponent { public VolumeParameter<bool> enabled = new VolumeParameter<bool>(); }

    public sealed class Exposure : VolumeComponent
    {
        public VolumeParameter<ExposureMode> mode = new VolumeParameter<ExposureMode>();
        public VolumeParameter<float> fixedExposure = new VolumeParameter<float>();
    }
}

namespace UnityEngine.AI
{
    public sealed class NavMeshAgent : Behaviour { public float speed { get; set; } = 3.5f; }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        public struct CallbackContext
        {
            readonly object value;
            public CallbackContext(object value) => this.value = value;
            /// <summary>
            /// A value of another type gives default here; Unity's ReadValue throws when the type
            /// does not match the control's value type.
            /// </summary>
            public T ReadValue<T>() where T : struct => value is T v ? v : default;
        }
    }
}
