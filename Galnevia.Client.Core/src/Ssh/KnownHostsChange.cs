/*
 * Result of writing an SSH known-hosts record: added, replaced or left unchanged.
 */
namespace Galnevia.Client.Core.Ssh;

public enum KnownHostsChange
{
    Added,

    Replaced,

    Unchanged,
}
