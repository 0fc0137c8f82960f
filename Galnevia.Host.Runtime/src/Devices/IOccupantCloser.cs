namespace Galnevia.Host.Runtime.Devices;

/// <summary>Closes the program occupying a device on the client's request.</summary>
public interface IOccupantCloser
{
    /// <summary>Ask the host which program currently occupies the named slot.</summary>
    ValueTask<OccupantReading> LookAsync(OccupantId program, CancellationToken cancellationToken);

    /// <summary>Ask the occupant to close.</summary>
    ValueTask<OccupantAsk> AskToCloseAsync(OccupantId program, CancellationToken cancellationToken);

    /// <summary>End the occupant.</summary>
    ValueTask<OccupantEnd> EndAsync(OccupantId program, CancellationToken cancellationToken);

    /// <summary>Wait until the named process exits or the timeout expires.</summary>
    ValueTask<bool> WaitForExitAsync(OccupantId program, TimeSpan timeout, CancellationToken cancellationToken);
}

/// <summary>The host's answer to an occupant closing request.</summary>
public enum OccupantAsk { Asked, NoWindow, Gone, NotAllowed }
