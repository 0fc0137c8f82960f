using Galnevia.Host.Service.Setup.ThisPc;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// one read of this PC: what is readable, and what that meant.
/// </summary>
/// <param name="Facts">this PC's own files and service, as far as they could be read.</param>
/// <param name="Assessment">the taxonomy's reduction of those same facts.</param>
internal sealed record ThisPcSnapshot(ThisPcFacts Facts, ThisPcAssessment Assessment)
{
    /// <summary>
    /// the state the assessment decided.
    /// </summary>
    public ThisPcState State => Assessment.State;

    /// <summary>
    /// this PC's id as its own summary names it. Null until a summary that names
    /// one has been read.
    /// </summary>
    public string? DeviceId => Facts.Summary?.DeviceId;
}
