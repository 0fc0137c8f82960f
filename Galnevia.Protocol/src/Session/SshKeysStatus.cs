/*
 * One-byte outcome of an SSH key request; Done is 0.
 */
namespace Galnevia.Protocol.Session;

public enum SshKeysStatus : byte
{
    Done = 0,
    NobodySignedIn = 1,
    NoServer = 2,
    Malformed = 3,
    Failed = 4,
}
