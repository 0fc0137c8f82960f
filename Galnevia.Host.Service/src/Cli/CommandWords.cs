/*
 * The small words of the command line: the modes the program's first argument picks, and where the
 * one-time code of an enrolment is read from.
 */
namespace Galnevia.Host.Service.Cli;

/// <summary>The mode the program starts in, as <see cref="LaunchModes.Select"/> picks it.</summary>
public enum LaunchMode
{
    /// <summary>The windowed application.</summary>
    Windows,

    /// <summary>The streamer the service starts.</summary>
    Streamer,

    /// <summary>One of the supervisor's commands (enroll, install, ...).</summary>
    HostCommand,

    /// <summary>The manual setup, its elevated worker, or the cable's sound look.</summary>
    Setup,

    /// <summary>The diagnostics snapshot.</summary>
    Snapshot,

    /// <summary>The watcher of the window's process.</summary>
    Watch,

    /// <summary>The dump of the loaded keyboard layouts.</summary>
    KeyboardDump,

    /// <summary>The reference of the modes.</summary>
    Help,
}

/// <summary>Where 'enroll --code' takes its code from.</summary>
public enum EnrollCodeSource
{
    /// <summary>The argument of --code itself.</summary>
    Argument,

    /// <summary>The first line of the standard input (--code -).</summary>
    StandardInput,

    /// <summary>The environment variable GALNEVIA_ENROLL_CODE.</summary>
    Environment,
}
