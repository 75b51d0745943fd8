/*
 * Shrinks the whole YUV 4:2:0 frame into an even-aligned rectangle and fills the rest of the frame
 * with a background. The fill comes from a supplied frame or a solid colour. The constructor
 * precomputes placement and per-column and per-row sampling tables. Apply copies the frame into
 * scratch, paints the background around the target rectangle, then writes the scaled image into
 * that rectangle. Luma is scaled bilinearly with 8-bit fixed-point weights. Chroma uses nearest
 * samples.
 */
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LantaNix.Playout.Domain.Channels;
using LantaNix.Playout.Domain.Schedule;

namespace LantaNix.Playout.Infrastructure.Engine;

/// <summary>Scales one compiled secondary layer inside the channel's locked YUV 4:2:0 wire format.</summary>
internal sealed class SqueezeScaler
{
	private readonly int _frameWidth, _frameHeight;
	private readonly byte[] _scratch, _vertical;
	private readonly ColumnMap[] _columns;
	private readonly int[] _rowTop, _rowBottom, _rowWeight, _chromaColumn, _chromaRow;
	private readonly byte[]? _backgroundFrame;
	private readonly byte _backgroundLuma, _backgroundU, _backgroundV;

	public SqueezeScaler(ChannelFormat format, SqueezeLayerData data, byte[]? backgroundFrame)
	{
		ArgumentNullException.ThrowIfNull(format);
		ArgumentNullException.ThrowIfNull(data);
		_frameWidth = format.Width; _frameHeight = format.Height;
		// One full 4:2:0 frame: a luma plane plus two quarter-size chroma planes.
		_scratch = new byte[_frameWidth * _frameHeight * 3 / 2];
		_vertical = new byte[_frameWidth];
		int percent = data.EffectiveSizePercent;
		// Sizes are floored to even values so chroma halves stay exact. For example, 1920×1080 at
		// 33% gives 632×356.
		Width = Math.Max(2, (_frameWidth * percent / 100) & ~1); Height = Math.Max(2, (_frameHeight * percent / 100) & ~1);
		(X, Y) = Place(data.Anchor, data.MarginX, data.MarginY);
		_columns = BuildColumns(_frameWidth, Width); (_rowTop, _rowBottom, _rowWeight) = BuildRows(_frameHeight, Height);
		_chromaColumn = BuildNearest(_frameWidth / 2, Width / 2); _chromaRow = BuildNearest(_frameHeight / 2, Height / 2);
		// A background frame is used only if it covers a full frame. Otherwise a solid colour is
		// derived, and ToYuv can throw here on an unknown range or matrix.
		if (backgroundFrame is not null && backgroundFrame.Length >= _scratch.Length) _backgroundFrame = backgroundFrame;
		else (_backgroundLuma, _backgroundU, _backgroundV) = ToYuv(data.BackgroundColour, format.ColorProfile);
	}

	public int X { get; }
	public int Y { get; }
	public int Width { get; }
	public int Height { get; }

	public void Apply(Span<byte> yuv420p)
	{
		// A short buffer is left untouched.
		if (yuv420p.Length < _scratch.Length) return;
		// The copy must come first, because painting overwrites the frame while the scaling steps
		// read only from _scratch.
		yuv420p[.._scratch.Length].CopyTo(_scratch);
		PaintBackground(yuv420p);
		ScaleLuma(yuv420p);
		ScaleChroma(yuv420p);
	}

	private void PaintBackground(Span<byte> frame)
	{
		int luma = _frameWidth * _frameHeight;
		int chromaWidth = _frameWidth / 2, chromaHeight = _frameHeight / 2, chroma = chromaWidth * chromaHeight;
		PaintPlane(frame[..luma], _frameWidth, _frameHeight, X, Y, Width, Height, _backgroundLuma, 0);
		PaintPlane(frame.Slice(luma, chroma), chromaWidth, chromaHeight, X / 2, Y / 2, Width / 2, Height / 2, _backgroundU, luma);
		PaintPlane(frame.Slice(luma + chroma, chroma), chromaWidth, chromaHeight, X / 2, Y / 2, Width / 2, Height / 2, _backgroundV, luma + chroma);
	}

	private void PaintPlane(Span<byte> plane, int planeWidth, int planeHeight, int keepX, int keepY, int keepWidth, int keepHeight, byte colour, int backgroundOffset)
	{
		// Paints the rows above the kept rectangle, the left and right margins of each kept row,
		// and the rows below it.
		PaintBand(plane, backgroundOffset, colour, 0, keepY * planeWidth);
		for (int row = keepY; row < keepY + keepHeight; row++)
		{
			int start = row * planeWidth;
			PaintBand(plane, backgroundOffset, colour, start, keepX);
			PaintBand(plane, backgroundOffset, colour, start + keepX + keepWidth, planeWidth - keepX - keepWidth);
		}
		int bottom = (keepY + keepHeight) * planeWidth;
		PaintBand(plane, backgroundOffset, colour, bottom, planeHeight * planeWidth - bottom);
	}

