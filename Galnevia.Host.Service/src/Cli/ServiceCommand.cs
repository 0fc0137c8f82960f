namespace Galnevia.Host.Service.Cli;

/// <summary>
/// What a command the service can be given is: what belongs to every such command, nothing of how it is done.
/// </summary>
public abstract record ServiceCommand(string DataDirectory);
