/*
 * Exposes how long capture has spent waiting, as one elapsed TimeSpan.
 */
using System;

namespace Galnevia.Host.Runtime.Frames;

public interface ICaptureWaitClock
{
    TimeSpan Waited { get; }
}
