// Plain stand-in for the parts of the Unity engine that the plug-in and the stand-in game call.
// It is not Unity: nothing is drawn, and the host moves Time.time itself.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every object not yet destroyed, as the engine knows them.
        private static readonly List<Object> Alive = new List<Object>();
        private bool _destroyed;

        public string name { get; set; }

        public Object() => Alive.Add(this);

        public static void Destroy(Object obj)
        {
            // The object counts as destroyed at once, unlike Unity, which destroys it after the
            // current frame's updates.
            if (obj is null || obj._destroyed) return;
            obj._destroyed = true;
            Alive.Remove(obj);
            if (obj is GameObject go) foreach (var c in go.Components) Destroy(c);
        }

        internal static T[] FindAll<T>() => Alive.OfType<T>().ToArray();

        // As in Unity, a destroyed object compares equal to null.
        private static bool IsNull(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        // Components added while inactive, whose Awake waits for SetActive(true).
        private readonly List<Component> _asleep = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // The new component's Awake runs at once when the object is active, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            Components.Add(c);
            _asleep.Add(c);
            if (_active) SetActive(true);
            return c;
        }

        public void SetActive(bool value)
        {
            _active = value;
            if (!value) return;
            foreach (var c in _asleep.ToArray())
            {
                _asleep.Remove(c);
                c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(c, null);
            }
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        /// <summary>
        /// These axes are fixed and never follow a rotation, unlike Unity, where they derive from
        /// the transform's rotation.
        /// </summary>
        public Vector3 forward { get; set; } = new Vector3(0f, 0f, 1f);
        public Vector3 right { get; set; } = new Vector3(1f, 0f, 0f);
        public Vector3 up { get; set; } = new Vector3(0f, 1f, 0f);
    }

    /// <summary>
    /// Camera.main here is the first live camera of any name, unlike Unity, which needs an enabled
    /// camera tagged MainCamera.
    /// </summary>
    public class Camera : MonoBehaviour
    {
        // The first camera still alive.
        public static Camera main => FindAll<Camera>().FirstOrDefault();
        public float fieldOfView { get; set; } = 60f;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (float)System.Math.Sqrt(Dot(a - b, a - b));

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(System.Math.PI / 180.0);

        public static float Lerp(float a, float b, float t) => a + (b - a) * System.Math.Max(0f, System.Math.Min(1f, t));
        public static float Tan(float f) => (float)System.Math.Tan(f);
    }

    public static class Time
    {
        // Seconds of game time; the host advances it each frame.
        public static float time { get; set; }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();
        /// <summary>
        /// The value is in [0, 1), unlike Unity, whose Random.value can also be exactly 1.
        /// </summary>
        public static float value => (float)Source.NextDouble();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public class Shader : Object { }

    public class Texture2D : Object
    {
        /// <summary>
        /// Width and height are ignored, unlike Unity, where the texture keeps them as its size.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        private readonly Dictionary<int, Texture2D> _textures = new Dictionary<int, Texture2D>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            _floats = new Dictionary<int, float>(source._floats);
            _textures = new Dictionary<int, Texture2D>(source._textures);
        }

        public Shader shader { get; set; }
        public void SetTexture(int nameID, Texture2D value) => _textures[nameID] = value;
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float v) ? v : 0f;
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public float pointSize;
        public float scale;
    }

    public struct GlyphMetrics
    {
        public float height;
    }

    public class Glyph
    {
        public GlyphMetrics metrics;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SDFAA }
}
