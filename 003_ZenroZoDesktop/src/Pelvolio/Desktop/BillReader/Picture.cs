using System.IO;
using System.Windows.Media.Imaging;

namespace Pelvolio.Desktop.BillReader;

/// <summary>
/// A tightly-packed BGRA32 bitmap in memory, opaque (alpha is always 255). Conversions flatten a transparent image
/// over white.
/// </summary>
public sealed class Picture {
	/// <summary>Halvings of this picture built on demand; entry 0 is the picture itself.</summary>
	private readonly List<Picture> _levels;

	public Picture(int width, int height, byte[] bgra) {
		Width = width;
		Height = height;
		Bgra = bgra;
		_levels = new List<Picture>();
	}

	public int Width { get; }
	public int Height { get; }
	public byte[] Bgra { get; }

	public static Picture White(int width, int height) {
		var bgra = new byte[width * height * 4];
		Array.Fill(bgra, (byte)255);
		return new Picture(width, height, bgra);
	}

	public static Picture FromStream(Stream png) {
		var frame = new FormatConvertedBitmap(BitmapDecoder.Create(png, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], System.Windows.Media.PixelFormats.Bgra32, null, 0);
		var bgra = new byte[frame.PixelWidth * frame.PixelHeight * 4];
		frame.CopyPixels(bgra, frame.PixelWidth * 4, 0);
		for (var i = 0; i < bgra.Length; i += 4) {
			var alpha = bgra[i + 3];
			if (alpha == 255) continue;
			// Flattening over white: out = c*a/255 + (255-a), so a black pixel at alpha 128
			// becomes 127.
			for (var c = 0; c < 3; c++) bgra[i + c] = (byte)Math.Round(bgra[i + c] * alpha / 255.0 + 255.0 - alpha);
			bgra[i + 3] = 255;
		}
		return new Picture(frame.PixelWidth, frame.PixelHeight, bgra);
	}

	public static Picture FromFile(string path) {
		using var stream = File.OpenRead(path);
		return FromStream(stream);
	}

	/// <summary>
	/// Scales the source box to the destination size, starting from a halved level when the output shrinks the source
	/// by about two or more, then interpolating from there.
	/// </summary>
	public Picture Scaled(double sx, double sy, double sw, double sh, int dw, int dh) {
		// Level is the rounded base-2 log of the linear shrink: a 2000x1000 box drawn at 500x250
		// shrinks by 4, so it starts from level 2; below about 1.41 it stays at level 0.
		var level = (int)Math.Floor(Math.Log2(1.0 / Math.Sqrt(dw / sw * (dh / sh))) + 0.5);
		if (level >= 1) {
			var small = Level(level);
			// Halving floors odd sides, so the box is rescaled by the real size ratio rather than
			// by a power of two.
			var rx = small.Width / (double)Width;
			var ry = small.Height / (double)Height;
			return small.Scaled(sx * rx, sy * ry, sw * rx, sh * ry, dw, dh, mip: false);
		}
		return Scaled(sx, sy, sw, sh, dw, dh, mip: false);
	}

	/// <summary>
	/// Samples the source box bilinearly at the centre of every destination pixel.
	/// </summary>
	private Picture Scaled(double sx, double sy, double sw, double sh, int dw, int dh, bool mip) {
		var result = new byte[dw * dh * 4];
		var xStep = sw / dw;
		var yStep = sh / dh;
		for (var dy = 0; dy < dh; dy++) {
			// The half-pixel shifts align destination pixel centres with source pixel centres;
			// without them the output drifts by half a source pixel.
			var v = sy + (dy + 0.5) * yStep - 0.5;
			for (var dx = 0; dx < dw; dx++) {
				var u = sx + (dx + 0.5) * xStep - 0.5;
				Sample(u, v, result, (dy * dw + dx) * 4);
			}
		}
		return new Picture(dw, dh, result);
	}

	/// <summary>Builds halvings on demand up to the requested level, stopping once a level is a single pixel.</summary>
	private Picture Level(int level) {
		// Entry 0 is added lazily so that pictures never scaled hold no list entries.
		if (_levels.Count == 0) _levels.Add(this);
		while (_levels.Count <= level) {
			var bigger = _levels[^1];
			// A 1x1 level cannot shrink further, so deeper requests return the smallest level
			// built.
			if (bigger.Width < 2 && bigger.Height < 2) break;
			_levels.Add(bigger.Half());
		}
		return _levels[Math.Min(level, _levels.Count - 1)];
	}

