/*
 * Tracks which random token each program was issued for printer announcements, using two
 * dictionaries kept in step: token to entry and program to token. Spend removes a token from both.
 * Renew leaves this table untouched and returns a new one, so the caller has to switch to the
 * returned table. Zero is never issued, because TokenOf returns zero to mean a program has no
 * token.
 */
using System.Diagnostics.CodeAnalysis;
using Galnevia.Protocol.Session;

namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// Which program is using which printers.
/// </summary>
/// <remarks>
/// <para>
/// Every program is given a random token, and the table maps tokens to programs and programs to
/// their tokens.
/// </para>
/// <para>
/// A token is spent when a connection is made on it, and a spent token finds nothing afterwards.
/// A program keeps the token it was issued when the table is renewed; a program new to the table
/// is given one nobody in the old or the new table holds.
/// </para>
/// </remarks>
internal sealed class OccupantTable
{
    /// <summary>
    /// How many times an unused token is sought before the source is given up on.
    /// </summary>
    private const int MaxTokenAttempts = 64;

    /// <summary>
    /// Within one table every byToken entry has a matching byProgram entry. Renew fills both, and
    /// Spend removes from both.
    /// </summary>
    private readonly Dictionary<uint, Entry> byToken = [];
    private readonly Dictionary<OccupantId, uint> byProgram = [];

    public string Logged { get; set; } = string.Empty;

    /// <summary>Builds an empty one for printers of one kind.</summary>
    public OccupantTable(DeviceKind kind)
    {
        Kind = kind;
    }

    /// <summary>What the printers this is for are.</summary>
    public DeviceKind Kind { get; }

    /// <summary>How many tokens are being tracked.</summary>
    public int Count => byToken.Count;

    /// <summary>
    /// What token one program is using printers with, or zero if it has none.
    /// </summary>
    public uint TokenOf(OccupantId program)
    {
        // Returns zero when the program is absent.
        return byProgram.GetValueOrDefault(program);
    }

    /// <summary>
    /// Finds the program a token belongs to, or reports that it is not one this is tracking.
    /// </summary>
    public bool TryGet(uint token, [NotNullWhen(true)] out Entry? entry)
    {
        return byToken.TryGetValue(token, out entry);
    }

    /// <summary>
    /// Takes a token out of use because a connection was made on the printer it named.
    /// </summary>
    /// <remarks>
    /// What it is handed back for the second time finds nothing, so a token stops connecting
    /// somebody rather than joining them to someone else's printer.
    /// </remarks>
    public void Spend(uint token)
    {
        // An unknown or already spent token removes nothing, so spending twice is harmless.
        if (byToken.Remove(token, out var entry))
        {
            byProgram.Remove(entry.Id);
        }
    }

    /// <summary>
    /// Changes which tokens are being recognised to the set there is now.
    /// </summary>
    /// <remarks>
    /// Only the programs listed on this occasion are in the table returned; anything else is no
    /// longer one this is tracking.
    /// </remarks>
    /// <param name="programs">
    /// Who is being offered the announcement on this occasion, and where they list their printers
    /// from.
    /// </param>
    /// <param name="newToken">
    /// Where a token is taken from. Left out it is <see cref="RandomToken"/>.
    /// </param>
    /// <returns>What this is now.</returns>
    public OccupantTable Renew(IEnumerable<(OccupantId Id, string Image)> programs, Func<uint>? newToken = null)
    {
        newToken ??= RandomToken;
        var next = new OccupantTable(Kind);
        foreach (var (id, image) in programs)
        {
            // A duplicate listing skips ahead, so every program in the result has exactly one
            // token.
            if (next.byProgram.ContainsKey(id))
            {
                // The same program can be listed more than once; it keeps the first token.
                continue;
            }

            // A program keeps the token it was issued to renew a connection it already has,
            // because that is the token the printers it has are open on.
            var token = byProgram.GetValueOrDefault(id);
            var attempt = 0;
            // A program already present in this table keeps its token and skips the loop. A new
            // program draws candidates until one is nonzero and held in neither this table nor the
            // new one.
            while (token == 0)
            {
                var candidate = newToken();
                if (candidate != 0
                    && !next.byToken.ContainsKey(candidate)
                    && !byToken.ContainsKey(candidate))
                {
                    token = candidate;
                    // The continue re-tests the loop condition, which now ends the loop.
                    continue;
                }
                // Anything else found here is used by somebody, which with a cryptographically
                // random source is evidence that the source is wrong about being random and
                // nothing about how many times it has been asked.
                if (attempt >= MaxTokenAttempts)
                {
                    throw new InvalidOperationException("The source of tokens gives no token that is free.");
                }
                attempt++;
            }
            // Both maps are written together, which keeps the two-way invariant in the new table.
            next.byToken[token] = new Entry(token, id, image);
            next.byProgram[id] = token;
        }
        return next;
    }

    /// <summary>
    /// Gets a cryptographically random token that is not zero.
    /// </summary>
    public static uint RandomToken()
    {
        // Four random bytes are read as one uint. Zero is redrawn below.
        Span<byte> buffer = stackalloc byte[4];
        uint token;
        do
        {
            System.Security.Cryptography.RandomNumberGenerator.Fill(buffer);
            token = BitConverter.ToUInt32(buffer);
        }
        // No printer can be announced with a token it reserves to mean none.
        while (token == 0);
        return token;
    }

    /// <summary>What one token has been offered to, and what it is on behalf of.</summary>
    internal sealed record Entry(uint Token, OccupantId Id, string Image);
}
