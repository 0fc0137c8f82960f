namespace Galnevia.Protocol.Rest;

/// <summary>Names the parameters that <c>GET /api/client/version</c> uses.</summary>
public static class UpdateQuery
{
    /// <summary>The version of the client that asks.</summary>
    public const string Known = "known";

    /// <summary>The seconds to wait before an answer that says nothing changed.</summary>
    public const string Wait = "wait";

    /// <summary>The longest wait, in seconds, that the route accepts.</summary>
    public const int MaxWaitSeconds = 50;
}
