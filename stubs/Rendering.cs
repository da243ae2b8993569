// Stand-in for the engine's rendering, sound, physics, GUI and input parts (UnityEngine,
// UnityEngine.Rendering, HDRP, the Input System). Rendering and sound only hold their values;
// ray and line casts are real, against box colliders by layer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new Shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public class Texture : Object
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        public int anisoLevel;
        /// <summary>
        /// The format and mipChain arguments are ignored and no pixel storage is made.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Only the width and height are read from a PNG header and no pixels are kept; Unity also
        /// decodes JPEG and loads the image data.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Material : Object
    {
        public Shader shader;
        public readonly Dictionary<string, object> values = new();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; values = new(source.values); }
        /// <summary>
        /// This answers true for any property name once a shader is set, while Unity checks whether
        /// the shader declares that property.
        /// </summary>
        public bool HasProperty(string property) => shader != null;
        public void SetFloat(string property, float value) => values[property] = value;
        public void SetColor(string property, Color value) => values[property] = value;
        public void SetTexture(string property, Texture value) => values[property] = value;
        /// <summary>
        /// This removes a stored value of that name, as keywords are not tracked apart from
        /// property values.
        /// </summary>
        public void DisableKeyword(string keyword) => values.Remove(keyword);
    }

    public class Mesh : Object
    {
        public Vector3[] vertices, normals;
        public Vector2[] uv;
        public int[] triangles;
        public Bounds bounds;
        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }
        /// <summary>
        /// Both methods are empty here; Unity computes tangents and uploads the mesh data.
        /// </summary>
        public void RecalculateTangents() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode;
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }

        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(transform.TransformPoint(mesh.bounds.min), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var e = mesh.bounds.extents;
                    b.Encapsulate(transform.TransformPoint(mesh.bounds.center
                        + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        public float widthMultiplier;
        public bool useWorldSpace;
        public Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public class Light : Behaviour
    {
        public LightType type;
        public float spotAngle, range, intensity;
        public Color color;
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// The default here is 66, while a new Unity camera starts at 60.
        /// </summary>
        public float fieldOfView = 66f;
    }

    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        public AudioClip clip, lastPlayed;
        public float spatialBlend, minDistance, maxDistance, dopplerLevel;
        public bool playOnAwake;
        public AudioRolloffMode rolloffMode;
        /// <summary>
        /// The volume scale is ignored and nothing plays; only the last clip is remembered.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => lastPlayed = clip;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class GUI
    {
        public static string label;
        /// <summary>
        /// Only the last label text is kept, and the position is ignored.
        /// </summary>
        public static void Label(Rect position, string text) => label = text;
    }

    public class Collider : Component
    {
        public bool isTrigger;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>
        /// Only BoxColliders are tested, so rays pass through any other collider type that Unity
        /// would hit.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            hitInfo.distance = float.MaxValue;
            direction = direction.normalized;
            foreach (var box in Object.Live.OfType<BoxCollider>())
            {
                if (box.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                if ((layerMask & 1 << box.gameObject.layer) == 0) continue;
                var t = box.transform;
                var o = t.InverseTransformPoint(origin);
                var d = t.InverseTransformPoint(origin + direction) - o;
                Vector3 lo = box.center - box.size / 2f, hi = box.center + box.size / 2f;
                float near = float.MinValue, far = float.MaxValue;
                int axis = 0;
                bool miss = false;
                for (int a = 0; a < 3 && !miss; a++)
                {
                    float oa = a == 0 ? o.x : a == 1 ? o.y : o.z, da = a == 0 ? d.x : a == 1 ? d.y : d.z;
                    float la = a == 0 ? lo.x : a == 1 ? lo.y : lo.z, ha = a == 0 ? hi.x : a == 1 ? hi.y : hi.z;
                    if (Math.Abs(da) < 1e-9f) { miss = oa < la || oa > ha; continue; }
                    float t1 = (la - oa) / da, t2 = (ha - oa) / da;
                    if (Math.Min(t1, t2) > near) { near = Math.Min(t1, t2); axis = a * 2 + (t1 < t2 ? 0 : 1); }
                    far = Math.Min(far, Math.Max(t1, t2));
                }
                if (miss || near > far || near < 0f || near > maxDistance || near >= hitInfo.distance) continue;
                var n = new Vector3(axis / 2 == 0 ? 1 : 0, axis / 2 == 1 ? 1 : 0, axis / 2 == 2 ? 1 : 0) * (axis % 2 == 0 ? -1f : 1f);
                hitInfo = new RaycastHit { point = origin + direction * near, normal = (t.rotation * n).normalized, distance = near, collider = box };
            }
            return hitInfo.collider != null;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum CullMode { Off, Front, Back }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Candela, Lumen }
    public enum SpotLightShape { Cone }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public SpotLightShape spotLightShape;
        public LightUnit lightUnit;
        public float intensity, range, volumetricDimmer, spotAngle, innerSpotPercent;
        public Color color;
        public void SetSpotAngle(float angle, float innerPercent) { spotAngle = angle; innerSpotPercent = innerPercent; }
    }

    public static class HDMaterial
    {
        /// <summary>
        /// This does nothing here, while HDRP sets up the material's keywords and passes.
        /// </summary>
        public static void ValidateMaterial(Material material) { }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { Space, A, D, F, S, W, Escape, LeftArrow, RightArrow, UpArrow, DownArrow }

    public class ButtonControl
    {
        private static readonly List<ButtonControl> All = new();
        public bool isPressed, wasPressedThisFrame;
        public ButtonControl() { All.Add(this); }
        public void Set(bool down) { wasPressedThisFrame = down && !isPressed; isPressed = down; }
        internal static void EndFrame()
        {
            foreach (var b in All) b.wasPressedThisFrame = false;
            Mouse.current.delta.value = default;
        }
    }

    public class Vector2Control
    {
        public Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Keyboard
    {
        public static readonly Keyboard current = new();
        private readonly Dictionary<Key, ButtonControl> _keys = Enum.GetValues(typeof(Key)).Cast<Key>().ToDictionary(k => k, _ => new ButtonControl());
        public ButtonControl this[Key key] => _keys[key];
    }

    public class Mouse
    {
        public static readonly Mouse current = new();
        public readonly Vector2Control delta = new();
        public readonly ButtonControl leftButton = new(), rightButton = new();
    }
}
