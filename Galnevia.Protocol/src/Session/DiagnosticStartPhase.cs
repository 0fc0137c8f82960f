/*
 * Two one-byte start phases, Prepare and Commit, numbered 1 and 2.
 */
namespace Galnevia.Protocol.Session;

public enum DiagnosticStartPhase : byte
{
    Prepare = 1,
    Commit = 2,
}
