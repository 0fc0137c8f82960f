/*
 * Lowercase codes that name the side that ended a connection: client, host or server.
 */
namespace Galnevia.Protocol.Rest;

/// <summary>The party that ended the connection, in the report of <c>GET /api/connections/{id}/report</c>.</summary>
public static class SessionEnders
{
    public const string Client = "client";
    public const string Host = "host";
    public const string Server = "server";
}
