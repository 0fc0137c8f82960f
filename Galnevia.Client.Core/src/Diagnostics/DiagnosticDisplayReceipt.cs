namespace Galnevia.Client.Core.Diagnostics;

// Whether a frame was shown and, if known, how old it was at that point.
public readonly record struct DiagnosticDisplayReceipt(bool Shown, long AgeMicros = 0);
