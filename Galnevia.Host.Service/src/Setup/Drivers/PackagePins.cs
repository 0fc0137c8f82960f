namespace Galnevia.Host.Service.Setup.Drivers;

/// <summary>
/// What the packages of one driver are checked against before any of it is put
/// on the machine: the certificate its signature is by and the digest of each of
/// its files.
/// </summary>
/// <remarks>
/// The file digests pin the exact driver this build carries, rather than any
/// driver whose signer is <see cref="CertificateThumbprint"/>.
/// </remarks>
internal sealed record PackagePins(
    string CertificateThumbprint,
    IReadOnlyDictionary<string, string> Sha256)
{
    /// <summary>
    /// What this build installs: the SHA-256 digest of every file of the
    /// package, by file name.
    /// </summary>
    public static PackagePins Pinned { get; } = new(
        "3C918FC73525AD8B1521B6DB26B71F694277CC49",
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SudoVDA.dll"] = "47ee263cb5de9382c6630a2d7f3dafec4a49419f953beec869ca5dd0c460ff63",
            ["SudoVDA.inf"] = "ad69ac682756f0cf339b081fac7e6e8159fdf2ca01ca69df8945c7246c286925",
            ["sudovda.cat"] = "2f9189de5604bec9d86f51640cc540639e394d9ad0f8e689129375e95f2d22f8",
            ["sudovda.cer"] = "6accdcd519f6179d967db4eaa20ecf25a732ba30e87f4cffebc768b2c13c9007"
        });
}