	private void PaintBand(Span<byte> plane, int backgroundOffset, byte colour, int start, int length)
	{
		if (length <= 0) return;
		// The plane-relative start plus the plane's offset into a full frame picks the same pixels
		// from the background frame.
		if (_backgroundFrame is not null) _backgroundFrame.AsSpan(backgroundOffset + start, length).CopyTo(plane.Slice(start, length));
		else plane.Slice(start, length).Fill(colour);
	}

	private void ScaleLuma(Span<byte> frame)
	{
		ref byte destination = ref MemoryMarshal.GetReference(frame);
		ref ColumnMap columnStart = ref MemoryMarshal.GetArrayDataReference(_columns);
		int width = Width, sourceWidth = _frameWidth;
		for (int row = 0; row < Height; row++)
		{
			int weight = _rowWeight[row];
			// Rows with weight 0 read the source row directly. Otherwise the two neighbouring rows
			// are blended into the shared _vertical buffer, which each row reuses.
			ReadOnlySpan<byte> source = weight == 0
				? _scratch.AsSpan(_rowTop[row] * sourceWidth, sourceWidth)
				: BlendRows(_scratch.AsSpan(_rowTop[row] * sourceWidth, sourceWidth), _scratch.AsSpan(_rowBottom[row] * sourceWidth, sourceWidth), _vertical, weight);
			ref byte rowStart = ref MemoryMarshal.GetReference(source);
			int outRow = (Y + row) * sourceWidth + X;

			for (int x = 0; x < width; x++)
			{
				// BuildColumns caps Left at width minus 2, so Left + 1 stays inside the row.
				ColumnMap map = Unsafe.Add(ref columnStart, x);
				int left = Unsafe.Add(ref rowStart, map.Left);
				int right = Unsafe.Add(ref rowStart, map.Left + 1);
				// For example, left 100, right 200 and weight 128 give 100 + (100 × 128 >> 8) =
				// 150.
				Unsafe.Add(ref destination, outRow + x) = (byte)(left + ((right - left) * map.Weight >> 8));
			}
		}
	}

	private static ReadOnlySpan<byte> BlendRows(ReadOnlySpan<byte> top, ReadOnlySpan<byte> bottom, Span<byte> destination, int weight)
	{
		int length = destination.Length, x = 0;
		if (Vector.IsHardwareAccelerated && length >= Vector<byte>.Count)
		{
			int step = Vector<byte>.Count;
			var inverse = new Vector<ushort>((ushort)(256 - weight));
			var w = new Vector<ushort>((ushort)weight);
			for (; x <= length - step; x += step)
			{
				Vector.Widen(new Vector<byte>(top[x..]), out var topLow, out var topHigh);
				Vector.Widen(new Vector<byte>(bottom[x..]), out var bottomLow, out var bottomHigh);
				// Each sum is at most 255 × 256 = 65280, so the widened ushort lanes cannot
				// overflow before the shift.
				var low = Vector.ShiftRightLogical(topLow * inverse + bottomLow * w, 8);
				var high = Vector.ShiftRightLogical(topHigh * inverse + bottomHigh * w, 8);
				Vector.Narrow(low, high).CopyTo(destination[x..]);
			}
		}
		for (; x < length; x++)
		{
			int left = top[x];
			destination[x] = (byte)(left + ((bottom[x] - left) * weight >> 8));
		}
		return destination;
	}

	private void ScaleChroma(Span<byte> frame)
	{
		int luma = _frameWidth * _frameHeight;
		int sourceWidth = _frameWidth / 2, sourcePlane = luma / 4;
		int width = Width / 2, height = Height / 2, outputX = X / 2, outputY = Y / 2;
		ref byte source = ref MemoryMarshal.GetArrayDataReference(_scratch);
		ref byte destination = ref MemoryMarshal.GetReference(frame);
		ref int columns = ref MemoryMarshal.GetArrayDataReference(_chromaColumn);
		for (int plane = 0; plane < 2; plane++)
		{
			int sourceStart = luma + plane * sourcePlane;
			for (int row = 0; row < height; row++)
			{
				int sourceRow = sourceStart + _chromaRow[row] * sourceWidth;
				// The output uses the same plane start as the source because _scratch mirrors the
				// frame's layout.
				int outRow = sourceStart + (outputY + row) * sourceWidth + outputX;
				for (int x = 0; x < width; x++)
					Unsafe.Add(ref destination, outRow + x) = Unsafe.Add(ref source, sourceRow + Unsafe.Add(ref columns, x));
			}
		}
	}

