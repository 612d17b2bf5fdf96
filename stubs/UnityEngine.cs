/*
 * Stand-in for the Unity engine, which does not run here. It is not Unity: it carries the part of
 * the engine's object model that the plug-in and the game's stand-ins use, on plain .NET. Objects
 * that read as null once destroyed; GameObjects, components and their hierarchy; Awake, OnEnable,
 * Start, Update, LateUpdate, OnDisable and OnDestroy sent as Unity sends them; Instantiate's copy;
 * Destroy; a frame that the host runs (PlayerLoop); the maths types; and an AssetBundle that reads
 * the plain text placeholder standing in for the missing art bundles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a ? a : null, b ? b : null);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays = false)
        {
            var copy = Copy(original, parent);
            if (worldPositionStays) copy.transform.position = original.transform.position;
            copy.Refresh();
            return copy;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // The rotation argument is ignored, unlike Unity, which gives the copy that rotation.
            var copy = Copy(original, null);
            copy.transform.position = position;
            copy.Refresh();
            return copy;
        }

        // The whole hierarchy is built before any field is copied, so references into it can be
        // pointed at the copies.
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var copy = CopyTree(original, parent, map);
            copy.name = original.name + "(Clone)";
            foreach (var pair in map.ToArray())
            {
                if (pair.Key is Component from and not Transform) CopyFields(from, pair.Value, map);
            }
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Transform parent, Dictionary<object, object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer, selfActive = original.activeSelf };
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localScale = original.transform.localScale;
            copy.transform.SetParent(parent, false);
            foreach (var component in original.components.Where(c => c is not Transform))
            {
                map[component] = copy.Attach((Component)RuntimeHelpers.GetUninitializedObject(component.GetType()));
            }
            foreach (var child in original.transform.children) CopyTree(child.gameObject, copy.transform, map);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            // Every instance field is copied, private and non-serialized ones too, into an object
            // made without running its constructor; Unity copies only serialized fields onto a
            // constructed object, so other fields there keep their initial values.
            for (var type = from.GetType(); type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                     BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    field.SetValue(to, CopyValue(field.GetValue(from), map));
                }
            }
        }

        // Objects outside the copied hierarchy stay shared; lists, arrays and [Serializable]
        // classes are copied.
        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (var i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
                case null or string or Delegate:
                    return value;
            }
            // An object whose class lacks [Serializable] is shared between original and copy here,
            // whereas Unity does not serialize such a field and the copy keeps its own initial
            // value.
            if (!value.GetType().IsClass || !value.GetType().IsDefined(typeof(SerializableAttribute), false)) return value;
            var copy = RuntimeHelpers.GetUninitializedObject(value.GetType());
            CopyFields(value, copy, map);
            return copy;
        }

        // Acts at once: OnDisable, then OnDestroy, then the object and its children read as null.
        public static void Destroy(Object obj)
        {
            // Unlike Unity, where the object lasts until the end of the current frame, all of this
            // is done before Destroy returns.
            if (!obj) return;
            var components = obj switch
            {
                GameObject go => go.GetComponentsInChildren<Component>(true),
                Component component => new[] { component },
                _ => Array.Empty<Component>()
            };
            foreach (var component in components) component.dying = true;
            foreach (var component in components) component.Sync();
            foreach (var component in components.Where(c => c.awoken)) component.Send("OnDestroy");
            foreach (var component in components)
            {
                component.destroyed = true;
                component.gameObject.destroyed |= obj is GameObject;
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
            if (obj is GameObject root) root.transform.SetParent(null, false);
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        // There are no scene loads, so nothing needs keeping.
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Only components are searched, so asking for GameObject or any other non-component type
        /// gives an empty array here, unlike Unity.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Component.All.Where(c => c.live && !c.destroyed).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool selfActive = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = Attach(new Transform());
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            selfActive = value;
            Refresh();
        }

        internal void Refresh()
        {
            foreach (var component in GetComponentsInChildren<Component>(true)) component.Sync();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            component.Sync();
            return component;
        }

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            Component.All.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> All = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool awoken, started, live, dying;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Awake once the object is first active in its hierarchy, then OnEnable and OnDisable as
        // that and the enabled flag change.
        internal void Sync()
        {
            if (!dying && !awoken && gameObject.activeInHierarchy)
            {
                awoken = true;
                Send("Awake");
            }
            var shouldLive = !dying && awoken && gameObject.activeInHierarchy && (this is not Behaviour b || b.enabled);
            if (shouldLive == live) return;
            live = shouldLive;
            Send(shouldLive ? "OnEnable" : "OnDisable");
        }

        internal void Send(string message)
        {
            if (this is not MonoBehaviour) return;
            if (!Messages.TryGetValue((GetType(), message), out var method))
            {
                for (var type = GetType(); method == null && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                                     BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                Messages[(GetType(), message)] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception thrown by a message and goes on.
                Console.WriteLine($"{GetType().Name}.{message}: {e.InnerException}");
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                Sync();
            }
        }
    }

    public class MonoBehaviour : Behaviour { }

    /// <summary>Stand-in only: the host runs the game's frames through this.</summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Component.All.RemoveAll(c => c.destroyed);
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Pass("Start");
            Pass("Update");
            // Objects made during Update start before LateUpdate.
            Pass("Start");
            Pass("LateUpdate");
        }

        private static void Pass(string message)
        {
            foreach (var component in Component.All.ToArray())
            {
                if (!component.live || component.destroyed || component.started != (message != "Start")) continue;
                component.started = true;
                component.Send(message);
            }
        }

        /// <summary>The application quits: every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (var component in Component.All.ToArray())
            {
                if (component is Transform { parent: null } root && root) Object.Destroy(root.gameObject);
            }
        }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        /// <summary>
        /// localRotation is never applied, here or in InverseTransformPoint and position, so a
        /// rotated parent moves nothing, unlike Unity, which rotates the point.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 offset = point - position, scale = lossyScale;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            var world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            gameObject.Refresh();
        }

        /// <summary>
        /// Only a direct child with exactly that name matches; Unity also takes a path of names
        /// joined by '/'.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is not null; t = t.parent)
            {
                if (t == other) return true;
            }
            return false;
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value }.Concat(sharedMaterials.Skip(1)).ToArray();
        }
    }

    public class MeshRenderer : Renderer { }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// A collider without an override, such as SphereCollider, gives a zero-size box at the
        /// transform's position here, whereas Unity gives the world-space box that its shape
        /// covers.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class SphereCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }

    public class Rigidbody : Component { }

    public class LODGroup : Component { }

    public class Mesh : Object
    {
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always makes a new shader of that name, unlike Unity, which gives null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string shaderName) => new Shader { name = shaderName };
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) => rect = new Rect(0, 0, width, height);
        internal Rect rect { get; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colours = new Dictionary<string, Color>();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            _colours = new Dictionary<string, Color>(source._colours);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        /// <summary>
        /// True only for colours set through SetColor or copied from another material; Unity
        /// answers from the properties that the shader declares.
        /// </summary>
        public bool HasProperty(string property) => _colours.ContainsKey(property);
        public Color GetColor(string property) => _colours.GetValueOrDefault(property);
        public void SetColor(string property, Color colour) => _colours[property] = colour;
        // Nothing is drawn here, so shader keywords change nothing.
        public void DisableKeyword(string keyword) { }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => default;
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public static Quaternion identity => default;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 center { get; }
        public Vector3 size { get; }
        public Vector3 extents => size * 0.5f;
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; }
        public float y { get; }
        public float width { get; }
        public float height { get; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black => new Color(0, 0, 0);
        public static Color operator *(Color c, float d) => new Color(c.r * d, c.g * d, c.b * d, c.a * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        /// <summary>
        /// Math.Clamp throws ArgumentException when min is greater than max, whereas Unity's
        /// Mathf.Clamp never throws.
        /// </summary>
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        // Unity rounds halves to even.
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct LayerMask
    {
        // The game's layer names, by number.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character",
            "piece", "terrain", "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid"
        };

        public int value;
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13,
        WindowsServer = 41,
        LinuxServer = 43
    }

    public static class Application
    {
        public static RuntimePlatform platform =>
            OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer
            : RuntimePlatform.LinuxPlayer;
    }

    public static class SystemInfo
    {
        // No graphics device runs here.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    /// <summary>
    /// Reads the plain text placeholder that stands in for a built art bundle: a header line, then
    /// lines of a word and its values, which give the assets' paths, names and sizes. Bytes that
    /// are not such a text load as null, as Unity gives for an unreadable bundle.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private const string Header = "asset bundle placeholder";
        private Dictionary<string, string[]> _entries;

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var lines = Encoding.UTF8.GetString(binary).Split('\n').Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith('#')).ToArray();
            if (lines.Length == 0 || lines[0] != Header) return null;
            return new AssetBundle { _entries = lines.Skip(1).Select(l => l.Split(' ')).ToDictionary(p => p[0], p => p[1..]) };
        }

        public T LoadAsset<T>(string path) where T : Object
        {
            // Each call builds a new model as an active object in the scene, so FindObjectsOfType
            // finds its components, whereas Unity returns the same asset, which is not in the
            // scene. Only the one prefab path and the one icon path are served, and a placeholder
            // without a prefab or icon line throws KeyNotFoundException here.
            string[] prefab = _entries["prefab"], icon = _entries["icon"];
            if (typeof(T) == typeof(GameObject) && prefab[0] == path) return (T)(Object)BuildModel(prefab[1]);
            if (typeof(T) != typeof(Sprite) || icon[0] != path) return null;
            var texture = new Texture2D(int.Parse(icon[2]), int.Parse(icon[3])) { name = icon[1] };
            return (T)(Object)new Sprite { name = icon[1], texture = texture, rect = texture.rect };
        }

        // One mesh with one material over a blank texture, and a solid child box from the ground up.
        private GameObject BuildModel(string modelName)
        {
            float Number(string key, int i) => float.Parse(_entries[key][i], CultureInfo.InvariantCulture);
            var size = new Vector3(Number("box", 0), Number("box", 1), Number("box", 2));
            var centre = new Vector3(0, size.y * 0.5f, 0);
            var model = new GameObject(modelName);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                name = _entries["mesh"][0], vertexCount = (int)Number("mesh", 1), bounds = new Bounds(centre, size)
            };
            model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find(_entries["material"][1]))
            {
                name = _entries["material"][0],
                mainTexture = new Texture2D((int)Number("texture", 0), (int)Number("texture", 1))
            };
            var box = new GameObject("Collider").AddComponent<BoxCollider>();
            box.transform.SetParent(model.transform, false);
            box.center = centre;
            box.size = size;
            return model;
        }

        /// <summary>
        /// The argument is ignored and only the bundle itself reads as null, whereas Unity, given
        /// true, also destroys the assets loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => destroyed = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Null = 4
    }
}
