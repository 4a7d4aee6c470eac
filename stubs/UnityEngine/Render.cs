// Stand-in for Unity's rendering types (no renderer can be had here): they hold the values the
// plug-in sets, and draw nothing.
namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Shader : Object
    {
        private static readonly string[] Known = { "Sprites/Default", "Unlit/Color", "UI/Default" };
        public static Shader Find(string name) => System.Array.IndexOf(Known, name) >= 0 ? new Shader { name = name } : null;
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader;
        public int renderQueue;
        public Color color = Color.white;
    }

    public class Texture2D : Object
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        /// <summary>
        /// Coordinates are not wrapped or clamped here: an x past the width lands in the next row
        /// and anything outside the buffer throws, whereas Unity clamps or repeats them by
        /// wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void SetPixels(Color[] colors) => System.Array.Copy(colors, _pixels, System.Math.Min(colors.Length, _pixels.Length));
        public void SetPixels32(Color32[] colors) => SetPixels(System.Array.ConvertAll(colors, c => (Color)c));
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect };
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public bool receiveShadows = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] _positions = new Vector3[0];
        public bool useWorldSpace;
        public bool loop;
        public int numCornerVertices;
        public float startWidth, endWidth;
        public Color startColor, endColor;
        public int positionCount
        {
            get => _positions.Length;
            set => System.Array.Resize(ref _positions, value);
        }
        public void SetPosition(int index, Vector3 p) => _positions[index] = p;
        public Vector3 GetPosition(int index) => _positions[index];
        public void SetPositions(Vector3[] positions)
        {
            for (var i = 0; i < _positions.Length && i < positions.Length; i++) _positions[i] = positions[i];
        }
    }

    public class Camera : Behaviour
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
