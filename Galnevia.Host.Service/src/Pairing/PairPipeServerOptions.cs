/*
 * What the pipe of pairs is made with: its name and access, how many instances it keeps, how long a
 * connection may last and how soon a failed pipe is made again, who a client is (told by Windows
 * from the pipe handle), the keys the proofs are checked against, how an account of Windows is
 * named from its SID, and, for tests, the record of pairs and two hooks around the wait.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Galnevia.Crypto;
using Galnevia.Crypto.Tickets;
using Galnevia.Host.Core;
using Galnevia.Host.Platform.Sessions;
using Galnevia.Host.Runtime.Pairs;
using Galnevia.Host.Runtime.Pipes;
using Galnevia.Protocol.Pairs;
using Microsoft.Win32.SafeHandles;

namespace Galnevia.Host.Service.Pairing;

/// <summary>Tells who is at the other end of a pipe, from the pipe itself.</summary>
internal interface IPipeCallers
{
    /// <summary>The SID of the client's account, or why it cannot be told.</summary>
    PipeCaller Identify(SafePipeHandle pipe);
}

/// <summary>The settings of <see cref="PairPipeServer"/>; the defaults are the service's.</summary>
internal sealed record PairPipeServerOptions
{
    /// <summary>The pipe's name, without <c>\\.\pipe\</c>.</summary>
    public string PipeName { get; init; } = PairPipeMessages.PipeName;

    /// <summary>The security descriptor of every instance.</summary>
    public string Sddl { get; init; } = PairPipeServer.ProductSddl;

    /// <summary>How many instances may exist at once, waiting or serving.</summary>
    public int MaxInstances { get; init; } = 4;

    /// <summary>How long one connection may last before it is cut off.</summary>
    public TimeSpan ConnectionLimit { get; init; } = TimeSpan.FromSeconds(10);

    /// <summary>How long after a failure of the pipe it is made again.</summary>
    public TimeSpan RetryAfter { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>Who a client is.</summary>
    public IPipeCallers Caller { get; init; } = new WindowsPipeCallers();

    /// <summary>The public keys a pair's proof is checked against.</summary>
    public IReadOnlyList<IdentityPublicKey> Keys { get; init; } = TicketKeys.BuiltIn;

    /// <summary>The account of Windows of a SID, with its name and domain.</summary>
    public Func<string, WindowsAccount> AccountOf { get; init; } = WindowsPipeCallers.AccountOf;

    /// <summary>The record of pairs of a device; null opens the data directory's own.</summary>
    public Func<string, PairStore>? OpenPairs { get; init; }

    /// <summary>Awaited before each wait for a client; tests hold the loop there.</summary>
    public Func<Task>? BeforeWait { get; init; }

    /// <summary>Awaited after a client went before it was served.</summary>
    public Func<Task>? AfterGone { get; init; }
}

/// <summary>The client of a pipe as Windows tells it: by impersonating it at identification level.</summary>
internal sealed class WindowsPipeCallers : IPipeCallers
{
    /// <inheritdoc />
    public PipeCaller Identify(SafePipeHandle pipe)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new PipeCaller(null, "this platform does not tell the account of a pipe's client");
        }

        // The client connected at identification level at least, which is enough to read its
        // token's user, and not enough to act as it.
        if (!ImpersonateNamedPipeClient(pipe))
        {
            return new PipeCaller(null, $"the client could not be impersonated (error {Marshal.GetLastPInvokeError()})");
        }

        try
        {
            using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query);
            return identity.User is { } user
                ? new PipeCaller(user.Value, null)
                : new PipeCaller(null, "the client's token names no user");
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
        {
            return new PipeCaller(null, "the client's token could not be read: " + ex.Message);
        }
        finally
        {
            // The thread goes back to the service's own account before anything else runs on it.
            RevertToSelf();
        }
    }

    /// <summary>The account of Windows of a SID: its name and domain where Windows can place it, the SID alone otherwise.</summary>
    public static WindowsAccount AccountOf(string sid) =>
        // An account Windows cannot name (or a platform without accounts of Windows) is recorded under its SID.
        ConsoleSession.AccountOf(sid) is { } name
            ? new WindowsAccount(name.UserName, sid, name.DomainName.Length == 0 ? null : name.DomainName)
            : new WindowsAccount(sid, sid);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool ImpersonateNamedPipeClient(SafePipeHandle pipe);

    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool RevertToSelf();
}
