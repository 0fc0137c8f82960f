/*
 * Turns trust-list entries into a byte body of tab-separated rows, each ended by a newline and
 * capped at a byte budget, and parses such a body back into entries. Format writes each record's
 * ten columns in a fixed order, clamps text through the shared field helper and writes the time as
 * Unix seconds. Parse expects exactly that column order and count. It checks every column it can
 * (kind, key formats, scope against kind, timestamp range) and drops any row that fails, so its
 * output holds only rows of the shape Format writes.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Unicode;

using Galnevia.Protocol.Signaling;

namespace Galnevia.Protocol.Session;

/// <summary>
/// A row of the signalling server's admin trust list: a user/client relationship the server has
/// recorded, shown to an admin who can scan the table and remove a row from it.
/// </summary>
/// <param name="Kind">Whether the user trusts the client (<c>trusted</c>) or only recently
/// connected to it (<c>seen</c>).</param>
/// <param name="AccountKey">The client account's immutable key: 32 lower-case hex digits.</param>
/// <param name="Account">A display name for the client account.</param>
/// <param name="Client">The recorded client's display name.</param>
/// <param name="WindowsUser">The account the recorded access would use on the
/// workstation.</param>
/// <param name="How">How the access was requested.</param>
/// <param name="Outcome">The outcome recorded for the access.</param>
/// <param name="At">When the relationship was recorded, on the server's clock.</param>
/// <param name="Scope">The trust scope for a trust row, empty for an observation.</param>
/// <param name="ClientKey">The pin of the client's device key the row was bound to.</param>
public sealed record TrustListEntry(string Kind, string AccountKey, string Account, string Client, string WindowsUser, string How, string Outcome, DateTimeOffset At, string Scope, string ClientKey)
{
    /// <summary>
    /// The longest display-escaped value a column is clamped to. The body carries no length
    /// fields — a row's columns are tab-separated and rows newline-terminated on the wire, the
    /// same shape <see cref="SshKeyListEntry"/> uses — so an oversized value is trimmed as it is
    /// written rather than rejected.
    /// </summary>
    internal const int MaxFieldLength = 64;

    /// <summary>The length of a client's immutable account key: 32 lower-case hex digits.</summary>
    internal const int AccountKeyLength = 32;

    /// <summary>
    /// Serialises the entries into a trust-list body: one row per entry, in the order of the
    /// enumeration. The body is bounded by <paramref name="maxBytes"/>: the rows are whole lines
    /// only, so the body never carries a partial row.
    /// </summary>
    public static byte[] Format(IEnumerable<TrustListEntry> entries, int maxBytes = 16384)
    {
        // A negative budget throws. A zero budget yields an empty body, because every row has at
        // least its newline.
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        var body = new ArrayBufferWriter<byte>();
        foreach (var entry in entries)
        {
            string[] fields =
            [
                Field(entry.Kind),
                Field(entry.AccountKey),
                Field(entry.Account),
                Field(entry.Client),
                Field(entry.WindowsUser),
                Field(entry.How),
                Field(entry.Outcome),
                entry.At.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
                Field(entry.Scope),
                Field(entry.ClientKey),
            ];
            // Each row ends with a newline so Parse can split on it, and the columns keep the
            // order Parse indexes them in, with the time at index 7.
            var line = string.Join('\t', fields) + "\n";
            var length = Encoding.UTF8.GetByteCount(line);
            // The row is compared against the room left rather than summed with the bytes written.
            // The loop stops at the first row that does not fit, so later rows are dropped even
            // when they are smaller: with 16300 bytes written and a 100-byte row, 100 exceeds 84
            // and the body ends there.
            if (length > maxBytes - body.WrittenCount)
            {
                break;
            }
            // GetSpan is asked for the row's exact byte count, and Advance commits the count
            // GetBytes reports, so a row is written whole.
            body.Advance(Encoding.UTF8.GetBytes(line.AsSpan(), body.GetSpan(length)));
        }
        return body.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Reads the rows back out of a trust-list body, silently skipping the malformed ones.
    /// </summary>
    public static IReadOnlyList<TrustListEntry> Parse(ReadOnlySpan<byte> entries)
    {
        var rows = new List<TrustListEntry>();
        // FromUnixTimeSeconds throws outside the range DateTimeOffset can hold, so these bounds
        // are checked first, and an out-of-range timestamp skips the row instead of throwing.
        var earliest = DateTimeOffset.MinValue.ToUnixTimeSeconds();
        var latest = DateTimeOffset.MaxValue.ToUnixTimeSeconds();
        // A trailing newline yields an empty last segment, which the IsEmpty check discards.
        foreach (var range in entries.Split((byte)'\n'))
        {
            var line = entries[range];
            if (line.IsEmpty || !Utf8.IsValid(line))
            {
                continue;
            }
            // Decoding happens only after the UTF-8 check, so no replacement characters enter a
            // column.
            var columns = Encoding.UTF8.GetString(line).Split('\t');
            // The kind must be one of the two exact lower-case words, and the account key must
            // pass the strict lower-case check.
            if (columns.Length != 10 || columns[0] is not ("trusted" or "seen") || !IsAccountKey(columns[1]))
            {
                continue;
            }
            // A trust row carries a known scope; an observation row has none. An unknown scope
            // fails closed and the row is skipped, so a garbled or hostile body trusts nothing.
            if ((columns[0] == "trusted" ? !TrustScopes.IsKnown(columns[8]) : columns[8].Length != 0)
                || !IsClientKey(columns[9]))
            {
                continue;
            }
            // NumberStyles.Integer accepts a sign and surrounding whitespace, so a negative time
            // before the Unix epoch parses and is kept if in range; a non-numeric time drops the
            // row.
            if (long.TryParse(columns[7], NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds)
                && seconds >= earliest && seconds <= latest)
            {
                rows.Add(new TrustListEntry(columns[0], columns[1], columns[2], columns[3], columns[4], columns[5], columns[6], DateTimeOffset.FromUnixTimeSeconds(seconds), columns[8], columns[9]));
            }
        }
        return rows;
    }

    /// <summary>Whether a column holds a well-formed account key: exactly
    /// <see cref="AccountKeyLength"/> lower-case hex digits. Upper case and other noise is
    /// rejected here rather than lost later.</summary>
    internal static bool IsAccountKey(string value) =>
        value is not null && value.Length == AccountKeyLength && value.AsSpan().IndexOfAnyExcept("0123456789abcdef") < 0;

    /// <summary>Whether a column holds a well-formed client-key pin: as many hex digits as an
    /// account key, in either case.</summary>
    internal static bool IsClientKey(string value) =>
        value is not null && value.Length == AccountKeyLength && value.AsSpan().IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;

    /// <summary>
    /// Every text column, keys and scope included, goes through the same clamp with MaxFieldLength.
    /// </summary>
    private static string Field(string value) => SshKeyListEntry.Field(value, MaxFieldLength);
}
