// Stand-in for UnityEngine's object model: objects that compare equal to null once destroyed,
// game objects with components and active flags, behaviours whose enable and disable steps run
// as they are turned on and off, the transform hierarchy with '/' path lookup and world-space
// placement, rect transforms placed at their anchored position, Instantiate of a whole hierarchy,
// and the host clock and platform; also the canvas and the parent constraint, which the mod finds
// only by type name.
using System.Reflection;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static int nextInstanceId;
        private int instanceId = Interlocked.Decrement(ref nextInstanceId);
        internal bool destroyed;
        private string objectName = "";

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() { return instanceId; }

        public static implicit operator bool(Object value) { return value is not null && !value.destroyed; }
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = !left, rightNull = !right;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }
        public static bool operator !=(Object left, Object right) { return !(left == right); }
        public override bool Equals(object other) { return other is Object value ? this == value : other is null && !this; }
        public override int GetHashCode() { return instanceId; }

        /// <summary>
        /// This stub destroys the target at once, unlike Unity, which defers Destroy until the end
        /// of the current frame, so the object still compares unequal to null until then.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            switch (target)
            {
                case GameObject gameObject: gameObject.DestroyHierarchy(); break;
                // A Transform passed here is removed like any other component in this stub; Unity
                // refuses to destroy a Transform and logs an error instead.
                case Component component: component.gameObject.RemoveComponent(component); break;
                default: target.destroyed = true; break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var root = target is Component component ? component.transform.root.gameObject : target as GameObject;
            if (root) root.MoveToScene(SceneManager.DontDestroyOnLoadScene);
        }

        /// <summary>Copies the whole hierarchy; references between objects inside it, saved UltEvent
        /// targets included, point at the copies, each UnityEvent is a new one without the listeners
        /// added at run time, and the copy's root is placed under parent.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original is Component component ? component.gameObject : original as GameObject;
            var copies = new Dictionary<Object, Object>();
            // The copy keeps the original's name here, unlike Unity, which appends "(Clone)" to
            // the name of an instantiated object.
            var copy = source.CloneHierarchy(copies);
            foreach (var pair in copies) RemapReferences(pair.Value, copies);
            if (parent) copy.transform.SetParent(parent, worldPositionStays);
            else copy.MoveToScene(SceneManager.GetActiveScene());
            return (T)copies[original];
        }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null, true); }

        internal T CloneMember<T>(Dictionary<Object, Object> copies) where T : Object
        {
            var copy = (T)MemberwiseClone();
            copy.instanceId = Interlocked.Decrement(ref nextInstanceId);
            copies[this] = copy;
            return copy;
        }

        private static void RemapReferences(Object copy, Dictionary<Object, Object> copies)
        {
            for (var type = copy.GetType(); type != typeof(Object); type = type.BaseType!)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.GetValue(copy) is Object value && copies.TryGetValue(value, out var mapped))
                        field.SetValue(copy, mapped);
                    else if (field.GetValue(copy) is Il2CppUltEvents.UltEvent saved)
                        field.SetValue(copy, saved.CopyFor(copies));
                    else if (field.GetValue(copy) is Events.UnityEventBase unityEvent)
                        field.SetValue(copy, Activator.CreateInstance(unityEvent.GetType()));
        }
    }

    public class GameObject : Object
    {
        private List<Component> components = new();
        private bool active = true;
        private Scene owner;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            owner = SceneManager.GetActiveScene();
            owner.Roots.Add(this);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => transform.root.gameObject.owner;
        /// <summary>
        /// This stub only stores the flag and runs no enable or disable steps, unlike Unity, where
        /// activating or deactivating an object calls OnEnable or OnDisable on its behaviours and
        /// on those of its children.
        /// </summary>
        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            component.Attach(this);
            if (component is Transform transformComponent)
            {
                if (transform)
                {
                    transformComponent.Adopt(transform);
                    components.Remove(transform);
                    transform.destroyed = true;
                }
                transform = transformComponent;
                components.Insert(0, component);
            }
            else components.Add(component);
            return component;
        }

        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Il2CppSystem.Type type)
        {
            return components.FirstOrDefault(component => type.Managed.IsInstanceOfType(component));
        }
        public Il2CppArrayBase<T> GetComponents<T>() { return new Il2CppReferenceArray<T>(components.OfType<T>().ToArray()); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return new Il2CppReferenceArray<T>(found.ToArray());
        }
        public T GetComponentInParent<T>()
        {
            for (var current = transform; current; current = current.parent)
                if (current.gameObject.activeInHierarchy && current.gameObject.GetComponent<T>() is { } found)
                    return found;
            return default;
        }

        private static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.Children) Collect(child, includeInactive, found);
        }

        internal void RemoveComponent(Component component)
        {
            components.Remove(component);
            component.destroyed = true;
        }

        internal void DestroyHierarchy()
        {
            foreach (var child in transform.Children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (var component in components) component.destroyed = true;
            if (transform.parent) transform.SetParent(null, true);
            owner.Roots.Remove(this);
            destroyed = true;
        }

        internal void MoveToScene(Scene scene)
        {
            if (transform.parent) transform.SetParent(null, true);
            owner.Roots.Remove(this);
            owner = scene;
            owner.Roots.Add(this);
        }

        internal GameObject CloneHierarchy(Dictionary<Object, Object> copies)
        {
            var copy = CloneMember<GameObject>(copies);
            copy.components = new List<Component>();
            foreach (var component in components)
            {
                var part = component.CloneMember<Component>(copies);
                part.Attach(copy);
                copy.components.Add(part);
            }
            copy.transform = (Transform)copies[transform];
            copy.transform.ClearChildren();
            foreach (var child in transform.Children)
                child.gameObject.CloneHierarchy(copies).transform.SetParent(copy.transform, false);
            return copy;
        }

        internal void Unroot() { owner.Roots.Remove(this); }
        internal void Reroot() { if (!owner.Roots.Contains(this)) owner.Roots.Add(this); }

        /// <summary>Stand-in only: an object as the host loads it from an asset (a prefab), which
        /// belongs to no scene.</summary>
        public static GameObject Asset(string name)
        {
            var asset = new GameObject(name);
            asset.MoveToScene(default);
            return asset;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal void Attach(GameObject owner) { gameObject = owner; }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Il2CppArrayBase<T> GetComponents<T>() { return gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        /// <summary>Turning it on or off while its object is active runs its enable or disable step.</summary>
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject.activeInHierarchy) EnabledChanged();
            }
        }

        private protected virtual void EnabledChanged() { }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// The body is empty, unlike Unity, which stops every coroutine the behaviour is running;
        /// this stub never starts any.
        /// </summary>
        public void StopAllCoroutines() { }
    }

    public class Transform : Component
    {
        private List<Transform> children = new();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal IReadOnlyList<Transform> Children => children;
        internal void ClearChildren() { children = new List<Transform>(); parentTransform = null; }
        internal void Adopt(Transform old)
        {
            children = old.children; parentTransform = old.parentTransform;
            localPosition = old.localPosition; localRotation = old.localRotation; localScale = old.localScale;
            foreach (var child in children) child.parentTransform = this;
            if (parentTransform) parentTransform.children[parentTransform.children.IndexOf(old)] = this;
        }

        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public Transform root => parentTransform ? parentTransform.root : this;
        public int childCount => children.Count;
        public Transform GetChild(int index) { return children[index]; }
        public int GetSiblingIndex() { return parentTransform ? parentTransform.children.IndexOf(this) : gameObject.scene.Roots.IndexOf(gameObject); }

        /// <summary>
        /// A root object returns here unchanged, unlike Unity, which moves a root to the front of
        /// its scene's root list.
        /// </summary>
        public void SetAsFirstSibling()
        {
            if (!parentTransform) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Insert(0, this);
        }

        public void SetParent(Transform newParent) { SetParent(newParent, true); }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position; Quaternion worldRotation = rotation; Vector3 worldScale = lossyScale;
            if (parentTransform) parentTransform.children.Remove(this);
            else gameObject.Unroot();
            parentTransform = newParent ? newParent : null;
            if (parentTransform) parentTransform.children.Add(this);
            else gameObject.Reroot();
            if (!worldPositionStays) return;
            position = worldPosition; rotation = worldRotation;
            var parentScale = parentTransform ? parentTransform.lossyScale : Vector3.one;
            localScale = new Vector3(worldScale.x / parentScale.x, worldScale.y / parentScale.y, worldScale.z / parentScale.z);
        }

        /// <summary>Walks a '/'-separated path over direct children, inactive ones included.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (var part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(child => child.name == part);
                if (!current) return null;
            }
            return current;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var current = this; current; current = current.parentTransform)
                if (current == ancestor) return true;
            return false;
        }

        public Vector3 lossyScale
        {
            get
            {
                var parentScale = parentTransform ? parentTransform.lossyScale : Vector3.one;
                return new Vector3(parentScale.x * localScale.x, parentScale.y * localScale.y, parentScale.z * localScale.z);
            }
        }
        public Quaternion rotation
        {
            get => parentTransform ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 position
        {
            get => parentTransform ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point) { return position + rotation * Vector3.Scale(lossyScale, point); }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var local = Quaternion.Inverse(rotation) * (point - position);
            var scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
        public Vector3 InverseTransformDirection(Vector3 direction) { return Quaternion.Inverse(rotation) * direction; }
    }

    public class RectTransform : Transform
    {
        public Rect rect => new(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        /// <summary>The pivot's place from the parent's centre, as centre anchors in a centred
        /// parent give it; setting it moves the object there.</summary>
        public Vector2 anchoredPosition
        {
            get => new(localPosition.x, localPosition.y);
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }

    public enum RuntimePlatform { WindowsPlayer = 2, Android = 11 }

    /// <summary>The host sets the platform; the example and tests set it here.</summary>
    public static class Application
    {
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
    }

    /// <summary>The host's clock; the example and tests advance it.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }
    }

    /// <summary>A UI canvas; drawn while enabled.</summary>
    public class Canvas : Behaviour { }
}

namespace UnityEngine.Animations
{
    /// <summary>Makes its object follow a source while enabled.</summary>
    public class ParentConstraint : Behaviour { }
}
