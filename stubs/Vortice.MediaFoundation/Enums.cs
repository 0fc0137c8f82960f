/*
 * Stand-in for the Vortice.MediaFoundation package: the flag sets of Media Foundation that the
 * camera code names, with Windows' values (mfreadwrite.h, mfobjects.h).
 */
namespace Vortice.MediaFoundation;

/// <summary>
/// <c>MF_SOURCE_READER_CONTROL_FLAG</c>: how a read is to be done.
/// </summary>
[Flags]
public enum SourceReaderControlFlag
{
    None = 0,
}

/// <summary>
/// <c>MF_SOURCE_READER_FLAG</c>: what a read or a type change reports about its stream.
/// </summary>
[Flags]
public enum SourceReaderFlag
{
    None = 0,
    Error = 0x1,
    EndOfStream = 0x2,
    NativeMediaTypeChanged = 0x10,
    CurrentMediaTypeChanged = 0x20,
}

/// <summary>
/// <c>MF2DBuffer_LockFlags</c>: what a lock of a two-dimensional buffer is for.
/// </summary>
public enum Buffer2DLockFlags
{
    Read = 0x1,
}
