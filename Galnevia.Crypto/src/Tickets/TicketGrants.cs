/*
 * Defines TicketGrants, a set of bit flags combined with bitwise OR.
 */
using System;

namespace Galnevia.Crypto.Tickets;

[Flags]
public enum TicketGrants : uint
{
    None = 0,
    Clipboard = 1 << 0,
    Audio = 1 << 1,
    Microphone = 1 << 2,
    Camera = 1 << 3,
    Printers = 1 << 4,
    Tunnels = 1 << 5,
    WindowsSignIn = 1 << 6,
    AccountKeys = 1 << 7
}
