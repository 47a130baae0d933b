// Stand-in for the Unity engine: plain objects, components, transforms and UI, with positions that add up
// along the parents at scale 1. Nothing is drawn; it holds what the game's code and the plug-in set and read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        private string _name;
        private bool _destroyed;

        public virtual string name { get => _name; set => _name = value; }

        // An object that was never made, or has been destroyed, counts as false, as in the engine.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && o.Exists;
        internal virtual bool Exists => !_destroyed;

        // Copies the original's GameObject with its children and their components under parent. References
        // inside the copied tree point at the copies, then each copy wakes.
        public static T Instantiate<T>(T original, Transform parent = null) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            source.Copy(copies);
            GameObject copy = (GameObject)copies[source];
            foreach (Object made in copies.Values) made.Relink(copies);
            copy.transform.SetParent(parent);
            // Inactive copies wake too, here and in AddComponent; Unity calls Awake on a behaviour
            // only when its object is active in the hierarchy.
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true)) GameObject.Wake(behaviour);
            return (T)copies[original];
        }

        /// <summary>
        /// Destruction is immediate here, and the object leaves its parent at once; Unity destroys
        /// it at the end of the current frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            o._destroyed = true;
            if (!(o is GameObject go)) return;
            go.transform.SetParent(null);
            foreach (Transform child in go.GetComponentsInChildren<Transform>(true)) child.gameObject._destroyed = true;
        }

        internal Object Clone() => (Object)MemberwiseClone();

        private void Relink(Dictionary<Object, Object> copies)
        {
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                             BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(this);
                    if (value is Object o && copies.TryGetValue(o, out Object copy)) field.SetValue(this, copy);
                    else if (value is UnityEventBase handlers) field.SetValue(this, handlers.Copy());
                }
        }
    }

    public sealed class GameObject : Object
    {
        private List<Component> _components = new List<Component>();
        private bool _active = true;

        // A UI object is made with typeof(RectTransform) among its components, which becomes its transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)Add(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = Add(type);
            Wake(component);
            return component;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // This object's components first, then its children's, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            if (!includeInactive && !_active) return new T[0];
            return _components.OfType<T>().Concat(transform.children.SelectMany(
                child => child.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        private Component Add(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.owner = this;
            _components.Add(component);
            return component;
        }

        // The engine calls Awake, public or private, when a behaviour is added or copied.
        internal static void Wake(Component component) =>
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);

        internal void Copy(Dictionary<Object, Object> copies)
        {
            GameObject copy = (GameObject)(copies[this] = Clone());
            copy._components = _components.Select(component => (Component)(copies[component] = component.Clone())).ToList();
            foreach (Transform child in transform.children) child.gameObject.Copy(copies);
            ((Transform)copies[transform]).children = transform.children.Select(child => (Transform)copies[child]).ToList();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        internal override bool Exists => base.Exists && owner;

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        private Transform _parent;
        internal List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }

        public Transform parent => _parent;

        public Vector3 position
        {
            get => _parent ? _parent.position + localPosition : localPosition;
            set => localPosition = _parent ? value - _parent.position : value;
        }

        /// <summary>
        /// The local position is kept, so the world position follows the new parent; in Unity this
        /// overload keeps the world position and changes the local one.
        /// </summary>
        public void SetParent(Transform parent)
        {
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point) => position + point;
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;
        /// <summary>
        /// Vectors pass through unchanged because there is no rotation or scale here; Unity applies
        /// both.
        /// </summary>
        public Vector3 TransformVector(Vector3 vector) => vector;
        public Vector3 InverseTransformVector(Vector3 vector) => vector;
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        /// <summary>
        /// Here the anchored position is the local position, and writing it sets z to 0; in Unity
        /// it is measured from the anchors' reference point, and z keeps its value.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y);
            set => localPosition = value;
        }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        // The rectangle around the pivot, in this transform's own space.
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>
        /// Anchors are not used here: sizeDelta is taken as the size, in rect as well, which in
        /// Unity holds only where anchorMin equals anchorMax.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Only the child's own rectangle counts here; Unity's bounds also take in the rectangles
        /// of the child's descendants.
        /// </summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            Rect rect = child is RectTransform rectTransform ? rectTransform.rect : new Rect(0, 0, 0, 0);
            return new Bounds(root.InverseTransformPoint(child.position) + rect.center, rect.size);
        }
    }

    public class Sprite : Object { }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public Vector2 size => new Vector2(width, height);

        public bool Overlaps(Rect other) =>
            other.x < x + width && x < other.x + other.width && other.y < y + height && y < other.y + other.height;
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            min = center - size * 0.5f;
            max = center + size * 0.5f;
        }

        public Vector3 min { get; }
        public Vector3 max { get; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        protected List<Delegate> calls = new List<Delegate>();

        // A copied object keeps its original's handlers, as the ones set in the editor are kept.
        internal UnityEventBase Copy()
        {
            UnityEventBase copy = (UnityEventBase)MemberwiseClone();
            copy.calls = new List<Delegate>(calls);
            return copy;
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (UnityAction call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        public RectTransform rectTransform => (RectTransform)transform;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public struct Navigation { }

    public class Selectable : EventSystems.UIBehaviour
    {
        public enum Transition { None, ColorTint }

        public Navigation navigation { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;

        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        // A new value is told to the listeners, as a click on the toggle does.
        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Button : Selectable
    {
        public Graphic targetGraphic { get; set; }
        public UnityEvent onClick { get; } = new UnityEvent();
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; }
        public TextAlignmentOptions alignment { get; set; }

        // Plain: every character is 8 units wide.
        public float preferredWidth => (text ?? "").Length * 8f;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
