/*
 * Checks, builds and reads the one SubjectPublicKeyInfo shape this code accepts for P-256 keys: a
 * fixed header followed by the 32-byte x and y of an uncompressed point. IsValidPublicKey enforces
 * the length, the exact header, coordinates below the field prime and the curve equation.
 * EncodePublicKey builds the same shape and then runs that check. ToParameters does no checking of
 * its own and is called only on input that has already passed IsValidPublicKey.
 */
using System;
using System.Security.Cryptography;

namespace Galnevia.Crypto;

/// <summary>
/// Wire shapes of NIST P-256 keys, shared by the signing identity and the
/// ephemeral key agreement.
/// </summary>
/// <remarks>
/// A key travels as the 91-byte SubjectPublicKeyInfo of an uncompressed point.
/// </remarks>
internal static class P256
{
    /// <summary>The size of a P-256 public key in SubjectPublicKeyInfo form.</summary>
    public const int SpkiSize = 91;

    /// <summary>The size of a P-256 signature in ieee-p1363 form, as WebCrypto emits it.</summary>
    public const int SignatureSize = 64;

    /// <summary>
    /// The size of the raw shared secret, the x-coordinate of the shared point.
    /// </summary>
    public const int SharedSecretSize = FieldSize;

    /// <summary>
    /// Both coordinates and the shared secret are this many bytes.
    /// </summary>
    private const int FieldSize = 32;

    /// <summary>
    /// Every accepted key must start with exactly these bytes, so a key with a different header is
    /// refused even if it encodes the same point. The offsets below assume SpkiHeader.Length plus
    /// two FieldSize coordinates equals SpkiSize.
    /// </summary>
    private static ReadOnlySpan<byte> SpkiHeader =>
    [
        // SEQUENCE, 89 bytes, then
        //   AlgorithmIdentifier { ecPublicKey, prime256v1 }
        // and the start of the 65-byte uncompressed point.
        0x30, 0x59,
        0x30, 0x13,
        0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01,
        0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07,
        0x03, 0x42, 0x00, 0x04,
    ];

    /// <summary>P-256's field prime, for checking a key really is a point on the curve.</summary>
    private static readonly System.Numerics.BigInteger FieldPrime =
        System.Numerics.BigInteger.Parse(
            "0FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF",
            System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// P-256's <c>b</c>.
    /// </summary>
    private static readonly System.Numerics.BigInteger CurveB =
        System.Numerics.BigInteger.Parse(
            "05AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B",
            System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture);

    public static bool IsValidPublicKey(ReadOnlySpan<byte> spki)
    {
        if (spki.Length != SpkiSize || !spki[..SpkiHeader.Length].SequenceEqual(SpkiHeader))
        {
            return false;
        }

        // Coordinates are unsigned big-endian, with x straight after the header and y after x.
        var x = new System.Numerics.BigInteger(spki.Slice(SpkiHeader.Length, FieldSize), isUnsigned: true, isBigEndian: true);
        var y = new System.Numerics.BigInteger(spki.Slice(SpkiHeader.Length + FieldSize, FieldSize), isUnsigned: true, isBigEndian: true);

        // Values at or above the prime are not field elements, so such a key is refused even if
        // its remainder would satisfy the equation.
        if (x >= FieldPrime || y >= FieldPrime)
        {
            return false;
        }

        // P-256's a is -3, so y^2 is x^3 - 3x + b modulo the prime.
        var lhs = y * y % FieldPrime;
        // The remainder of a BigInteger keeps the sign of the dividend, so a negative result is
        // lifted into range below before the comparison.
        var rhs = (x * x - 3) * x + CurveB;
        rhs %= FieldPrime;

        if (rhs.Sign < 0)
        {
            rhs += FieldPrime;
        }

        return lhs == rhs;
    }

    /// <summary>Reads a SubjectPublicKeyInfo value into public key parameters.</summary>
    public static ECParameters ToParameters(ReadOnlySpan<byte> spki)
    {
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = spki.Slice(SpkiHeader.Length, FieldSize).ToArray(),
                Y = spki.Slice(SpkiHeader.Length + FieldSize, FieldSize).ToArray(),
            },
        };
    }

    /// <summary>Writes a point as a SubjectPublicKeyInfo value, checking it.</summary>
    public static byte[] EncodePublicKey(ECPoint point)
    {
        // The pattern rejects a missing coordinate as well as one of the wrong length, such as a
        // coordinate from another curve.
        if (point.X is not { Length: FieldSize } x || point.Y is not { Length: FieldSize } y)
        {
            throw new CryptographicException("The key is not a P-256 key.");
        }

        var spki = new byte[SpkiSize];
        SpkiHeader.CopyTo(spki);
        x.CopyTo(spki, SpkiHeader.Length);
        y.CopyTo(spki, SpkiHeader.Length + FieldSize);

        // Running the full check on the built encoding means this method never returns anything
        // IsValidPublicKey would refuse.
        if (!IsValidPublicKey(spki))
        {
            throw new CryptographicException("The key is not a P-256 key.");
        }

        return spki;
    }
}
