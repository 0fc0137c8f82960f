/*
 * The delayed "connecting..." popup as the connect flow drives it: each WaitingState replaces the
 * one shown, and Hide takes it away. WaitingStage picks the icon.
 */
namespace Galnevia.Client.Shell;

/// <summary>The stage a connect attempt is waiting in.</summary>
internal enum WaitingStage
{
    /// <summary>Connecting to the PC.</summary>
    Connecting,

    /// <summary>This PC's lent devices are being made.</summary>
    GettingDevicesReady,

    /// <summary>The remote PC is updating first.</summary>
    UpdatingPc,

    /// <summary>The remote PC is away and waited for.</summary>
    WaitingForPc,

    /// <summary>The person at the remote PC is asked to allow the connection.</summary>
    AskingBeforeTaking,

    /// <summary>The PC is in another session, asked to give it up.</summary>
    WaitingForDeviceFree,

    /// <summary>Signing in to Windows on the PC.</summary>
    SigningIn
}

/// <summary>Shows where a connect attempt stands.</summary>
internal interface IWaiting
{
    /// <summary>Shows <paramref name="state"/> in place of what was shown.</summary>
    void Show(WaitingState state);

    /// <summary>Takes the popup away.</summary>
    void Hide();
}
