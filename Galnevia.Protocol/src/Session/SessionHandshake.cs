/*
 * Builds and reads the broker's tab-separated listing of users' SSH public keys, and checks single
 * OpenSSH public-key lines. Format runs every field through Field, which blanks control, format
 * and separator characters and shortens it, then appends whole UTF-8 lines until the byte budget
 * runs out. Parse reverses that, keeping only lines with six fields, a non-empty user and key, and
 * an in-range Unix time. SshPublicKeyLine.TryParse accepts a line only when its type is in a fixed
 * set, its key decodes as base64 and its comment has no control character other than tab, so a
 * line it returns can always be fingerprinted.
 */
using System.Buffers;
using System.Security.Cryptography;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>One public key attached to a user by the broker.</summary>
public sealed record SshKeyListEntry(
    string User, string PublicKey, string Comment, string Account, string Client, DateTimeOffset AttachedAt)
{
    /// <summary>The most characters one field may hold; longer is cut on a character boundary.</summary>
    private const int MaxFieldLength = 64;

    /// <summary>
    /// The ssh-keys ENTRIES data: one tab-separated line per key - user,
    /// public key, comment, account, client, attach time (Unix seconds) -
    /// at most <paramref name="maxBytes"/>. Only whole lines are ever
    /// written, and no tab or line break can be smuggled inside one.
    /// </summary>
    public static byte[] Format(IEnumerable<SshKeyListEntry> entries, int maxBytes = 4096)
    {
        // A negative budget is refused outright; zero is allowed and gives an empty array, because
        // no line fits.
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        ArrayBufferWriter<byte> output = new();
        foreach (var entry in entries)
        {
            // The public key gets its own length as the limit, so it is never cut but is still
            // cleaned; the attach time is written with the invariant culture so Parse can read it
            // back the same way.
            string[] fields =
            [
                Field(entry.User), Field(entry.PublicKey, entry.PublicKey.Length), Field(entry.Comment),
                Field(entry.Account), Field(entry.Client),
                entry.AttachedAt.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture),
            ];
            string line = string.Join('\t', fields) + "\n";
            int size = System.Text.Encoding.UTF8.GetByteCount(line);
            // This subtraction cannot overflow, because WrittenCount never exceeds maxBytes. The
            // first line that does not fit ends the listing even if later, shorter lines would
            // fit: with maxBytes 100 and 70 bytes written, a 40-byte line stops the loop.
            if (size > maxBytes - output.WrittenCount)
            {
                break;
            }
            // GetSpan(size) provides at least size bytes, and Advance commits exactly the count
            // GetBytes reports, which equals the count measured above.
            output.Advance(System.Text.Encoding.UTF8.GetBytes(line, output.GetSpan(size)));
        }
        // Copying WrittenSpan gives an array exactly as long as the written lines, not the
        // writer's larger buffer.
        return output.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Every well-formed line of received ssh-keys ENTRIES data; a torn or
    /// malformed line is dropped on its own, its neighbours kept.
    /// </summary>
    public static IReadOnlyList<SshKeyListEntry> Parse(ReadOnlySpan<byte> entries)
    {
        var parsed = new List<SshKeyListEntry>();
        // These bounds are DateTimeOffset's own range in Unix seconds; a time outside them drops
        // that line instead of letting FromUnixTimeSeconds throw and abort the whole parse.
        long oldest = DateTimeOffset.MinValue.ToUnixTimeSeconds();
        long newest = DateTimeOffset.MaxValue.ToUnixTimeSeconds();
        // The span Split yields ranges into entries, hence entries[line]; the empty piece after a
        // final line break is skipped below.
        foreach (var line in entries.Split((byte)'\n'))
        {
            var bytes = entries[line];
            // Invalid UTF-8 is skipped rather than decoded, because GetString would replace bad
            // bytes with U+FFFD and produce text that was never sent.
            if (bytes.IsEmpty || !System.Text.Unicode.Utf8.IsValid(bytes))
            {
                continue;
            }
            // Format never leaves a tab inside a field, so splitting on every tab recovers the six
            // fields; a line with a stray extra tab has seven and is dropped.
            string[] fields = System.Text.Encoding.UTF8.GetString(bytes).Split('\t');
            // Only user and public key must be non-empty; comment, account and client may be
            // empty. The invariant Integer style accepts an optional sign and surrounding white
            // space.
            if (fields.Length == 6 && fields[0].Length > 0 && fields[1].Length > 0 &&
                long.TryParse(fields[5], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out long at) && at >= oldest && at <= newest)
            {
                parsed.Add(new SshKeyListEntry(fields[0], fields[1], fields[2], fields[3], fields[4],
                    DateTimeOffset.FromUnixTimeSeconds(at)));
            }
        }
        return parsed;
    }

    /// <summary>
    /// One field, made safe to embed in a tab-separated line: every control,
    /// format or line/paragraph separator character - tab, line break,
    /// backspace, escape - becomes a space - so no listing can be split or
    /// forged - and it is cut to <paramref name="maxLength"/> without
    /// splitting a character. The public key is allowed its whole length.
    /// </summary>
    internal static string Field(string value, int maxLength = MaxFieldLength)
    {
        var cleaned = new System.Text.StringBuilder(value.Length);
        for (int i = 0; i < value.Length;)
        {
            // A surrogate pair is handled as one character, so it is either copied whole or
            // replaced by a single space; an unpaired surrogate steps by one and, not being in the
            // blanked categories, is kept.
            int step = char.IsSurrogatePair(value, i) ? 2 : 1;
            var category = char.GetUnicodeCategory(value, i);
            if (category is System.Globalization.UnicodeCategory.Control or
                System.Globalization.UnicodeCategory.Format or
                System.Globalization.UnicodeCategory.LineSeparator or
                System.Globalization.UnicodeCategory.ParagraphSeparator)
            {
                cleaned.Append(' ');
            }
            else
            {
                cleaned.Append(value, i, step);
            }
            i += step;
        }
        value = cleaned.ToString();
        // The limit counts UTF-16 chars, not UTF-8 bytes.
        if (value.Length <= maxLength)
        {
            return value;
        }
        // If the last kept char would be a high surrogate, the cut moves back one so the pair is
        // dropped whole: with maxLength 64 and a pair at positions 63 and 64, 63 chars are
        // returned.
        int end = char.IsHighSurrogate(value[maxLength - 1]) ? maxLength - 1 : maxLength;
        return value[..end];
    }
}

