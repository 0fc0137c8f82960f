namespace Galnevia.Host.Core;

/// <summary>
/// Én skærmsti i hostens display-snapshot; bruges kun i hostkernen.
/// </summary>
public sealed record DisplayPath(
    long AdapterLuid,
    uint TargetId,
    string DeviceName,
    string FriendlyName,
    DisplayPathKind Kind,
    bool Active,
    int X,
    int Y,
    int Width,
    int Height,
    int RefreshHz,
    bool Primary);
