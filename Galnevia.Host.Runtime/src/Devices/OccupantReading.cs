namespace Galnevia.Host.Runtime.Devices;

/// <summary>
/// What an occupant is up to, as assessed by that occupant's own subsystem (§14.4).
/// Truthful about what we know: Busy means the standing was read (a server with
/// viewers attached, a terminal's foreground process) and it said so;
/// <see cref="OccupantStanding.Unknown"/> means the port is held and nobody on our
/// side can see the rest — SAT, most likely, since SAT does its own snapshotting
/// and its ACL says only who may attach. Never weighted as Idle.
/// </summary>
public sealed record OccupantReading(
    OccupantStanding Standing,
    bool MayAskToClose = false,
    bool MayEnd = false,
    string Detail = "");
