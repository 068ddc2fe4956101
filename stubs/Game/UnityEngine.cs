// Stands in for the Unity engine core (UnityEngine): objects, the GameObject/Transform tree, math types, textures, IMGUI, Application and Time.
using System.Collections;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private string _name = "";
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value ?? ""; }

        /// <summary>Destroys at once (Unity waits for the end of the frame); a destroyed object compares equal to null.</summary>
        public static void Destroy(Object? obj)
        {
            if (obj is null || obj.Destroyed) return;
            obj.OnDestroy();
        }

        internal virtual void OnDestroy() => Destroyed = true;

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && Destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            // Every GameObject here gets a RectTransform as its transform, whereas Unity gives a
            // plain Transform unless the object is made for UI, so casting transform to
            // RectTransform succeeds on any object in this stub.
            transform = new RectTransform();
            Attach(transform);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !Destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable runs, which Unity calls on components
        /// when the object's active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && type.IsInstanceOfType(transform)) return transform;
            // The component comes only from its constructor; no Awake, OnEnable or Start is
            // called, unlike Unity, which runs Awake at once when the component is added to an
            // active object.
            var component = (Component)Activator.CreateInstance(type, nonPublic: true)!;
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T? GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !node.gameObject.activeInHierarchy) return;
            found.AddRange(node.gameObject.Components.OfType<T>());
            foreach (var child in node.Children.ToArray()) Collect(child, found, includeInactive);
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var child in transform.Children.ToArray()) child.gameObject.OnDestroy();
            transform.SetParent(null);
            foreach (var component in Components) component.Destroyed = true;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject?.name ?? base.name; set { if (gameObject is null) base.name = value; else gameObject.name = value; } }
        public T? GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroy()
        {
            // Destroying a Transform here destroys its whole GameObject, whereas Unity refuses to
            // destroy a Transform and logs an error instead.
            if (this is Transform) { gameObject.OnDestroy(); return; }
            base.OnDestroy();
            gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        public Transform? parent { get => _parent; set => SetParent(value); }
        private Transform? _parent;
        public Vector3 localPosition { get; set; }
        /// <summary>
        /// Defaults to all zeros, not the identity rotation (0, 0, 0, 1) that Unity gives a new
        /// Transform.
        /// </summary>
        public Quaternion localRotation { get; set; }

        public void SetParent(Transform? newParent, bool worldPositionStays = true)
        {
            // worldPositionStays is ignored and the local values are kept as they are, whereas
            // Unity by default changes the local position, rotation and scale so that the world
            // pose stays the same.
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        /// <summary>Enumerates a copy of the children, so destroying them while enumerating is safe.</summary>
        public IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += Vector2.Scale(shift, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += Vector2.Scale(shift, pivot);
            }
        }

        /// <summary>Size from the anchors and the parent's size, without layout groups.</summary>
        public Rect rect
        {
            get
            {
                var parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
                var size = Vector2.Scale(parentSize, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var parentSize = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
            var delta = sizeDelta;
            if (axis == Axis.Horizontal) delta.x = size - parentSize.x * (anchorMax.x - anchorMin.x);
            else delta.y = size - parentSize.y * (anchorMax.y - anchorMin.y);
            sizeDelta = delta;
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public sealed class Canvas : Behaviour
    {
        /// <summary>Nothing to do here: layout values (rect, preferredHeight) are computed when read.</summary>
        public static void ForceUpdateCanvases() { }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0f, 0f);
        public static Vector2 one => new(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1f, 1f, 1f, 1f);
        public static Color clear => new(0f, 0f, 0f, 0f);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public abstract class Texture : Object
    {
        public abstract int width { get; }
        public abstract int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    /// <summary>Pixels are held bottom row first, as in Unity.</summary>
    public sealed class Texture2D : Texture
    {
        private int _width, _height;
        private Color32[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0) throw new ArgumentException("Texture dimensions must be positive.");
            _width = width;
            _height = height;
            _pixels = new Color32[width * height];
        }

        public override int width => _width;
        public override int height => _height;
        private bool _readable = true;

        public void SetPixels32(Color32[] colors)
        {
            RequireReadable();
            if (colors is null || colors.Length != _pixels.Length)
                throw new ArgumentException($"SetPixels32 called with invalid number of pixels in the array ({colors?.Length ?? 0}, expected {_pixels.Length}).");
            Array.Copy(colors, _pixels, colors.Length);
        }

        public Color32[] GetPixels32()
        {
            RequireReadable();
            return (Color32[])_pixels.Clone();
        }

        /// <summary>
        /// Uploads nothing and builds no mipmaps, unlike Unity; the only effect is on the readable
        /// flag.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) _readable = false;
        }

        internal void Replace(int width, int height, Color32[] pixels)
        {
            _width = width;
            _height = height;
            _pixels = pixels;
        }

        private void RequireReadable()
        {
            if (!_readable) throw new InvalidOperationException($"Texture '{name}' is not readable.");
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = pivot;
            this.pixelsPerUnit = pixelsPerUnit;
        }

        public Texture2D texture { get; }
        public Rect rect { get; }
        public Vector2 pivot { get; }
        public float pixelsPerUnit { get; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            if (texture is null || texture.Destroyed) throw new ArgumentNullException(nameof(texture));
            if (rect.x < 0 || rect.y < 0 || rect.x + rect.width > texture.width || rect.y + rect.height > texture.height)
                throw new ArgumentException("Could not create sprite: the rectangle is outside the texture.");
            return new Sprite(texture, rect, pivot, pixelsPerUnit);
        }
    }

    /// <summary>PNG encoding and decoding (8-bit, non-interlaced) through zlib.</summary>
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static byte[] EncodeToPNG(Texture2D tex)
        {
            var pixels = tex.GetPixels32();
            int w = tex.width, h = tex.height;
            var raw = new byte[h * (w * 4 + 1)];
            for (int row = 0; row < h; row++)
            {
                int o = row * (w * 4 + 1), src = (h - 1 - row) * w;
                for (int x = 0; x < w; x++)
                {
                    var p = pixels[src + x];
                    raw[o + 1 + x * 4] = p.r; raw[o + 2 + x * 4] = p.g; raw[o + 3 + x * 4] = p.b; raw[o + 4 + x * 4] = p.a;
                }
            }
            using var output = new MemoryStream();
            output.Write(Signature);
            var header = new byte[13];
            WriteInt(header, 0, w); WriteInt(header, 4, h);
            header[8] = 8; header[9] = 6;
            WriteChunk(output, "IHDR", header);
            using (var compressed = new MemoryStream())
            {
                using (var z = new System.IO.Compression.ZLibStream(compressed, System.IO.Compression.CompressionLevel.Optimal, true))
                    z.Write(raw);
                WriteChunk(output, "IDAT", compressed.ToArray());
            }
            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                // Only PNG data is accepted, whereas Unity's LoadImage also decodes JPG; any other
                // bytes, and PNGs that are 16-bit, below 8-bit or interlaced, return false here.
                if (data is null || data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
                int w = 0, h = 0, depth = 0, type = -1, interlace = 0, pos = 8;
                byte[]? palette = null, alpha = null;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int length = ReadInt(data, pos);
                    string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    var body = data.AsSpan(pos + 8, length);
                    if (kind == "IHDR") { w = ReadInt(data, pos + 8); h = ReadInt(data, pos + 12); depth = body[8]; type = body[9]; interlace = body[12]; }
                    else if (kind == "PLTE") palette = body.ToArray();
                    else if (kind == "tRNS") alpha = body.ToArray();
                    else if (kind == "IDAT") idat.Write(body);
                    else if (kind == "IEND") break;
                    pos += 12 + length;
                }
                int channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (w <= 0 || h <= 0 || depth != 8 || channels == 0 || interlace != 0) return false;
                idat.Position = 0;
                using var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionMode.Decompress);
                int stride = w * channels;
                var prior = new byte[stride];
                var line = new byte[stride];
                var pixels = new Color32[w * h];
                for (int row = 0; row < h; row++)
                {
                    int filter = z.ReadByte();
                    z.ReadExactly(line);
                    Unfilter(filter, line, prior, channels);
                    int dst = (h - 1 - row) * w;
                    for (int x = 0; x < w; x++)
                    {
                        int i = x * channels;
                        pixels[dst + x] = type switch
                        {
                            0 => new Color32(line[i], line[i], line[i], 255),
                            2 => new Color32(line[i], line[i + 1], line[i + 2], 255),
                            3 => new Color32(palette![line[i] * 3], palette[line[i] * 3 + 1], palette[line[i] * 3 + 2], alpha is not null && line[i] < alpha.Length ? alpha[line[i]] : (byte)255),
                            4 => new Color32(line[i], line[i], line[i], line[i + 1]),
                            _ => new Color32(line[i], line[i + 1], line[i + 2], line[i + 3]),
                        };
                    }
                    (prior, line) = (line, prior);
                }
                tex.Replace(w, h, pixels);
                if (markNonReadable) tex.Apply(false, true);
                return true;
            }
            catch (Exception e) when (e is IOException or InvalidDataException or IndexOutOfRangeException or ArgumentException or EndOfStreamException)
            {
                return false;
            }
        }

        private static void Unfilter(int filter, byte[] line, byte[] prior, int bpp)
        {
            for (int i = 0; i < line.Length; i++)
            {
                int left = i >= bpp ? line[i - bpp] : 0, up = prior[i], upLeft = i >= bpp ? prior[i - bpp] : 0;
                line[i] += filter switch
                {
                    0 => 0,
                    1 => (byte)left,
                    2 => (byte)up,
                    3 => (byte)((left + up) / 2),
                    4 => (byte)Paeth(left, up, upLeft),
                    _ => throw new InvalidDataException("PNG filter " + filter),
                };
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        private static void WriteChunk(Stream output, string kind, byte[] body)
        {
            var head = new byte[8];
            WriteInt(head, 0, body.Length);
            System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
            output.Write(head);
            output.Write(body);
            var crc = new byte[4];
            WriteInt(crc, 0, (int)Crc32(head.AsSpan(4), body));
            output.Write(crc);
        }

        private static uint Crc32(ReadOnlySpan<byte> kind, byte[] body)
        {
            uint c = 0xFFFFFFFF;
            foreach (var span in new[] { kind.ToArray(), body })
                foreach (var b in span)
                {
                    c ^= b;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
            return c ^ 0xFFFFFFFF;
        }

        private static void WriteInt(byte[] buffer, int offset, int value) =>
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(offset), value);

        private static int ReadInt(byte[] buffer, int offset) =>
            System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(buffer.AsSpan(offset));
    }

    /// <summary>IMGUI; every call is recorded in DrawnThisFrame, which the host reads and clears each frame.</summary>
    public static class GUI
    {
        public sealed record Drawn(string Kind, Rect Position, string? Text, Texture? Texture, Color Color);

        public static readonly List<Drawn> DrawnThisFrame = new();
        public static Color color { get; set; } = Color.white;

        public static void Box(Rect position, string text) => DrawnThisFrame.Add(new Drawn("Box", position, text, null, color));
        public static void Label(Rect position, string text) => DrawnThisFrame.Add(new Drawn("Label", position, text, null, color));
        public static void DrawTexture(Rect position, Texture image) => DrawnThisFrame.Add(new Drawn("Texture", position, null, image, color));
    }

    public static class Application
    {
        /// <summary>The game's version; the host sets it.</summary>
        public static string version { get; set; } = "";

        /// <summary>The user profile's LocalLow folder for the game, read at each call.</summary>
        public static string persistentDataPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "AppData", "LocalLow", "TVGS", "Schedule I");
    }

    /// <summary>The host advances the clock each frame.</summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static int frameCount { get; set; }

        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            frameCount++;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public struct TextGenerationSettings
    {
        public int fontSize;
        public Vector2 generationExtents;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
        public float scaleFactor;
    }

    /// <summary>Measures text with an average glyph width of 0.5 em and a line height of 1.15 em.</summary>
    public sealed class TextGenerator
    {
        public float GetPreferredHeight(string str, TextGenerationSettings settings) =>
            PreferredHeight(str, settings.fontSize, settings.horizontalOverflow == HorizontalWrapMode.Wrap ? settings.generationExtents.x : 0f)
            * (settings.scaleFactor > 0 ? settings.scaleFactor : 1f);

        internal static float PreferredHeight(string? text, int fontSize, float wrapWidth)
        {
            if (string.IsNullOrEmpty(text)) return 0f;
            float glyph = fontSize * 0.5f;
            int perLine = wrapWidth > glyph ? (int)(wrapWidth / glyph) : int.MaxValue;
            // Wraps by character count alone and splits words, whereas Unity wraps at word
            // boundaries using the font's real glyph widths; for example, fontSize 14 and width
            // 100 give 7-pixel glyphs and 14 characters a line, so a 30-character line takes (30 +
            // 13) / 14 = 3 lines, and the height is 3 × 14 × 1.15 = 48.3.
            int lines = text.Replace("\r", "").Split('\n').Sum(line => (int)Math.Max(1, ((long)line.Length + perLine - 1) / perLine));
            return lines * fontSize * 1.15f;
        }
    }
}
