/*
 * The executable's own start, without Windows: the help lists the modes through Program.Main, and
 * the keyboard dump refuses arguments it does not know before it touches a keyboard, and the
 * snapshot a line without its file.
 */
using System.Reflection;
using Galnevia.Client;
using Galnevia.Host.Service.Diagnostics;

namespace Galnevia.Tests.Client;

[Collection(ConsoleCollection.Name)]
public sealed class ProgramTests
{
    [Fact]
    public void HelpThroughMainListsEveryMode()
    {
        var main = typeof(Galnevia.Client.Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        var (code, output, _) = ConsoleCapture.Run(() => (int)main.Invoke(null, [new[] { "--help" }])!);

        Assert.Equal(0, code);
        foreach (var mode in new[] { "Galnevia setup [--remove]", "<host command>", "Galnevia streamer", "--snapshot <file>",
                     "--watch <process>", "keyboard-dump --out <dir>", "--self-check", "--pointer-check <seconds>" })
        {
            Assert.Contains(mode, output);
        }
    }

    [Theory]
    [InlineData("keyboard-dump")]
    [InlineData("keyboard-dump --out")]
    [InlineData("keyboard-dump --into d")]
    [InlineData("keyboard-dump --out d more")]
    public void KeyboardDumpRefusesWhatItDoesNotKnow(string line)
    {
        var (code, _, error) = ConsoleCapture.Run(() => KeyboardDump.Run(line.Split(' ')));

        Assert.Equal(2, code);
        Assert.Contains("keyboard-dump --out <dir>", error);
    }

    [Fact]
    public void SnapshotWithoutItsFileTakesNoSwitchForTheFile()
    {
        var (code, _, error) = ConsoleCapture.Run(() => SnapshotMode.Run(["--snapshot", "--machine"]));

        Assert.Equal(2, code);
        Assert.Contains("--snapshot <file> [--machine]", error);
    }
}

/// <summary>The tests that swap the console's writers run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ConsoleCollection
{
    public const string Name = "console";
}

internal static class ConsoleCapture
{
    public static (int Code, string Output, string Error) Run(Func<int> run)
    {
        var (output, error) = (Console.Out, Console.Error);
        using var outWriter = new StringWriter();
        using var errorWriter = new StringWriter();
        Console.SetOut(outWriter);
        Console.SetError(errorWriter);
        try
        {
            return (run(), outWriter.ToString(), errorWriter.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }
}
