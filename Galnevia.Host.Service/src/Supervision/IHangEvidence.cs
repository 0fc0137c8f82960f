/*
 * Collects evidence for one hang case and returns a HangProgress.
 */
namespace Galnevia.Host.Service.Supervision;

public interface IHangEvidence
{
    HangProgress Collect(HangCase hang);
}
