/*
 * Decides which power broadcasts count as a resume, so a wake-up reported as an automatic resume
 * and then as a suspend resume yields a single true.
 */
using System.ServiceProcess;

namespace Galnevia.Host.Service.Hosting;

/// <summary>Tracks suspend and resume power events.</summary>
public sealed class PowerResumeFilter
{
    /// <summary>
    /// 1 from a Suspend until the next resume, otherwise 0.
    /// </summary>
    private int _awaitingResume;

    /// <summary>Returns true for an automatic or critical resume, and for the first suspend resume observed after suspend.</summary>
    public bool Observe(PowerBroadcastStatus status) => status switch
    {
        PowerBroadcastStatus.Suspend => Mark(true) is false,
        PowerBroadcastStatus.ResumeAutomatic or PowerBroadcastStatus.ResumeCritical => Mark(false) is false,
        PowerBroadcastStatus.ResumeSuspend => SwapResumeContext(),
        _ => false
    };

    private bool Mark(bool value)
    {
        Interlocked.Exchange(ref _awaitingResume, value ? 1 : 0);
        return value;
    }

    /// <summary>
    /// Clears the flag and returns true only when a Suspend arrived with no resume since.
    /// </summary>
    private bool SwapResumeContext() => Interlocked.Exchange(ref _awaitingResume, 0) == 1;
}
