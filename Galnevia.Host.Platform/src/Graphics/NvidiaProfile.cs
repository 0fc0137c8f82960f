/*
 * Names the possible outcomes of an NVIDIA driver profile setup and pairs one with detail text.
 */
namespace Galnevia.Host.Platform.Graphics;

public enum NvidiaProfileOutcome
{
    AppliedSaved,
    /// <summary>Applied for this session, but saving to the NVIDIA driver failed.</summary>
    AppliedNotSaved,
    NotDedicated,
    ToolMissing,
    /// <summary>NVIDIA wouldn't link the profile (driver's allow-list keys off the EXE path).</summary>
    StillOff,
    /// <summary>The own profile already holds the setting for the program.</summary>
    AlreadySet,
    /// <summary>The setting was written to the own profile and saved.</summary>
    Written,
    /// <summary>There is no own profile to remove.</summary>
    Absent,
    /// <summary>The own profile was removed and the change saved.</summary>
    Removed,
    /// <summary>No NVIDIA driver answers on this PC.</summary>
    NoDriver,
    /// <summary>A driver call failed; the detail names it and its status.</summary>
    Failed,
}

public sealed record NvidiaProfileResult(NvidiaProfileOutcome Outcome, string Detail)
{
    /// <summary>
    /// An empty Detail prints just the outcome name, such as "ToolMissing"; otherwise it prints the
    /// outcome and the detail, as in "StillOff: text".
    /// </summary>
    public override string ToString()
        => Detail.Length != 0 ? $"{Outcome}: {Detail}" : Outcome.ToString();
}
