namespace Galnevia.Host.Service.Cli;

/// <summary>`galnevia-host-service install [--start]`.</summary>
public sealed record InstallCommand(string DataDirectory, bool Start) : ServiceCommand(DataDirectory);

/// <summary>`galnevia-host-service uninstall`.</summary>
public sealed record UninstallCommand(string DataDirectory) : ServiceCommand(DataDirectory);

/// <summary>`galnevia-host-service enroll --server URL --user NAME --device-name NAME --password-file PATH`.</summary>
public sealed record EnrollCommand(string DataDirectory, string Server, string User, string DeviceName, string PasswordFile) : ServiceCommand(DataDirectory);

/// <summary>`galnevia-host-service enroll-with-code --server URL --device-name NAME [--code TEXT | --code-stdin]`.</summary>
public sealed record EnrollWithCodeCommand(string DataDirectory, string Server, string DeviceName, EnrollCodeSource Source, string Code) : ServiceCommand(DataDirectory)
{
    // The enrollment code is left out of the text form.
    public override string ToString() =>
        $"EnrollWithCodeCommand {{ DataDirectory = {DataDirectory}, Server = {Server}, DeviceName = {DeviceName}, Source = {Source} }}";
}

/// <summary>`galnevia-host-service run`.</summary>
public sealed record RunCommand(string DataDirectory) : ServiceCommand(DataDirectory);

/// <summary>`galnevia-host-service status [--json]`.</summary>
public sealed record StatusCommand(string DataDirectory) : ServiceCommand(DataDirectory);

/// <summary>Base for the `trust` commands.</summary>
internal abstract record TrustRequest(string DataDirectory) : ServiceCommand(DataDirectory);

/// <summary>`galnevia-host-service trust [list]`.</summary>
internal sealed record TrustListCommand(string DataDirectory) : TrustRequest(DataDirectory);

/// <summary>
/// `galnevia-host-service trust add --selection N [--scope SCOPE] [--client-prefix PREFIX] [--windows-user NAME] [--yes]`.
/// </summary>
internal sealed record TrustAddCommand(string DataDirectory, string Selection, string Scope, string ClientPrefix, string? WindowsUser, bool Yes) : TrustRequest(DataDirectory);
