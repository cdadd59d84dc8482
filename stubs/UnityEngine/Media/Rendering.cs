// Stand-in for UnityEngine's renderers, materials, textures, sprites, meshes and render settings (engine not available here):
// data holders, nothing is drawn; what is set reads back.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public class Shader : Object
	{
		static readonly Dictionary<string, int> ids = new Dictionary<string, int>();

		public static int PropertyToID(string name)
		{
			if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
			return id;
		}
	}

	// Properties are keyed by Shader.PropertyToID; a new material has the default shader's _Color (white) and _MainTex.
	public class Material : Object
	{
		Dictionary<int, object> props = new Dictionary<int, object>();
		object propsOwner;

		/// <summary>
		/// Unity has no parameterless Material constructor. Here it gives a material with only the
		/// two default properties.
		/// </summary>
		public Material() { propsOwner = this; props[Shader.PropertyToID("_Color")] = Color.white; props[Shader.PropertyToID("_MainTex")] = null; }
		public Material(Material source) { propsOwner = this; name = source.name; props = new Dictionary<int, object>(source.props); }

		// A copy made by Instantiate shares the dictionary until its first write.
		Dictionary<int, object> Writable()
		{
			if (!ReferenceEquals(propsOwner, this)) { props = new Dictionary<int, object>(props); propsOwner = this; }
			return props;
		}

		T Get<T>(int id, T fallback) => props.TryGetValue(id, out object v) && v is T t ? t : fallback;

		/// <summary>
		/// This is true only for properties set on this material or given by the constructor. Unity
		/// asks the material's shader instead, so a property the shader declares counts even before
		/// it is set.
		/// </summary>
		public bool HasProperty(string name) => props.ContainsKey(Shader.PropertyToID(name));
		public void SetColor(string name, Color c) => Writable()[Shader.PropertyToID(name)] = c;
		public Color GetColor(string name) => Get(Shader.PropertyToID(name), Color.clear);
		public Color GetColor(int id) => Get(id, Color.clear);
		public void SetFloat(string name, float v) => Writable()[Shader.PropertyToID(name)] = v;
		public void SetTexture(string name, Texture t) => Writable()[Shader.PropertyToID(name)] = t;
		public void SetTextureOffset(string name, Vector2 offset) => Writable()[Shader.PropertyToID(name + "_ST.offset")] = offset;

	}

	// Like Unity, material/materials give this renderer its own copies on first use; sharedMaterial(s) do not.
	public class Renderer : Component
	{
		Material[] shared = new Material[0];
		object instancedBy;

		public bool enabled { get; set; } = true;

		public Material sharedMaterial
		{
			get => shared.Length > 0 ? shared[0] : null;
			set { var a = shared.Length > 0 ? (Material[])shared.Clone() : new Material[1]; a[0] = value; shared = a; }
		}

		public Material[] sharedMaterials
		{
			get => (Material[])shared.Clone();
			set { shared = value == null ? new Material[0] : (Material[])value.Clone(); instancedBy = null; }
		}

		public Material material
		{
			get { Instance(); return sharedMaterial; }
			set { sharedMaterial = value; }
		}

		public Material[] materials
		{
			get { Instance(); return (Material[])shared.Clone(); }
			set { shared = value == null ? new Material[0] : (Material[])value.Clone(); instancedBy = this; }
		}

		void Instance()
		{
			if (ReferenceEquals(instancedBy, this)) return;
			var a = new Material[shared.Length];
			for (int i = 0; i < a.Length; i++)
				a[i] = shared[i] == null ? null : new Material(shared[i]) { name = shared[i].name + " (Instance)" };
			shared = a;
			instancedBy = this;
		}
	}

	public class MeshRenderer : Renderer { }

	public class SkinnedMeshRenderer : Renderer
	{
		Dictionary<int, float> blendShapes = new Dictionary<int, float>();

		public bool updateWhenOffscreen { get; set; }
		public void SetBlendShapeWeight(int index, float value) { blendShapes = new Dictionary<int, float>(blendShapes) { [index] = value }; }
	}

	public class LineRenderer : Renderer
	{
		Vector3[] positions = new Vector3[0];

		public float startWidth { get; set; } = 1f;
		public float endWidth { get; set; } = 1f;

		// Setting past the end grows the line, as the game never sets the count first.
		public void SetPosition(int index, Vector3 position)
		{
			var a = new Vector3[Math.Max(positions.Length, index + 1)];
			Array.Copy(positions, a, positions.Length);
			a[index] = position;
			positions = a;
		}
		public void SetWidth(float start, float end) { startWidth = start; endWidth = end; }
	}

	public class TextMesh : Component
	{
		public string text { get; set; } = "";
	}

	public class Mesh : Object
	{
		public Vector3[] vertices { get; set; } = new Vector3[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public int[] triangles { get; set; } = new int[0];

		public void Clear() { vertices = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; }
	}

	public class CanvasRenderer : Component
	{
		public Material material { get; private set; }
		public Texture texture { get; private set; }
		public Mesh mesh { get; private set; }

		public void SetMaterial(Material material, Texture texture) { this.material = material; this.texture = texture; }
		public void SetMesh(Mesh mesh) { this.mesh = mesh; }
	}

	public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
	}

	// Pixels are stored bottom row first, as Unity does.
	public class Texture2D : Texture
	{
		internal Color32[] pixels;

		/// <summary>
		/// format and mipChain are ignored, and pixels are always kept as Color32. Unity stores the
		/// texture in the format given.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat format, bool mipChain)
		{
			base.width = width; base.height = height;
			pixels = new Color32[Math.Max(0, width * height)];
		}


		/// <summary>
		/// With no active RenderTexture, Unity reads from the screen. Here every pixel written is
		/// opaque black, as is any pixel outside the render texture.
		/// </summary>
		public void ReadPixels(Rect source, int destX, int destY)
		{
			RenderTexture src = RenderTexture.active;
			for (int y = 0; y < (int)source.height; y++)
				for (int x = 0; x < (int)source.width; x++)
				{
					int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
					if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
					bool inside = src != null && sx >= 0 && sy >= 0 && sx < src.width && sy < src.height;
					pixels[dy * width + dx] = inside ? src.pixels[sy * src.width + sx] : new Color32(0, 0, 0, 255);
				}
		}

		public byte[] EncodeToPNG()
		{
			var png = new MemoryStream();
			png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			var ihdr = new MemoryStream();
			WriteBE(ihdr, (uint)width); WriteBE(ihdr, (uint)height);
			ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
			Chunk(png, "IHDR", ihdr.ToArray());
			var raw = new MemoryStream();
			using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
				for (int y = height - 1; y >= 0; y--)
				{
					z.WriteByte(0);
					for (int x = 0; x < width; x++) { Color32 c = pixels[y * width + x]; z.Write(new[] { c.r, c.g, c.b, c.a }, 0, 4); }
				}
			Chunk(png, "IDAT", raw.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

		static void Chunk(Stream s, string type, byte[] data)
		{
			WriteBE(s, (uint)data.Length);
			byte[] t = System.Text.Encoding.ASCII.GetBytes(type);
			s.Write(t, 0, 4); s.Write(data, 0, data.Length);
			uint crc = 0xFFFFFFFF;
			foreach (byte b in t) crc = Crc.Step(crc, b);
			foreach (byte b in data) crc = Crc.Step(crc, b);
			WriteBE(s, ~crc);
		}
	}

	internal static class Crc
	{
		static readonly uint[] table = Build();
		static uint[] Build()
		{
			var t = new uint[256];
			for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
			return t;
		}
		internal static uint Step(uint crc, byte b) => table[(crc ^ b) & 0xFF] ^ (crc >> 8);
		internal static uint Of(string s)
		{
			uint crc = 0xFFFFFFFF;
			foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s)) crc = Step(crc, b);
			return ~crc;
		}
	}

	// Holds the pixels a camera "renders": Camera.Render clears them to its background colour.
	public class RenderTexture : Texture
	{
		internal Color32[] pixels;

		public RenderTexture(int width, int height, int depth) { base.width = width; base.height = height; pixels = new Color32[Math.Max(0, width * height)]; }

		public static RenderTexture active { get; set; }
		/// <summary>
		/// This keeps the size and only blanks the pixels. Unity's Release frees the texture's
		/// hardware resources, which are made again when it is next used.
		/// </summary>
		public void Release() { pixels = new Color32[pixels.Length]; }
	}

	// A sprite always has a texture (a blank 1x1 one unless set); its rects default to the whole texture.
	public class Sprite : Object
	{
		Texture2D tex;
		Rect? rectValue, textureRectValue;

		public Texture2D texture { get => tex ??= new Texture2D(1, 1, TextureFormat.ARGB32, false) { name = name }; set => tex = value; }
		public Rect rect { get => rectValue ?? new Rect(0f, 0f, texture.width, texture.height); set => rectValue = value; }
		public Rect textureRect { get => textureRectValue ?? rect; set => textureRectValue = value; }
		public Vector2 textureRectOffset { get; set; }
	}

	public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

	public static class RenderSettings
	{
		public static bool fog { get; set; }
		public static Color fogColor { get; set; } = Color.grey;
		public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
		public static float fogStartDistance { get; set; } = 0f;
		public static float fogEndDistance { get; set; } = 300f;
		public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
		public static float ambientIntensity { get; set; } = 1f;
	}

	public static class QualitySettings
	{
		static readonly string[] names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
		static int level = 3;

		public static int GetQualityLevel() => level;
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = Math.Max(0, Math.Min(names.Length - 1, index)); }
	}
}
