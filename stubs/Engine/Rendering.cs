// Stand-in for the engine's rendering types: meshes keep their shape, materials their colours and
// lights their settings, and the camera turns viewport points into rays. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly string[] known = { "Standard", "Unlit/Color", "Sprites/Default" };
        public bool isSupported => true;
        /// <summary>
        /// Only these three names are found here, while Unity finds any shader included in the
        /// build.
        /// </summary>
        public static Shader Find(string name) => known.Contains(name) ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public Material(Shader shader) { name = shader.name; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// The answer comes from a fixed list of three names, whatever the shader, while in Unity
        /// it depends on the properties the material's shader declares.
        /// </summary>
        public bool HasProperty(string property) => property == "_Color" || property == "_EmissionColor" || property == "_BaseColor";
        public void SetColor(string property, Color value) { colors[property] = value; }
        internal Color GetColor(string property) => colors.TryGetValue(property, out var c) ? c : Color.white;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public sealed class Mesh : Object
    {
        private List<Vector3> points = new List<Vector3>();
        private readonly List<int[]> parts = new List<int[]>();
        public Vector3[] vertices { get => points.ToArray(); set { points = value.ToList(); RecalculateBounds(); } }
        public int[] triangles { get => parts.SelectMany(p => p).ToArray(); set { parts.Clear(); parts.Add(value); } }
        public int subMeshCount { get => parts.Count; set { while (parts.Count < value) parts.Add(new int[0]); while (parts.Count > value) parts.RemoveAt(parts.Count - 1); } }
        internal Bounds bounds { get; private set; }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> v) { points = v.ToList(); }
        public void SetNormals(List<Vector3> n) { }
        public void SetTriangles(List<int> t, int sub) { subMeshCount = System.Math.Max(subMeshCount, sub + 1); parts[sub] = t.ToArray(); }
        public void RecalculateBounds()
        {
            if (points.Count == 0) { bounds = default; return; }
            var b = new Bounds(points[0], Vector3.zero); foreach (var p in points) b.Encapsulate(p); bounds = b;
        }
        public void RecalculateNormals() { }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Bounds bounds
        {
            // Rotation is ignored here, so the box only moves with the centre and scales with the
            // object, while Unity's bounds enclose the rotated mesh.
            get { var m = GetComponent<MeshFilter>()?.sharedMesh; var l = m == null ? new Bounds(Vector3.zero, Vector3.one) : m.bounds; return new Bounds(transform.TransformPoint(l.center), Vector3.Scale(l.size, transform.lossyScale)); }
        }
    }
    public sealed class MeshRenderer : Renderer { }

    public enum LightType { Spot, Point }
    public enum LightShadows { None }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// The first active camera is taken here, unlike Unity, which returns the enabled camera
        /// tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled);
        private const float fieldOfView = 60f;
        /// <summary>Ray through a viewport point (0..1 each way) of a perspective view.</summary>
        public Ray ViewportPointToRay(Vector3 p)
        {
            float h = Mathf.Sin(fieldOfView * Mathf.Deg2Rad / 2f) / Mathf.Cos(fieldOfView * Mathf.Deg2Rad / 2f), w = h * Screen.width / Screen.height;
            return new Ray(transform.position, Quaternion.Rotate(transform.rotation, new Vector3((p.x * 2f - 1f) * w, (p.y * 2f - 1f) * h, 1f)));
        }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color c) { }
        public void Apply() { }
    }
}
