/*
 * Two positional records with value equality: one a readonly struct copied by value, the other a
 * sealed class record.
 */
using System;
using System.Collections.Generic;

namespace Galnevia.Host.Platform.Displays;

public readonly record struct VirtualOnlyEntry(
    long AdapterLuid,
    uint TargetId,
    int Width,
    int Height,
    int RefreshHz,
    int X,
    int Y,
    bool Primary);

/// <summary>
/// Record equality compares Attempts by reference, so two changes holding equal but separate lists
/// are unequal.
/// </summary>
public sealed record TopologyChange(
    bool Verified,
    string Strategy,
    TimeSpan SetTime,
    TimeSpan VerifiedAfter,
    string Problem,
    DisplaySnapshot After,
    IReadOnlyList<string> Attempts,
    string Desktop);
