/*
 * Raises Ctrl+Alt+Del for a remote user the way the keys would: SendSAS from sas.dll, called by
 * the service as LocalSystem. Windows lets a service do that only where the SoftwareSASGeneration
 * policy allows services, which install sets.
 */
using System.Runtime.InteropServices;
using Galnevia.Host.Service.Supervision;

namespace Galnevia.Host.Service.Windows;

/// <summary>The secure attention sequence of this PC.</summary>
internal sealed class SecureAttention : ISecureAttention
{
    /// <inheritdoc />
    public void Send() => SendSAS(asUser: false);

    [DllImport("sas.dll")]
    private static extern void SendSAS([MarshalAs(UnmanagedType.Bool)] bool asUser);
}
