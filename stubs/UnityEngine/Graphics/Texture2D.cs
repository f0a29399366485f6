// Stand-in for the Unity engine: Texture2D; keeps its pixels (get/set, raw bytes for the byte formats, PNG encoding).
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public class Texture2D : Texture
	{
		Color[] pixels;
		public TextureFormat format { get; private set; }
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
		/// <summary>
		/// mipChain and linear are ignored here: only one level of pixels is kept, whereas Unity
		/// builds a mip chain when mipChain is true.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			base.width = width; base.height = height; format = textureFormat;
			pixels = new Color[width * height];
		}

		static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); for (int i = 0; i < t.pixels.Length; i++) t.pixels[i] = c; return t; }
		static Texture2D black, white;
		public static Texture2D blackTexture => black ?? (black = Filled(new Color(0, 0, 0, 0)));
		public static Texture2D whiteTexture => white ?? (white = Filled(Color.white));

		int Index(int x, int y)
		{
			x = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(x, 0, width - 1) : ((x % width) + width) % width;
			y = wrapMode == TextureWrapMode.Clamp ? Mathf.Clamp(y, 0, height - 1) : ((y % height) + height) % height;
			return y * width + x;
		}
		public Color GetPixel(int x, int y) => pixels.Length == 0 ? Color.clear : pixels[Index(x, y)];
		public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
		public Color GetPixelBilinear(float u, float v)
		{
			float fx = u * width - 0.5f, fy = v * height - 0.5f;
			int x = Mathf.FloorToInt(fx), y = Mathf.FloorToInt(fy);
			float tx = fx - x, ty = fy - y;
			return Color.Lerp(Color.Lerp(GetPixel(x, y), GetPixel(x + 1, y), tx), Color.Lerp(GetPixel(x, y + 1), GetPixel(x + 1, y + 1), tx), ty);
		}
		public Color[] GetPixels() => (Color[])pixels.Clone();
		public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
		{
			var r = new Color[blockWidth * blockHeight];
			for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) r[j * blockWidth + i] = pixels[(y + j) * width + x + i];
			return r;
		}
		public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the texture."); Array.Copy(colors, pixels, colors.Length); }
		public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
		{
			for (int j = 0; j < blockHeight; j++) for (int i = 0; i < blockWidth; i++) pixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
		}
		public void SetPixels32(Color32[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: size of data to be filled was larger than the texture."); for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i]; }
		public void Apply() { }
		public void Apply(bool updateMipmaps) { }
		/// <summary>
		/// makeNoLongerReadable is ignored here, so the pixels stay readable; in Unity, true frees
		/// the CPU copy and later pixel reads fail.
		/// </summary>
		public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
		public bool Resize(int width, int height) { base.width = width; base.height = height; pixels = new Color[width * height]; return true; }
		// Nothing is rendered here, so reading the screen gives black pixels.
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
		{
			for (int y = 0; y < (int)source.height; y++) for (int x = 0; x < (int)source.width; x++) SetPixel(destX + x, destY + y, Color.black);
		}

		int BytesPerPixel()
		{
			switch (format)
			{
				case TextureFormat.Alpha8: case TextureFormat.R8: return 1;
				case TextureFormat.R16: case TextureFormat.RHalf: case TextureFormat.RGB565: case TextureFormat.ARGB4444: case TextureFormat.RGBA4444: return 2;
				case TextureFormat.RGB24: return 3;
				case TextureFormat.RFloat: case TextureFormat.RGHalf: return 4;
				case TextureFormat.RGBAHalf: case TextureFormat.RGFloat: return 8;
				case TextureFormat.RGBAFloat: return 16;
				default: return 4;
			}
		}
		static byte B(float v) => (byte)Mathf.Clamp(Mathf.RoundToInt(v * 255f), 0, 255);
		public byte[] GetRawTextureData()
		{
			int bpp = BytesPerPixel();
			// Only the base level is written, whereas in Unity a texture with mipmaps also returns
			// the data of its smaller levels.
			var d = new byte[pixels.Length * bpp];
			for (int i = 0; i < pixels.Length; i++)
			{
				var c = pixels[i]; int o = i * bpp;
				switch (format)
				{
					case TextureFormat.Alpha8: d[o] = B(c.a); break;
					case TextureFormat.R8: d[o] = B(c.r); break;
					case TextureFormat.R16: { var v = (ushort)Mathf.Clamp(Mathf.RoundToInt(c.r * 65535f), 0, 65535); d[o] = (byte)v; d[o + 1] = (byte)(v >> 8); break; }
					case TextureFormat.RGB24: d[o] = B(c.r); d[o + 1] = B(c.g); d[o + 2] = B(c.b); break;
					case TextureFormat.ARGB32: d[o] = B(c.a); d[o + 1] = B(c.r); d[o + 2] = B(c.g); d[o + 3] = B(c.b); break;
					case TextureFormat.BGRA32: d[o] = B(c.b); d[o + 1] = B(c.g); d[o + 2] = B(c.r); d[o + 3] = B(c.a); break;
					case TextureFormat.RFloat: BitConverter.GetBytes(c.r).CopyTo(d, o); break;
					// Apart from RGBA32, the formats reaching this branch are not encoded as Unity
					// stores them: two-byte ones stay zero, and the rest get four 8-bit RGBA
					// bytes, followed by zeros when the pixel is wider.
					default: if (bpp >= 4) { d[o] = B(c.r); d[o + 1] = B(c.g); d[o + 2] = B(c.b); d[o + 3] = B(c.a); } break;
				}
			}
			return d;
		}
		public void LoadRawTextureData(byte[] data)
		{
			int bpp = BytesPerPixel();
			if (data == null || data.Length != pixels.Length * bpp) throw new ArgumentException("LoadRawTextureData: not enough data provided (will result in overread).");
			for (int i = 0; i < pixels.Length; i++)
			{
				int o = i * bpp;
				switch (format)
				{
					case TextureFormat.Alpha8: pixels[i] = new Color(1, 1, 1, data[o] / 255f); break;
					case TextureFormat.R8: pixels[i] = new Color(data[o] / 255f, 0, 0, 1); break;
					case TextureFormat.R16: pixels[i] = new Color((data[o] | data[o + 1] << 8) / 65535f, 0, 0, 1); break;
					case TextureFormat.RGB24: pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
					case TextureFormat.ARGB32: pixels[i] = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
					case TextureFormat.BGRA32: pixels[i] = new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]); break;
					case TextureFormat.RFloat: pixels[i] = new Color(BitConverter.ToSingle(data, o), 0, 0, 1); break;
					default: if (bpp >= 4) pixels[i] = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
				}
			}
		}

		// Packs the textures into rows of this texture (shelf packing), copying their pixels; returns each one's uv rect.
		public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
		{
			int w = 0, x = 0, y = 0, rowH = 0;
			var px = new int[textures.Length]; var py = new int[textures.Length];
			foreach (var t in textures) w = Math.Max(w, t.width);
			w = Math.Min(Math.Max(w, (int)Math.Sqrt(Sum(textures)) + padding), maximumAtlasSize);
			for (int i = 0; i < textures.Length; i++)
			{
				var t = textures[i];
				if (x > 0 && x + t.width > w) { x = 0; y += rowH + padding; rowH = 0; }
				px[i] = x; py[i] = y;
				x += t.width + padding; rowH = Math.Max(rowH, t.height);
			}
			// The height is not limited by maximumAtlasSize and no texture is shrunk here, so wide
			// textures are cut off at the atlas edge; Unity scales the textures down to fit the
			// maximum size.
			Resize(w, Math.Max(1, y + rowH));
			var rects = new Rect[textures.Length];
			for (int i = 0; i < textures.Length; i++)
			{
				var t = textures[i];
				for (int j = 0; j < t.height; j++) for (int k = 0; k < t.width; k++) SetPixel(px[i] + k, py[i] + j, t.GetPixel(k, j));
				rects[i] = new Rect((float)px[i] / width, (float)py[i] / height, (float)t.width / width, (float)t.height / height);
			}
			return rects;
		}
		static long Sum(Texture2D[] ts) { long s = 0; foreach (var t in ts) s += (long)t.width * t.height; return s; }

		// Writes an 8-bit RGBA PNG of the pixels (rows from the top, as PNG stores them).
		public byte[] EncodeToPNG()
		{
			var raw = new MemoryStream();
			for (int y = height - 1; y >= 0; y--)
			{
				raw.WriteByte(0);
				for (int x = 0; x < width; x++) { Color32 c = pixels[y * width + x]; raw.WriteByte(c.r); raw.WriteByte(c.g); raw.WriteByte(c.b); raw.WriteByte(c.a); }
			}
			var z = new MemoryStream();
			z.WriteByte(0x78); z.WriteByte(0x9C);
			using (var ds = new DeflateStream(z, CompressionLevel.Optimal, true)) raw.WriteTo(ds);
			uint a = 1, b = 0;
			foreach (var v in raw.ToArray()) { a = (a + v) % 65521; b = (b + a) % 65521; }
			WriteBE(z, (b << 16) | a);
			var png = new MemoryStream();
			png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			var ihdr = new MemoryStream();
			WriteBE(ihdr, (uint)width); WriteBE(ihdr, (uint)height);
			ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
			Chunk(png, "IHDR", ihdr.ToArray());
			Chunk(png, "IDAT", z.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}
		static void WriteBE(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
		static void Chunk(Stream s, string type, byte[] data)
		{
			WriteBE(s, (uint)data.Length);
			var td = new byte[4 + data.Length];
			for (int i = 0; i < 4; i++) td[i] = (byte)type[i];
			data.CopyTo(td, 4);
			s.Write(td, 0, td.Length);
			uint crc = 0xFFFFFFFF;
			foreach (var v in td) { crc ^= v; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
			WriteBE(s, ~crc);
		}
	}
}
