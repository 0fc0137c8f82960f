namespace Galnevia.Host.Platform.Printing;

/// <summary>The outcome of a print-queue operation, with the raw code and a message.</summary>
public readonly record struct PrintQueueResult(
    PrintQueueOutcome Outcome,
    int Code,
    string Message)
{
    /// <summary>The result of a step that did what it was asked.</summary>
    public static PrintQueueResult Ok { get; } = new(PrintQueueOutcome.Ok, 0, "done");

    /// <summary>True when the operation did what was asked. The one question the caller opens with.</summary>
    public bool Succeeded => Outcome == PrintQueueOutcome.Ok;

    /// <summary>
    /// A result from a Win32 error or an HRESULT.
    /// WMI hands back HRESULTs already.
    /// A Win32 error is restored to its SCODE before it is compared.
    /// </summary>
    public static PrintQueueResult FromCode(int code, string what, string? detail = null) =>
        new(
            PrintQueueOutcomes.Classify(code),
            code,
            string.IsNullOrWhiteSpace(detail)
                ? what + ": " + PrintQueueOutcomes.Describe(code)
                : $"{what}: {PrintQueueOutcomes.Describe(code)} - {detail.Trim()}");

    /// <inheritdoc />
    public override string ToString() => $"{Outcome} (0x{Code:X8}): {Message}";
}
