namespace Galnevia.Host.Service.Supervision;

/// <summary>
/// Sends the secure attention sequence (Ctrl+Alt+Del) on behalf of a remote user.
/// </summary>
public interface ISecureAttention
{
    /// <summary>
    /// Asks the security window to appear, the same way the hardware keys do.
    /// </summary>
    void Send();
}
