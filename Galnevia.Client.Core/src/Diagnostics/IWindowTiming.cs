/*
 * Window draw timing: Begin takes microseconds, and End takes wait and call milliseconds plus
 * failure.
 */
using System.Collections.Concurrent;
using SD = System.Drawing;

namespace Galnevia.Client.Core.Diagnostics;

public interface IWindowTiming
{
    void Begin(long nowMicros);
    void End(double waitMs, double callMs, bool failed);
}
