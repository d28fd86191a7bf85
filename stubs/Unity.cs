// Stand-in for the Unity engine (UnityEngine): objects, components, transforms, values, plain-data
// rendering, a flat-ground physics and the frame loop that the plug-in needs. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Engine.Clone(original, null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Engine.Wake(copy);
            return copy;
        }
        /// <summary>
        /// worldPositionStays is ignored: the copy keeps the original's local position under
        /// parent, which is what Unity does only when it is false.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            GameObject copy = Engine.Clone(original, parent);
            Engine.Wake(copy);
            return copy;
        }
        /// <summary>
        /// Destruction is immediate here, so the object tests false at once; Unity waits until
        /// after the current frame's update loop.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in g.components.ToArray()) Destroy(c);
                g.transform.SetParent(null, false);
                Engine.all.Remove(g);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b && b.awake) Engine.Call(b, "OnDestroy");
            }
            o.destroyed = true;
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Engine.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    /// <summary>The host's part of the engine: the frame loop, cloning and unloading a world.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new List<(MonoBehaviour, IEnumerator)>();
        internal static double clock;

        /// <summary>One frame: advances the clock, calls Update on active behaviours, resumes coroutines.</summary>
        public static void Step(float seconds)
        {
            clock += seconds;
            foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                if (b && b.awake) Call(b, "Update");
            foreach (var r in routines.ToArray())
                if (!r.owner || !r.routine.MoveNext()) routines.Remove(r);
        }
        /// <summary>Destroys every scene object, so a fresh world can start.</summary>
        public static void Unload()
        {
            foreach (GameObject g in all.Where(g => g.transform.parent == null).ToArray()) Object.Destroy(g);
            routines.Clear();
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            for (Type t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(b, null); return; }
            }
        }
        /// <summary>
        /// Only Awake, Update and OnDestroy are ever called here; Unity also calls OnEnable, Start
        /// and OnDisable.
        /// </summary>
        internal static void Wake(GameObject g)
        {
            if (!g.activeInHierarchy) return;
            foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>(false))
                if (!b.awake) { b.awake = true; Call(b, "Awake"); }
        }
        /// <summary>Copies the hierarchy: new components with their public fields copied, references
        /// inside the hierarchy pointed at their copies.</summary>
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>();
            GameObject copy = Copy(original, parent, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component source)
                    foreach (FieldInfo f in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    {
                        object value = f.GetValue(source);
                        // Every public field is copied by reference here, so a clone shares the
                        // original's lists, dictionaries and delegates, and private fields keep
                        // their initializers; Unity copies only serializable fields, private ones
                        // marked for it included, making new lists and arrays and leaving
                        // dictionaries and delegates as the new component's initializers set them.
                        f.SetValue(pair.Value, value != null && map.TryGetValue(value, out object mapped) ? mapped : value);
                    }
            return copy;
        }
        private static GameObject Copy(GameObject original, Transform parent, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
            map[original] = copy;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components)
            {
                Component clone = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.gameObject = copy;
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in original.transform.children) Copy(child.gameObject, copy.transform, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Engine.all.Add(this);
        }
        public void SetActive(bool value) { activeSelf = value; Engine.Wake(this); }
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour && activeInHierarchy) Engine.Wake(this);
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => (includeInactive || activeInHierarchy ? components.OfType<T>() : Enumerable.Empty<T>())
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
        internal bool awake;
        /// <summary>Runs the routine to its first yield, then one step a frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext()) Engine.routines.Add((this, routine));
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        public Vector3 position
        {
            // Parent rotation and scale are ignored here, so world position is the sum of the
            // local positions; Unity also rotates and scales by each parent.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        /// <summary>
        /// worldPositionStays is ignored: the local values stay, so the world position moves with
        /// the new parent; Unity keeps the world position when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
        /// <summary>
        /// Only direct children are matched by name here; Unity also takes a slash-separated path.
        /// </summary>
        public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    /// <summary>Plain data: the Euler angles it was made from.</summary>
    public struct Quaternion
    {
        public float x, y, z;
        public static Quaternion identity => new Quaternion();
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { x = x, y = y, z = z };
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0, 0, 0);
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Clamp01(float value) => Math.Clamp(value, 0, 1);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        public static float time => (float)Engine.clock;
        public static float unscaledTime => (float)Engine.clock;
        public static double realtimeSinceStartupAsDouble => Engine.clock;
    }

    public static class LayerMask
    {
        /// <summary>The stand-in has no layers: every mask holds all of them.</summary>
        public static int GetMask(params string[] layerNames) => ~0;
    }

    public struct RaycastHit { public Vector3 point; }
    public enum QueryTriggerInteraction { Ignore }
    public enum FindObjectsSortMode { None }

    /// <summary>The only terrain is a flat ground at y = 0.</summary>
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            float distance = direction.y < 0 ? origin.y / -direction.y : -1;
            hitInfo = new RaycastHit { point = origin + direction * distance };
            return distance >= 0 && distance <= maxDistance;
        }
        /// <summary>True when an active collider's position lies within the radius of the segment.</summary>
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Any(c =>
            {
                Vector3 axis = end - start, offset = c.transform.position - start;
                float t = Mathf.Clamp01((offset.x * axis.x + offset.y * axis.y + offset.z * axis.z) / axis.sqrMagnitude);
                return (start + axis * t - c.transform.position).sqrMagnitude <= radius * radius;
            });
    }

    public class Mesh : Object { public Bounds bounds; }
    public class Sprite : Object { }
    public class Shader : Object
    {
        private static readonly string[] builtIn = { "Standard", "Unlit/Color", "Sprites/Default" };
        public static Shader Find(string name) => builtIn.Contains(name) ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties;
        public Material(Shader shader) { properties = new Dictionary<string, object>(); }
        public Material(Material source) { name = source.name; properties = new Dictionary<string, object>(source.properties); }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        /// <summary>
        /// True only for a property set on this material, and GetColor then gives the default
        /// Color; Unity asks the shader, so a Standard material has _Color, with the shader's
        /// default, before anything sets it.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public Color GetColor(string name) => properties.TryGetValue(name, out object v) && v is Color c ? c : default;
        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        /// <summary>Nothing is rendered here, so shader keywords change nothing.</summary>
        public void DisableKeyword(string keyword) { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Renderer : Component
    {
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
    }
    public class MeshRenderer : Renderer { }
    public class LineRenderer : Renderer
    {
        public bool useWorldSpace = true;
        public float widthMultiplier = 1;
        public Vector3[] positions = new Vector3[0];
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }
    public class Collider : Component { }
    public class MeshCollider : Collider { public Mesh sharedMesh; }
    public class Rigidbody : Component { }
    public class Light : Component { public Color color; public float range = 10, intensity = 1; }

    namespace Rendering { public enum ShadowCastingMode { Off } }
}
