// Stand-in for the Unity engine (not Unity): objects, components, transforms with real math,
// and PlayerLoop.Step, one frame of the engine (time, collision messages, Update, coroutines).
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
        public virtual string name { get; set; } = "";

        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (!a && !b) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        // only GameObjects are instantiated by the mod: a deep copy with children and components
        public static T Instantiate<T>(T original) where T : Object => (T)(Object)((GameObject)(Object)original).Clone(null);
        /// <summary>
        /// Destroys at once and sends no OnDisable or OnDestroy; Unity defers destruction until
        /// after the current Update loop and sends both.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) obj.Kill(); }
        internal virtual void Kill() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public int layer;
        public bool activeSelf = true;

        public GameObject(string name = "New Game Object") : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = Attach(new Transform());
            if (inScene) scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, and the object's coroutines
        /// keep running, whereas Unity stops them.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            // Awake is sent even on an inactive object and OnEnable never; Unity waits until the
            // object is active and then sends both.
            PlayerLoop.Send(component, "Awake");
            return component;
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => Hierarchy().Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        internal IEnumerable<GameObject> Hierarchy() => new[] { this }.Concat(transform.children.SelectMany(c => c.gameObject.Hierarchy()));

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(parent == null ? name + "(Clone)" : name) { tag = tag, layer = layer, activeSelf = activeSelf };
            copy.transform.SetParent(parent, false);
            copy.transform.SetLocalPositionAndRotation(transform.localPosition, transform.localRotation);
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components.Where(c => !(c is Transform)))
                copy.Attach(c.Copy());
            foreach (Transform child in transform)
                child.gameObject.Clone(copy.transform);
            foreach (Component c in copy.components)
                PlayerLoop.Send(c, "Awake");
            return copy;
        }

        internal override void Kill()
        {
            base.Kill();
            foreach (Transform child in transform)
                child.gameObject.Kill();
            foreach (Component c in components.ToList())
                c.Kill();
            transform.SetParent(null, false);
            scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        /// <summary>
        /// Copies every field as is, so a reference into the copied hierarchy still points at the
        /// original; Unity remaps such references to the clone.
        /// </summary>
        internal virtual Component Copy() => (Component)MemberwiseClone();

        internal override void Kill()
        {
            base.Kill();
            gameObject.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class Coroutine { }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => PlayerLoop.Start(this, routine);
    }

    public class Transform : Component, IEnumerable
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            if (ReferenceEquals(p, parentTransform)) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            localScale = p == null ? scale : Vector3.Scale(scale, Vector3.Inverse(p.lossyScale));
        }

        internal Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parent == null ? p : parent.InverseTransformPoint(p);
            return Vector3.Scale(Quaternion.Inverse(localRotation) * (inParent - localPosition), Vector3.Inverse(localScale));
        }

        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r)
        {
            localPosition = p;
            localRotation = r;
        }

        /// <summary>
        /// Matches a direct child's name only; Unity also accepts a path such as "a/b".
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Mathf
    {
        public static float Floor(float f) => (float)Math.Floor(f);
    }

    public static class LayerMask
    {
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string layerName) => Array.IndexOf(builtIn, layerName);
    }

    // The engine's player loop, stepped by the host: physics messages, Update, then coroutines.
    public static class PlayerLoop
    {
        class Routine { public MonoBehaviour owner; public IEnumerator body; public float until; public int frame; }
        static readonly List<Routine> routines = new List<Routine>();
        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();
        static int frame;

        public static void Reset()
        {
            GameObject.scene.Clear();
            routines.Clear();
            touching.Clear();
            Time.time = 0;
        }

        public static void Step(float deltaTime = 0.1f)
        {
            frame++;
            Time.time += deltaTime;
            Physics();
            // Start and LateUpdate are never sent; Unity sends Start once before a script's first
            // Update.
            foreach (MonoBehaviour b in Active().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList())
                if (b && b.enabled && b.gameObject.activeInHierarchy) Send(b, "Update");
            foreach (Routine r in routines.ToList())
                if (!r.owner) routines.Remove(r);
                else if (r.frame < frame && Time.time >= r.until) Resume(r);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator body)
        {
            var r = new Routine { owner = owner, body = body };
            routines.Add(r);
            Resume(r);
            return new Coroutine();
        }

        static void Resume(Routine r)
        {
            r.frame = frame;
            // Any yield other than WaitForSeconds waits one frame; Unity waits for a yielded
            // Coroutine or IEnumerator to finish.
            if (!r.body.MoveNext()) routines.Remove(r);
            else r.until = r.body.Current is WaitForSeconds w ? Time.time + w.seconds : 0;
        }

        static IEnumerable<GameObject> Active() => GameObject.scene.Where(g => g.activeInHierarchy);

        // a pair of enabled colliders, one with a Rigidbody, whose world boxes overlap
        static void Physics()
        {
            // Unity tests the colliders' actual shapes in fixed-rate physics steps, not world
            // boxes once a frame.
            var colliders = Active().SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled)
                .Select(c => (collider: c, box: c.bounds, body: c.GetComponent<Rigidbody>() != null)).ToList();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Count; i++)
                for (int j = i + 1; j < colliders.Count; j++)
                {
                    var (a, b) = (colliders[i], colliders[j]);
                    if ((a.body || b.body) && a.box.Intersects(b.box))
                        now.Add((a.collider, b.collider));
                }
            foreach (var pair in now)
            {
                if (!touching.Contains(pair)) Both(pair, "OnCollisionEnter");
                Both(pair, "OnCollisionStay");
            }
            foreach (var pair in touching)
                if (!now.Contains(pair) && pair.Item1 && pair.Item2) Both(pair, "OnCollisionExit");
            touching = now;
        }

        static void Both((Collider a, Collider b) pair, string message)
        {
            foreach (var (self, other) in new[] { (pair.a, pair.b), (pair.b, pair.a) })
                foreach (MonoBehaviour m in self.gameObject.components.OfType<MonoBehaviour>().ToList())
                    Send(m, message, new Collision(other));
        }

        internal static void Send(Component target, string message, params object[] args)
        {
            MethodInfo method = target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            method?.Invoke(target, method.GetParameters().Length == 0 ? null : args);
        }
    }
}
