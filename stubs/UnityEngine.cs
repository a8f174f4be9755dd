// Stand-in for the Unity engine (UnityEngine and UnityEngine.Events), which no registry serves:
// objects that know when they are destroyed, a hierarchy of game objects and their components,
// lights, colours, a clock the host moves on, and a PNG header reader for textures. Nothing is
// rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";

        /// <summary>
        /// Destroys at once; from then on the object compares equal to null.
        /// </summary>
        public static void Destroy(Object obj) => obj.OnDestroy();

        /// <summary>
        /// Unity does not destroy at once: Object.Destroy is carried out after the current Update
        /// loop, so the object does not yet compare equal to null within the same frame.
        /// </summary>
        private protected virtual void OnDestroy() => destroyed = true;

        public static bool operator ==(Object? x, Object? y)
            => x is null ? y is null || y.destroyed : y is null ? x.destroyed : ReferenceEquals(x, y);

        public static bool operator !=(Object? x, Object? y) => !(x == y);
        public override bool Equals(object? other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private readonly List<GameObject> children = new();
        private GameObject? parent;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        internal Transform? ParentTransform => parent?.transform;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            // A RectTransform takes the place of the plain Transform.
            if (component is Transform replacement) { components.Remove(transform); transform = replacement; }
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault()!;

        public T GetComponentInChildren<T>() where T : Component => GetComponentsInChildren<T>(false).FirstOrDefault()!;

        /// <summary>
        /// Components of this object and its children, depth first; inactive objects only when asked.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!activeSelf && !includeInactive) return;
            found.AddRange(components.OfType<T>());
            foreach (GameObject child in children) child.Collect(found, includeInactive);
        }

        internal void SetParent(GameObject newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent.children.Add(this);
        }

        private protected override void OnDestroy()
        {
            base.OnDestroy();
            foreach (Component component in components) component.destroyed = true;
            foreach (GameObject child in children.ToArray()) child.OnDestroy();
            parent?.children.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();

        private protected override void OnDestroy()
        {
            base.OnDestroy();
            gameObject.components.Remove(this);
        }
    }

    public class Transform : Component
    {
        public Transform? parent => gameObject.ParentTransform;
        /// <summary>
        /// worldPositionStays is ignored because the stub keeps no positions; in Unity, true keeps
        /// the object's world position.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays) => gameObject.SetParent(parent.gameObject);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The size the host gave this object; it is not worked out from the anchors.
        /// </summary>
        public Rect rect { get; set; }
    }

    public enum LightType { Spot, Point }

    public sealed class Light : Component
    {
        public LightType type { get; set; }
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
    }

    public readonly struct Color
    {
        public static readonly Color white = new(1f, 1f, 1f);
        public static readonly Color gray = new(.5f, .5f, .5f);
        public readonly float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString() => FormattableString.Invariant($"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})");
    }

    public readonly struct Vector2
    {
        public static readonly Vector2 zero = new(0f, 0f);
        public readonly float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public readonly struct Rect
    {
        public readonly float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int RoundToInt(float value) => (int)Math.Round(value);
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since the start; the host moves it on.
        /// </summary>
        public static float realtimeSinceStartup { get; set; }
    }

    public enum FilterMode { Bilinear }

    public sealed class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; } = null!;
        /// <summary>
        /// The rect and pivot are ignored here; Unity's Sprite.Create uses them to cut and anchor
        /// the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

        /// <summary>
        /// Takes the width and height from a PNG's header (the IHDR chunk that follows the
        /// signature); false when the bytes are not a PNG.
        /// </summary>
        public static bool LoadImage(Texture2D texture, Il2CppStructArray<byte> data)
        {
            // Unity's LoadImage also accepts JPG and decodes the pixels into the texture; here
            // only a PNG's size is read.
            if (data.Length < 24 || Enumerable.Range(0, 8).Any(i => data[i] != PngSignature[i])) return false;
            texture.width = BigEndian(data, 16);
            texture.height = BigEndian(data, 20);
            return true;
        }

        private static int BigEndian(Il2CppStructArray<byte> data, int at)
            => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public static class ColorUtility
    {
        /// <summary>
        /// Reads #RRGGBB only.
        /// </summary>
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = default;
            // Unity also accepts #RGB, #RGBA, #RRGGBBAA and colour names such as red or green,
            // which this stub rejects.
            if (text == null || !Regex.IsMatch(text, @"\A#[0-9a-fA-F]{6}\z")) return false;
            int value = Convert.ToInt32(text.Substring(1), 16);
            color = new Color((value >> 16 & 255) / 255f, (value >> 8 & 255) / 255f, (value & 255) / 255f);
            return true;
        }
    }

    public enum TextAnchor { MiddleLeft, MiddleCenter }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new();
        public void AddListener(Action listener) => listeners.Add(listener);

        public void Invoke()
        {
            foreach (Action listener in listeners.ToArray()) listener();
        }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> listeners = new();
        public void AddListener(Action<T> listener) => listeners.Add(listener);

        public void Invoke(T value)
        {
            foreach (Action<T> listener in listeners.ToArray()) listener(value);
        }
    }
}