	private (int X, int Y) Place(SecondaryAnchor anchor, int marginX, int marginY)
	{
		// Offsets are clamped to the frame and made even. For 1920 wide, width 960 and margin 40:
		// right is 920, center is 480, left margin is 40.
		int right = Math.Max(0, _frameWidth - Width - marginX) & ~1;
		int bottom = Math.Max(0, _frameHeight - Height - marginY) & ~1;
		int centerX = Math.Max(0, (_frameWidth - Width) / 2) & ~1;
		int margX = Math.Min(marginX, Math.Max(0, _frameWidth - Width)) & ~1;
		int margY = Math.Min(marginY, Math.Max(0, _frameHeight - Height)) & ~1;
		// Any anchor not listed, including bottom-centre, lands at the centre of the bottom edge.
		return anchor switch
		{
			SecondaryAnchor.TopLeft => (margX, margY),
			SecondaryAnchor.TopRight => (right, margY),
			SecondaryAnchor.BottomLeft => (margX, bottom),
			SecondaryAnchor.BottomRight => (right, bottom),
			SecondaryAnchor.Top => (centerX, margY),
			_ => (centerX, bottom),
		};
	}

	private static ColumnMap[] BuildColumns(int sourceLength, int destinationLength)
	{
		var columns = new ColumnMap[destinationLength];
		double ratio = sourceLength / (double)destinationLength;
		for (int i = 0; i < destinationLength; i++)
		{
			// Maps each output pixel centre to a source position. With 1920 to 960 (ratio 2),
			// output 0 sits at 0.5, giving left 0 and weight 128, and output 1 sits at 2.5.
			double position = Math.Clamp((i + .5) * ratio - .5, 0, sourceLength - 1);
			int left = Math.Min((int)position, Math.Max(0, sourceLength - 2));
			columns[i] = new ColumnMap(left, (int)(Math.Clamp(position - left, 0, 1) * 256));
		}
		return columns;
	}

	private static (int[] Top, int[] Bottom, int[] Weight) BuildRows(int sourceLength, int destinationLength)
	{
		var top = new int[destinationLength]; var bottom = new int[destinationLength]; var weight = new int[destinationLength];
		double ratio = sourceLength / (double)destinationLength;
		for (int i = 0; i < destinationLength; i++)
		{
			double position = Math.Clamp((i + .5) * ratio - .5, 0, sourceLength - 1);
			int first = (int)position;
			// The bottom row is clamped, so the last row pairs with itself and the weight has no
			// effect.
			top[i] = first; bottom[i] = Math.Min(first + 1, sourceLength - 1); weight[i] = (int)((position - first) * 256);
		}
		return (top, bottom, weight);
	}

	private static int[] BuildNearest(int sourceLength, int destinationLength)
	{
		var result = new int[destinationLength];
		double ratio = sourceLength / (double)destinationLength;
		// With 960 to 480, output 0 samples source index 1.
		for (int i = 0; i < destinationLength; i++) result[i] = Math.Clamp((int)((i + .5) * ratio), 0, sourceLength - 1);
		return result;
	}

	internal static (byte Y, byte U, byte V) ToYuv(string hex, ChannelColorProfile? profile = null)
	{
		profile ??= ChannelColorProfile.SdrRec709;
		// Unknown range or matrix names throw NotSupportedException rather than guessing.
		bool fullRange = profile.Range switch { "pc" or "full" or "jpeg" => true, "tv" or "limited" or "mpeg" => false, _ => throw new NotSupportedException("Unsupported squeeze colour range: " + profile.Range) };
		(double red, double blue) = profile.Matrix switch { "bt709" => (0.2126, 0.0722), "bt470bg" or "smpte170m" or "bt601" => (0.299, 0.114), "bt2020nc" or "bt2020ncl" => (0.2627, 0.0593), _ => throw new NotSupportedException("Unsupported squeeze colour matrix: " + profile.Matrix) };
		var value = hex.Trim().TrimStart('#');
		// Eight-digit input drops its leading two digits, keeping the last six.
		if (value.Length == 8) value = value[2..];
		if (value.Length != 6 || !int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int rgb))
			return ((byte)(fullRange ? 0 : 16), 128, 128);
		int r = rgb >> 16 & 255, g = rgb >> 8 & 255, b = rgb & 255;
		double luma = red * r + (1 - red - blue) * g + blue * b;
		// Limited range squeezes luma into 16–235 and chroma around 128. White FFFFFF in bt709
		// limited gives Y 235 and U and V 128.
		double yScale = fullRange ? 1 : 219d / 255, cScale = fullRange ? 1 : 224d / 255;
		return (Quantize((fullRange ? 0 : 16) + yScale * luma), Quantize(128 + cScale * (b - luma) / (2 * (1 - blue))), Quantize(128 + cScale * (r - luma) / (2 * (1 - red))));
		static byte Quantize(double value) => (byte)Math.Clamp((int)Math.Round(value), 0, 255);
	}
	/// <summary>
	/// Left is the first source column and Weight is the right neighbour's share out of 256.
	/// </summary>
	private readonly record struct ColumnMap(int Left, int Weight);
}
