/*
 * The file in which the running SSH server is published: its process, the loopback port of
 * account keys, the keys-only port and its host key. The service's supervisor writes it once the
 * server listens and removes it when the server stops; the streamer reads it to reach the server.
 */
using System.Text.Json;

namespace Galnevia.Host.Runtime.Tunnels;

/// <summary>What the running SSH server publishes about itself.</summary>
/// <param name="ProcessId">The server's process.</param>
/// <param name="Port">The loopback port that takes the accounts' own keys.</param>
/// <param name="HostKey">The server's public host key, as an OpenSSH public key line.</param>
/// <param name="AskedPort">The loopback port of keys given for one asked connection; 0 when there is none.</param>
public sealed record SshEndpointRecord(int ProcessId, int Port, string HostKey, int AskedPort = 0)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>The record in the file, or null where there is none or it cannot be read.</summary>
    public static SshEndpointRecord? Read(string path)
    {
        try
        {
            var record = JsonSerializer.Deserialize<SshEndpointRecord>(File.ReadAllBytes(path), Json);
            return record is { Port: > 0 and <= 65535, HostKey.Length: > 0 } ? record : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Writes the record whole: a reader sees the old file or the new one, never half.</summary>
    public void Write(string path)
    {
        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(this, Json));
        File.Move(temporary, path, overwrite: true);
    }
}
