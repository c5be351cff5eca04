// Stand-in for the Unity engine (not Unity): the object model — objects, game objects, components,
// behaviours and transforms — with the MonoBehaviour messages and coroutines driven by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName;
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        /// <summary>
        /// Uses the short type name, while Unity's ToString prints the full name, as in "Main
        /// Camera (UnityEngine.Camera)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";

        /// <summary>Destroys the object at the end of the frame.</summary>
        public static void Destroy(Object obj) => EngineLoop.DestroyLater(obj);

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        /// <summary>Clones the game object tree of the original, with its components and their serialized fields.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            var source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(source, null, map);
            foreach (var pair in map.ToList())
            {
                if (pair.Key is Component from && !(from is Transform))
                    SerializedData.CopySerializedFields(from, (Component)pair.Value, map);
            }
            clone.name = source.name + "(Clone)";
            clone.SetActive(source.activeSelf);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var types = source.components.Where(c => !c.destroyed && !(c is Transform)).Select(c => c.GetType()).ToArray();
            var clone = new GameObject(source.name, source.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            clone.SetActive(false);
            clone.layer = source.layer;
            clone.transform.parent = parent;
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            map[source] = clone;
            map[source.transform] = clone.transform;
            foreach (var type in types)
            {
                var original = source.components.First(c => c.GetType() == type && !map.ContainsKey(c));
                map[original] = clone.GetComponents(type).FirstOrDefault(c => !map.ContainsValue(c)) ?? clone.AddComponent(type);
            }
            foreach (Transform child in source.transform)
                CloneTree(child.gameObject, clone.transform, map).SetActive(child.gameObject.activeSelf);
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        /// <summary>Active and enabled objects of the loaded scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
                return EngineLoop.SceneObjects.Where(o => o.activeInHierarchy).OfType<T>().ToArray();
            return EngineLoop.SceneObjects.Where(o => o.activeInHierarchy)
                .SelectMany(o => o.components)
                .Where(c => !c.destroyed && (!(c is Behaviour b) || b.enabled))
                .OfType<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool isAsset;
        private bool active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components) : this(name, false, components) { }

        internal GameObject(string name, bool isAsset, params Type[] components)
        {
            this.name = name;
            this.isAsset = isAsset;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            this.components.Add(transform);
            EngineLoop.Register(this);
            foreach (var type in components.Where(t => t != typeof(RectTransform)))
                AddComponent(type);
        }

        public Transform transform { get; private set; }

        /// <summary>
        /// Takes any int, while Unity accepts only layers 0 to 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => active;

        public bool activeInHierarchy =>
            active && !destroyed && !isAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == active) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) EngineLoop.ActivationChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform))
            {
                if (!(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            foreach (var required in type.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponents(required.m_Type0).Length == 0) AddComponent(required.m_Type0);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour) EngineLoop.Added(behaviour);
            return component;
        }

        private void ReplaceTransform(Transform replacement)
        {
            var old = transform;
            replacement.gameObject = this;
            replacement.localPosition = old.localPosition;
            replacement.localRotation = old.localRotation;
            replacement.localScale = old.localScale;
            replacement.parentTransform = old.parentTransform;
            if (old.parentTransform != null)
                old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = replacement;
            foreach (var child in old.children)
            {
                child.parentTransform = replacement;
                replacement.children.Add(child);
            }
            components[components.IndexOf(old)] = replacement;
            transform = replacement;
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        internal Component[] GetComponents(Type type) => components.Where(c => !c.destroyed && type.IsInstanceOfType(c)).ToArray();

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>The components on this object and its descendants that are active in the hierarchy.</summary>
        public T[] GetComponentsInChildren<T>() =>
            transform.SelfAndDescendants().Where(t => t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.components).Where(c => !c.destroyed).OfType<T>().ToArray();

        /// <summary>The first component of the type on this object or one of its ancestors.</summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken;
        internal bool started;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (value == isEnabled) return;
                isEnabled = value;
                if (awoken && gameObject.activeInHierarchy) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine up to its first yield at once; the loop resumes it later.</summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null) routine.done = true;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal object waitFor;
        internal double resumeAt;
        internal int resumeFrame;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Setting the parent keeps the world position, rotation and scale.</summary>
        public Transform parent
        {
            get => parentTransform;
            // No check stops a transform from becoming its own parent or the child of one of its
            // descendants, which Unity refuses with an error; here such a cycle sends the position
            // and scale lookups into endless recursion.
            set
            {
                var position = this.position;
                var rotation = this.rotation;
                var scale = LossyScale;
                bool wasActive = gameObject.activeInHierarchy;
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
                this.position = position;
                this.rotation = rotation;
                var parentScale = value?.LossyScale ?? Vector3.one;
                localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
                if (wasActive != gameObject.activeInHierarchy) EngineLoop.ActivationChanged(gameObject, !wasActive);
            }
        }

        internal Vector3 LossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.LossyScale, localScale);

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var local = Matrix4x4.InverseTRS(localPosition, localRotation, localScale);
                return parentTransform == null ? local : local * parentTransform.worldToLocalMatrix;
            }
        }

        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint(point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        /// <summary>Finds a descendant by a path of names such as "A/B", inactive ones included.</summary>
        public Transform Find(string path)
        {
            var current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        /// <summary>
        /// Enumerates a copy of the children, so reparenting children inside a foreach skips none,
        /// unlike Unity's enumerator, which reads the live child list by index.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal IEnumerable<Transform> DescendantsThenSelf()
        {
            foreach (var child in children.ToList())
                foreach (var t in child.DescendantsThenSelf())
                    yield return t;
            yield return this;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (var child in children.ToList())
                foreach (var t in child.SelfAndDescendants())
                    yield return t;
        }
    }

    /// <summary>A transform of the UI; its rect is the size that the scene gives it.</summary>
    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }
        /// <summary>
        /// offsetMin, offsetMax and sizeDelta are independent values here, while in Unity they are
        /// derived from one another together with the anchors.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }

        /// <summary>
        /// Always centred on the origin with size sizeDelta, as if the pivot were at the middle and
        /// the anchors met; Unity derives the rect from the anchors, the pivot and the parent's
        /// size.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x / 2, -sizeDelta.y / 2, sizeDelta.x, sizeDelta.y);
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type m_Type0;

        /// <summary>
        /// Takes one type only; Unity's attribute also has constructors for two and three required
        /// types.
        /// </summary>
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExecuteAlways : Attribute { }
}
