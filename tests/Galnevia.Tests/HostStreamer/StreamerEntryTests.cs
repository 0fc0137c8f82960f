/*
 * Tests call StreamerEntry the way the supervisor starts it, checking the number Run returns. Any
 * argument list other than exactly one non-blank --pipe and one --data, in either order, gives 2.
 * A data directory with no enrollment gives 3. Parse and ExitOf are also checked on their own:
 * ExitOf turns a requested stop into 0 and a lost link into 5.
 */
using Galnevia.Host.Runtime.Supervisor;
using Galnevia.Host.Streamer;

namespace Galnevia.Tests.HostStreamer;

/// <summary>
/// The streamer's start as the supervisor calls it: the words it reads, the data directory it
/// refuses, and the exit each stop stands for.
/// </summary>
public class StreamerEntryTests
{
    /// <summary>
    /// The cases cover no arguments, a flag with no value, a repeated --pipe, an unknown flag, a
    /// blank pipe name and a bare word.
    /// </summary>
    [Theory]
    [InlineData()]
    [InlineData("--pipe")]
    [InlineData("--pipe", "p")]
    [InlineData("--data", "d")]
    [InlineData("--pipe", "p", "--pipe", "q", "--data", "d")]
    [InlineData("--pipe", "p", "--data", "d", "--extra", "x")]
    [InlineData("--pipe", " ", "--data", "d")]
    [InlineData("unlock")]
    public void A_command_line_the_supervisor_never_writes_is_BadArguments(params string[] args)
    {
        Assert.Equal(2, StreamerEntry.Run(args));
    }

    [Fact]
    public void The_supervisors_own_words_are_read_in_either_order()
    {
        // Parse results compare equal by value, so the order of the two flags does not change the
        // parsed result.
        Assert.Equal(StreamerEntry.Parse(["--pipe", "p", "--data", "d"]), StreamerEntry.Parse(["--data", "d", "--pipe", "p"]));
        Assert.Equal("p", StreamerEntry.Parse(["--pipe", "p", "--data", "d"])!.PipeName);
    }

    [Fact]
    public void A_data_directory_without_an_enrollment_is_NotEnrolled()
    {
        // A fresh empty directory holds no enrollment, so Run stops with 3 before it uses the
        // pipe.
        var data = Directory.CreateTempSubdirectory("galnevia-streamer-").FullName;
        try
        {
            Assert.Equal(3, StreamerEntry.Run(["--pipe", "galnevia-test", "--data", data]));
        }
        finally
        {
            Directory.Delete(data, true);
        }
    }

    [Fact]
    public void A_stop_asked_for_is_Stopped_and_a_broken_line_is_SupervisorLost()
    {
        Assert.Equal(0, StreamerEntry.ExitOf(SupervisorStopReason.Requested));
        Assert.Equal(5, StreamerEntry.ExitOf(SupervisorStopReason.LinkLost));
    }
}