/// <summary>
/// The TYPE and KEY of an SSH public key line - the leading tokens an
/// authorized_keys line, a server's host key line and a client's known_hosts
/// line all share ("ssh-ed25519 AAAA[… comment]").
/// </summary>
public sealed record SshPublicKeyLine(string Type, string Key, string Comment)
{
    /// <summary>
    /// The public-key algorithms an SSH connection may end in: the plain
    /// names and their security-key variants.
    /// </summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.Ordinal)
    {
        "ssh-ed25519", "ssh-rsa",
        "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384", "ecdsa-sha2-nistp521",
        "sk-ssh-ed25519@openssh.com", "sk-ecdsa-sha2-nistp256@openssh.com",
    };

    /// <summary>"type key" - the part that identifies the key itself.</summary>
    public string Identity => Type + " " + Key;

    /// <summary>
    /// The key's own OpenSSH fingerprint - "SHA256:" plus the unpadded base64
    /// of the SHA-256 of the decoded key material: the value "ssh-keygen -lf"
    /// prints and matches, so it can be shown for confirmation and compared
    /// against a fingerprint obtained another way. Computed from the decoded
    /// bytes on every call, never cached.
    /// </summary>
    public string Fingerprint =>
        "SHA256:" + Convert.ToBase64String(SHA256.HashData(Convert.FromBase64String(Key))).TrimEnd('=');

    /// <summary>
    /// <see cref="TryParse(ReadOnlySpan{char})"/> in the try form: false, and a null key, for a
    /// missing line or one that is not a public key line.
    /// </summary>
    public static bool TryParse(string? line, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out SshPublicKeyLine? key)
    {
        key = line is null ? null : TryParse(line.AsSpan());
        return key is not null;
    }

    /// <summary>
    /// Absent on any line that does not have at least "type key [comment…]"
    /// where the comment carries no line break, other control character or
    /// LINE/PARAGRAPH SEPARATOR - a known public-key type and base64 key (the
    /// decode is what makes PRESENTABLE mean VALID: a line must be usable as
    /// an authorized_keys line or the client known_hosts anchor - not merely
    /// line-shaped) - and no option is accepted at all.
    /// </summary>
    public static SshPublicKeyLine? TryParse(ReadOnlySpan<char> line)
    {
        // Line breaks and U+2028/U+2029 anywhere on the line, not only in the comment, reject it
        // before it is split.
        if (line.IndexOfAny(['\r', '\n']) >= 0 || line.ContainsAny('\u2028', '\u2029'))
        {
            return null;
        }
        // Splitting on single spaces means a leading space, or two spaces between type and key,
        // leaves an empty field that the checks below reject; a tab does not separate fields.
        string[] fields = line.ToString().Split(' ');
        // The type must match a KnownTypes entry exactly, case included, so a line with options
        // placed before the type never parses.
        if (fields.Length < 2 || fields[0].Length == 0 || fields[1].Length < 2 || !KnownTypes.Contains(fields[0]))
        {
            return null;
        }
        try
        {
            // The decoded bytes are discarded; the decode only proves the key is base64, and a
            // FormatException marks failure.
            _ = Convert.FromBase64String(fields[1]);
        }
        catch (FormatException)
        {
            return null;
        }
        // Everything after the key is rejoined with single spaces, so the spacing inside the
        // comment is kept as it was.
        string comment = fields.Length > 2 ? string.Join(' ', fields, 2, fields.Length - 2) : "";
        // Tab is the only control character a comment may carry; any other, such as NUL or escape,
        // rejects the line.
        return comment.Any(c => char.IsControl(c) && c != '\t') ? null : new SshPublicKeyLine(fields[0], fields[1], comment);
    }

    /// <summary>"type key comment" - the same serialization a line source emits.</summary>
    public override string ToString() => Comment.Length == 0 ? Identity : Identity + " " + Comment;
}
