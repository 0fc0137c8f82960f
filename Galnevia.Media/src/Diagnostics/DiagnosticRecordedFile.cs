namespace Galnevia.Media.Diagnostics;

/// <summary>Identifies a session file by its stated size and SHA-256 digest.</summary>
public sealed record DiagnosticRecordedFile(string Name, long Bytes, string Sha256);
