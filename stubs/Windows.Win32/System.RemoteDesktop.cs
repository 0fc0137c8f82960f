/*
 * Stands in for the code that Microsoft.Windows.CsWin32 generates for
 * Windows.Win32.System.RemoteDesktop: the session information classes, the connect states and the
 * extended session record that WTSQuerySessionInformation returns, as wtsapi32.h declares them.
 */
using System.Runtime.InteropServices;

namespace Windows.Win32.System.RemoteDesktop;

/// <summary>What WTSQuerySessionInformation reads.</summary>
public enum WTS_INFO_CLASS : int
{
    /// <summary>A WTSINFOEXW.</summary>
    WTSSessionInfoEx = 25,
}

/// <summary>A session's connection state.</summary>
public enum WTS_CONNECTSTATE_CLASS : int
{
    WTSActive = 0,
    WTSConnected = 1,
    WTSConnectQuery = 2,
    WTSShadow = 3,
    WTSDisconnected = 4,
    WTSIdle = 5,
    WTSListen = 6,
    WTSReset = 7,
    WTSDown = 8,
    WTSInit = 9,
}

/// <summary>Extended session information; Level says which member of Data is filled.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct WTSINFOEXW
{
    public uint Level;
    public WTSINFOEX_LEVEL_W Data;
}

/// <summary>The levels of extended session information; level 1 is the only one.</summary>
[StructLayout(LayoutKind.Explicit)]
public struct WTSINFOEX_LEVEL_W
{
    [FieldOffset(0)]
    public WTSINFOEX_LEVEL1_W WTSInfoExLevel1;
}

/// <summary>A session's state, lock flags, user and traffic.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct WTSINFOEX_LEVEL1_W
{
    public uint SessionId;
    public WTS_CONNECTSTATE_CLASS SessionState;
    /// <summary>WTS_SESSIONSTATE_LOCK (0), WTS_SESSIONSTATE_UNLOCK (1) or WTS_SESSIONSTATE_UNKNOWN (-1).</summary>
    public int SessionFlags;
    public CharArray33 WinStationName;
    public CharArray21 UserName;
    public CharArray18 DomainName;
    public long LogonTime;
    public long ConnectTime;
    public long DisconnectTime;
    public long LastInputTime;
    public long CurrentTime;
    public uint IncomingBytes;
    public uint OutgoingBytes;
    public uint IncomingFrames;
    public uint OutgoingFrames;
    public uint IncomingCompressedBytes;
    public uint OutgoingCompressedBytes;
}
