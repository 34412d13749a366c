// Stand-in for Unity (UnityEngine, UnityEngine.UI, UnityEngine.Events and TMPro): a tree of objects
// with components, cloned, shown, hidden and destroyed, and buttons whose listeners run when
// clicked. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string ownName;
        internal bool destroyed;

        public virtual string name
        {
            get { return ownName; }
            set { ownName = value; }
        }

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            var aLive = !ReferenceEquals(a, null) && !a.destroyed;
            var bLive = !ReferenceEquals(b, null) && !b.destroyed;
            return aLive && bLive ? ReferenceEquals(a, b) : aLive == bLive;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return this == other as Object;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            // Unlike Unity, the copy keeps the original's name without the "(Clone)" suffix, and
            // none of its components' Awake methods run.
            var copy = original.Clone();
            copy.transform.SetParent(parent);
            return copy;
        }

        // Takes the object out of its parent's children at once; Unity waits for the end of the
        // frame, but nothing here draws frames.
        public static void Destroy(Object obj)
        {
            // Only a GameObject is handled here; destroying a component does nothing, while Unity
            // removes that component from its object.
            if (obj is GameObject gameObject)
            {
                gameObject.transform.SetParent(null);
                gameObject.MarkDestroyed();
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        // A RectTransform among the types takes the place of the plain Transform, as in Unity.
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var transformType = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? typeof(RectTransform) : typeof(Transform);
            AddComponent(transformType);
            foreach (var type in types)
            {
                if (!typeof(Transform).IsAssignableFrom(type))
                {
                    AddComponent(type);
                }
            }
        }

        private GameObject()
        {
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        public bool activeSelf
        {
            get { return active; }
        }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public void SetActive(bool value)
        {
            active = value;
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            components.ForEach(component => component.destroyed = true);
            transform.children.ForEach(child => child.gameObject.MarkDestroyed());
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
            {
                if (component is T found)
                {
                    return found;
                }
            }

            return default(T);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Unity calls a component's Awake as soon as it is added.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs here even when the object is inactive, whereas Unity puts it off until
            // the object first becomes active.
            type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        // A copy with its own components and children, each a shallow copy of the original's.
        internal GameObject Clone()
        {
            var copy = new GameObject { name = name, active = active };
            foreach (var component in components)
            {
                var clone = component.Copy();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }

            foreach (var child in transform.children)
            {
                child.gameObject.Clone().transform.SetParent(copy.transform);
            }

            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        internal virtual Component Copy()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();

        public Transform parent { get; internal set; }

        public int childCount
        {
            get { return children.Count; }
        }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        // Direct children only, by name.
        public Transform Find(string childName)
        {
            // A path with slashes is not followed down into grandchildren, as Unity's Find does.
            return children.Find(child => child.name == childName);
        }

        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        internal override Component Copy()
        {
            var copy = (Transform)base.Copy();
            copy.children = new List<Transform>();
            copy.parent = null;
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMin;
        public Vector2 anchorMax;
        public Vector2 pivot;
        public Vector2 sizeDelta;
        public Vector2 anchoredPosition;
        public Vector3 localScale = Vector3.one;

        /// <summary>
        /// Unity works out sizeDelta from the parent's size and the anchors. Setting it directly
        /// matches Unity only when the anchor minimum and maximum on that axis are equal.
        /// </summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal)
            {
                sizeDelta.x = size;
            }
            else
            {
                sizeDelta.y = size;
            }
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            listeners.Add(call);
        }

        public void RemoveAllListeners()
        {
            listeners.Clear();
        }

        public void Invoke()
        {
            foreach (var call in listeners.ToArray())
            {
                call();
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class Selectable : MonoBehaviour
    {
        public enum Transition
        {
            None,
            ColorTint
        }

        public Transition transition = Transition.ColorTint;
        public Navigation navigation;
    }

    public struct Navigation
    {
        public enum Mode
        {
            None,
            Automatic
        }

        public Mode mode;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left,
        Center
    }

    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text;
        public UnityEngine.Color color;
        public TextAlignmentOptions alignment;
        public bool raycastTarget;
    }
}
