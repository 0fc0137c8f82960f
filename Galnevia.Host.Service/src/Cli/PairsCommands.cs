using Galnevia.Host.Core;

namespace Galnevia.Host.Service.Cli;

/// <summary>Options common to the pairs subcommands: where the data directory is.</summary>
internal abstract record PairsRequest(string DataDirectory) : ServiceCommand(DataDirectory);

/// <summary>Lists the pairs of the accounts of Windows of this PC with accounts of Galnevia.</summary>
internal sealed record PairsListCommand(string DataDirectory) : PairsRequest(DataDirectory);

/// <summary>Removes one pair between an account of Windows and an account of Galnevia.</summary>
/// <param name="Selection">
/// The pair as the list shows it: the start of the account key, a colon and the end of the SID.
/// </param>
/// <param name="Yes">Skips the confirmation.</param>
internal sealed record PairsRemoveCommand(string DataDirectory, string Selection, bool Yes) : PairsRequest(DataDirectory);

/// <summary>Shows the command reference.</summary>
public sealed record HelpCommand() : ServiceCommand(string.Empty);
