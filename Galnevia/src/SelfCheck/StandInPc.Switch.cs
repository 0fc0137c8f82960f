/*
 * What a check makes the stand-in PC's switch and setup lock say: a refusal that every start and
 * stop throws, and whether a setup holds the lock of the install folder.
 */
namespace Galnevia.Client.SelfCheck;

internal sealed partial class StandInPc
{
    private Exception? _switchRefusal;
    private bool _setupLocked;

    /// <summary>Thrown by every start and stop while set, as Windows refusing the service control.</summary>
    public Exception? SwitchRefusal
    {
        get { lock (_gate) return _switchRefusal; }
        set { lock (_gate) _switchRefusal = value; }
    }

    /// <summary>Whether a setup holds the lock of the install folder.</summary>
    public bool SetupLocked
    {
        get { lock (_gate) return _setupLocked; }
        set { lock (_gate) _setupLocked = value; }
    }
}
