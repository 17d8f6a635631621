// Stand-in for the Unity engine, which can't run here: only the members that the plug-in, its cycle
// components, the example and the tests call, doing their work plainly in memory; nothing is drawn
// or heard. Two calls stand for what only the engine does: SceneManager.LoadScene(path) reads a
// scene in the stand-in's text format (SceneManager.Build), and PlayerLoop.RunFrame runs a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;
using Numerics = System.Numerics;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, Object does not overload ==, so a destroyed object still compares unequal to
    /// null and its members stay usable; code that tests a destroyed reference against null sees it
    /// as alive here.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum AudioRolloffMode { Linear }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }
    public enum ParticleSystemSimulationSpace { World }
    public enum ParticleSystemShapeType { Box }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Stretch }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float sqrMagnitude => Dot(this, this);
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        // As in Unity, a vector too short to have a direction normalizes to zero.
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 normal) => vector - normal * (Dot(vector, normal) / Dot(normal, normal));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    // Unity's rotations have the same components as System.Numerics' and compose the same way.
    public struct Quaternion
    {
        private Numerics.Quaternion _value;

        private Quaternion(Numerics.Quaternion value)
        {
            _value = value;
        }

        public static Quaternion identity => new Quaternion(Numerics.Quaternion.Identity);

        // Unity turns about z, then x, then y: roll, pitch, then yaw.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(Numerics.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 z = forward.normalized;
            Vector3 x = Vector3.Cross(upwards, z).normalized;
            Vector3 y = Vector3.Cross(z, x);
            // Each row is where the rotation takes one axis.
            return new Quaternion(Numerics.Quaternion.CreateFromRotationMatrix(new Numerics.Matrix4x4(
                x.x, x.y, x.z, 0f, y.x, y.y, y.z, 0f, z.x, z.y, z.z, 0f, 0f, 0f, 0f, 1f)));
        }

        public static Quaternion Inverse(Quaternion rotation) => new Quaternion(Numerics.Quaternion.Inverse(rotation._value));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a._value * b._value);

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Numerics.Vector3 turned = Numerics.Vector3.Transform(new Numerics.Vector3(point.x, point.y, point.z), rotation._value);
            return new Vector3(turned.X, turned.Y, turned.Z);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 low = Vector3.Min(min, bounds.min);
            Vector3 high = Vector3.Max(max, bounds.max);
            center = (low + high) * 0.5f;
            size = high - low;
        }
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Unlike Unity's Instantiate, the copy's components get no Awake call, and each is a
        /// MemberwiseClone, so a clone's reference-type fields point to the same objects as the
        /// original's instead of being remapped into the copy.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            GameObject copy = Copy(original, null);
            copy.name = original.name + "(Clone)";
            // The copy starts as a root, where local and world coincide.
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            return copy;
        }

        // A deep copy: each component is cloned onto the new object, then each child is copied under it.
        private static GameObject Copy(GameObject original, Transform parent)
        {
            GameObject copy = new GameObject(original.name);
            copy._components.Clear();
            foreach (Component component in original._components)
            {
                Component clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                if (clone is Transform transform)
                {
                    transform.parent = null;
                    transform._children = new List<Transform>();
                }
                if (clone is MonoBehaviour behaviour) behaviour._started = false;
                copy._components.Add(clone);
            }
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Transform child in original.transform) Copy(child.gameObject, copy.transform);
            return copy;
        }

        /// <summary>
        /// Destruction happens within the call here, whereas Unity defers it until after the
        /// current Update loop; OnDestroy is sent at once, and a Transform passed in is simply
        /// dropped from its object, where Unity refuses to destroy a Transform.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject gameObject)
            {
                gameObject.transform.Detach();
                foreach (MonoBehaviour behaviour in gameObject.GetComponentsInChildren<MonoBehaviour>(true))
                    PlayerLoop.Send(behaviour, "OnDestroy");
            }
            else if (obj is Component component)
            {
                component.gameObject._components.Remove(component);
                if (component is MonoBehaviour) PlayerLoop.Send(component, "OnDestroy");
            }
        }

        /// <summary>
        /// Only a GameObject is accepted: a component throws InvalidCastException here, whereas
        /// Unity keeps the component's object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => SceneManager._kept.Add((GameObject)target);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Component =>
            SceneManager._roots.ToArray().SelectMany(root => root.GetComponentsInChildren<T>(true)).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            // As in Unity, a new object stands at the root of the scene.
            SceneManager._roots.Add(this);
        }

        public Transform transform => (Transform)_components[0];

        // Valid while the object's root is in the scene: not for a bundle's assets, nor once destroyed.
        public Scene scene
        {
            get
            {
                Transform root = transform;
                while (root.parent != null) root = root.parent;
                return new Scene(SceneManager._roots.Contains(root.gameObject));
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            _components.Add(component);
            // A particle system comes with its renderer, as in Unity.
            if (component is ParticleSystem) AddComponent<ParticleSystemRenderer>();
            PlayerLoop.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // This object's components, then its children's, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            GetComponents<T>().Concat(transform._children.SelectMany(child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled only changes the flag, with no OnEnable or OnDisable sent as Unity does;
        /// PlayerLoop still skips a disabled behaviour's Start and Update.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _started;
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal List<Transform> _children = new List<Transform>();

        public Transform parent { get; internal set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localRotation * Vector3.Scale(localScale, point) + localPosition;
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = parent == null ? point : parent.InverseTransformPoint(point);
            Vector3 turned = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(turned.x / localScale.x, turned.y / localScale.y, turned.z / localScale.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Detach();
            this.parent = parent;
            if (parent != null) parent._children.Add(this);
            else SceneManager._roots.Add(gameObject);
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        // Takes the object out of its parent's children, or, for a root, out of the scene.
        internal void Detach()
        {
            if (parent != null) parent._children.Remove(this);
            else SceneManager._roots.Remove(gameObject);
            parent = null;
        }

        // Takes a slash-separated path of child names.
        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string name in path.Split('/'))
            {
                found = found._children.FirstOrDefault(child => child.name == name);
                if (found == null) break;
            }
            return found;
        }

        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    }

    public class Renderer : Behaviour
    {
        private Material[] _materials = new Material[0];

        public Bounds localBounds { get; set; }

        // The world axis-aligned box around the eight corners of localBounds.
        public Bounds bounds
        {
            get
            {
                Bounds world = new Bounds(transform.TransformPoint(localBounds.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 side = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                    world.Encapsulate(new Bounds(transform.TransformPoint(localBounds.center + Vector3.Scale(side, localBounds.extents)), Vector3.zero));
                }
                return world;
            }
        }

        public Material sharedMaterial
        {
            get => _materials.FirstOrDefault();
            set => _materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class Collider : Behaviour
    {
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// Any Camera counts here, the first found, enabled or not, whereas Unity's Camera.main
        /// takes the first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class Shader : Object
    {
        // The two shaders the game ships, one instance each.
        private static readonly Shader[] _shipped =
        {
            new Shader { name = "Universal Render Pipeline/Lit" },
            new Shader { name = "Universal Render Pipeline/Particles/Unlit" },
        };

        /// <summary>
        /// Only the two shipped names are found; any other name gives null here, even for a shader
        /// that Unity would find.
        /// </summary>
        public static Shader Find(string name) => _shipped.FirstOrDefault(shader => shader.name == name);
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> _properties = new Dictionary<string, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }
        public int renderQueue { get; set; }
        /// <summary>
        /// HasProperty is true only for a name already set on this material, whereas Unity answers
        /// from the shader's properties; GetColor and GetTexture throw KeyNotFoundException for a
        /// name never set.
        /// </summary>
        public bool HasProperty(string name) => _properties.ContainsKey(name);
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetInt(string name, int value) => _properties[name] = value;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public Color GetColor(string name) => (Color)_properties[name];
        public Texture GetTexture(string name) => (Texture)_properties[name];
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => colors.CopyTo(_pixels, 0);

        // The pixels stay in memory: there is no graphics card to send them to.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }
    }

    public sealed class AudioClip : Object
    {
        private float[] _samples;
        private int _channels;
        private int _frequency;

        public float length => (float)_samples.Length / _channels / _frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, _samples = new float[lengthSamples * channels], _channels = channels, _frequency = frequency };

        public bool SetData(float[] data, int offsetSamples)
        {
            data.CopyTo(_samples, offsetSamples * _channels);
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        public bool playOnAwake;
        public float spatialBlend;
        public AudioRolloffMode rolloffMode;
        public float minDistance;
        public float maxDistance;
        public float volume;

        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play and Stop only flip the flag: no clip is needed, and isPlaying stays true after a
        /// clip that does not loop would have ended in Unity.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
    }

    public sealed class ParticleSystem : Component
    {
        public sealed class MainModule
        {
            public bool playOnAwake;
            public bool loop;
            public ParticleSystemSimulationSpace simulationSpace;
            public MinMaxCurve startLifetime;
            public MinMaxCurve startSpeed;
            public MinMaxCurve startSize;
            public MinMaxGradient startColor;
            public int maxParticles;
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime;
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public Vector3 scale;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play and Stop act on this system only, unlike Unity's, which by default also act on
        /// child systems; Stop ignores both of its arguments and clears nothing.
        /// </summary>
        public void Play() => isPlaying = true;

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting) =>
            isPlaying = false;
    }

    // Its local bounds stay empty: particles have no mesh to measure.
    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public float lengthScale;
        public float velocityScale;
    }

    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
    }

    public sealed class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; internal set; } = new AnimationClip[0];
    }

    public sealed class AnimationClip : Object
    {
        // Each curve turns one child about its local x axis, from one key at the start to one at the end.
        internal readonly List<(string path, float fromX, float toX)> _curves = new List<(string, float, float)>();

        public float length { get; internal set; }

        public void SampleAnimation(GameObject go, float time)
        {
            foreach ((string path, float fromX, float toX) in _curves)
            {
                Transform child = go.transform.Find(path);
                if (child != null) child.localRotation = Quaternion.Euler(Mathf.Lerp(fromX, toX, time / length), 0f, 0f);
            }
        }
    }

    public sealed class AssetBundle : Object
    {
        private GameObject[] _assets;

        public static AssetBundle LoadFromFile(string path)
        {
            try
            {
                GameObject[] roots = SceneManager.Build(File.ReadAllLines(path));
                // Assets belong to no scene.
                foreach (GameObject root in roots) SceneManager._roots.Remove(root);
                return new AssetBundle { _assets = roots };
            }
            catch (IOException)
            {
                return null;
            }
        }

        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
    }

    // Stand-in only: the frame that Unity's player loop runs by itself.
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour behaviour in Live())
            {
                if (behaviour._started) continue;
                behaviour._started = true;
                Send(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Live()) Send(behaviour, "Update");
        }

        // Taken before the calls, each checked just before its own, as a call may add or destroy others.
        private static IEnumerable<MonoBehaviour> Live() =>
            Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).Where(behaviour => behaviour.enabled && behaviour.gameObject.scene.IsValid());

        // Unity calls these messages whatever their access, declared on the class or a base.
        internal static void Send(object target, string message)
        {
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(target, null);
                return;
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum RenderQueue { Transparent = 3000 }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid)
        {
            _valid = valid;
        }

        public bool IsValid() => _valid;
        /// <summary>
        /// Every root is returned, DontDestroyOnLoad objects included; Unity keeps those in a
        /// separate scene, while here gameObject.scene is valid for them as well.
        /// </summary>
        public GameObject[] GetRootGameObjects() => SceneManager._roots.ToArray();
    }

    public static class SceneManager
    {
        internal static readonly List<GameObject> _roots = new List<GameObject>();
        internal static readonly HashSet<GameObject> _kept = new HashSet<GameObject>();

        /// <summary>
        /// Always valid and the same for every object, as there is only one scene here.
        /// </summary>
        public static Scene GetActiveScene() => new Scene(true);

        // Stand-in only: Unity loads a built scene; this one reads a file in the stand-in's format.
        public static void LoadScene(string path)
        {
            // The load happens within the call, whereas Unity completes a LoadScene in the next
            // frame; kept roots survive, and all others are destroyed at once.
            foreach (GameObject root in _roots.Except(_kept).ToArray()) Object.Destroy(root);
            Build(File.ReadAllLines(path));
        }

        // One object a line, parents first, '#' starting a comment:
        // "<path> [at X Y Z] [turn X Y Z] [box X Y Z] [<ComponentType> ...]" or
        // "<path> clip <ClipName> <Length> <childPath> <fromX> <toX>". Returns the roots it made.
        internal static GameObject[] Build(string[] lines)
        {
            List<GameObject> roots = new List<GameObject>();
            foreach (string line in lines)
            {
                string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                Transform target = null;
                foreach (string name in words[0].Split('/'))
                {
                    Transform next = target == null ? roots.FirstOrDefault(root => root.name == name)?.transform : target.Find(name);
                    if (next == null)
                    {
                        next = new GameObject(name).transform;
                        if (target == null) roots.Add(next.gameObject);
                        else next.SetParent(target, false);
                    }
                    target = next;
                }
                for (int index = 1; index < words.Length; index++)
                {
                    switch (words[index])
                    {
                        case "at":
                            target.localPosition = ReadVector(words, ref index);
                            break;
                        case "turn":
                            Vector3 angles = ReadVector(words, ref index);
                            target.localRotation = Quaternion.Euler(angles.x, angles.y, angles.z);
                            break;
                        case "box":
                            target.gameObject.AddComponent<MeshRenderer>().localBounds = new Bounds(Vector3.zero, ReadVector(words, ref index));
                            break;
                        case "clip":
                            AddClip(target.gameObject, words[index + 1], Number(words[index + 2]), words[index + 3], Number(words[index + 4]), Number(words[index + 5]));
                            index += 5;
                            break;
                        default:
                            target.gameObject.AddComponent(ComponentType(words[index]));
                            break;
                    }
                }
            }
            return roots.ToArray();
        }

        private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

        private static Vector3 ReadVector(string[] words, ref int index)
        {
            index += 3;
            return new Vector3(Number(words[index - 2]), Number(words[index - 1]), Number(words[index]));
        }

        private static void AddClip(GameObject owner, string clipName, float length, string childPath, float fromX, float toX)
        {
            Animator animator = owner.GetComponent<Animator>() ?? owner.AddComponent<Animator>();
            RuntimeAnimatorController controller = animator.runtimeAnimatorController ?? (animator.runtimeAnimatorController = new RuntimeAnimatorController());
            AnimationClip clip = controller.animationClips.FirstOrDefault(existing => existing.name == clipName);
            if (clip == null)
            {
                clip = new AnimationClip { name = clipName, length = length };
                controller.animationClips = controller.animationClips.Append(clip).ToArray();
            }
            clip._curves.Add((childPath, fromX, toX));
        }

        // A component class of that name, from the stand-in or an assembly built on it.
        private static Type ComponentType(string name)
        {
            string stand = typeof(Component).Assembly.GetName().Name;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic && (assembly == typeof(Component).Assembly || assembly.GetReferencedAssemblies().Any(reference => reference.Name == stand)))
                .SelectMany(assembly => assembly.GetTypes())
                .First(type => type.Name == name && type.IsSubclassOf(typeof(Component)));
        }
    }
}
