/*
 * Converts session messages between typed objects and bytes. Each message is one type byte
 * followed by fixed-width integers, a few raw fixed-size fields, and strings and blobs that
 * GetSize counts with two bytes ahead of their content. Reading runs TryPeekType, then a per-type
 * parser over a SpanReader, then a check that nothing is left over; any failure gives false, never
 * an exception. Writing runs GetSize, which validates the message and returns its exact length,
 * then Write, which lays the fields out with a SpanWriter in the order the readers consume them;
 * ToArray chains the two. Each message type must agree in three places: the TryRead switch, a
 * GetSize arm and a Write case.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using Galnevia.Protocol.Internal;

namespace Galnevia.Protocol.Session;

/// <summary>
/// Encodes and decodes session messages.
/// An invalid message is never raised as an exception; it simply yields <c>false</c>.
/// </summary>
public static class SessionMessageCodec
{
    /// <summary>
    /// The longest text accepted from an untrusted protocol message.
    /// </summary>
    public const int MaxTextBytes = 1024;

    /// <summary>
    /// The longest identifying name accepted from an untrusted protocol message.
    /// </summary>
    public const int MaxNameBytes = 256;

    /// <summary>
    /// The longest device parameter block accepted from an untrusted protocol message.
    /// </summary>
    public const int MaxParamsBytes = 4096;

    /// <summary>
    /// The longest print job parameter block accepted from an untrusted protocol message.
    /// </summary>
    public const int MaxPrintJobParamsBytes = 1024;

    /// <summary>
    /// The longest host keyboard layout path accepted from an untrusted protocol message.
    /// </summary>
    public const int MaxHostLayoutBytes = 128;

    /// <summary>
    /// The largest number of copies of a print job accepted from an untrusted protocol message.
    /// </summary>
    public const int MaxCopies = 9999;
    
    /// <summary>
    /// The largest size of a session message accepted from an untrusted protocol message.
    /// </summary>
    public const int MaxMessageSize = 1 + 1 + 2 + 2 + 2 + 2 + 2 + 2 + 49152;
    
    /// <summary>
    /// The largest size of a device message accepted from an untrusted protocol message.
    /// </summary>
    public const int MaxDeviceMessageSize = 1 + 1 + 1 + 1 + 2 + MaxNameBytes + 2 + MaxParamsBytes;

    /// <summary>
    /// Reads only the type of the first message.
    /// </summary>
    public static bool TryPeekType(ReadOnlySpan<byte> data, out SessionMessageType type)
    {
        // Assigned before any return because an out parameter must be; when the result is false
        // the value carries no meaning and callers must not use it.
        type = default;

        // An empty buffer or a first byte that names no SessionMessageType member is refused. A
        // byte that does name a member passes here even if TryRead has no arm for it, and TryRead
        // then refuses it through its default arm.
        if (data.IsEmpty || !Enum.IsDefined(typeof(SessionMessageType), (SessionMessageType)data[0])) { return false; }

        type = (SessionMessageType)data[0];
        return true;
    }

    /// <summary>
    /// Reads exactly one message and returns <c>false</c> if the buffer contains anything else
    /// or if the values are invalid.
    /// </summary>
    public static bool TryRead(ReadOnlySpan<byte> data, [NotNullWhen(true)] out SessionMessage? message)
    {
        // Stays null until the whole buffer has been parsed and consumed, so the NotNullWhen(true)
        // promise holds on every path out of the method.
        message = null;

        // TryPeekType has already refused empty input, so data[0] exists and the slice below
        // cannot fail.
        if (!TryPeekType(data, out var type)) { return false; }

        // The reader starts after the type byte, so every parser sees only the payload; its
        // Remaining count is what the trailing-bytes test after the switch looks at.
        var reader = new SpanReader(data[1..]);

        // Each arm reads fields in wire order inside an && chain, so the first short read or
        // failed range test stops reading and yields null, and the out variables are used only in
        // the branch where every read succeeded. The arms check what one message can check on its
        // own: nonzero ids, epochs and revisions, defined enum values, and byte limits on text and
        // blobs. Several bytes, such as StreamTroubleKind, the flag fields and the SSH and trust
        // statuses, are cast as they arrive with no range test. SendSas has no payload and reads
        // nothing.
        SessionMessage? parsed = type switch
        {
            SessionMessageType.PhysicalMonitors => ReadPhysicalMonitors(ref reader),
            SessionMessageType.SelectMonitor => reader.TryU32(out var selectRequestId) && selectRequestId != 0 &&
                                                reader.TryU32(out var selectRevision) && selectRevision != 0 &&
                                                reader.TryU8(out var selectedMonitor) ? new SelectMonitorMessage(
                                                   selectRequestId,
                                                   selectRevision,
                                                   selectedMonitor) : null,
            SessionMessageType.MonitorSelected => ReadMonitorSelected(ref reader),
            SessionMessageType.MonitorReady => reader.TryU32(out var monitorReadyRequestId) && monitorReadyRequestId != 0 &&
                                               reader.TryU64(out var monitorReadyEpoch) && monitorReadyEpoch != 0 ? new MonitorReadyMessage(
                                                   monitorReadyRequestId,
                                                   monitorReadyEpoch) : null,
            SessionMessageType.PointerRelEpoch => reader.TryU64(out var relativeEpoch) && relativeEpoch != 0 &&
                reader.TryI16(out var relativeDx) && reader.TryI16(out var relativeDy) ? new PointerRelEpochMessage(
                   relativeEpoch,
                   relativeDx,
                   relativeDy) : null,
            SessionMessageType.DiagnosticStart => ReadDiagnosticStart(ref reader),
            SessionMessageType.DiagnosticState => ReadDiagnosticState(ref reader),
            SessionMessageType.DiagnosticStop => ReadDiagnosticStop(ref reader),
            SessionMessageType.StartSession => ReadStartSession(ref reader),
            SessionMessageType.SessionStarted => ReadSessionStarted(ref reader),
            SessionMessageType.SessionState => ReadSessionState(ref reader),
            SessionMessageType.RequestKeyframe => reader.TryU8(out var stream) ? new RequestKeyframeMessage(stream) : null,
            SessionMessageType.Ping => reader.TryU64(out var sentAt) ? new PingMessage(sentAt) : null,
            SessionMessageType.Pong => reader.TryU64(out var echo) && reader.TryU64(out var responder)
                ? new PongMessage(echo, responder)
                : null,
            SessionMessageType.Bye => ReadBye(ref reader),
            SessionMessageType.Quality => reader.TryU8(out var quality) && Enum.IsDefined(typeof(QualityStrategy), (QualityStrategy)quality) ? new QualityMessage((QualityStrategy)quality) : null,
            SessionMessageType.SessionMoved => TryParameters(ref reader, 32, out var token) &&
                                               reader.TryU8(out var waitSeconds)
                ? new SessionMovedMessage(token, waitSeconds)
                : null,
            SessionMessageType.Features => reader.TryU32(out var features) ? new FeaturesMessage((ClientFeatures)features) : null,
            SessionMessageType.MonitorScale => ReadMonitorScale(ref reader),
            SessionMessageType.MonitorResized => reader.TryU8(out var resizedId) && reader.TryU16(out var resizedWidth) &&
                                                 reader.TryU16(out var resizedHeight) && resizedWidth != 0 && resizedHeight != 0 ? new MonitorResizedMessage(new StartedMonitor(resizedId, resizedWidth, resizedHeight)) : null,
            SessionMessageType.StreamScaled => reader.TryU8(out var scaledId) && reader.TryU16(out var scaledWidth) &&
                                               reader.TryU16(out var scaledHeight) && scaledWidth != 0 && scaledHeight != 0 ? new StreamScaledMessage(new StartedMonitor(scaledId, scaledWidth, scaledHeight)) : null,
            SessionMessageType.StreamTrouble => reader.TryU8(out var troubleStream) && reader.TryU8(out var troubleKind)
                ? new StreamTroubleMessage(troubleStream, (StreamTroubleKind)troubleKind)
                : null,
            SessionMessageType.StreamStalled => reader.TryU8(out var stalledStream) && reader.TryU16(out var stalledSeconds) &&
                                                reader.TryU8(out var stalledCause) &&
                                                reader.TryString(MaxNameBytes, out var stalledText)
                ? new StreamStalledMessage(stalledStream, stalledSeconds, (StreamStallCause)stalledCause, stalledText)
                : null,
            SessionMessageType.PointerState => reader.TryU8(out var pointerFlags) && reader.TryU8(out var pointerMonitor) &&
                                               reader.TryU16(out var pointerX) && reader.TryU16(out var pointerY)
                ? new PointerStateMessage((PointerStateFlags)pointerFlags, pointerMonitor, pointerX, pointerY)
                : null,
            SessionMessageType.HostFeatures => reader.TryU32(out var hostFeatures) ? new HostFeaturesMessage((HostFeatures)hostFeatures) : null,
            SessionMessageType.LinkReport => ReadLinkReport(ref reader),
            SessionMessageType.RequestRepair => reader.TryU8(out var repairStream) &&
                                                reader.TryU8(out var repairFlags) && reader.TryU32(out var repairFrameId)
                ? new RequestRepairMessage(repairStream, (RepairFlags)repairFlags, repairFrameId)
                : null,
            SessionMessageType.PointerShape => ReadPointerShape(ref reader),
            SessionMessageType.Key => ReadKey(ref reader),
            SessionMessageType.KeyboardIndicators => ReadKeyboardIndicators(ref reader),
            SessionMessageType.TextInput => reader.TryString(MaxTextBytes, out var typedText) &&
                                            TextInputMessage.IsValidText(typedText)
                ? new TextInputMessage(typedText)
                : null,
            SessionMessageType.KeyboardLayout => ReadKeyboardLayout(ref reader),
            SessionMessageType.KeyboardLayoutState => ReadKeyboardLayoutState(ref reader),
            SessionMessageType.PointerAbs => reader.TryU8(out var absMonitor) && reader.TryU16(out var absX) && reader.TryU16(out var absY)
                ? new PointerAbsMessage(absMonitor, absX, absY)
                : null,
            SessionMessageType.PointerRel => reader.TryI16(out var dx) && reader.TryI16(out var dy)
                ? new PointerRelMessage(dx, dy)
                : null,
            SessionMessageType.PointerPosition => ReadPointerPosition(ref reader),
            SessionMessageType.Button => ReadButton(ref reader),
            SessionMessageType.ButtonAt => ReadButtonAt(ref reader),
            SessionMessageType.InputEpoch => reader.TryU64(out var inputEpoch) && inputEpoch != 0
                ? new InputEpochMessage(inputEpoch)
                : null,
            SessionMessageType.Wheel => reader.TryI16(out var vertical) && reader.TryBool(out var horizontal)
                ? new WheelMessage(vertical, horizontal)
                : null,
            SessionMessageType.SendSas => new SendSasMessage(),
            SessionMessageType.StartLink => reader.TryU8(out var linkFlags)
                ? new StartLinkMessage((LinkFlags)linkFlags)
                : null,
            SessionMessageType.LinkStarted => reader.TryU32(out var linkFeatures)
                ? new LinkStartedMessage((LinkFeatures)linkFeatures)
                : null,
            SessionMessageType.TunnelOpen => ReadTunnelOpen(ref reader),
            SessionMessageType.TunnelOpened => ReadTunnelOpened(ref reader),
            SessionMessageType.TunnelClose => ReadTunnelClose(ref reader),
            SessionMessageType.TunnelWindow => reader.TryU16(out var tunnelId) && tunnelId != 0 &&
                reader.TryU32(out var grantedBytes) && grantedBytes != 0
                ? new TunnelWindowMessage(tunnelId, grantedBytes)
                : null,
            SessionMessageType.SshAccess => reader.TryString(MaxNameBytes, out var accessUser) &&
                reader.TryString(MaxTextBytes, out var accessKey)
                ? new SshAccessMessage(accessUser, accessKey)
                : null,
            SessionMessageType.WindowsSignIn =>
                reader.TryString(MaxNameBytes, out var windowsUser) &&
                reader.TryBlob(0, 512, out var windowsPassword)
                ? new WindowsSignInMessage(windowsUser, windowsPassword.ToArray())
                : null,
            SessionMessageType.SignInResult => reader.TryU8(out var signInStatus) &&
                reader.TryString(MaxNameBytes, out var signInText)
                ? new SignInResultMessage((WindowsSignInStatus)signInStatus, signInText)
                : null,
            SessionMessageType.SshKeyAttach => reader.TryString(MaxTextBytes, out var attachedKey)
                ? new SshKeyAttachMessage(attachedKey)
                : null,
            SessionMessageType.SshKeyDetach => reader.TryString(MaxNameBytes, out var detachedUser) &&
                reader.TryString(MaxTextBytes, out var detachedKey)
                ? new SshKeyDetachMessage(detachedUser, detachedKey)
                : null,
            SessionMessageType.SshKeys => reader.TryU8(out var sshKeysStatus) &&
                reader.TryString(MaxNameBytes, out var sshKeysUser) &&
                reader.TryString(MaxNameBytes, out var sshKeysText) &&
                reader.TryBlob(0, MaxParamsBytes, out var sshKeysList)
                ? new SshKeysMessage((SshKeysStatus)sshKeysStatus, sshKeysUser, sshKeysText, sshKeysList.ToArray())
                : null,
            SessionMessageType.SshKeyList => reader.TryU8(out var listFlags)
                ? new SshKeyListMessage(listFlags)
                : null,
            SessionMessageType.SshKeyListResult => reader.TryU8(out var listStatus) &&
                reader.TryString(MaxNameBytes, out var listText) &&
                reader.TryBlob(0, MaxParamsBytes, out var listEntries)
                ? new SshKeyListResultMessage((SshKeysStatus)listStatus, listText, listEntries.ToArray())
                : null,
            SessionMessageType.TrustList => reader.TryU8(out var trustListFlags)
                ? new TrustListMessage(trustListFlags)
                : null,
            SessionMessageType.TrustListResult => reader.TryU8(out var trustListStatus) &&
                reader.TryString(MaxNameBytes, out var trustListText) &&
                TryReadTrustName(ref reader, out var trustListUser) &&
                reader.TryU8(out var trustListUserFlags) &&
                reader.TryBlob(0, 16384, out var trustListEntries)
                ? new TrustListResultMessage((TrustStatus)trustListStatus, trustListText, trustListUser,
                    (TrustUserFlags)trustListUserFlags, trustListEntries.ToArray())
                : null,
            SessionMessageType.TrustAdd => TryReadAccountKey(ref reader, out var trustAddKey) &&
                TryReadTrustName(ref reader, out var trustAddUser) &&
                TryReadTrustScope(ref reader, out var trustAddScope) &&
                reader.TryString(32, out var trustAddClientKey) &&
                TrustListEntry.IsClientKey(trustAddClientKey)
                ? new TrustAddMessage(trustAddKey, trustAddUser, trustAddScope, trustAddClientKey)
                : null,
            SessionMessageType.TrustRemove => TryReadAccountKey(ref reader, out var trustRemoveKey) &&
                TryReadTrustScope(ref reader, out var trustRemoveScope) &&
                reader.TryString(32, out var trustRemoveClientKey) &&
                (trustRemoveScope == TrustScope.Device
                    ? TrustListEntry.IsClientKey(trustRemoveClientKey)
                    : trustRemoveClientKey.Length == 0)
                ? new TrustRemoveMessage(trustRemoveKey, trustRemoveScope, trustRemoveClientKey)
                : null,
            SessionMessageType.TrustResult => reader.TryU8(out var trustResultStatus) &&
                reader.TryString(MaxNameBytes, out var trustResultText) &&
                TryReadTrustName(ref reader, out var trustResultAccount) &&
                reader.TryU16(out var trustResultClosed) &&
                reader.TryU16(out var trustResultKeys)
                ? new TrustResultMessage((TrustStatus)trustResultStatus, trustResultText, trustResultAccount,
                    trustResultClosed, trustResultKeys)
                : null,
            SessionMessageType.DeviceOffer => ReadDeviceOffer(ref reader),
            SessionMessageType.DeviceAnswer => ReadDeviceAnswer(ref reader),
            SessionMessageType.DeviceClose => ReadDeviceClose(ref reader),
            SessionMessageType.DeviceOccupantClose => ReadDeviceOccupantClose(ref reader),
            SessionMessageType.DeviceOccupantResult => ReadDeviceOccupantResult(ref reader),
            SessionMessageType.DeviceDemand => ReadDeviceDemand(ref reader),
            SessionMessageType.PrintJobBegin => ReadPrintJobBegin(ref reader),
            SessionMessageType.PrintJobEnd => ReadPrintJobEnd(ref reader),
            SessionMessageType.PrintJobResult => ReadPrintJobResult(ref reader),
            _ => null
        };

        // A known message followed by extra bytes is refused, so the buffer must hold exactly one
        // message. A Ping, for example, needs exactly 9 bytes: the type byte and a 64-bit
        // timestamp. A 10-byte buffer passes the parse but fails here.
        if (parsed is null || reader.Remaining != 0) { return false; }

        message = parsed;
        return true;
    }

    /// <summary>
    /// Returns the exact number of bytes needed to encode the message.
    /// </summary>
    public static int GetSize(SessionMessage message)
    {
        // A null message throws here instead of returning false: GetSize and Write treat bad local
        // input as a caller error, while TryRead treats bad remote input as a plain refusal.
        ArgumentNullException.ThrowIfNull(message);

        // The leading 1 is the type byte, and each arm returns the payload size. The Checked
        // helpers throw ArgumentException for many values the matching reader refuses, so most
        // invalid messages are stopped before any byte is written. Enum fields written through
        // Defined, key flags, indicators, device kind and copy count are instead checked in Write.
        // Strings and blobs count two bytes plus their content. Example: a ByeMessage with text
        // "ok" takes 1 + 1 + 2 + 2 = 6 bytes.
        return 1 + (message switch
        {
            PhysicalMonitorsMessage physicalMonitors => CheckedPhysicalMonitors(physicalMonitors),
            SelectMonitorMessage selectMonitor => CheckedSelectionRequest(selectMonitor.RequestId) + CheckedSelectionRevision(selectMonitor.Revision) + 1,
            MonitorSelectedMessage selected => CheckedMonitorSelected(selected),
            MonitorReadyMessage ready => CheckedSelectionRequest(ready.RequestId) + CheckedPointerSequence(ready.InputEpoch),
            PointerRelEpochMessage relEpoch => CheckedPointerSequence(relEpoch.Epoch) + 4,
            StartSessionMessage start => 1 + 1 + 4 + 1 + CheckedLayout(start).Count * (1 + 2 + 2 + 2 + 4 + 4 + 1) + 1,
            SessionStartedMessage started => 1 + CheckedStartedMonitors(started).Count * (1 + 2 + 2),
            SessionStateMessage state => 1 + 1 + 2 + CheckedTextLength(state.Text),
            RequestKeyframeMessage => 1,
            PingMessage => 8,
            PongMessage => 8 + 8,
            ByeMessage bye => 1 + 2 + CheckedTextLength(bye.Text),
            QualityMessage => 1,
            SessionMovedMessage moved => 2 + CheckedTokenLength(moved.Token) + 1,
            DiagnosticStartMessage or DiagnosticStateMessage or DiagnosticStopMessage => CheckedDiagnostic(message),
            FeaturesMessage => 4,
            MonitorScaleMessage scale => 1 + CheckedScales(scale).Count * (1 + 2),
            MonitorResizedMessage resized => CheckedPictureSize(resized.Monitor, nameof(message)),
            StreamScaledMessage scaled => CheckedPictureSize(scaled.Picture, nameof(message)),
            StreamTroubleMessage => 1 + 1,
            StreamStalledMessage stalled => 1 + 2 + 1 + 2 + CheckedTextLength(stalled.Text, MaxNameBytes),
            PointerStateMessage => 1 + 1 + 2 + 2,
            HostFeaturesMessage => 4,
            LinkReportMessage => 2 + 4 + 4 + 2 + 2 + 2 + 2 + 2 + 2,
            RequestRepairMessage => 1 + 1 + 4,
            PointerShapeMessage shape => 1 + 2 + 2 + 2 + 2 + 2 + 2 + CheckedShape(shape),
            KeyMessage => 2 + 1,
            KeyboardIndicatorsMessage => 1 + 1,
            TextInputMessage text => TextInputMessage.IsValidText(text.Text)
                ? 2 + Encoding.UTF8.GetByteCount(text.Text)
                : throw new ArgumentException("Invalid keyboard text.", nameof(message)),
            KeyboardLayoutMessage layout => 2 + 1 + 2 + CheckedKeyboardLayoutLength(layout),
            KeyboardLayoutStateMessage layoutState => 2 + 1 + 1 + 2 +
                CheckedTextLength(layoutState.HostLayout, MaxHostLayoutBytes),
            PointerAbsMessage => 1 + 2 + 2,
            PointerRelMessage => 2 + 2,
            PointerPositionMessage p => CheckedPointerSequence(p.Sequence, p.Epoch, p.AfterButtonSequence) +
                8 + 8 + 1 + 2 + 2,
            ButtonMessage => 1 + 1,
            ButtonAtMessage b => CheckedPointerSequence(b.Sequence, b.Epoch) + 8 + 1 + 1 + 2 + 2 + 1 + 1,
            InputEpochMessage epoch => CheckedPointerSequence(epoch.Epoch),
            WheelMessage => 2 + 1,
            SendSasMessage => 0,
            StartLinkMessage => 1,
            LinkStartedMessage => 4,
            TunnelOpenMessage open => CheckedTunnelId(open.TunnelId) + 1 + 2 + CheckedTextLength(open.Host, MaxNameBytes) + 2 +
                2 + CheckedParametersLength(open.Parameters, 2048),
            TunnelOpenedMessage opened => 2 + 1 + 2 + CheckedTextLength(opened.Text, MaxNameBytes) + 2 +
                CheckedParametersLength(opened.Parameters, 2048),
            TunnelCloseMessage close => CheckedTunnelId(close.TunnelId) + 1 + 2 +
                CheckedTextLength(close.Text, MaxNameBytes),
            TunnelWindowMessage window => CheckedTunnelId(window.TunnelId) + CheckedWindow(window.Bytes),
            SshAccessMessage access => 2 + CheckedTextLength(access.User, MaxNameBytes) + 2 +
                CheckedTextLength(access.PublicKey),
            WindowsSignInMessage signInRequest => 2 + CheckedTextLength(signInRequest.User, MaxNameBytes) +
                2 + CheckedParametersLength(signInRequest.Password, 512),
            SignInResultMessage signInResult => 1 + 2 + CheckedTextLength(signInResult.Text, MaxNameBytes),
            SshKeyAttachMessage attach => 2 + CheckedTextLength(attach.PublicKey),
            SshKeyDetachMessage detach => 2 + CheckedTextLength(detach.User, MaxNameBytes) + 2 +
                CheckedTextLength(detach.PublicKey),
            SshKeysMessage keys => 1 + 2 + CheckedTextLength(keys.User, MaxNameBytes) + 2 +
                CheckedTextLength(keys.Text, MaxNameBytes) + 2 + CheckedParametersLength(keys.Keys, MaxParamsBytes),
            SshKeyListMessage => 1,
            SshKeyListResultMessage listResult => 1 + 2 + CheckedTextLength(listResult.Text, MaxNameBytes) +
                2 + CheckedParametersLength(listResult.Entries, MaxParamsBytes),
            TrustListMessage => 1,
            TrustListResultMessage trustList => 1 + 2 + CheckedTextLength(trustList.Text, MaxNameBytes) +
                2 + CheckedTrustNameLength(trustList.WindowsUser) + 1 + 2 +
                CheckedParametersLength(trustList.Entries, 16384),
            TrustAddMessage trustAdd => 2 + CheckedAccountKeyLength(trustAdd.AccountKey) + 2 +
                CheckedTrustNameLength(trustAdd.WindowsUser) + 1 + 2 +
                CheckedTrustClientKeyLength(trustAdd.Scope, trustAdd.ClientKey, false),
            TrustRemoveMessage trustRemove => 2 + CheckedAccountKeyLength(trustRemove.AccountKey) + 1 + 2 +
                CheckedTrustClientKeyLength(trustRemove.Scope, trustRemove.ClientKey, true),
            TrustResultMessage trustResult => 1 + 2 + CheckedTextLength(trustResult.Text, MaxNameBytes) + 2 +
                CheckedTrustNameLength(trustResult.Account) + 2 + 2,
            DeviceOfferMessage offer => 1 + 1 + 1 + 2 + CheckedTextLength(offer.Name, MaxNameBytes) +
                2 + CheckedParametersLength(offer.Parameters, MaxParamsBytes),
            DeviceAnswerMessage answer => 1 + 1 + 2 + CheckedTextLength(answer.Text, MaxNameBytes) +
                2 + CheckedParametersLength(answer.Parameters, MaxParamsBytes),
            DeviceCloseMessage close => 1 + 1 + 2 + 2 + CheckedTextLength(close.Text, MaxNameBytes),
            DeviceOccupantCloseMessage => 1 + 4 + 1,
            DeviceOccupantResultMessage result => 1 + 4 + 1 + 2 + 2 + CheckedTextLength(result.Text, MaxNameBytes),
            DeviceDemandMessage demand => 1 + 1 + 2 + CheckedTextLength(demand.Text, MaxNameBytes),
            PrintJobBeginMessage begin => 4 + 1 + 1 + 1 + 2 + 2 + CheckedTextLength(begin.Title, MaxNameBytes) +
                8 + 2 + CheckedParametersLength(begin.Parameters, MaxPrintJobParamsBytes),
            PrintJobEndMessage end => 4 + 1 + 8 + CheckedHashLength(end.Sha256),
            PrintJobResultMessage result => 4 + 1 + 2 + CheckedTextLength(result.Text, MaxNameBytes),
            _ => throw new ArgumentException($"Unsupported session message {message.GetType().Name}.", nameof(message))
        });
    }

    /// <summary>
    /// Encodes the message into an existing buffer and returns the number of bytes written.
    /// </summary>
    public static int Write(SessionMessage message, Span<byte> destination)
    {
        // GetSize runs first and validates most fields, so an invalid message usually throws
        // before the writer touches destination.
        var size = GetSize(message);
        // A longer destination is accepted. Only the first size bytes are written, and the
        // returned count tells the caller where the message ends.
        if (destination.Length < size) { throw new ArgumentException("Destination buffer is too small.", nameof(destination)); }

        // The writer starts at offset zero of destination, and its Position after the switch is
        // the count returned.
        var writer = new SpanWriter(destination);
        // The type byte comes from message.Type and not from the case matched below, so each
        // message class must report the type that its case's layout belongs to.
        writer.U8((byte)message.Type);

        // Every case writes its fields in exactly the order its reader reads them. Changing one
        // side alone breaks the round trip and the size GetSize promised.
        switch (message)
        {
            // Profile and Mode go through Defined, which throws on a value outside its enum. The
            // reader accepts only profile bytes 0 and 1.
            case StartSessionMessage start:
                writer.U8(Defined(start.Profile));
                writer.U8(start.Fps);
                writer.U32(start.BitrateKbps);
                // The monitor count is written as one byte. GetSize counted 16 bytes for each
                // monitor, and the reader accepts 1 to 16 monitors.
                writer.U8((byte)start.Layout.Count);
                foreach (var monitor in start.Layout.Monitors)
                {
                    writer.U8(monitor.Id);
                    writer.U16(monitor.Width);
                    writer.U16(monitor.Height);
                    writer.U16(monitor.RefreshHz);
                    // X and Y are signed, so monitors placed left of or above the origin keep
                    // their negative positions.
                    writer.I32(monitor.X);
                    writer.I32(monitor.Y);
                    writer.Bool(monitor.Primary);
                }
                // Mode follows the monitor list, so the reader reaches it only after every monitor
                // entry has been read.
                writer.U8(Defined(start.Mode));
                break;
            // CheckedStartedMonitors has already required 1 to 16 entries with nonzero sizes and
            // distinct ids, so the count fits in one byte.
            case SessionStartedMessage started:
                writer.U8((byte)started.Monitors.Count);
                foreach (var monitor in started.Monitors)
                {
                    writer.U8(monitor.Id);
                    writer.U16(monitor.Width);
                    writer.U16(monitor.Height);
                }
                break;
            // Both enum bytes go through Defined. ReadSessionState refuses undefined state and
            // reason bytes the same way.
            case SessionStateMessage state:
                writer.U8(Defined(state.State));
                writer.U8(Defined(state.Reason));
                // CheckedTextLength limited this text to MaxTextBytes UTF-8 bytes, the same limit
                // the reader applies.
                writer.String(state.Text);
                break;
            case RequestKeyframeMessage request:
                writer.U8(request.StreamId);
                break;
            case PingMessage ping:
                writer.U64(ping.SentAtMicros);
                break;
            // The echoed timestamp comes first and the responder's own clock second, the order in
            // which the Pong arm of TryRead reads them.
            case PongMessage pong:
                writer.U64(pong.EchoSentAtMicros);
                writer.U64(pong.ReceiverNowMicros);
                break;
            case ByeMessage bye:
                writer.U8(Defined(bye.Reason));
                writer.String(bye.Text);
                break;
            case QualityMessage quality:
                writer.U8(Defined(quality.Strategy));
                break;
            // The token is a blob of at most 32 bytes, checked by CheckedTokenLength, followed by
            // one byte of wait seconds.
            case SessionMovedMessage moved:
                writer.Blob(moved.Token.Span);
                writer.U8(moved.WaitSeconds);
                break;
            // Guid.ToByteArray gives 16 bytes that new Guid over the same span in DiagnosticPair
            // turns back into an equal Guid. No length is written ahead of them.
            case DiagnosticStartMessage diagnosticStart:
                writer.Bytes(diagnosticStart.PairId.ToByteArray());
                writer.U8((byte)diagnosticStart.Phase);
                writer.U8(diagnosticStart.DurationSeconds);
                // CheckedDiagnostic has required a non-negative origin, so the cast to ulong keeps
                // the value and the reader's long.MaxValue bound accepts it.
                writer.U64((ulong)diagnosticStart.ClientOriginMicros);
                break;
            case DiagnosticStateMessage diagnosticState:
                writer.Bytes(diagnosticState.PairId.ToByteArray());
                writer.U8((byte)diagnosticState.State);
                writer.U64((ulong)diagnosticState.ClientOriginMicros);
                writer.U64((ulong)diagnosticState.HostOriginMicros);
                writer.U8((byte)diagnosticState.Reason);
                break;
            case DiagnosticStopMessage diagnosticStop:
                writer.Bytes(diagnosticStop.PairId.ToByteArray());
                writer.U8((byte)diagnosticStop.Reason);
                break;
            // All 32 bits are written as they stand. Neither this case nor the Features arm of the
            // reader filters bits that ClientFeatures does not name.
            case FeaturesMessage features:
                writer.U32((uint)features.Features);
                break;
            // Each entry takes three bytes, the id and a 16-bit percent, which is what GetSize
            // counted per monitor after CheckedScales.
            case MonitorScaleMessage scale:
                writer.U8((byte)scale.Monitors.Count);
                foreach (var monitor in scale.Monitors)
                {
                    writer.U8(monitor.Id);
                    writer.U16(monitor.Percent);
                }
                break;
            // CheckedPictureSize has already refused a zero width or height, the same values the
            // reader's arm refuses.
            case MonitorResizedMessage resized:
                writer.U8(resized.Monitor.Id);
                writer.U16(resized.Monitor.Width);
                writer.U16(resized.Monitor.Height);
                break;
            case StreamScaledMessage scaled:
                writer.U8(scaled.Picture.Id);
                writer.U16(scaled.Picture.Width);
                writer.U16(scaled.Picture.Height);
                break;
            case StreamTroubleMessage trouble:
                writer.U8(trouble.StreamId);
                writer.U8((byte)trouble.Kind);
                break;
            // The stall text is limited to MaxNameBytes by GetSize and by the reader, not to
            // MaxTextBytes.
            case StreamStalledMessage stalled:
                writer.U8(stalled.StreamId);
                writer.U16(stalled.Seconds);
                writer.U8((byte)stalled.Cause);
                writer.String(stalled.Text);
                break;
            case PointerStateMessage pointer:
                writer.U8((byte)pointer.Flags);
                writer.U8(pointer.MonitorId);
                writer.U16(pointer.X);
                writer.U16(pointer.Y);
                break;
            case HostFeaturesMessage host:
                writer.U32((uint)host.Features);
                break;
            // Nine fields, 22 bytes in all, with no range checks on either the writing or the
            // reading side.
            case LinkReportMessage report:
                writer.U16(report.PeriodMs);
                writer.U32(report.ChunksExpected);
                writer.U32(report.ChunksReceived);
                writer.U16(report.FramesDamaged);
                writer.U16(report.FramesRepaired);
                writer.U16(report.RoundTripMs);
                writer.U16(report.DelayFloorMs);
                writer.U16(report.DelayMs);
                writer.U16(report.DelayPeakMs);
                break;
            case RequestRepairMessage repairRequest:
                writer.U8(repairRequest.StreamId);
                writer.U8((byte)repairRequest.Flags);
                writer.U32(repairRequest.FrameId);
                break;
            // CheckedShape has already required IsWellFormed. The reader applies SizesAgree and a
            // 49152-byte pixel cap, which is the largest payload in the protocol.
            case PointerShapeMessage shape:
                writer.U8((byte)shape.Kind);
                writer.U16(shape.Width);
                writer.U16(shape.Height);
                writer.U16(shape.HotX);
                writer.U16(shape.HotY);
                writer.U16(shape.Pitch);
                writer.Blob(shape.Pixels.Span);
                break;
            // Only Extended and Up may be set. GetSize does not test this, so
            // the check runs here, before the scan code is written, matching the mask ReadKey
            // uses.
            case KeyMessage key:
                if ((key.Flags & ~(KeyFlags.Extended | KeyFlags.Up)) != 0)
                {
                    throw new ArgumentException("Unknown key flags.", nameof(message));
                }

                writer.U16(key.ScanCode);
                writer.U8((byte)key.Flags);
                break;
            case KeyboardIndicatorsMessage indicators:
                // This is the rule ReadKeyboardIndicators uses: only the three lock keys may
                // appear in Known, and every bit in On must also be in Known.
                if (!ValidIndicators(indicators.Known, indicators.On))
                {
                    throw new ArgumentException("Invalid keyboard indicators.", nameof(message));
                }

                writer.U8((byte)indicators.Known);
                writer.U8((byte)indicators.On);
                break;
            // GetSize has already required TextInputMessage.IsValidText, so only text the reader
            // would accept gets this far.
            case TextInputMessage text:
                writer.String(text.Text);
                break;
            // CheckedKeyboardLayoutLength has required a nonzero serial, no flag but
            // Select, and a table of 1 to 1024 bytes.
            case KeyboardLayoutMessage layout:
                writer.U16(layout.Serial);
                writer.U8((byte)layout.Flags);
                writer.Blob(layout.Table.Span);
                break;
            // Result and reason are written as cast, with no Defined check. The host layout path
            // is limited to MaxHostLayoutBytes.
            case KeyboardLayoutStateMessage layoutState:
                writer.U16(layoutState.Serial);
                writer.U8((byte)layoutState.Result);
                writer.U8((byte)layoutState.Reason);
                writer.String(layoutState.HostLayout);
                break;
            case PointerAbsMessage abs:
                writer.U8(abs.MonitorId);
                writer.U16(abs.X);
                writer.U16(abs.Y);
                break;
            // CheckedPhysicalMonitors has ensured 1 to 16 monitors with distinct ids, nonzero
            // sizes and a Selected id among them. Each entry is id, width, height and then the
            // name.
            case PhysicalMonitorsMessage monitors:
                writer.U32(monitors.Revision);
                writer.U8(monitors.Selected);
                writer.U8((byte)monitors.Monitors.Count);
                foreach (var monitor in monitors.Monitors)
                {
                    writer.U8(monitor.Id);
                    writer.U16(monitor.Width);
                    writer.U16(monitor.Height);
                    writer.String(monitor.Name);
                }
                break;
            // GetSize has required RequestId and Revision to be nonzero. The monitor id may be any
            // byte.
            case SelectMonitorMessage select:
                writer.U32(select.RequestId);
                writer.U32(select.Revision);
                writer.U8(select.MonitorId);
                break;
            // Selected and Monitor.Id are separate bytes, and neither side requires them to be
            // equal.
            case MonitorSelectedMessage selectedMessage:
                writer.U32(selectedMessage.RequestId);
                writer.U8((byte)selectedMessage.Status);
                writer.U8(selectedMessage.Selected);
                writer.U8(selectedMessage.Monitor.Id);
                writer.U16(selectedMessage.Monitor.Width);
                writer.U16(selectedMessage.Monitor.Height);
                writer.U32(selectedMessage.FirstFrameId);
                writer.U64(selectedMessage.InputEpoch);
                break;
            // The request id and the input epoch have both been checked nonzero in GetSize,
            // matching the MonitorReady arm of TryRead.
            case MonitorReadyMessage ready:
                writer.U32(ready.RequestId);
                writer.U64(ready.InputEpoch);
                break;
            // The epoch comes before the signed deltas. PointerRelMessage below carries the same
            // deltas with no epoch.
            case PointerRelEpochMessage rel:
                writer.U64(rel.Epoch);
                writer.I16(rel.Dx);
                writer.I16(rel.Dy);
                break;
            case PointerRelMessage rel:
                writer.I16(rel.Dx);
                writer.I16(rel.Dy);
                break;
            // The wire order is epoch, sequence, then prerequisite. GetSize has checked that the
            // first two are nonzero and that AfterButtonSequence is below Sequence.
            case PointerPositionMessage pointer:
                writer.U64(pointer.Epoch);
                writer.U64(pointer.Sequence);
                writer.U64(pointer.AfterButtonSequence);
                writer.U8(pointer.MonitorId);
                writer.U16(pointer.X);
                writer.U16(pointer.Y);
                break;
            // Defined throws on a button outside PointerButton, the same set ReadButton accepts.
            case ButtonMessage button:
                writer.U8(Defined(button.Button));
                writer.Bool(button.Down);
                break;
            case ButtonAtMessage button:
                writer.U64(button.Epoch);
                writer.U64(button.Sequence);
                // HasPosition is written, but monitor, X and Y follow it in every case, so the
                // payload stays a fixed 24 bytes.
                writer.Bool(button.HasPosition);
                writer.U8(button.MonitorId);
                writer.U16(button.X);
                writer.U16(button.Y);
                writer.U8(Defined(button.Button));
                writer.Bool(button.Down);
                break;
            case InputEpochMessage epoch:
                writer.U64(epoch.Epoch);
                break;
            // Delta is signed. The one-byte Horizontal flag that follows it selects the axis the
            // delta applies to.
            case WheelMessage wheel:
                writer.I16(wheel.Delta);
                writer.Bool(wheel.Horizontal);
                break;
            // The type byte is the whole message, as GetSize counted and TryRead reads.
            case SendSasMessage:
                break;
            case StartLinkMessage start:
                writer.U8((byte)start.Flags);
                break;
            case LinkStartedMessage linkStarted:
                writer.U32((uint)linkStarted.Features);
                break;
            // GetSize has required a nonzero tunnel id, a host of at most MaxNameBytes and a
            // parameter blob of at most 2048 bytes. The kind byte is written as cast.
            case TunnelOpenMessage open:
                writer.U16(open.TunnelId);
                writer.U8((byte)open.Kind);
                writer.String(open.Host);
                writer.U16(open.Port);
                writer.Blob(open.Parameters.Span);
                break;
            // Neither this case, GetSize nor ReadTunnelOpened tests the tunnel id, so zero passes
            // in both directions here, unlike open, close and window.
            case TunnelOpenedMessage opened:
                writer.U16(opened.TunnelId);
                writer.U8((byte)opened.Status);
                writer.String(opened.Text);
                writer.Blob(opened.Parameters.Span);
                break;
            case TunnelCloseMessage close:
                writer.U16(close.TunnelId);
                writer.U8((byte)close.Reason);
                writer.String(close.Text);
                break;
            // CheckedTunnelId and CheckedWindow have refused a zero id and a zero byte grant, the
            // values the reader also refuses.
            case TunnelWindowMessage window:
                writer.U16(window.TunnelId);
                writer.U32(window.Bytes);
                break;
            case SshAccessMessage access:
                writer.String(access.User);
                writer.String(access.PublicKey);
                break;
            // The password is a blob of up to 512 bytes, written exactly as given, with no text
            // encoding applied.
            case WindowsSignInMessage signInRequest:
                writer.String(signInRequest.User);
                writer.Blob(signInRequest.Password.Span);
                break;
            case SignInResultMessage signInResult:
                writer.U8((byte)signInResult.Status);
                writer.String(signInResult.Text);
                break;
            case SshKeyAttachMessage attach:
                writer.String(attach.PublicKey);
                break;
            case SshKeyDetachMessage detach:
                writer.String(detach.User);
                writer.String(detach.PublicKey);
                break;
            // A status byte, user, text, then a key blob of up to MaxParamsBytes: the order in
            // which the SshKeys arm of TryRead reads them.
            case SshKeysMessage keys:
                writer.U8((byte)keys.Status);
                writer.String(keys.User);
                writer.String(keys.Text);
                writer.Blob(keys.Keys.Span);
                break;
            case SshKeyListMessage list:
                writer.U8(list.Flags);
                break;
            case SshKeyListResultMessage listResult:
                writer.U8((byte)listResult.Status);
                writer.String(listResult.Text);
                writer.Blob(listResult.Entries.Span);
                break;
            case TrustListMessage trustList:
                writer.U8(trustList.Flags);
                break;
            // WindowsUser follows the trust name rule of at most 64 characters and MaxNameBytes
            // bytes. The entry blob may reach 16384 bytes, the largest blob after the pointer
            // shape.
            case TrustListResultMessage trustList:
                writer.U8((byte)trustList.Status);
                writer.String(trustList.Text);
                writer.String(trustList.WindowsUser);
                writer.U8((byte)trustList.UserFlags);
                writer.Blob(trustList.Entries.Span);
                break;
            // AccountKey and ClientKey each take 32 bytes once GetSize has checked their shape
            // through TrustListEntry. Scope is written as its byte.
            case TrustAddMessage trustAdd:
                writer.String(trustAdd.AccountKey);
                writer.String(trustAdd.WindowsUser);
                writer.U8((byte)trustAdd.Scope);
                writer.String(trustAdd.ClientKey);
                break;
            // For account scope, ClientKey is empty and costs only its two-byte count. For device
            // scope, it must be a valid 32-byte client key, mirroring the TrustRemove arm of
            // TryRead.
            case TrustRemoveMessage trustRemove:
                writer.String(trustRemove.AccountKey);
                writer.U8((byte)trustRemove.Scope);
                writer.String(trustRemove.ClientKey);
                break;
            case TrustResultMessage trustResult:
                writer.U8((byte)trustResult.Status);
                writer.String(trustResult.Text);
                writer.String(trustResult.Account);
                writer.U16(trustResult.Closed);
                writer.U16(trustResult.Keys);
                break;
            case DeviceOfferMessage offer:
                // GetSize does not test the kind, so it is refused here before any offer field is
                // written. ReadDeviceOffer refuses a zero kind byte.
                if (offer.Kind == DeviceKind.Unspecified)
                {
                    throw new ArgumentException("A device kind is not zero.", nameof(message));
                }

                writer.U8(offer.RedirectId);
                writer.U8((byte)offer.Kind);
                writer.U8((byte)offer.Flags);
                writer.String(offer.Name);
                writer.Blob(offer.Parameters.Span);
                break;
            case DeviceAnswerMessage answer:
                writer.U8(answer.RedirectId);
                // Defined throws on a status outside DeviceAnswerStatus, the same set
                // ReadDeviceAnswer accepts.
                writer.U8(Defined(answer.Status));
                writer.String(answer.Text);
                writer.Blob(answer.Parameters.Span);
                break;
            case DeviceCloseMessage close:
                writer.U8(close.RedirectId);
                writer.U8(Defined(close.Reason));
                // Detail is a DeviceFailureCode cut to 16 bits on writing. The reader casts any
                // 16-bit value back without a range test.
                writer.U16((ushort)close.Detail);
                writer.String(close.Text);
                break;
            case DeviceOccupantCloseMessage occupantClose:
                writer.U8(occupantClose.RedirectId);
                // The token is an opaque 32-bit value that both sides copy unchanged. The flags
                // byte follows it.
                writer.U32(occupantClose.Token);
                writer.U8((byte)occupantClose.Flags);
                break;
            case DeviceOccupantResultMessage occupantResult:
                writer.U8(occupantResult.RedirectId);
                writer.U32(occupantResult.Token);
                writer.U8((byte)occupantResult.Status);
                writer.U16((ushort)occupantResult.Detail);
                // The text is limited to MaxNameBytes by GetSize, matching
                // ReadDeviceOccupantResult.
                writer.String(occupantResult.Text);
                break;
            case DeviceDemandMessage demand:
                writer.U8(demand.RedirectId);
                writer.U8((byte)demand.Flags);
                writer.String(demand.Text);
                break;
            case PrintJobBeginMessage begin:
                // GetSize does not check the copy count, so the 1 to MaxCopies range is enforced
                // here before the job id is written, the same range ReadPrintJobBegin applies.
                if (begin.Copies is < 1 or > MaxCopies)
                {
                    throw new ArgumentException($"A print job has 1 to {MaxCopies} copies.", nameof(message));
                }

                // CheckedJobId throws on zero, the job id every print job reader refuses.
                writer.U32(CheckedJobId(begin.JobId));
                writer.U8(begin.PrinterId);
                writer.U8(Defined(begin.Format));
                writer.U8((byte)begin.Flags);
                writer.U16(begin.Copies);
                writer.String(begin.Title);
                // TotalLength is any 64-bit count; neither side bounds it.
                writer.U64(begin.TotalLength);
                writer.Blob(begin.Parameters.Span);
                break;
            case PrintJobEndMessage end:
                writer.U32(CheckedJobId(end.JobId));
                writer.U8(Defined(end.Status));
                writer.U64(end.TotalLength);
                // The SHA-256 digest is written raw: exactly 32 bytes with no length field, as
                // CheckedHashLength required. ReadPrintJobEnd reads it back with TryBytes(32).
                writer.Bytes(end.Sha256.Span);
                break;
            case PrintJobResultMessage result:
                writer.U32(CheckedJobId(result.JobId));
                writer.U8(Defined(result.Status));
                writer.String(result.Text);
                break;
            // GetSize has already thrown for any type it does not know, so this arm is reached
            // only by a type that GetSize sizes but that has no case here.
            default:
                throw new ArgumentException($"Unsupported session message {message.GetType().Name}.", nameof(message));
        }

        // Position equals the size GetSize returned whenever both methods agree on the layout.
        return writer.Position;
    }
    
    /// <summary>
    /// Encodes the message into a new array.
    /// </summary>
    public static byte[] ToArray(SessionMessage message)
    {
        // The array is exactly GetSize bytes long. Write then computes and validates the size a
        // second time.
        var buffer = new byte[GetSize(message)];
        // The returned count is not needed because it equals the array length.
        Write(message, buffer);
        return buffer;
    }
    
    /// <summary>
    /// A trust name must meet two limits: at most MaxNameBytes UTF-8 bytes and at most 64 UTF-16
    /// code units. CheckedTrustNameLength enforces the same pair on writing. A name of 64
    /// three-byte characters is 192 bytes and passes; 65 ASCII letters fail on the count.
    /// </summary>
    private static bool TryReadTrustName(ref SpanReader reader, out string name)
        => reader.TryString(MaxNameBytes, out name) && name.Length <= 64;
    
    /// <summary>
    /// Read with a 32-byte cap, then shape-checked by TrustListEntry.IsAccountKey.
    /// CheckedAccountKeyLength counts exactly 32 bytes on the writing side.
    /// </summary>
    private static bool TryReadAccountKey(ref SpanReader reader, out string key)
        => reader.TryString(32, out key) && TrustListEntry.IsAccountKey(key);

    private static bool TryReadTrustScope(ref SpanReader reader, out TrustScope scope)
    {
        var read = reader.TryU8(out var wire);
        // The cast happens before the read result is checked, so scope holds a value even when the
        // read failed; callers must rely only on the return value.
        scope = (TrustScope)wire;
        // Only Device and Account are accepted. Any other byte is refused even when the read
        // itself succeeded.
        return read && scope is TrustScope.Device or TrustScope.Account;
    }

    /// <summary>
    /// Returns the prefix of the text that fits the UTF-8 limit; an empty value stays empty.
    /// </summary>
    public static string LimitText(string text, int maxBytes = MaxNameBytes)
    {
        // A negative limit throws. Zero is allowed and cuts any non-empty text to empty.
        ArgumentOutOfRangeException.ThrowIfNegative(maxBytes);
        // Null becomes empty. Text already within the limit is returned as the same string
        // instance, with no copy.
        if (string.IsNullOrEmpty(text) || Encoding.UTF8.GetByteCount(text) <= maxBytes) { return text ?? string.Empty; }

        var bytes = 0;
        var chars = 0;

        // Walks whole Unicode scalar values, so a cut never falls inside a surrogate pair. A lone
        // surrogate enumerates as the replacement rune and counts three bytes, as GetByteCount
        // counts it.
        foreach (var rune in text.EnumerateRunes())
        {
            bytes += rune.Utf8SequenceLength;
            // Stops at the first rune that would pass the limit, so a later, shorter rune is never
            // pulled in. With maxBytes 3 and "aé€": a brings bytes to 1, é to 3, and € would make
            // 6, so the result is "aé".
            if (bytes > maxBytes) { break; }

            // chars counts UTF-16 units, one or two per rune, because the slice below indexes the
            // string, not its UTF-8 bytes.
            chars += rune.Utf16SequenceLength;
        }

        return text[..chars];
    }

    private static StartSessionMessage? ReadStartSession(ref SpanReader reader)
    {
        // Profile must be 0 or 1, while fps and bitrate accept any value. The monitor count is
        // checked for 1 to 16 before the array is allocated, so the allocation never exceeds 16
        // entries whatever the input says.
        if (!reader.TryU8(out var profile) ||
            profile > 1 ||
            !reader.TryU8(out var fps) ||
            !reader.TryU32(out var bitrate) ||
            !reader.TryU8(out var count) ||
            count is < 1 or > 16)
        {
            return null;
        }

        var monitors = new MonitorDescriptor[count];
        for (var i = 0; i < count; i++)
        {
            // Each monitor takes 16 bytes: id, width, height, refresh rate, signed X and Y, and
            // the primary flag. A short buffer fails partway through and refuses the whole
            // message.
            if (!reader.TryU8(out var id) ||
                !reader.TryU16(out var width) ||
                !reader.TryU16(out var height) ||
                !reader.TryU16(out var hz) ||
                !reader.TryI32(out var x) ||
                !reader.TryI32(out var y) ||
                !reader.TryBool(out var primary))
            {
                return null;
            }

            monitors[i] = new MonitorDescriptor(id, width, height, hz, x, y, primary);
        }

        // Mode is read only after every monitor. MonitorLayout.TryCreate then applies the layout
        // rules that the per-field reads do not, and a refusal there refuses the whole message.
        return reader.TryU8(out var mode) && Enum.IsDefined(typeof(SessionMode), (SessionMode)mode) &&
               MonitorLayout.TryCreate(monitors, out var layout)
            ? new StartSessionMessage((SessionProfile)profile, fps, bitrate, layout!, (SessionMode)mode)
            : null;
    }

    private static SessionStartedMessage? ReadSessionStarted(ref SpanReader reader)
    {
        // A count of 0 or above 16 is refused before allocating, the same range
        // StartedMonitorsError applies.
        if (!reader.TryU8(out var count) || count is < 1 or > 16)
        {
            return null;
        }

        var monitors = new StartedMonitor[count];
        for (var i = 0; i < count; i++)
        {
            // Each started monitor takes five bytes: id, width and height. Zero sizes and
            // duplicate ids are caught below, not during the read.
            if (!reader.TryU8(out var id) ||
                !reader.TryU16(out var width) ||
                !reader.TryU16(out var height))
            {
                return null;
            }

            monitors[i] = new StartedMonitor(id, width, height);
        }

        // StartedMonitorsError is the same test CheckedStartedMonitors applies on writing, so both
        // directions agree on count, nonzero sizes and distinct ids.
        return StartedMonitorsError(monitors) is null ? new SessionStartedMessage(monitors) : null;
    }

    private static MonitorScaleMessage? ReadMonitorScale(ref SpanReader reader)
    {
        // The count bounds the array at 16 entries before any scale is read.
        if (!reader.TryU8(out var count) || count is < 1 or > 16)
        {
            return null;
        }

        var monitors = new MonitorScale[count];
        for (var i = 0; i < count; i++)
        {
            if (!reader.TryU8(out var id) || !reader.TryU16(out var percent))
            {
                return null;
            }

            monitors[i] = new MonitorScale(id, percent);
        }

        // MonitorScale.Error is shared with CheckedScales. Any non-null text refuses the message
        // here and becomes the exception text on writing.
        return MonitorScale.Error(monitors) is null ? new MonitorScaleMessage(monitors) : null;
    }

    private static SessionStateMessage? ReadSessionState(ref SpanReader reader)
    {
        // The state and the reason must each be a defined enum value, and the text may take up to
        // MaxTextBytes, more than most other texts here.
        if (!reader.TryU8(out var state) ||
            !Enum.IsDefined(typeof(SessionStateKind), (SessionStateKind)state) ||
            !reader.TryU8(out var reason) ||
            !Enum.IsDefined(typeof(EndReason), (EndReason)reason) ||
            !reader.TryString(MaxTextBytes, out var text))
        {
            return null;
        }

        return new SessionStateMessage((SessionStateKind)state, (EndReason)reason, text);
    }

    private static ByeMessage? ReadBye(ref SpanReader reader)
    {
        // The reason byte must be defined before the text is read. The text limit is MaxTextBytes,
        // as CheckedTextLength uses for ByeMessage.
        return reader.TryU8(out var reason) && Enum.IsDefined(typeof(EndReason), (EndReason)reason) &&
               reader.TryString(MaxTextBytes, out var text)
            ? new ByeMessage((EndReason)reason, text)
            : null;
    }
    
    /// <summary>
    /// Known may hold only the three lock keys, and On may not claim a key that Known lacks. With
    /// Known of CapsLock and On of CapsLock and NumLock, the NumLock bit survives the mask and the
    /// pair is refused.
    /// </summary>
    private static bool ValidIndicators(LockKeys known, LockKeys on)
        => (known & ~(LockKeys.ScrollLock | LockKeys.NumLock | LockKeys.CapsLock)) == 0 && (on & ~known) == 0;

    private static KeyboardIndicatorsMessage? ReadKeyboardIndicators(ref SpanReader reader)
    {
        if (!reader.TryU8(out var known) ||
            !reader.TryU8(out var on) ||
            !ValidIndicators((LockKeys)known, (LockKeys)on))
        {
            return null;
        }

        return new KeyboardIndicatorsMessage((LockKeys)known, (LockKeys)on);
    }

    /// <summary>
    /// Three bytes: a 16-bit scan code and a flag byte. Writing a KeyMessage applies the same
    /// two-flag mask.
    /// </summary>
    private static KeyMessage? ReadKey(ref SpanReader reader)
    {
        // Unknown flags are refused.
        if (!reader.TryU16(out var scanCode) ||
            !reader.TryU8(out var flags) ||
            ((KeyFlags)flags & ~(KeyFlags.Extended | KeyFlags.Up)) != 0)
        {
            return null;
        }

        return new KeyMessage(scanCode, (KeyFlags)flags);
    }

    /// <summary>
    /// Two bytes: the button and a down flag, in the order in which writing a ButtonMessage lays
    /// them out.
    /// </summary>
    private static ButtonMessage? ReadButton(ref SpanReader reader)
    {
        // A button outside the defined set is a protocol violation.
        return reader.TryU8(out var button) && Enum.IsDefined(typeof(PointerButton), (PointerButton)button) &&
               reader.TryBool(out var down)
            ? new ButtonMessage((PointerButton)button, down)
            : null;
    }

    private static PointerPositionMessage? ReadPointerPosition(ref SpanReader reader)
    {
        // Epoch and sequence must be nonzero, and after must be lower than sequence. Sequence 5
        // with after 4 is accepted, after 5 is refused, and sequence 1 allows only after 0.
        if (!reader.TryU64(out var epoch) || epoch == 0 ||
            !reader.TryU64(out var sequence) || sequence == 0 ||
            !reader.TryU64(out var after) || after >= sequence ||
            !reader.TryU8(out var monitor) ||
            !reader.TryU16(out var x) ||
            !reader.TryU16(out var y))
        {
            return null;
        }

        // The constructor takes sequence first and epoch last, unlike the wire order of epoch,
        // sequence, then after.
        return new PointerPositionMessage(sequence, monitor, x, y, after, epoch);
    }

    private static ButtonAtMessage? ReadButtonAt(ref SpanReader reader)
    {
        // The rules match ReadPointerPosition apart from the prerequisite. The monitor and
        // coordinates are read whether or not hasPosition is set, because they are always on the
        // wire.
        if (!reader.TryU64(out var epoch) || epoch == 0 ||
            !reader.TryU64(out var sequence) || sequence == 0 ||
            !reader.TryBool(out var hasPosition) ||
            !reader.TryU8(out var monitor) ||
            !reader.TryU16(out var x) ||
            !reader.TryU16(out var y) ||
            !reader.TryU8(out var button) || !Enum.IsDefined(typeof(PointerButton), (PointerButton)button) ||
            !reader.TryBool(out var down))
        {
            return null;
        }

        // The constructor order differs from the wire order: sequence first, then position and
        // button, then hasPosition and epoch.
        return new ButtonAtMessage(sequence, monitor, x, y, (PointerButton)button, down, hasPosition, epoch);
    }

    /// <summary>
    /// The defaults of epoch 1 and afterButton 0 always pass, so a caller passing a single counter,
    /// such as MonitorReady or InputEpoch, gets only the nonzero test. The result 8 is one 64-bit
    /// field; PointerPosition adds 8 + 8 for its other two counters itself.
    /// </summary>
    private static int CheckedPointerSequence(ulong sequence, ulong epoch = 1,
        ulong afterButton = 0)
    {
        if (sequence == 0 || epoch == 0 || afterButton >= sequence)
        {
            // This exception names no parameter, unlike most other checks here.
            throw new ArgumentException(
                "The pointer epoch and sequence must be nonzero, and the button prerequisite must precede the position.");
        }

        return 8;
    }

    private static TunnelOpenMessage? ReadTunnelOpen(ref SpanReader reader)
    {
        // The tunnel id must be nonzero. The kind byte is cast without a range test, and the
        // parameter blob may take up to 2048 bytes.
        if (!reader.TryU16(out var tunnelId) || tunnelId == 0 ||
            !reader.TryU8(out var kind) ||
            !reader.TryString(MaxNameBytes, out var host) ||
            !reader.TryU16(out var port) ||
            !TryParameters(ref reader, 2048, out var parameters))
        {
            return null;
        }

        return new TunnelOpenMessage(tunnelId, (TunnelKind)kind, host, port, parameters);
    }

    private static TunnelOpenedMessage? ReadTunnelOpened(ref SpanReader reader)
    {
        // The tunnel id is read with no nonzero test and the status is cast as it stands. Only the
        // text and parameter limits are enforced.
        if (!reader.TryU16(out var tunnelId) ||
            !reader.TryU8(out var status) ||
            !reader.TryString(MaxNameBytes, out var text) ||
            !TryParameters(ref reader, 2048, out var parameters))
        {
            return null;
        }

        return new TunnelOpenedMessage(tunnelId, (TunnelOpenStatus)status, text, parameters);
    }

    private static TunnelCloseMessage? ReadTunnelClose(ref SpanReader reader)
    {
        // A zero tunnel id is refused, the same rule CheckedTunnelId applies on writing. The
        // reason is cast without a range test.
        if (!reader.TryU16(out var tunnelId) || tunnelId == 0 ||
            !reader.TryU8(out var reason) ||
            !reader.TryString(MaxNameBytes, out var text))
        {
            return null;
        }

        return new TunnelCloseMessage(tunnelId, (TunnelCloseReason)reason, text);
    }

    private static KeyboardLayoutMessage? ReadKeyboardLayout(ref SpanReader reader)
    {
        // The header is validated before the table is read, so a bad serial or flag stops reading
        // early. The table must be 1 to 1024 bytes, the bounds CheckedKeyboardLayoutLength also
        // applies.
        if (!reader.TryU16(out var serial) ||
            !reader.TryU8(out var wireFlags) ||
            !IsKeyboardLayoutHeaderValid(serial, (KeyboardLayoutFlags)wireFlags) ||
            !reader.TryBlob(1, KeyboardLayoutTable.MaxBytes, out var table))
        {
            return null;
        }

        // ToArray copies the table out of the input buffer, so the message does not depend on that
        // buffer after TryRead returns.
        return new KeyboardLayoutMessage(serial, (KeyboardLayoutFlags)wireFlags, table.ToArray());
    }

    private static KeyboardLayoutStateMessage? ReadKeyboardLayoutState(ref SpanReader reader)
    {
        // Result and reason are cast without range tests. Only the host layout path is bounded, at
        // MaxHostLayoutBytes.
        if (!reader.TryU16(out var serial) ||
            !reader.TryU8(out var result) ||
            !reader.TryU8(out var reason) ||
            !reader.TryString(MaxHostLayoutBytes, out var hostLayout))
        {
            return null;
        }

        return new KeyboardLayoutStateMessage(serial, (KeyboardLayoutResult)result, (KeyboardLayoutReason)reason,
            hostLayout);
    }

    /// <summary>
    /// Serial 0 is refused, and Select is the only flag allowed. Both ReadKeyboardLayout
    /// and CheckedKeyboardLayoutLength call this.
    /// </summary>
    private static bool IsKeyboardLayoutHeaderValid(ushort serial, KeyboardLayoutFlags flags)
        => serial != 0 && (flags & ~(KeyboardLayoutFlags.Select)) == 0;

    /// <summary>
    /// The redirect id and flags accept any byte. The name is capped at MaxNameBytes and the
    /// parameters at MaxParamsBytes, the layout that MaxDeviceMessageSize adds up: 4360 bytes with
    /// the type byte.
    /// </summary>
    private static DeviceOfferMessage? ReadDeviceOffer(ref SpanReader reader)
    {
        // A zeroed kind is a violation.
        if (!reader.TryU8(out var childId) ||
            !reader.TryU8(out var kind) || kind == 0 ||
            !reader.TryU8(out var flags) ||
            !reader.TryString(MaxNameBytes, out var name) ||
            !TryParameters(ref reader, MaxParamsBytes, out var parameters))
        {
            return null;
        }

        return new DeviceOfferMessage(childId, (DeviceKind)kind, (DeviceOfferFlags)flags, name, parameters);
    }

    /// <summary>
    /// Reads the redirect id, a defined status, text of at most MaxNameBytes, and a parameter blob
    /// of at most MaxParamsBytes.
    /// </summary>
    private static DeviceAnswerMessage? ReadDeviceAnswer(ref SpanReader reader)
    {
        // A decision outside the defined set is a violation, not a refusal.
        if (!reader.TryU8(out var childId) ||
            !reader.TryU8(out var status) || !Enum.IsDefined(typeof(DeviceAnswerStatus), (DeviceAnswerStatus)status) ||
            !reader.TryString(MaxNameBytes, out var text) ||
            !TryParameters(ref reader, MaxParamsBytes, out var parameters))
        {
            return null;
        }

        return new DeviceAnswerMessage(childId, (DeviceAnswerStatus)status, text, parameters);
    }

    /// <summary>
    /// Writing applies Defined to the reason, so both sides accept the same set. The detail is any
    /// 16-bit code.
    /// </summary>
    private static DeviceCloseMessage? ReadDeviceClose(ref SpanReader reader)
    {
        // A reason outside the defined set is a violation, not a sent reason.
        if (!reader.TryU8(out var childId) ||
            !reader.TryU8(out var reason) || !Enum.IsDefined(typeof(DeviceCloseReason), (DeviceCloseReason)reason) ||
            !reader.TryU16(out var detail) ||
            !reader.TryString(MaxNameBytes, out var text))
        {
            return null;
        }

        return new DeviceCloseMessage(childId, (DeviceCloseReason)reason, (DeviceFailureCode)detail, text);
    }

    private static DeviceOccupantCloseMessage? ReadDeviceOccupantClose(ref SpanReader reader)
    {
        // Six payload bytes: redirect id, a 32-bit token and a flags byte, none of them
        // range-checked.
        if (!reader.TryU8(out var childId) ||
            !reader.TryU32(out var token) ||
            !reader.TryU8(out var flags))
        {
            return null;
        }

        return new DeviceOccupantCloseMessage(childId, token, (DeviceOccupantCloseFlags)flags);
    }

    private static DeviceOccupantResultMessage? ReadDeviceOccupantResult(ref SpanReader reader)
    {
        // The status and the detail are cast without range tests. The text is capped at
        // MaxNameBytes.
        if (!reader.TryU8(out var childId) ||
            !reader.TryU32(out var token) ||
            !reader.TryU8(out var status) ||
            !reader.TryU16(out var detail) ||
            !reader.TryString(MaxNameBytes, out var text))
        {
            return null;
        }

        return new DeviceOccupantResultMessage(childId, token, (DeviceOccupantCloseStatus)status,
            (DeviceFailureCode)detail, text);
    }

    private static DeviceDemandMessage? ReadDeviceDemand(ref SpanReader reader)
    {
        // The flags byte is cast as it stands. Only the text length is checked.
        if (!reader.TryU8(out var childId) ||
            !reader.TryU8(out var flags) ||
            !reader.TryString(MaxNameBytes, out var text))
        {
            return null;
        }

        return new DeviceDemandMessage(childId, (DeviceDemandFlags)flags, text);
    }

    private static PrintJobBeginMessage? ReadPrintJobBegin(ref SpanReader reader)
    {
        // The job id must be nonzero and the format defined. Copies must lie in 1 to MaxCopies, so
        // 0 and 10000 are both refused. The printer id, flags and total length accept any value.
        if (!reader.TryU32(out var jobId) || jobId == 0 ||
            !reader.TryU8(out var printerId) ||
            !reader.TryU8(out var format) || !Enum.IsDefined(typeof(PrintJobFormat), (PrintJobFormat)format) ||
            !reader.TryU8(out var flags) ||
            !reader.TryU16(out var copies) || copies is < 1 or > MaxCopies ||
            !reader.TryString(MaxNameBytes, out var title) ||
            !reader.TryU64(out var totalLength) ||
            !TryParameters(ref reader, MaxPrintJobParamsBytes, out var parameters))
        {
            return null;
        }

        return new PrintJobBeginMessage(jobId, printerId, (PrintJobFormat)format, (PrintJobFlags)flags, copies,
            title, totalLength, parameters);
    }

    private static PrintJobEndMessage? ReadPrintJobEnd(ref SpanReader reader)
    {
        // The digest is read with TryBytes, a fixed 32 bytes with no length field, which pairs
        // with writer.Bytes on the writing side.
        if (!reader.TryU32(out var jobId) || jobId == 0 ||
            !reader.TryU8(out var status) || !Enum.IsDefined(typeof(PrintJobEndStatus), (PrintJobEndStatus)status) ||
            !reader.TryU64(out var totalLength) ||
            !reader.TryBytes(32, out var sha256))
        {
            return null;
        }

        return new PrintJobEndMessage(jobId, (PrintJobEndStatus)status, totalLength, sha256.ToArray());
    }

    private static PrintJobResultMessage? ReadPrintJobResult(ref SpanReader reader)
    {
        // The job id must be nonzero and the status must be defined, the same rules CheckedJobId
        // and Defined apply when writing a PrintJobResultMessage.
        if (!reader.TryU32(out var jobId) || jobId == 0 ||
            !reader.TryU8(out var status) ||
            !Enum.IsDefined(typeof(PrintJobResultStatus), (PrintJobResultStatus)status) ||
            !reader.TryString(MaxNameBytes, out var text))
        {
            return null;
        }

        return new PrintJobResultMessage(jobId, (PrintJobResultStatus)status, text);
    }

    private static LinkReportMessage? ReadLinkReport(ref SpanReader reader)
    {
        // Nine counters in wire order, 22 bytes in total. Any value is accepted, so relations
        // between them, such as received against expected chunks, are not checked here.
        if (!reader.TryU16(out var periodMs) ||
            !reader.TryU32(out var chunksExpected) || !reader.TryU32(out var chunksReceived) ||
            !reader.TryU16(out var framesDamaged) || !reader.TryU16(out var framesRepaired) ||
            !reader.TryU16(out var roundTripMs) ||
            !reader.TryU16(out var delayFloorMs) || !reader.TryU16(out var delayMs) || !reader.TryU16(out var delayPeakMs))
        {
            return null;
        }

        return new LinkReportMessage(periodMs, chunksExpected, chunksReceived, framesDamaged, framesRepaired,
            roundTripMs, delayFloorMs, delayMs, delayPeakMs);
    }

    private static PointerShapeMessage? ReadPointerShape(ref SpanReader reader)
    {
        // The pixel blob may be empty or up to 49152 bytes. PointerShapeMessage.SizesAgree then
        // checks the kind, sizes, hotspot, pitch and pixel count against each other.
        if (!reader.TryU8(out var kind) ||
            !reader.TryU16(out var width) || !reader.TryU16(out var height) ||
            !reader.TryU16(out var hotX) || !reader.TryU16(out var hotY) ||
            !reader.TryU16(out var pitch) ||
            !reader.TryBlob(0, 49152, out var pixels) ||
            !PointerShapeMessage.SizesAgree((PointerShapeKind)kind, width, height, hotX, hotY, pitch, pixels.Length))
        {
            return null;
        }

        return new PointerShapeMessage((PointerShapeKind)kind, width, height, hotX, hotY, pitch,
            pixels.ToArray());
    }

    /// <summary>
    /// Returns only the pixel count. GetSize adds the kind byte, five 16-bit fields and the
    /// two-byte blob count around it.
    /// </summary>
    private static int CheckedShape(PointerShapeMessage message)
    {
        if (!message.IsWellFormed)
        {
            throw new ArgumentException(
                "The sizes of the pointer shape do not agree with each other or exceed the limits.", nameof(message));
        }

        return message.Pixels.Length;
    }

    private static bool TryParameters(ref SpanReader reader, int maxBytes, out ReadOnlyMemory<byte> parameters)
    {
        parameters = default;
        // On failure, parameters stays default and the caller's && chain stops reading further
        // fields.
        if (!reader.TryBlob(0, maxBytes, out var value))
        {
            return false;
        }

        // ToArray copies the bytes out of the input buffer, so the message stays valid after the
        // caller reuses that buffer.
        parameters = value.ToArray();
        return true;
    }

    /// <summary>
    /// A null layout throws. The layout's own rules were applied when MonitorLayout was created, so
    /// GetSize only multiplies its Count by 16.
    /// </summary>
    private static MonitorLayout CheckedLayout(StartSessionMessage message)
        => message.Layout ?? throw new ArgumentException("The layout is missing.", nameof(message));

    private static IReadOnlyList<MonitorScale> CheckedScales(MonitorScaleMessage message)
    {
        // The same test ReadMonitorScale uses. On success the list itself is returned so GetSize
        // can count three bytes per entry.
        var error = MonitorScale.Error(message.Monitors);
        return error is null ? message.Monitors : throw new ArgumentException(error, nameof(message));
    }

    private static IReadOnlyList<StartedMonitor> CheckedStartedMonitors(SessionStartedMessage message)
    {
        // A null list is reported as missing before StartedMonitorsError, which would otherwise
        // dereference it.
        var error = message.Monitors is null ? "The monitor list is missing." : StartedMonitorsError(message.Monitors);
        return error is null ? message.Monitors! : throw new ArgumentException(error, nameof(message));
    }

    /// <summary>
    /// Returns the first problem found, or null: a count outside 1 to 16, a zero width or height,
    /// or an id already seen. The inner loop compares only with earlier entries, so ids 2, 5, 2
    /// fail at the third monitor.
    /// </summary>
    private static string? StartedMonitorsError(IReadOnlyList<StartedMonitor> monitors)
    {
        if (monitors.Count is < 1 or > 16)
        {
            return $"A session has 1 to {16} monitors.";
        }

        for (var i = 0; i < monitors.Count; i++)
        {
            if (monitors[i].Width == 0 || monitors[i].Height == 0)
            {
                return "Monitor width and height must be non-zero.";
            }

            for (var j = 0; j < i; j++)
            {
                if (monitors[j].Id == monitors[i].Id)
                {
                    return "Monitor ids must be distinct.";
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the five bytes of an id and two 16-bit sizes. Zero sizes throw, matching the
    /// readers' refusal.
    /// </summary>
    private static int CheckedPictureSize(StartedMonitor monitor, string parameter)
        => monitor.Width == 0 || monitor.Height == 0
            ? throw new ArgumentException("Monitor width and height must be non-zero.", parameter)
            : 1 + 2 + 2;

    /// <summary>
    /// Returns the UTF-8 byte count, which is the content GetSize adds after a string's two-byte
    /// count. The exception names "message", the public parameter, rather than text.
    /// </summary>
    private static int CheckedTextLength(string text, int maxBytes = MaxTextBytes)
    {
        ArgumentNullException.ThrowIfNull(text);

        var bytes = Encoding.UTF8.GetByteCount(text);
        if (bytes > maxBytes)
        {
            throw new ArgumentException($"Text is limited to {maxBytes} UTF-8 bytes.", "message");
        }

        return bytes;
    }

    private static int CheckedTrustNameLength(string name)
    {
        ArgumentNullException.ThrowIfNull(name);
        // Counts UTF-16 code units, as TryReadTrustName does, before the byte limit is applied.
        if (name.Length > 64)
        {
            throw new ArgumentException("A trust name is limited to 64 characters.",
                "message");
        }

        return CheckedTextLength(name, MaxNameBytes);
    }

    /// <summary>
    /// Returns 32 without counting, so it relies on IsAccountKey admitting only keys of that size.
    /// The reader caps the same field at 32 bytes.
    /// </summary>
    private static int CheckedAccountKeyLength(string key)
        => TrustListEntry.IsAccountKey(key)
            ? 32
            : throw new ArgumentException("An account key must be 32 lowercase hexadecimal characters.",
                "message");

    /// <summary>
    /// When removing with account scope, only an empty key is accepted and costs 0 bytes. Every
    /// other use of Device or Account needs a valid client key of 32 bytes, and any other scope
    /// throws.
    /// </summary>
    private static int CheckedTrustClientKeyLength(TrustScope scope, string key, bool removing)
        => scope switch
        {
            TrustScope.Account when removing => key == string.Empty
                ? 0
                : throw new ArgumentException("Removing trust for an account takes an empty client key.", "message"),
            TrustScope.Device or TrustScope.Account => TrustListEntry.IsClientKey(key)
                ? 32
                : throw new ArgumentException("A client key must be 32 hexadecimal characters.", "message"),
            _ => throw new ArgumentException("The scope of trust must be device or account.", "message")
        };

    private static int CheckedParametersLength(ReadOnlyMemory<byte> parameters, int maxBytes)
    {
        // Returns the byte length itself, with no encoding, so an empty block costs 0 bytes plus
        // its two-byte count.
        return parameters.Length > maxBytes
            ? throw new ArgumentException($"A parameter block is limited to {maxBytes} bytes.", "message")
            : parameters.Length;
    }

    private static int CheckedTokenLength(ReadOnlyMemory<byte> token)
    {
        // The same 32-byte cap the SessionMoved arm of TryRead applies through TryParameters.
        return token.Length > 32
            ? throw new ArgumentException("The token of a session that moves is limited to 32 bytes.",
                "message")
            : token.Length;
    }
    
    private static int CheckedKeyboardLayoutLength(KeyboardLayoutMessage message)
    {
        // An empty table is refused here because the reader requires at least one byte.
        if (!IsKeyboardLayoutHeaderValid(message.Serial, message.Flags) || message.Table.IsEmpty)
        {
            throw new ArgumentException("Invalid keyboard layout serial, flags or empty table.", nameof(message));
        }

        return CheckedParametersLength(message.Table, KeyboardLayoutTable.MaxBytes);
    }

    private static int CheckedHashLength(ReadOnlyMemory<byte> hash)
    {
        // The digest must be exactly 32 bytes. Any other length, shorter or longer, throws,
        // because the reader expects a fixed-size field with no length.
        return hash.Length != 32
            ? throw new ArgumentException("The hash of a print job is 32 bytes.", "message")
            : hash.Length;
    }
    
    private static uint CheckedJobId(uint jobId)
    {
        // Zero throws; any other id is returned unchanged so Write can pass it straight to the
        // writer.
        return jobId == 0 ? throw new ArgumentException("A print job id is not zero.", "message") : jobId;
    }

    private static int CheckedTunnelId(ushort tunnelId)
    {
        // Returns 2, the size of the 16-bit id, once zero is ruled out.
        return tunnelId == 0 ? throw new ArgumentException("A tunnel id is not zero.", "message") : 2;
    }

    private static int CheckedWindow(uint bytes)
    {
        // Returns 4, the size of the 32-bit grant, once zero is ruled out.
        return bytes == 0 ? throw new ArgumentException("A tunnel window is not zero.", "message") : 4;
    }

    private static byte Defined<TEnum>(TEnum value)
        where TEnum : struct, Enum
    {
        // Only named members pass. A combination of flag values is refused when it is not itself a
        // named member.
        if (!Enum.IsDefined(value))
        {
            throw new ArgumentException($"Unknown {typeof(TEnum).Name} value.", "message");
        }

        // Convert.ToByte narrows the underlying value, so a defined member above 255 would throw
        // OverflowException rather than wrap.
        return Convert.ToByte(value);
    }

    private static bool DiagnosticPair(ref SpanReader reader, out Guid pairId)
    {
        pairId = default;

        // Sixteen raw bytes with no length field; a short buffer fails here.
        if (!reader.TryBytes(16, out var wire))
        {
            return false;
        }

        pairId = new Guid(wire);
        // The all-zero Guid is refused, the same rule CheckedDiagnostic applies on writing.
        return pairId != Guid.Empty;
    }

    private static SessionMessage? ReadDiagnosticStart(ref SpanReader reader)
    {
        // seconds is a byte, so <= 0 means exactly 0, and only durations of 1 to 30 pass. The
        // origin is read unsigned and refused above long.MaxValue, so the cast to long below is
        // never negative.
        if (!DiagnosticPair(ref reader, out var pairId) ||
            !reader.TryU8(out var phase) || !Enum.IsDefined(typeof(DiagnosticStartPhase), (DiagnosticStartPhase)phase) ||
            !reader.TryU8(out var seconds) || seconds is <= 0 or > 30 ||
            !reader.TryU64(out var origin) || origin > long.MaxValue)
        {
            return null;
        }

        return new DiagnosticStartMessage(pairId, (DiagnosticStartPhase)phase, seconds, (long)origin);
    }

    private static SessionMessage? ReadDiagnosticState(ref SpanReader reader)
    {
        // Both origins must fit a non-negative long, and both the state and the reason must be
        // defined, matching the checks in CheckedDiagnostic.
        if (!DiagnosticPair(ref reader, out var pairId) ||
            !reader.TryU8(out var state) ||
            !Enum.IsDefined(typeof(DiagnosticRecordingState), (DiagnosticRecordingState)state) ||
            !reader.TryU64(out var clientOrigin) || clientOrigin > long.MaxValue ||
            !reader.TryU64(out var hostOrigin) || hostOrigin > long.MaxValue ||
            !reader.TryU8(out var reason) || !Enum.IsDefined(typeof(DiagnosticStopReason), (DiagnosticStopReason)reason))
        {
            return null;
        }

        return new DiagnosticStateMessage(pairId, (DiagnosticRecordingState)state, (long)clientOrigin,
            (long)hostOrigin, (DiagnosticStopReason)reason);
    }

    private static SessionMessage? ReadDiagnosticStop(ref SpanReader reader)
    {
        // A stop carries only the pair id and a defined reason, 17 payload bytes.
        if (!DiagnosticPair(ref reader, out var pairId) ||
            !reader.TryU8(out var reason) || !Enum.IsDefined(typeof(DiagnosticStopReason), (DiagnosticStopReason)reason))
        {
            return null;
        }

        return new DiagnosticStopMessage(pairId, (DiagnosticStopReason)reason);
    }

    private static int CheckedDiagnostic(SessionMessage message)
    {
        // Mirrors the three diagnostic readers field by field, so a message written after this
        // test is one those readers accept.
        var valid = message switch
        {
            DiagnosticStartMessage start => start.PairId != Guid.Empty &&
                                            Enum.IsDefined(typeof(DiagnosticStartPhase), start.Phase) &&
                                            start.DurationSeconds is > 0 and <= 30 &&
                                            start.ClientOriginMicros >= 0,
            DiagnosticStateMessage state => state.PairId != Guid.Empty &&
                                            Enum.IsDefined(typeof(DiagnosticRecordingState), state.State) &&
                                            Enum.IsDefined(typeof(DiagnosticStopReason), state.Reason) &&
                                            state.ClientOriginMicros >= 0 && state.HostOriginMicros >= 0,
            DiagnosticStopMessage stop => stop.PairId != Guid.Empty &&
                                          Enum.IsDefined(typeof(DiagnosticStopReason), stop.Reason),
            _ => false
        };

        if (!valid)
        {
            throw new ArgumentException("Invalid diagnostic recording message.", nameof(message));
        }

        // Sizes: start 16 + 1 + 1 + 8 = 26, state 16 + 1 + 8 + 8 + 1 = 34, and stop 16 + 1 = 17.
        // The default arm cannot return, because the validity test has already thrown.
        return message switch
        {
            DiagnosticStartMessage => 16 + 1 + 1 + 8,
            DiagnosticStateMessage => 16 + 1 + 8 + 8 + 1,
            DiagnosticStopMessage => 16 + 1,
            _ => 0
        };
    }
    
    private static int CheckedSelectionRequest(uint value)
        => value == 0 ? throw new ArgumentException("A selection request has a nonzero id.") : 4;

    private static int CheckedSelectionRevision(uint value)
        => value == 0 ? throw new ArgumentException("A monitor catalogue has a nonzero revision.") : 4;

    private static int CheckedPhysicalMonitors(PhysicalMonitorsMessage message)
    {
        // The returned size is discarded. The call is made for its zero check.
        CheckedSelectionRevision(message.Revision);
        // The same rules ReadPhysicalMonitors applies: 1 to 16 monitors, distinct ids, Selected
        // among them, and nonzero sizes.
        if (message.Monitors is not { Count: >= 1 and <= 16 } ||
            message.Monitors.Select(m => m.Id).Distinct().Count() != message.Monitors.Count ||
            !message.Monitors.Any(m => m.Id == message.Selected) ||
            message.Monitors.Any(m => m.Width == 0 || m.Height == 0))
        {
            throw new ArgumentException("Invalid physical monitor catalogue.");
        }

        // Six header bytes plus, per monitor, id, width, height, the two-byte name count and the
        // name. Two monitors named "A" and "BC" give 6 + 8 + 9 = 23 bytes.
        return 4 + 1 + 1 + message.Monitors.Sum(m => 1 + 2 + 2 + 2 + CheckedTextLength(m.Name, MaxNameBytes));
    }

    private static int CheckedMonitorSelected(MonitorSelectedMessage message)
    {
        CheckedSelectionRequest(message.RequestId);
        // The returned size is discarded. The call refuses a zero width or height.
        CheckedPictureSize(message.Monitor, "message");
        // Status must be defined and the epoch nonzero. The payload is a fixed 23 bytes.
        return !Enum.IsDefined(message.Status) || message.InputEpoch == 0
            ? throw new ArgumentException("Invalid monitor selection result.")
            : 4 + 1 + 1 + 1 + 2 + 2 + 4 + 8;
    }

    private static PhysicalMonitorsMessage? ReadPhysicalMonitors(ref SpanReader reader)
    {
        // The revision must be nonzero and the count must lie in 1 to 16 before the array is
        // allocated. The selected id is checked only after every monitor is read.
        if (!reader.TryU32(out var revision) ||
            revision == 0 ||
            !reader.TryU8(out var selected) ||
            !reader.TryU8(out var count) ||
            count is < 1 or > 16)
        {
            return null;
        }

        var monitors = new SessionMonitor[count];
        for (var i = 0; i < count; i++)
        {
            // Each monitor needs nonzero sizes and a name within MaxNameBytes. Take(i) compares
            // its id only with monitors already filled, so a repeated id refuses the message.
            if (!reader.TryU8(out var id) ||
                !reader.TryU16(out var width) || width == 0 ||
                !reader.TryU16(out var height) || height == 0 ||
                !reader.TryString(MaxNameBytes, out var name) ||
                monitors.Take(i).Any(m => m.Id == id))
            {
                return null;
            }

            monitors[i] = new SessionMonitor(id, name, width, height);
        }

        // The selected id must name one of the listed monitors, as CheckedPhysicalMonitors demands
        // on writing.
        return monitors.Any(m => m.Id == selected)
            ? new PhysicalMonitorsMessage(revision, selected, monitors)
            : null;
    }

    private static MonitorSelectedMessage? ReadMonitorSelected(ref SpanReader reader)
    {
        // The request id and epoch must be nonzero, the status defined, and the picture sizes
        // nonzero. The selected byte and the monitor id are read separately with no test that they
        // match.
        if (!reader.TryU32(out var requestId) ||
            requestId == 0 ||
            !reader.TryU8(out var status) ||
            !Enum.IsDefined(typeof(MonitorSelectionStatus), (MonitorSelectionStatus)status) ||
            !reader.TryU8(out var selected) ||
            !reader.TryU8(out var monitorId) ||
            !reader.TryU16(out var width) || width == 0 ||
            !reader.TryU16(out var height) || height == 0 ||
            !reader.TryU32(out var firstFrameId) ||
            !reader.TryU64(out var epoch) || epoch == 0)
        {
            return null;
        }

        return new MonitorSelectedMessage(requestId, (MonitorSelectionStatus)status, selected,
            new StartedMonitor(monitorId, width, height), firstFrameId, epoch);
    }
}
