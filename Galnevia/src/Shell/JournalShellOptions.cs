namespace Galnevia.Client.Shell;

/// <summary>The things the journal shell is built with.</summary>
internal sealed class JournalShellOptions
{
    /// <summary>The id of this install, or none.</summary>
    public string? ThisInstall { get; init; }

    /// <summary>The id of this device, or none.</summary>
    public string? ThisDevice { get; init; }

    /// <summary>Gives the number of this PC when asked, or none.</summary>
    public Func<string?>? ThisNumber { get; init; }

    /// <summary>Takes the screens back to the sign-in one, with what is to be told under it; null when none is.</summary>
    public Action<string?>? SignOut { get; init; }

    /// <summary>How many entries are fetched at once.</summary>
    public int PageSize { get; init; } = 100;
}
