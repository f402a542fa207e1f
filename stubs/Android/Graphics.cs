// Stand-in for Mono.Android: Android.Graphics. Bitmap keeps real pixel bytes in its config's
// layout, BitmapFactory decodes PNG/JPEG (StbImageSharp), Matrix is real 3x3 maths, and Canvas
// draws nothing but records each call as a short line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using StbImageSharp;

namespace Android.Graphics
{
	[Flags]
	public enum PaintFlags { AntiAlias = 1, FilterBitmap = 2, Dither = 4, UnderlineText = 8, StrikeThruText = 16, FakeBoldText = 32, LinearText = 64, SubpixelText = 128 }

	public struct Color
	{
		readonly int argb;
		public Color(int argb) { this.argb = argb; }
		public Color(int r, int g, int b, int a) { argb = (a & 255) << 24 | (r & 255) << 16 | (g & 255) << 8 | (b & 255); }
		public byte A { get { return (byte)(argb >> 24); } }
		public byte R { get { return (byte)(argb >> 16); } }
		public byte G { get { return (byte)(argb >> 8); } }
		public byte B { get { return (byte)argb; } }
		public static implicit operator int(Color c) { return c.argb; }
		public static int GetAlphaComponent(int color) { return (color >> 24) & 255; }
		public static int GetRedComponent(int color) { return (color >> 16) & 255; }
		public static int GetGreenComponent(int color) { return (color >> 8) & 255; }
		public static int GetBlueComponent(int color) { return color & 255; }
		public static Color Red { get { return new Color(unchecked((int)0xffff0000)); } }
		public static Color Green { get { return new Color(unchecked((int)0xff00ff00)); } }
		public static Color Yellow { get { return new Color(unchecked((int)0xffffff00)); } }
		public static Color Gray { get { return new Color(unchecked((int)0xff888888)); } }
		public static Color DarkGray { get { return new Color(unchecked((int)0xff444444)); } }
		public override string ToString() { return "#" + argb.ToString("x8"); }
	}

	public class Typeface : Java.Lang.Object
	{
		public static readonly Typeface Default = new Typeface();
	}

	public class Paint : Java.Lang.Object
	{
		public sealed class Style : Java.Lang.Object
		{
			public static readonly Style Fill = new Style("Fill");
			public static readonly Style Stroke = new Style("Stroke");
			public static readonly Style FillAndStroke = new Style("FillAndStroke");
			readonly string name;
			Style(string name) { this.name = name; }
			public override string ToString() { return name; }
		}

		Style style = Style.Fill;
		public Paint() { }
		public Paint(PaintFlags flags) { Flags = flags; }
		public PaintFlags Flags { get; set; }
		public Color Color { get; set; } = new Color(unchecked((int)0xff000000));
		public int Alpha
		{
			get { return Color.A; }
			set { Color = new Color(Color.R, Color.G, Color.B, value); }
		}
		public float StrokeWidth { get; set; }
		public float TextSize { get; set; } = 12;
		internal Style CurrentStyle { get { return style; } }
		public void SetStyle(Style style) { this.style = style; }
		/// <summary>
		/// The typeface is handed straight back and not kept, so text drawn later is unaffected;
		/// Android's Paint stores the typeface for drawing and also returns it.
		/// </summary>
		public Typeface SetTypeface(Typeface typeface) { return typeface; }
		public void SetARGB(int a, int r, int g, int b) { Color = new Color(r, g, b, a); }
		/// <summary>No fonts here: every character counts as half the text size wide.</summary>
		public float MeasureText(string text) { return (text ?? "").Length * TextSize / 2; }
	}

	/// <summary>Draws nothing; records every call so that tests can see what was drawn.</summary>
	public class Canvas : Java.Lang.Object
	{
		public readonly List<string> Calls = new List<string>();
		/// <summary>
		/// App code cannot create a Canvas here, unlike Android, where Canvas() and Canvas(Bitmap)
		/// are public; in this stub the host makes each canvas and reads Calls after a draw pass.
		/// </summary>
		internal Canvas() { }

