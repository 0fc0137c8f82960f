/*
 * Computes parity symbols for a group of up to 32 equal-length data symbols, and rebuilds missing
 * data symbols from at least as many received parities. The static constructor builds log and
 * exponent tables, and from them a full product table. Encode and the decode solver then multiply
 * a whole symbol by a coefficient by reading one row of that table and xoring. Decode recomputes
 * each parity's coefficients from its index, so it must be given the same parity indices and
 * symbol size that Encode used.
 */
namespace Galnevia.Transport.Video;

/// <summary>
/// A Reed-Solomon code over byte symbols: any k of n symbols restore the group.
///
/// The construction is a Cauchy matrix: parity i carries coefficient one over (32 + i) xor j against
/// data symbol j. Fix the chunks that arrived, and the parities that arrived determine the rest, because
/// every square submatrix of a Cauchy matrix is nonsingular. The field is GF(256) with
/// x^8 + x^4 + x^3 + x^2 + 1, and indices below 32 keep every point distinct and every denominator
/// nonzero.
/// </summary>
/// <remarks>
/// A group is at most 32 data symbols and 32 parities, all of one length, because parity is a
/// weighted sum and needs equal lengths.
/// </remarks>
public static class ParityCode {
    public const int MaxData = 32;
    public const int MaxParity = 32;

    private const int Polynomial = 0x11D;

    /// <summary>x is 2 in this field, so its powers run through it once.</summary>
    private static readonly byte[] Exp = new byte[512];
    /// <summary>
    /// Log[0] is never filled and means nothing; zero never reaches a lookup, because AddMultiple
    /// skips a zero factor, Inverse rejects zero, and the product table is filled only for nonzero
    /// operands.
    /// </summary>
    private static readonly byte[] Log = new byte[256];

    /// <summary>
    /// The whole multiplication table, so a coefficient times a byte is one load. Sixty-four
    /// kilobytes, built once at class initialization, and it turns the inner loops of the encode and
    /// of the decode solver into a load and an xor.
    /// </summary>
    private static readonly byte[] Products = new byte[256 * 256];

    static ParityCode() {
        var value = 1;
        for (var power = 0; power < 255; power++) {
            Exp[power] = (byte)value;
            Log[value] = (byte)power;
            // Shifting left multiplies by x. Past eight bits, xoring with the polynomial reduces
            // the value back into the field, so the 255 powers visit every nonzero byte exactly
            // once.
            value <<= 1;
            if (value >= 256) value ^= Polynomial;
        }
        // The doubled table lets Log[a] + Log[b], at most 508, index Exp directly with no
        // reduction mod 255.
        for (var power = 255; power < 512; power++) Exp[power] = Exp[power - 255];
        // Both loops start at one, so row zero and column zero stay zero and any product with zero
        // reads as zero without a special case.
        for (var a = 1; a < 256; a++) {
            for (var b = 1; b < 256; b++) Products[a << 8 | b] = Exp[Log[a] + Log[b]];
        }
    }