	/// <summary>
	/// Halves both sides, averaging with a 1-2-1 kernel along an odd side and a 1-1 kernel along an even one, clamped at
	/// the edges.
	/// </summary>
	private Picture Half() {
		var dw = Math.Max(1, Width / 2);
		var dh = Math.Max(1, Height / 2);
		// An odd side of 5 halves to 2, and the 1-2-1 kernel spans pixels 2dx..2dx+2, so the extra
		// column is still averaged in; a side of 1 keeps the single pixel.
		var xw = Width % 2 == 1 && Width > 1 ? new[] { 1, 2, 1 } : Width > 1 ? new[] { 1, 1 } : new[] { 1 };
		var yw = Height % 2 == 1 && Height > 1 ? new[] { 1, 2, 1 } : Height > 1 ? new[] { 1, 1 } : new[] { 1 };
		var weight = xw.Sum() * yw.Sum();
		var result = new byte[dw * dh * 4];
		for (var dy = 0; dy < dh; dy++)
			for (var dx = 0; dx < dw; dx++)
				for (var c = 0; c < 4; c++) {
					var sum = 0;
					for (var j = 0; j < yw.Length; j++)
						for (var i = 0; i < xw.Length; i++)
							sum += xw[i] * yw[j] * Bgra[(Math.Min(Height - 1, 2 * dy + j) * Width + Math.Min(Width - 1, 2 * dx + i)) * 4 + c];
					// Integer division truncates, so averages round down by up to one step.
					result[(dy * dw + dx) * 4 + c] = (byte)(sum / weight);
				}
		return new Picture(dw, dh, result);
	}

	/// <summary>
	/// Rotates by the given degrees about the centre onto a white canvas large enough to hold the whole picture. Each
	/// destination pixel is mapped back into the source to avoid gaps.
	/// </summary>
	public Picture Turned(double deg) {
		var a = -deg * Math.PI / 180.0;
		var c = Math.Abs(Math.Cos(a));
		var s = Math.Abs(Math.Sin(a));
		// The bounding box of the rotated rectangle: a 100x50 picture turned 90 degrees gives a
		// 50x100 canvas.
		var dw = (int)Math.Ceiling(Width * c + Height * s - 1e-9);
		var dh = (int)Math.Ceiling(Width * s + Height * c - 1e-9);
		var result = White(dw, dh);
		var cos = Math.Cos(a);
		var sin = Math.Sin(a);
		for (var y = 0; y < dh; y++)
			for (var x = 0; x < dw; x++) {
				var ox = x + 0.5 - dw / 2.0;
				var oy = y + 0.5 - dh / 2.0;
				var sourceX = ox * cos + oy * sin + Width / 2.0;
				var sourceY = -ox * sin + oy * cos + Height / 2.0;
				// Points outside the source stay white instead of smearing edge pixels across the
				// corners.
				if (sourceX < 0 || sourceY < 0 || sourceX > Width || sourceY > Height) continue;
				// The 0.5 offsets turn pixel-centre coordinates into the index space that Sample
				// reads.
				Sample(sourceX - 0.5, sourceY - 0.5, result.Bgra, (y * dw + x) * 4);
			}
		return result;
	}

	/// <summary>Bilinearly, over the source edge pixels repeated out.</summary>
	private void Sample(double u, double v, byte[] o, int at) {
		var left = (int)Math.Floor(u);
		var top = (int)Math.Floor(v);
		var fx = u - left;
		var fy = v - top;
		// Clamping repeats the edge pixels, so reads one pixel past the border stay inside the
		// array.
		int X(int x) => Math.Clamp(x, 0, Width - 1); int Y(int y) => Math.Clamp(y, 0, Height - 1);
		var lt = (Y(top) * Width + X(left)) * 4;
		var rt = (Y(top) * Width + X(left + 1)) * 4;
		var lb = (Y(top + 1) * Width + X(left)) * 4;
		var rb = (Y(top + 1) * Width + X(left + 1)) * 4;
		for (var c = 0; c < 3; c++) {
			var toP = Bgra[lt + c] * (1 - fx) + Bgra[rt + c] * fx;
			var toB = Bgra[lb + c] * (1 - fx) + Bgra[rb + c] * fx;
			o[at + c] = (byte)Math.Round(toP * (1 - fy) + toB * fy);
		}
		// Only colour channels are interpolated; alpha stays 255 to keep the picture opaque.
		o[at + 3] = 255;
	}
}
