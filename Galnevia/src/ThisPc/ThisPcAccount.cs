using Galnevia.Client.Core;

namespace Galnevia.Client.ThisPc;

/// <summary>
/// the account to write this PC's remote access under, and the few things needed
/// to ask the server about the very device this PC is, handed in as delegates.
/// </summary>
internal sealed class ThisPcAccount
{
    /// <summary>
    /// the server a bearer is good against.
    /// </summary>
    public required Func<Uri?> ServerUrl { get; init; }

    /// <summary>
    /// the token provider in the current session. Null is "no session at all".
    /// </summary>
    public required Func<IAccessTokenProvider?> Tokens { get; init; }

    /// <summary>
    /// pulls the server's truth into the app's collections.
    /// </summary>
    public required Func<Task> RefreshDevices { get; init; }

    /// <summary>
    /// removes the device with the given id.
    /// </summary>
    public required Func<string, CancellationToken, Task> RemoveDevice { get; init; }

    /// <summary>
    /// forgets the device with the given id for this account, and tells whether
    /// that succeeded in removing it.
    /// </summary>
    public required Func<string, CancellationToken, Task<bool>> LeaveDevice { get; init; }
}
