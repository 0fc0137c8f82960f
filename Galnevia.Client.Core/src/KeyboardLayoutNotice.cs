using Galnevia.Protocol.Session;

namespace Galnevia.Client.Core;

/// <summary>What the client currently knows about keyboard layout setup. No notice means nothing to say.</summary>
public sealed record KeyboardLayoutNotice(
    string LayoutName,
    KeyboardLayoutResult? Result,
    KeyboardLayoutReason Reason,
    string HostLayout);
