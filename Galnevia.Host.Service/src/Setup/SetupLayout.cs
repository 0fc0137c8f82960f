/*
 * Where the setup puts Galnevia on the machine: the product's folder under Program Files and the
 * executable in it, which the service, the start at sign-in and the updater run. Also whether the
 * environment asks for a client-only run, in which nothing of this PC is offered for setup.
 */
namespace Galnevia.Host.Service.Setup;

/// <summary>The places of the installed copy.</summary>
public static class SetupLayout
{
    /// <summary>The variable that makes every run a client only.</summary>
    public const string ClientOnlyVariable = "GALNEVIA_CLIENT_ONLY";

    /// <summary>The executable's file name.</summary>
    public const string ExecutableName = "Galnevia.exe";

    /// <summary>The product's folder under Program Files.</summary>
    public static string InstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Galnevia");

    /// <summary>The installed executable.</summary>
    public static string InstalledExecutable => Path.Combine(InstallDirectory, ExecutableName);

    /// <summary>Whether the environment asks for a client only (<c>GALNEVIA_CLIENT_ONLY=1</c>).</summary>
    public static bool IsClientOnly(Func<string, string?> environment)
    {
        ArgumentNullException.ThrowIfNull(environment);
        return environment(ClientOnlyVariable)?.Trim() is { } value
               && (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("yes", StringComparison.OrdinalIgnoreCase));
    }
}
