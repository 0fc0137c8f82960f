// Stands in for the SharpIpp package (not served here): the IPP "job-state" enum.
namespace SharpIpp.Protocol.Models;

/// <summary>The states of a job (RFC 8011 5.3.7), with their enum values on the wire.</summary>
public enum JobState
{
    Pending = 3,
    Canceled = 7,
    Aborted = 8,
    Completed = 9,
}