    /// <summary>The coefficient parity <paramref name="parityIndex"/> carries against a data chunk.</summary>
    public static byte Coefficient(int parityIndex, int dataIndex) {
        ArgumentOutOfRangeException.ThrowIfNegative(parityIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(parityIndex, MaxParity);
        ArgumentOutOfRangeException.ThrowIfNegative(dataIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(dataIndex, MaxData);
        // Addition binds tighter than xor, so this is (32 + i) xor j. Parity points run from 32 to
        // 63 and data points from 0 to 31, so they never meet and the xor is never zero. Example:
        // parity 1 against chunk 3 is the inverse of 33 xor 3, which is 34.
        return Inverse((byte)(MaxParity + parityIndex ^ dataIndex));
    }

    /// <summary>
    /// Builds one parity symbol from a padded data group. Zero padding contributes nothing to a
    /// weighted sum, so a group of any size makes the same symbols as one of <see cref="MaxData"/>.
    /// </summary>
    public static void Encode(ReadOnlySpan<byte> data, int dataCount, int symbolSize,
                              int parityIndex, Span<byte> parity) {
        CheckGroup(data.Length, dataCount, symbolSize);
        ArgumentOutOfRangeException.ThrowIfNegative(parityIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(parityIndex, MaxParity);
        if (parity.Length < symbolSize) throw new ArgumentException("The parity buffer is smaller than a symbol.", nameof(parity));
        parity = parity[..symbolSize];
        // Cleared first because AddMultiple accumulates into the buffer by xor.
        parity.Clear();
        // Only the first dataCount chunks are read; a shorter group uses the same coefficients as
        // the start of a full one.
        for (var j = 0; j < dataCount; j++)
            AddMultiple(parity, data.Slice(j * symbolSize, symbolSize), Coefficient(parityIndex, j));
    }

    /// <summary>
    /// Restores the missing data chunks in place from the received ones and the parities. Present gives
    /// a flag per data chunk; <paramref name="parity"/> holds one symbol per index in
    /// <paramref name="parityIndices"/>. Returns false when there are fewer parities than holes.
    /// </summary>
    public static bool Decode(Span<byte> data, int dataCount, int symbolSize,
                              ReadOnlySpan<bool> present, ReadOnlySpan<byte> parity,
                              ReadOnlySpan<byte> parityIndices) {
        CheckGroup(data.Length, dataCount, symbolSize);
        if (present.Length < dataCount)
            throw new ArgumentException("A flag for every data symbol is needed.", nameof(present));
        if (parityIndices.Length > MaxParity || parity.Length < parityIndices.Length * symbolSize)
            throw new ArgumentException("The parity symbols do not match their indices.", nameof(parity));
        // One byte per hole: the group is at most 32 chunks.
        Span<byte> missing = stackalloc byte[MaxData];
        var holes = 0;
        // Holes are listed in ascending chunk order, and that order fixes the column order of the
        // matrix below.
        for (var j = 0; j < dataCount; j++) if (!present[j]) missing[holes++] = (byte)j;
        // With nothing missing the data is left untouched, and the call succeeds even when no
        // parity arrived.
        if (holes == 0) return true;
        if (parityIndices.Length < holes) return false;
        foreach (var index in parityIndices)
            ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, (byte)MaxParity, nameof(parityIndices));
        // Each parity, minus what the chunks it saw account for, is a weighted sum of the holes
        // alone: the Cauchy coefficients make that a linear system, solved below over GF(256).
        var holeCount = holes;
        // Only the first holeCount received parities are used; any further ones are left unread.
        var remainders = new byte[holeCount * symbolSize];
        for (var i = 0; i < holeCount; i++) {
            var remainder = remainders.AsSpan(i * symbolSize, symbolSize);
            // Field addition is xor, so xoring in each received chunk times its coefficient
            // removes that chunk's share and leaves only the holes' weighted sum.
            parity.Slice(i * symbolSize, symbolSize).CopyTo(remainder);
            for (var j = 0; j < dataCount; j++)
                if (present[j]) AddMultiple(remainder, data.Slice(j * symbolSize, symbolSize),
                    Coefficient(parityIndices[i], j));
        }
        // Row i belongs to the i-th received parity and column h to the h-th hole; as a square
        // submatrix of the Cauchy matrix it is invertible.
        var matrix = new byte[holeCount * holeCount];
        for (var i = 0; i < holeCount; i++)
            for (var h = 0; h < holeCount; h++)
                matrix[i * holeCount + h] = Coefficient(parityIndices[i], missing[h]);
        var inverse = Invert(matrix, holeCount);
        // Each hole's symbol is a coefficient through the inverted matrix applied to the remainders.
        for (var h = 0; h < holeCount; h++) {
            var target = data.Slice(missing[h] * symbolSize, symbolSize);
            // Cleared because the solved symbol is built up by xoring each weighted remainder into
            // it.
            target.Clear();
            for (var i = 0; i < holeCount; i++)
                AddMultiple(target, remainders.AsSpan(i * symbolSize, symbolSize), inverse[h * holeCount + i]);
        }
        return true;
    }

    private static void CheckGroup(int dataLength, int dataCount, int symbolSize) {
        ArgumentOutOfRangeException.ThrowIfLessThan(dataCount, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(dataCount, MaxData);
        ArgumentOutOfRangeException.ThrowIfLessThan(symbolSize, 1);
        if (dataLength < dataCount * symbolSize)
            throw new ArgumentException("The data buffer holds fewer symbols than the count says.", nameof(dataLength));
    }

    /// <summary>target[i] ^= source[i] * factor, with the multiplication in the field.</summary>
    private static void AddMultiple(Span<byte> target, ReadOnlySpan<byte> source, byte factor) {
        // A zero factor would only xor zeros, so the pass is skipped.
        if (factor == 0) return;
        // The factor picks a 256-byte row of the product table; each source byte then indexes that
        // row to give its product.
        var row = Products.AsSpan(factor << 8, 256);
        for (var i = 0; i < target.Length; i++) target[i] ^= row[source[i]];
    }

    private static byte Multiply(byte a, byte b) => Products[a << 8 | b];

    private static byte Inverse(byte a) {
        if (a == 0) throw new DivideByZeroException();
        // x^255 is 1, so the inverse of x^k is x^(255 - k). For a equal to 1, log is 0 and
        // Exp[255] wraps to Exp[0], which is 1.
        return Exp[255 - Log[a]];
    }

    /// <summary>Gauss-Jordan inversion over the field, row operations applied in step to both sides.</summary>
    private static byte[] Invert(byte[] matrix, int n) {
        // Worked on a copy, so the caller's matrix is left unchanged.
        var a = (byte[])matrix.Clone();
        var inverse = new byte[n * n];
        for (var i = 0; i < n; i++) inverse[i * n + i] = 1;
        for (var col = 0; col < n; col++) {
            var pivot = col;
            while (pivot < n && a[pivot * n + col] == 0) pivot++;
            if (pivot == n) throw new InvalidOperationException("The parity matrix is singular, which a Cauchy matrix never is.");
            if (pivot != col) {
                SwapRows(a, n, pivot, col);
                SwapRows(inverse, n, pivot, col);
            }
            // Scaling the pivot row by the pivot's inverse makes the pivot one, and the same scale
            // is applied to the inverse side.
            var scale = Inverse(a[col * n + col]);
            for (var j = 0; j < n; j++) {
                a[col * n + j] = Multiply(a[col * n + j], scale);
                inverse[col * n + j] = Multiply(inverse[col * n + j], scale);
            }
            // Clears this column in every other row; subtracting is xoring in the field, so each
            // step is an xor of factor times the pivot row.
            for (var row = 0; row < n; row++) {
                if (row == col || a[row * n + col] == 0) continue;
                var factor = a[row * n + col];
                for (var j = 0; j < n; j++) {
                    a[row * n + j] ^= Multiply(factor, a[col * n + j]);
                    inverse[row * n + j] ^= Multiply(factor, inverse[col * n + j]);
                }
            }
        }
        // The working copy has become the identity, so the matrix that took the same row steps is
        // the inverse.
        return inverse;
    }

    private static void SwapRows(byte[] matrix, int n, int first, int second) {
        for (var j = 0; j < n; j++) {
            (matrix[first * n + j], matrix[second * n + j]) = (matrix[second * n + j], matrix[first * n + j]);
        }
    }
}
