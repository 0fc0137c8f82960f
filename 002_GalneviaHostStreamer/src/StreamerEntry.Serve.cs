/*
 * The serving step of StreamerEntry.Run: the session is served by StreamerHost until the
 * supervisor's stop, whose reason becomes the exit code.
 */
using Galnevia.Host.Runtime;
using Microsoft.Extensions.Logging;

namespace Galnevia.Host.Streamer;

public static partial class StreamerEntry
{
    static partial void Serve(StreamerArguments arguments, HostConfig config, ILoggerFactory loggers, ref int exit, ref bool served)
    {
        served = true;
        exit = ExitOf(StreamerHost.ServeAsync(arguments.PipeName, arguments.DataDirectory, config, loggers).GetAwaiter().GetResult());
    }
}
