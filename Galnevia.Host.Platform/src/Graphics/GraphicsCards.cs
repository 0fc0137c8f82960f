/*
 * Finds the machine's DXGI adapters and picks one for the encoder. Enumerate walks the factory's
 * adapters in DXGI order, and Describe turns each one into a GraphicsCard. HighPerformance does
 * the same in GPU-preference order when IDXGIFactory6 is available. FirstHardware, Named and
 * Choosable then drop software adapters. ForEncoding tries the name from EncodingCardChoice.Read
 * and falls back to the high-performance card. Every query creates a new factory, so each call
 * sees the adapters present at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vortice.DXGI;

namespace Galnevia.Host.Platform.Graphics;

/// <summary>
/// DXGI adapter enumeration.
/// </summary>
public static class GraphicsCards
{
    /// <summary>
    /// IsSoftware treats any adapter with this vendor id as software, even when DXGI does not set
    /// the Software flag.
    /// </summary>
    private const uint Microsoft = 0x1414; // Microsoft Basic Render Driver

    public static IReadOnlyList<GraphicsCard> Enumerate()
    {
        var cards = new List<GraphicsCard>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        // The loop stops at the first index that EnumAdapters1 does not report as a success, which
        // is how DXGI marks the end of the list.
        for (uint index = 0; factory.EnumAdapters1(index, out var adapter).Success; index++)
        {
            // Each adapter is disposed as soon as its description has been copied out, so no COM
            // reference outlives the loop.
            using (adapter)
                cards.Add(Describe((int)index, adapter.Description1));
        }
        return cards;
    }

    private static GraphicsCard Describe(int index, AdapterDescription1 description)
    {
        // Joins the two LUID halves into one 64-bit value, with the high part shifted up 32 bits;
        // for example, high 1 and low 5 give 0x1_0000_0005.
        var luid = ((long)description.Luid.HighPart << 32) | description.Luid.LowPart;
        return new GraphicsCard(index, description.Description, description.VendorId,
            luid, IsSoftware(description.VendorId, (description.Flags & AdapterFlags.Software) != 0));
    }

    /// <summary>Software when the DXGI flag says so, or when it came from Microsoft.</summary>
    public static bool IsSoftware(uint vendorId, bool softwareFlag)
        => softwareFlag || vendorId == Microsoft;

    /// <summary>The first card worth using. WARP is never one.</summary>
    public static GraphicsCard? FirstHardware(IEnumerable<GraphicsCard> ranked)
    {
        ArgumentNullException.ThrowIfNull(ranked);
        // Keeps the caller's order, so the ranking decides which hardware card wins; returns null
        // when the sequence is empty or holds only software cards.
        return ranked.FirstOrDefault(card => !card.Software);
    }

    /// <summary>
    /// The first hardware adapter in <c>EnumAdapterByGpuPreference(HighPerformance)</c> order,
    /// or the first hardware adapter when DXGI 1.6 is not available.
    /// </summary>
    public static unsafe GraphicsCard? HighPerformance()
    {
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        using var six = factory.QueryInterfaceOrNull<IDXGIFactory6>();
        // Without DXGI 1.6 there is no preference ranking, so plain enumeration order is used
        // instead.
        if (six is null)
            return FirstHardware(Enumerate());

        var ranked = new List<GraphicsCard>();
        // Index here is the card's position in the high-performance ranking, so it can differ from
        // the Index that Enumerate gives the same card.
        for (uint index = 0;
            six.EnumAdapterByGpuPreference(index, GpuPreference.HighPerformance, out IDXGIAdapter1 adapter).Success;
            index++)
        {
            using (adapter)
                ranked.Add(Describe((int)index, adapter.Description1));
        }
        return FirstHardware(ranked);
    }

    /// <summary>
    /// The hardware cards that can be chosen, one per name.
    /// </summary>
    public static IReadOnlyList<GraphicsCard> Choosable()
        => Enumerate().Where(card => !card.Software).DistinctBy(card => card.Name, System.StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// The hardware card with the given name, or null when no name is given or none matches.
    /// </summary>
    public static GraphicsCard? Named(string? name)
        => string.IsNullOrWhiteSpace(name) ? null : Named(Enumerate(), name);

    /// <summary>The first non-software card whose name matches, ignoring case and surrounding spaces.</summary>
    public static GraphicsCard? Named(IEnumerable<GraphicsCard> cards, string name)
    {
        ArgumentNullException.ThrowIfNull(cards);
        // Both names are trimmed and compared without case, so " Card A " matches "card a"; a
        // blank name gives null instead of matching.
        return string.IsNullOrWhiteSpace(name)
            ? null
            : cards.FirstOrDefault(card => !card.Software
                && string.Equals(card.Name.Trim(), name.Trim(), System.StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The card the encoder should drive: the chosen one, else the high-performance card.
    /// </summary>
    public static GraphicsCard? ForEncoding() =>
        Named(EncodingCardChoice.Read()) ?? HighPerformance();

    /// <summary>The first non-software card with the given DXGI vendor id, if any.</summary>
    public static GraphicsCard? Find(uint vendorId) =>
        Enumerate().FirstOrDefault(card => card.VendorId == vendorId && !card.Software);

    /// <summary>
    /// Maps a vendor name, in any letter case, to its DXGI vendor id; unrecognised names give 0.
    /// </summary>
    public static uint VendorId(string name) => name.ToLowerInvariant() switch
    {
        "nvidia" => 0x10DE,
        "intel" => 0x8086,
        "amd" => 0x1002,
        _ => 0,
    };
}
