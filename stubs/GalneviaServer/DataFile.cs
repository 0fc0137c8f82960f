/*
 * Part of the stand-in for the Galnevia server, which cannot be had: a file of its data directory
 * that holds one value as JSON (the devices, the added PCs, the journal, the vaults), read whole
 * under one size cap and written whole through Galnevia.Crypto's AtomicFile, for the server's account alone.
 */
using System.Text.Json;
using Galnevia.Crypto;

namespace GalneviaServer;

internal static class DataFile
{
    /// <summary>The value kept in the file, or null when there is none yet.</summary>
    public static T? Read<T>(string path) where T : class =>
        File.Exists(path) ? JsonSerializer.Deserialize<T>(AtomicFile.Read(path, 64 << 20)) : null;

    public static void Write<T>(string path, T value) => AtomicFile.Write(path, JsonSerializer.SerializeToUtf8Bytes(value), ownerOnly: true);
}
