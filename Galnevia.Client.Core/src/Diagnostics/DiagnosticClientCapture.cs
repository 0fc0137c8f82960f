/*
 * Two diagnostic contracts. One receives presented remote frames and system audio with observed
 * microsecond times; the other records video access units and numbered audio. Both expose a
 * Completion task and a stop reason, and Stop takes the reason.
 */
using System.Threading.Channels;
using Galnevia.Media;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core.Diagnostics;

internal interface IDiagnosticClientCapture
{
    Task Completion { get; }
    DiagnosticStopReason StopReason { get; }
    /// <summary>
    /// receipt is an optional callback that may supply a display receipt; it defaults to null.
    /// </summary>
    void OnPresented(in RemoteFrame frame, long observedMicros, Func<DiagnosticDisplayReceipt?>? receipt = null);
    void OnSystemAudio(ReadOnlySpan<short> samples, long observedMicros);
    Task Stop(DiagnosticStopReason reason);
}

internal interface IPresentedRecordingSink
{
    Task Completion { get; }
    DiagnosticStopReason StopReason { get; }
    bool Video(byte stream, uint frame, long capture, long observed, EncodedAccessUnit unit, int width, int height);
    bool Audio(uint sequence, long observed, ReadOnlySpan<short> samples);
    Task Stop(DiagnosticStopReason reason);
}
