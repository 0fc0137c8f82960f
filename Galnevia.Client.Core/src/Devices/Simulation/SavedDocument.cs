using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Devices.Simulation;

/// <summary>What a printer saved, and what it was asked to save it as.</summary>
/// <param name="Path">Where the document was written.</param>
/// <param name="Format">The format of the job.</param>
/// <param name="Settings">The job settings.</param>
/// <param name="Title">The requested job name.</param>
/// <param name="Copies">How many copies were asked for.</param>
public sealed record SavedDocument(string Path, PrintJobFormat Format, PrintJobParameters Settings, string Title, int Copies);
