// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking) that the game runs on, which
// cannot be had here: objects with components, the calls the plug-in makes, and a player loop
// (StandIn.PlayerLoop) that runs one fixed step over every live object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;
        // False once destroyed; a component also once its object is.
        public static implicit operator bool(Object o) => o != null && !o.destroyed && (!(o is Component c) || c.gameObject);
        /// <summary>
        /// Takes effect at once in this stub, unlike Unity, which destroys the object only after
        /// the current frame's update.
        /// </summary>
        public static void Destroy(Object o)
        {
            o.destroyed = true;
            if (o is GameObject g) GameObject.live.Remove(g);
        }

        // A live copy: Awake runs on each of its components.
        public static GameObject Instantiate(GameObject original)
        {
            GameObject g = original.Copy(true);
            foreach (Component c in g.components.ToList()) c.Call("Awake");
            return g;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new();
        private static uint lastId;
        internal readonly List<Component> components = new();
        internal uint id;

        public GameObject(string name = "GameObject") : this(name, true) { }

        // Not live: a prefab, left out of the player loop until instantiated.
        internal GameObject(string name, bool isLive)
        {
            this.name = name;
            if (isLive) { id = ++lastId; live.Add(this); }
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => GetComponent<Transform>();
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            if (id != 0) c.Call("Awake");
            return c;
        }

        internal static GameObject Find(uint id) => live.FirstOrDefault(g => g.id == id);

        // Copies the object and its components; references between them point at the copy.
        internal GameObject Copy(bool isLive)
        {
            var g = new GameObject(name, isLive);
            g.components.Clear();
            var map = new Dictionary<Object, Object> { [this] = g };
            foreach (Component c in components) g.components.Add((Component)(map[c] = c.Clone()));
            foreach (Component c in g.components)
                for (Type t = c.GetType(); t != null; t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object n)) f.SetValue(c, n);
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool started;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal Component Clone() => (Component)MemberwiseClone();

        // Awake, Start and FixedUpdate are found by name, private ones too, as the engine does.
        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = Vector3.forward;
    }

    public class Collider : Component
    {
        public float radius = 1f;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// The size is ignored in this stub, unlike Unity, which allocates a texture of width by
        /// height.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Always gives an empty sprite in this stub, ignoring texture, rect and pivot, unlike
        /// Unity, which builds the sprite from that region of the texture.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new();
    }

    public struct Rect
    {
        /// <summary>
        /// Ignores its arguments in this stub, unlike Unity, which stores x, y, width and height.
        /// </summary>
        public Rect(float x, float y, float width, float height) { }
    }

    public struct Vector2
    {
        /// <summary>
        /// Ignores x and y in this stub, unlike Unity, which stores them.
        /// </summary>
        public Vector2(float x, float y) { }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        /// <summary>
        /// A zero vector gives 90 here, because its normalized form is zero, while Unity returns 0.
        /// </summary>
        public static float Angle(Vector3 a, Vector3 b) =>
            (float)(Math.Acos(Math.Max(-1f, Math.Min(1f, Dot(a.normalized, b.normalized)))) * 180.0 / Math.PI);

        // Turns a toward b by t of the angle between them; the length goes linearly.
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            float angle = Angle(a, b) * (float)Math.PI / 180f, length = a.magnitude + (b.magnitude - a.magnitude) * t;
            if (angle < 1e-4f || Math.PI - angle < 1e-4f) return (a + (b - a) * t).normalized * length;
            Vector3 u = a.normalized, v = b.normalized;
            return (u * (float)Math.Sin((1 - t) * angle) + v * (float)Math.Sin(t * angle)) / (float)Math.Sin(angle) * length;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class Time
    {
        /// <summary>
        /// A fixed 0.02 in this stub, unlike Unity, where fixedDeltaTime is a settable property
        /// with that default.
        /// </summary>
        public const float fixedDeltaTime = 0.02f;
    }

    public static class Random
    {
        private static readonly System.Random rng = new();
        /// <summary>
        /// Never returns 1 in this stub, because NextDouble excludes it, unlike Unity, whose
        /// Random.value includes 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
    }

    public enum QueryTriggerInteraction { Collide }

    public static class Physics
    {
        // Colliders of live objects whose sphere meets this one; layers are not modelled.
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction query) =>
            GameObject.live.SelectMany(g => g.GetComponents<Collider>())
                .Where(c => Vector3.Distance(c.transform.position, position) <= radius + c.radius).ToArray();
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // The stand-in is the host.
        public static bool active = true;
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new();
        private readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public void Write(byte v) => w.Write(v);
        public void Write(uint v) => w.Write(v);
        public void Write(Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        private readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }
        public byte ReadByte() => r.ReadByte();
        public uint ReadUInt32() => r.ReadUInt32();
        public Vector3 ReadVector3() => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}

namespace StandIn
{
    // Not an engine member: what the engine's player loop would do, one fixed step a call.
    public static class PlayerLoop
    {
        public static void Step()
        {
            foreach (UnityEngine.GameObject g in UnityEngine.GameObject.live.ToList())
                foreach (UnityEngine.Component c in g.components.ToList())
                {
                    if (!g || !c) continue;
                    if (!c.started) { c.started = true; c.Call("Start"); }
                    c.Call("FixedUpdate");
                }
        }
    }
}