		void Rec(string name, params object[] args)
		{
			Calls.Add(string.Join(" ", new[] { name }.Concat(args.Select(a => a is float f ? f.ToString("0.##", CultureInfo.InvariantCulture) : Convert.ToString(a, CultureInfo.InvariantCulture)))));
		}

		/// <summary>
		/// Returns how many calls have been recorded so far, counting this Save, not Android's
		/// save-stack count meant for RestoreToCount; Restore likewise keeps no stack and only
		/// records the call.
		/// </summary>
		public int Save() { Rec("Save"); return Calls.Count; }
		public void Restore() { Rec("Restore"); }
		public void DrawCircle(float cx, float cy, float radius, Paint paint) { Rec("DrawCircle", cx, cy, radius, paint.Alpha); }
		public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint) { Rec("DrawLine", startX, startY, stopX, stopY); }
		public void DrawText(string text, float x, float y, Paint paint) { Rec("DrawText", text, x, y, paint.CurrentStyle); }
		public void DrawBitmap(Bitmap bitmap, Matrix matrix, Paint paint) { Rec("DrawBitmap", bitmap.Width + "x" + bitmap.Height, matrix); }
	}

	/// <summary>Real 3x3 matrix maths on Android's value layout (row-major, affine in practice).</summary>
	public class Matrix : Java.Lang.Object
	{
		readonly float[] m = new float[9];

		public Matrix() { Reset(); }

		public void Reset() { Array.Clear(m, 0, 9); m[0] = m[4] = m[8] = 1; }
		public void Set(Matrix src) { if (src == null) Reset(); else Array.Copy(src.m, m, 9); }

		static float[] Mul(float[] a, float[] b)
		{
			var r = new float[9];
			for (int i = 0; i < 3; i++)
				for (int j = 0; j < 3; j++)
					r[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
			return r;
		}

		public void SetScale(float sx, float sy) { Array.Copy(new float[] { sx, 0, 0, 0, sy, 0, 0, 0, 1 }, m, 9); }
		public bool PostTranslate(float dx, float dy) { Array.Copy(Mul(new float[] { 1, 0, dx, 0, 1, dy, 0, 0, 1 }, m), m, 9); return true; }

		/// <summary>Writes the inverse into inverse and returns true, or returns false when singular.</summary>
		public bool Invert(Matrix inverse)
		{
			double det = m[0] * ((double)m[4] * m[8] - (double)m[5] * m[7]) - m[1] * ((double)m[3] * m[8] - (double)m[5] * m[6]) + m[2] * ((double)m[3] * m[7] - (double)m[4] * m[6]);
			if (det == 0 || double.IsNaN(det) || double.IsInfinity(det))
				return false;
			var r = new float[] {
				(float)((m[4] * m[8] - m[5] * m[7]) / det), (float)((m[2] * m[7] - m[1] * m[8]) / det), (float)((m[1] * m[5] - m[2] * m[4]) / det),
				(float)((m[5] * m[6] - m[3] * m[8]) / det), (float)((m[0] * m[8] - m[2] * m[6]) / det), (float)((m[2] * m[3] - m[0] * m[5]) / det),
				(float)((m[3] * m[7] - m[4] * m[6]) / det), (float)((m[1] * m[6] - m[0] * m[7]) / det), (float)((m[0] * m[4] - m[1] * m[3]) / det) };
			if (inverse != null)
				Array.Copy(r, inverse.m, 9);
			return true;
		}

		/// <summary>Maps the (x, y) pairs of src into dst.</summary>
		public void MapPoints(float[] dst, float[] src)
		{
			for (int i = 0; i + 1 < src.Length; i += 2)
			{
				float x = src[i], y = src[i + 1];
				float w = m[6] * x + m[7] * y + m[8];
				dst[i] = (m[0] * x + m[1] * y + m[2]) / w;
				dst[i + 1] = (m[3] * x + m[4] * y + m[5]) / w;
			}
		}

		public override string ToString() { return "[" + string.Join(" ", m.Select(v => v.ToString("0.###", CultureInfo.InvariantCulture))) + "]"; }
	}

	/// <summary>Pixels kept as bytes in the config's memory layout: Argb8888 is R,G,B,A per pixel, Rgb565 a little-endian 16-bit word.</summary>
	public sealed class Bitmap : Java.Lang.Object
	{
		public sealed class Config : Java.Lang.Object
		{
			public static readonly Config Rgb565 = new Config("Rgb565", 2);
			public static readonly Config Argb8888 = new Config("Argb8888", 4);
			internal readonly int BytesPerPixel;
			readonly string name;
			Config(string name, int bytes) { this.name = name; BytesPerPixel = bytes; }
			public override string ToString() { return name; }
		}

		readonly Config config;
		internal readonly byte[] Pixels;

		Bitmap(int width, int height, Config config)
		{
			if (width <= 0 || height <= 0)
				throw new ArgumentException("width and height must be > 0");
			Width = width;
			Height = height;
			this.config = config;
			Pixels = new byte[width * height * config.BytesPerPixel];
		}

		public int Width { get; }
		public int Height { get; }
		/// <summary>Decoded bitmaps are immutable, as on Android.</summary>
		public bool IsMutable { get; private set; } = true;
		public Config GetConfig() { return config; }

		public static Bitmap CreateBitmap(int width, int height, Config config) { return new Bitmap(width, height, config); }

		/// <summary>Copies the buffer's bytes from its position as they are; the buffer must hold the whole bitmap.</summary>
		public void CopyPixelsFromBuffer(Java.Nio.Buffer src)
		{
			var b = (Java.Nio.ByteBuffer)src;
			if (b.Remaining() < Pixels.Length)
				throw new InvalidOperationException("Buffer not large enough for pixels");
			Array.Copy(b.array, b.position, Pixels, 0, Pixels.Length);
			b.position += Pixels.Length;
		}

		/// <summary>The pixels as R,G,B,A bytes, converting Rgb565's 5/6/5 bits to 8.</summary>
		internal byte[] ToRgba()
		{
			if (config == Config.Argb8888)
				return (byte[])Pixels.Clone();
			var rgba = new byte[Width * Height * 4];
			for (int i = 0, o = 0; o < rgba.Length; i += 2, o += 4)
			{
				int v = Pixels[i] | Pixels[i + 1] << 8;
				int r = (v >> 11) & 31, g = (v >> 5) & 63, b = v & 31;
				rgba[o] = (byte)(r << 3 | r >> 2);
				rgba[o + 1] = (byte)(g << 2 | g >> 4);
				rgba[o + 2] = (byte)(b << 3 | b >> 2);
				rgba[o + 3] = 255;
			}
			return rgba;
		}

		internal static Bitmap FromRgba(byte[] rgba, int width, int height)
		{
			var bm = new Bitmap(width, height, Config.Argb8888) { IsMutable = false };
			Array.Copy(rgba, bm.Pixels, bm.Pixels.Length);
			return bm;
		}
	}

	public static class BitmapFactory
	{
		/// <summary>Null when the file is missing or not an image, as on Android.</summary>
		public static Bitmap DecodeFile(string pathName)
		{
			try { return Decode(File.ReadAllBytes(pathName)); }
			catch (IOException) { return null; }
			catch (UnauthorizedAccessException) { return null; }
		}

		public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
		{
			var bytes = new byte[length];
			Array.Copy(data, offset, bytes, 0, length);
			return Decode(bytes);
		}

		static Bitmap Decode(byte[] bytes)
		{
			try
			{
				ImageResult img = ImageResult.FromMemory(bytes, ColorComponents.RedGreenBlueAlpha);
				return Bitmap.FromRgba(img.Data, img.Width, img.Height);
			}
			catch (Exception e) when (!(e is OutOfMemoryException))
			{
				return null;
			}
		}
	}
}
