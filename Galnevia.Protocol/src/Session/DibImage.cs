/*
 * Converts clipboard device-independent bitmaps to top-down BGRA pixels and back. Decode reads the
 * header, finds any masks, palette and the pixel rows, then fills each output row from its stored
 * row through a reader chosen by bit depth, always with opaque alpha. Channel scales a colour mask
 * of any width to eight bits for the 16- and 32-bit readers. Encode writes a 40-byte header with
 * no palette followed by bottom-up 32-bit rows.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace Galnevia.Protocol.Session;

/// <summary>
/// The device-independent bitmaps that go over the link, and the thirty-two bit one every peer reads.
/// </summary>
public static class DibImage
{
	private const int InfoHeaderSize = 40;
	/// <summary>
	/// Only Encode checks sides against this; Decode bounds a picture by its byte size instead.
	/// </summary>
	private const int MaxSide = 32_768;
	private const uint BiRgb = 0;
	private const uint BiBitfields = 3;
	private const string NotAPicture = "The bytes are not an uncompressed device-independent bitmap.";
	private const string TooLarge = "The picture is larger than a clip carries.";

	/// <summary>Decodes a device-independent bitmap into top-down BGRA pixels.</summary>
	/// <exception cref="ArgumentException"><paramref name="dib"/> is not one, is too large, or has masks this cannot read.</exception>
	public static BgraPicture Decode(ReadOnlySpan<byte> dib)
	{
		// A negative length means the bytes are not a readable bitmap; otherwise only that many
		// bytes are kept, so anything after the image is ignored.
		int needed = ClipboardContent.ImageLength(dib);
		if (needed < 0)
			throw new ArgumentException(NotAPicture, nameof(dib));
		dib = dib[..needed];

		// Header fields are little-endian at fixed offsets: size at 0, width at 4, height at 8,
		// bits per pixel at 14, compression at 16 and colours used at 32.
		int headerSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(dib);
		int width = BinaryPrimitives.ReadInt32LittleEndian(dib[4..]);
		int signedHeight = BinaryPrimitives.ReadInt32LittleEndian(dib[8..]);
		int height = Math.Abs(signedHeight);
		// Computed in long so large sides cannot overflow: 4096 × 4096 × 4 is exactly the limit
		// and passes, while 4097 × 4096 fails.
		if (needed > 67_108_864 || (long)width * height * 4 > 67_108_864)
			throw new ArgumentException(TooLarge, nameof(dib));

		ushort bits = BinaryPrimitives.ReadUInt16LittleEndian(dib[14..]);
		bool threeMasks = BinaryPrimitives.ReadUInt32LittleEndian(dib[16..]) == BiBitfields;
		int stated = (int)BinaryPrimitives.ReadUInt32LittleEndian(dib[32..]);
		// A zero count at eight bits or fewer means a full table, e.g. 16 entries at 4 bits; above
		// eight bits the stated count is still skipped before the pixels.
		int colors = bits <= 8 && stated == 0 ? 1 << bits : stated;

		// With a 40-byte header the three masks add 12 bytes before the palette; longer headers
		// hold them inside the header, at the same offsets read below.
		int paletteAt = headerSize + (threeMasks && headerSize == InfoHeaderSize ? 12 : 0);
		int pixelsAt = paletteAt + colors * 4;
		// Rows are padded to four-byte words: 3 pixels at 24 bits take 72 bits, and (72 + 31) / 32
		// × 4 gives 12 bytes, three of them padding.
		int rowSize = (int)((width * (long)bits + 31) / 32 * 4);
		byte[] palette = bits <= 8 ? ReadPalette(dib, paletteAt, colors, bits) : [];

		Channel red = default, green = default, blue = default;
		bool opaque = false;
		if (bits is 16 or 32)
		{
			// The three masks follow the header; without them sixteen bits are 5-5-5 and
			// thirty-two bits are 8-8-8.
			uint redMask, greenMask, blueMask;
			if (threeMasks)
			{
				redMask = BinaryPrimitives.ReadUInt32LittleEndian(dib[InfoHeaderSize..]);
				greenMask = BinaryPrimitives.ReadUInt32LittleEndian(dib[44..]);
				blueMask = BinaryPrimitives.ReadUInt32LittleEndian(dib[48..]);
				// One zero mask alone is accepted and makes that colour 0 in every pixel.
				if ((redMask | greenMask | blueMask) == 0)
					throw new ArgumentException("The bitmap has masks and they are all empty.", nameof(dib));
			}
			else
			{
				redMask = bits == 16 ? 0x7C00u : 0x00FF_0000;
				greenMask = bits == 16 ? 0x3E0u : 0x0000_FF00;
				blueMask = bits == 16 ? 0x1Fu : 0x0000_00FF;
			}
			// Only the plain 8-8-8 layout takes the copy path below; any other 32-bit masks go
			// through Read32.
			opaque = bits == 32 && redMask == 0x00FF_0000 && greenMask == 0x0000_FF00 && blueMask == 0xFF;
			red = new(redMask);
			green = new(greenMask);
			blue = new(blueMask);
		}

		byte[] bgra = new byte[width * height * 4];
		for (int row = 0; row < height; row++)
		{
			// Rows are stored bottom-up unless the height is negative.
			int source = signedHeight < 0 ? row : height - 1 - row;
			ReadOnlySpan<byte> line = dib.Slice(pixelsAt + source * rowSize, rowSize);
			Span<byte> destination = bgra.AsSpan(row * width * 4, width * 4);
			switch (bits)
			{
				case <= 8: ReadIndexed(bits, line, palette, destination, width); break;
				case 16: Read16(line, destination, red, green, blue); break;
				case 24: Read24(line, destination); break;
				// The default case takes the 32-bit rows.
				default:
					if (opaque)
					{
						// The pixels are already BGRA; only the alpha byte is made opaque.
						line[..destination.Length].CopyTo(destination);
						for (int i = 3; i < destination.Length; i += 4) destination[i] = 0xFF;
					}
					else
					{
						Read32(line, destination, red, green, blue);
					}
					break;
			}
		}
		return new(width, height, bgra);
	}

	/// <summary>Encodes BGRA pixels as a bottom-up thirty-two bit device-independent bitmap.</summary>
	/// <exception cref="ArgumentOutOfRangeException"><paramref name="width"/> or <paramref name="height"/> is not in 1 to 32768.</exception>
	/// <exception cref="ArgumentException"><paramref name="bgra"/> is not <paramref name="width"/>×<paramref name="height"/>×4 bytes, or the picture is larger than a clip carries.</exception>
	public static byte[] Encode(ReadOnlySpan<byte> bgra, int width, int height)
	{
		ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(width, MaxSide);
		ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
		ArgumentOutOfRangeException.ThrowIfGreaterThan(height, MaxSide);
		// Taken in long because 32768 × 32768 × 4 does not fit an int.
		long image = (long)width * height * 4;
		if (bgra.Length != image)
			throw new ArgumentException($"{width} × {height} pixels take {image} bytes, not {bgra.Length}.", nameof(bgra));
		// The header counts toward the limit here, so 4096 × 4096 fails by 40 bytes while 4096 ×
		// 4095 fits.
		if (InfoHeaderSize + image > 67_108_864)
			throw new ArgumentException(TooLarge, nameof(bgra));

		// No palette or masks follow the header, and every alpha byte is written as opaque.
		int rowSize = width * 4;
		byte[] dib = new byte[InfoHeaderSize + (int)image];
		// Planes is 1, bits 32, compression BiRgb and the image size is stated; bytes 24 to 39
		// stay zero, and the positive height marks the rows as bottom-up.
		BinaryPrimitives.WriteUInt32LittleEndian(dib, InfoHeaderSize);
		BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(4), width);
		BinaryPrimitives.WriteInt32LittleEndian(dib.AsSpan(8), height);
		BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(12), 1);
		BinaryPrimitives.WriteUInt16LittleEndian(dib.AsSpan(14), 32);
		BinaryPrimitives.WriteUInt32LittleEndian(dib.AsSpan(16), BiRgb);
		BinaryPrimitives.WriteUInt32LittleEndian(dib.AsSpan(20), (uint)image);
		for (int row = 0; row < height; row++)
		{
			// Input row 0 lands in the last stored row, so a reader that flips bottom-up rows gets
			// the original order.
			Span<byte> destination = dib.AsSpan(InfoHeaderSize + (height - 1 - row) * rowSize, rowSize);
			bgra.Slice(row * rowSize, rowSize).CopyTo(destination);
			for (int i = 3; i < rowSize; i += 4) destination[i] = 0xFF;
		}
		return dib;
	}

	/// <summary>Reads <paramref name="colors"/> entries of four bytes into a full, opaque table.</summary>
	private static byte[] ReadPalette(ReadOnlySpan<byte> dib, int at, int colors, int bits)
	{
		// The table always has 2^bits entries, so any index a pixel holds stays in range; entries
		// past the stated count stay black and opaque.
		byte[] palette = new byte[(1 << bits) * 4];
		for (int i = 0; i < palette.Length; i += 4)
			palette[i + 3] = 0xFF;
		for (int i = 0; i < colors; i++)
			dib.Slice(at + i * 4, 3).CopyTo(palette.AsSpan(i * 4));
		return palette;
	}

	/// <summary>Expands indexed pixels of up to eight bits, the leftmost in the high bits of a byte.</summary>
	private static void ReadIndexed(int bits, ReadOnlySpan<byte> source, ReadOnlySpan<byte> palette, Span<byte> row, int width)
	{
		int perByte = 8 / bits;
		int mask = (1 << bits) - 1;
		for (int column = 0; column < width; column++)
		{
			// At 4 bits, column 0 shifts by 4 for the high nibble and column 1 by 0 for the low
			// one; at 1 bit, column 7 shifts by 0.
			int shift = 8 - bits * (column % perByte + 1);
			int index = source[column / perByte] >> shift & mask;
			palette.Slice(index * 4, 4).CopyTo(row[(column * 4)..]);
		}
	}

	private static void Read16(ReadOnlySpan<byte> source, Span<byte> row, Channel red, Channel green, Channel blue)
	{
		for (int column = 0; column < row.Length / 4; column++)
		{
			uint pixel = BinaryPrimitives.ReadUInt16LittleEndian(source[(column * 2)..]);
			row[column * 4] = blue.Of(pixel);
			row[column * 4 + 1] = green.Of(pixel);
			row[column * 4 + 2] = red.Of(pixel);
			row[column * 4 + 3] = 0xFF;
		}
	}

	private static void Read24(ReadOnlySpan<byte> source, Span<byte> row)
	{
		for (int column = 0; column < row.Length / 4; column++)
		{
			// Stored bytes are already blue, green, red, so they copy straight across and only
			// alpha is added.
			row[column * 4] = source[column * 3];
			row[column * 4 + 1] = source[column * 3 + 1];
			row[column * 4 + 2] = source[column * 3 + 2];
			row[column * 4 + 3] = 0xFF;
		}
	}

	private static void Read32(ReadOnlySpan<byte> source, Span<byte> row, Channel red, Channel green, Channel blue)
	{
		for (int column = 0; column < row.Length / 4; column++)
		{
			uint pixel = BinaryPrimitives.ReadUInt32LittleEndian(source[(column * 4)..]);
			row[column * 4] = blue.Of(pixel);
			row[column * 4 + 1] = green.Of(pixel);
			row[column * 4 + 2] = red.Of(pixel);
			// Whatever the source's alpha bits hold, the output is opaque.
			row[column * 4 + 3] = 0xFF;
		}
	}

	/// <summary>One colour's mask, reduced to eight bits whatever width it was.</summary>
	private readonly struct Channel
	{
		private readonly uint _mask;
		private readonly int _shift;
		private readonly byte[]? _levels;
		private readonly int _drop;

		public Channel(uint mask)
		{
			_mask = mask;
			if (mask is 0) return;
			// The shift moves the lowest set bit to bit 0, e.g. 0x3E0 becomes 0x1F after shifting
			// by 5.
			_shift = BitOperations.TrailingZeroCount(mask);
			uint bits = mask >> _shift;
			// x & (x + 1) is zero only for a run of ones from bit 0: 0x1F & 0x20 is 0, while 0x5 &
			// 0x6 is 4 and throws.
			if ((bits & bits + 1) is not 0)
				throw new ArgumentException("The masks of the bitmap are not runs of bits.", "dib");
			int width = BitOperations.PopCount(bits);
			// Masks of up to sixteen bits are scaled through a table so that the top value becomes
			// 255; wider ones keep their top eight bits.
			if (width <= 16)
			{
				int limit = (1 << width) - 1;
				_levels = new byte[limit + 1];
				for (int value = 0; value <= limit; value++)
					_levels[value] = (byte)((value * 255 + limit / 2) / limit);
			}
			else
			{
				// A 24-bit field drops 16 bits, keeping its top eight.
				_drop = width - 8;
			}
		}

		public byte Of(uint pixel)
		{
			uint value = (pixel & _mask) >> _shift;
			return _levels is not null ? _levels[value] : (byte)(value >> _drop);
		}
	}
}
