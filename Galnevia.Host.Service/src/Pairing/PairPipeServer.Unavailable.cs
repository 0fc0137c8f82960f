/*
 * The construction of PipeUnavailableException: the message names the Win32 error, and whether
 * another program holds the pipe's name.
 */
namespace Galnevia.Host.Service.Pairing;

internal sealed partial class PairPipeServer
{
    sealed partial class PipeUnavailableException
    {
        public PipeUnavailableException(bool taken, int error)
            : base(taken
                ? $"The pipe of pairs is held by another program (error {error})."
                : $"No further instance of the pipe of pairs could be made (error {error}).")
        {
            Taken = taken;
            Error = error;
        }
    }
}
