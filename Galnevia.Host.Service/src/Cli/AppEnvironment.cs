/*
 * Gathers what the console commands reach outside themselves: the output, error and input streams,
 * the clock, the service registrar and machine setup, and delegates for opening the pair record
 * and trust file and for querying Windows accounts. Every delegate defaults to the real
 * implementation and can be replaced through init. The commands therefore run against the machine
 * or a substitute without changing their code.
 */
using Galnevia.Host.Service.Keyboard;
using Galnevia.Host.Runtime;
using Galnevia.Host.Runtime.Pairs;
using Galnevia.Host.Runtime.Trust;
using Galnevia.Host.Core;
using Galnevia.Host.Service.Supervision;
using Galnevia.Host.Service.Windows;
using System.Net.Http;

namespace Galnevia.Host.Service.Cli;

public sealed class AppEnvironment
{
    /// <summary>Opens the local record of pairs of a data directory and a device id.</summary>
    internal Func<string, string, PairStore> OpenPairs { get; init; } = PairsCommand.Open;

    /// <summary>The Windows account signed in on the console.</summary>
    internal Func<WindowsAccount> GetConsoleAccount { get; init; } = TrustCommand.ConsoleAccount;

    /// <summary>A local Windows account by its name.</summary>
    internal Func<string, WindowsAccount> FindLocalWindowsAccount { get; init; } = LocalWindowsAccounts.Find;

    /// <summary>Whether a Windows account is an administrator; null where that is not known.</summary>
    internal Func<string, bool?> IsWindowsAdministrator { get; init; } = TrustCommand.IsWindowsAdministrator;

    internal Func<string, TrustFile.Editor> OpenTrustFile { get; init; } = directory => new TrustFile.Editor(directory);

    public required TextWriter Out { get; init; }

    public required TextWriter Error { get; init; }

    public required IServiceRegistrar Registrar { get; init; }

    public required IMachineSetup Setup { get; init; }

    public CameraComponentSetup CameraComponent { get; init; }

    public SignInComponentSetup SignInComponent { get; init; }

    public KeyboardSlots KeyboardLayouts { get; init; }

    public required Func<RunCommand, int> RunSupervisor { get; init; }

    /// <summary>
    /// May be null, in which case the pairs remove confirmation reads the real console.
    /// </summary>
    public TextReader In { get; init; }

    public HttpMessageHandler HttpHandler { get; init; }

    /// <summary>
    /// Empty when the process path is not known.
    /// </summary>
    public string ExecutablePath { get; init; } = Environment.ProcessPath ?? string.Empty;

    public string MachineName { get; init; } = Environment.MachineName;

    public Func<string, string> GetEnvironmentVariable { get; init; } = Environment.GetEnvironmentVariable;

    /// <summary>
    /// PairsCommand uses it both for the moment pairs are judged against and for the local time
    /// zone in which expiry times are printed.
    /// </summary>
    public TimeProvider Clock { get; init; } = TimeProvider.System;

    public Func<int, bool> IsServiceProcessRunning { get; init; } = ServiceApp.IsServiceProcessRunning;
}
