/*
 * Two custom HTTP header names, one for the current client's version and one for its commit.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>Names the headers in which the Galnevia service publishes the version and commit of the current client.</summary>
public static class UpdateHeaders
{
    public const string Version = "X-Galnevia-Version";
    public const string Commit = "X-Galnevia-Commit";
}
