/*
 * Round-trips one message of each of several kinds through SessionMessageCodec. For each, it
 * checks the size, the leading type byte, equality after reading and after Copy, and that
 * truncated or padded input is refused. Hand-made byte arrays show that unknown types and flags
 * are refused, and that writing throws for values reading would refuse. MonitorLayout applies its
 * pane rules in both TryCreate and the constructor, and AwaitsFrame holds only for changed or
 * restored selections.
 */
using Galnevia.Protocol.Session;

namespace Galnevia.Tests.Protocol;

/// <summary>The session message codec: what one side writes the other reads back, and nothing else.</summary>
public class SessionMessageCodecTests
{
    /// <summary>
    /// The second pane sits at x 1920 and y -200 and is not primary, so signed offsets and the
    /// primary flag are both exercised.
    /// </summary>
    static MonitorLayout TwoMonitors() => new([
        new MonitorDescriptor(0, 1920, 1080, 60, 0, 0, true),
        new MonitorDescriptor(1, 1280, 720, 144, 1920, -200, false)]);

    /// <summary>
    /// Covers messages with enum flags, strings, byte payloads, a ready-made arrow shape and a
    /// message with no fields.
    /// </summary>
    public static TheoryData<SessionMessage> Messages => new()
    {
        new StartSessionMessage(SessionProfile.Game, 60, 20_000, TwoMonitors(), SessionMode.Open),
        new KeyMessage(0x1D, KeyFlags.Extended | KeyFlags.Up),
        new KeyboardLayoutMessage(7, KeyboardLayoutFlags.Select, new byte[] { 1, 2, 3 }),
        new PointerShapeMessage(PointerShapeKind.Monochrome, 8, 16, 1, 2, 1, new byte[16]),
        PointerShapeMessage.Arrow,
        new MonitorSelectedMessage(5, MonitorSelectionStatus.Restored, 1, new StartedMonitor(1, 1280, 720), 9, 3),
        new DeviceOfferMessage(2, DeviceKind.Printer, DeviceOfferFlags.OnDemand, "Printer é", new byte[] { 9, 8 }),
        new ByeMessage(EndReason.ClientRequested, "bye"),
        new SendSasMessage(),
    };

    [Theory]
    [MemberData(nameof(Messages))]
    public void AMessageReadsBackAsWritten_AndATruncatedOrPaddedOneIsRefused(SessionMessage message)
    {
        var bytes = SessionMessageCodec.ToArray(message);

        Assert.Equal(SessionMessageCodec.GetSize(message), bytes.Length);
        Assert.Equal((byte)message.Type, bytes[0]);
        Assert.True(SessionMessageCodec.TryRead(bytes, out var read));
        Assert.Equal(message, read);
        // Copy of the parsed message must also equal the original.
        Assert.Equal(message, read.Copy());

        // A one-byte message has nothing to cut off.
        if (bytes.Length > 1)
        {
            Assert.False(SessionMessageCodec.TryRead(bytes.AsSpan(0, bytes.Length - 1), out _));
        }
        Assert.False(SessionMessageCodec.TryRead([.. bytes, 0], out _));
    }

    [Theory]
    [InlineData(new byte[0])]
    [InlineData(new byte[] { 0 })]
    [InlineData(new byte[] { 79, 0 })]
    [InlineData(new byte[] { (byte)SessionMessageType.RemapSession })]
    [InlineData(new byte[] { (byte)SessionMessageType.Key, 0x1D, 0, 0x04 })]
    [InlineData(new byte[] { (byte)SessionMessageType.KeyboardLayout, 1, 0, 0x02, 1, 0, 9 })]
    public void UnknownTypesAndUnknownFlagsAreRefused(byte[] bytes)
    {
        Assert.False(SessionMessageCodec.TryRead(bytes, out var message));
        Assert.Null(message);
    }

    [Fact]
    public void WritingRefusesWhatReadingWouldRefuse()
    {
        // Each write throws ArgumentException instead of producing bytes TryRead would refuse: an
        // unknown key flag, an Unspecified device kind and a default remap value.
        Assert.Throws<ArgumentException>(() => SessionMessageCodec.ToArray(new KeyMessage(1, (KeyFlags)0x04)));
        Assert.Throws<ArgumentException>(() => SessionMessageCodec.ToArray(
            new DeviceOfferMessage(1, DeviceKind.Unspecified, DeviceOfferFlags.None, "x", ReadOnlyMemory<byte>.Empty)));
        Assert.Throws<ArgumentException>(() => SessionMessageCodec.ToArray(new RemapSessionMessage(default)));
    }

    /// <summary>
    /// Panes are 800 by 600 at 60 Hz, placed left to right by id at x = id * 800.
    /// </summary>
    static MonitorDescriptor Pane(byte id, bool primary, ushort width = 800) => new(id, width, 600, 60, id * 800, 0, primary);

    /// <summary>
    /// In order: no panes, 17 panes, a zero-width pane, a duplicate id, two primaries and no
    /// primary.
    /// </summary>
    public static TheoryData<MonitorDescriptor[]> BrokenLayouts => new()
    {
        Array.Empty<MonitorDescriptor>(),
        Enumerable.Range(0, 17).Select(i => Pane((byte)i, i == 0)).ToArray(),
        new[] { Pane(0, true, width: 0) },
        new[] { Pane(0, true), Pane(0, false) },
        new[] { Pane(0, true), Pane(1, true) },
        new[] { Pane(0, false) },
    };

    [Theory]
    [MemberData(nameof(BrokenLayouts))]
    public void ALayoutHasOneTo16SizedPanesWithDistinctIdsAndOnePrimary(MonitorDescriptor[] panes)
    {
        Assert.False(MonitorLayout.TryCreate(panes, out _));
        Assert.Throws<ArgumentException>(() => new MonitorLayout(panes));
        // Sixteen panes with the primary at id 3 are accepted, which marks the upper bound as
        // allowed.
        Assert.True(MonitorLayout.TryCreate(Enumerable.Range(0, 16).Select(i => Pane((byte)i, i == 3)), out _));
    }

    [Fact]
    public void AStartSessionWhoseLayoutBreaksTheRulesIsRefused()
    {
        var bytes = SessionMessageCodec.ToArray(new StartSessionMessage(SessionProfile.Work, 30, 5000, TwoMonitors()));
        // The second pane's primary byte sits just before the mode byte.
        bytes[^2] = 1;

        // Both panes now claim to be primary, so reading fails even though the length and every
        // other field are unchanged.
        Assert.False(SessionMessageCodec.TryRead(bytes, out _));
    }

    [Theory]
    [InlineData(MonitorSelectionStatus.Changed, true)]
    [InlineData(MonitorSelectionStatus.Restored, true)]
    [InlineData(MonitorSelectionStatus.Unchanged, false)]
    [InlineData(MonitorSelectionStatus.Refused, false)]
    public void OnlyASwitchOrARestoreAwaitsFrames(MonitorSelectionStatus status, bool awaits)
    {
        // Only Changed and Restored report AwaitsFrame; Unchanged and Refused do not.
        Assert.Equal(awaits, new MonitorSelectedMessage(1, status, 0, new StartedMonitor(0, 10, 10), 1, 1).AwaitsFrame);
    }
}
