/*
 * Tests the rules that decide whether a process may be ended, how processes resolve to programs,
 * and how the closer ends a program with its helpers. Everything runs over FakeProcesses, an
 * in-memory process table keyed by id. A process is identified by id and creation time together,
 * so a reused id with another creation time is a different process. GetContext fixes session 1,
 * account User and Folder for the rules. Tree builds a small parent chain that the catalog and
 * closer tests share.
 */
using Galnevia.Host.Platform.Processes;

namespace Galnevia.Tests.HostPlatform;

/// <summary>
/// The program rules, the program tree and the closer over a made-up process list.
/// </summary>
public class ProgramTests
{
    private const string User = "S-1-5-21-1-2-3-1001";
    // Forward slashes, which Windows reads as well, so that file names split the same on this test host.
    private const string Folder = "C:/Program Files/Galnevia";

    /// <summary>A machine of processes: id, parent, creation time, file, session, account, critical.</summary>
    private sealed class FakeProcesses : IProcessSystem
    {
        /// <summary>
        /// Parent id and facts per process; End removes the entry, so later reads see the process
        /// gone.
        /// </summary>
        public Dictionary<uint, (uint Parent, ProcessFacts Facts)> Processes { get; } = [];

        /// <summary>
        /// Ids in this set cannot be opened to end: the rules refuse them as CannotBeOpened, and
        /// the closer counts them as not allowed.
        /// </summary>
        public HashSet<uint> Locked { get; } = [];

        public List<uint> Ended { get; } = [];

        public FakeProcesses Add(uint id, uint parent, long created, string file,
            uint session = 1, string account = User, bool critical = false)
        {
            Processes[id] = (parent, new ProcessFacts(new ProgramIdentity(id, created), file, session, account, account, critical));
            return this;
        }

        public ProgramContext GetContext() => new(1, User, 9999, Folder);

        public IReadOnlyList<ProcessEntry> List() => [.. Processes.Select(p => new ProcessEntry(p.Key, p.Value.Parent))];

        public ProcessFacts? Read(uint processId) => Processes.TryGetValue(processId, out var p) ? p.Facts : null;

        public string? ReadFileDescription(string executablePath) => null;

        public bool CanBeOpenedToEnd(ProgramIdentity process) => !Locked.Contains(process.ProcessId);

        /// <summary>
        /// A process counts as running only if its id is present with the same creation time.
        /// </summary>
        public bool IsRunning(ProgramIdentity process) => Read(process.ProcessId)?.Identity == process;

        public int PostClose(IReadOnlyList<ProgramIdentity> processes) => processes.Count;

        public ProgramEnd End(ProgramIdentity process)
        {
            Ended.Add(process.ProcessId);
            Processes.Remove(process.ProcessId);
            return ProgramEnd.Ended;
        }
    }

    /// <summary>explorer starts app; app has a helper of its own file and one of another file, which starts app again.</summary>
    private static FakeProcesses Tree() => new FakeProcesses()
        .Add(100, 0, 10, "C:/Windows/explorer.exe")
        .Add(200, 100, 1000, "C:/Apps/app.exe")
        .Add(201, 200, 1100, "C:/Apps/app.exe")
        .Add(202, 200, 1200, "C:/Apps/helper.exe")
        .Add(203, 202, 1300, "C:/Apps/App.exe");

    /// <summary>
    /// Rows follow the refusal order: id 4 as a system process, then session 0 or another session,
    /// the account S-1-5-18, any other or an empty account, the critical flag, a file inside
    /// Folder, a protected file name in any folder and case, and finally whether it can be opened.
    /// A folder that only starts like Folder is not refused.
    /// </summary>
    [Theory]
    [InlineData(4u, 1u, User, false, "C:/Apps/x.exe", true, ProgramRefusal.SystemProcess)]
    [InlineData(300u, 0u, User, false, "C:/Apps/x.exe", true, ProgramRefusal.OtherSession)]
    [InlineData(300u, 2u, User, false, "C:/Apps/x.exe", true, ProgramRefusal.OtherSession)]
    [InlineData(300u, 1u, "S-1-5-18", false, "C:/Apps/x.exe", true, ProgramRefusal.SystemAccount)]
    [InlineData(300u, 1u, "S-1-5-21-9-9-9-1002", false, "C:/Apps/x.exe", true, ProgramRefusal.OtherAccount)]
    [InlineData(300u, 1u, "", false, "C:/Apps/x.exe", true, ProgramRefusal.OtherAccount)]
    [InlineData(300u, 1u, User, true, "C:/Apps/x.exe", true, ProgramRefusal.Critical)]
    [InlineData(300u, 1u, User, false, Folder + "/host.exe", true, ProgramRefusal.Galnevia)]
    [InlineData(300u, 1u, User, false, "C:/Program Files/GalneviaOther/x.exe", true, ProgramRefusal.None)]
    [InlineData(300u, 1u, User, false, "D:/Tools/EXPLORER.EXE", true, ProgramRefusal.ProtectedName)]
    [InlineData(300u, 1u, User, false, "C:/Apps/x.exe", false, ProgramRefusal.CannotBeOpened)]
    [InlineData(300u, 1u, User, false, "C:/Apps/x.exe", true, ProgramRefusal.None)]
    public void RulesRefuseInTheirOrder(uint id, uint session, string account, bool critical, string file, bool opens, ProgramRefusal expected)
    {
        var system = new FakeProcesses().Add(id, 0, 1, file, session, account, critical);
        if (!opens)
        {
            system.Locked.Add(id);
        }

        var verdict = ProgramRules.Judge(system, system.Read(id)!, system.GetContext());

        Assert.Equal(expected, verdict.Refusal);
        Assert.Equal(expected == ProgramRefusal.None, verdict.MayEnd);
    }

    [Fact]
    public void HelpersResolveToTheirProgramOnce()
    {
        var catalog = new ProgramCatalog(Tree());

        var programs = catalog.Resolve([201u, 200u, 202u]);

        // 201 climbs to 200, the oldest app.exe; 202 runs another file and is its own program.
        Assert.Equal([200u, 202u], programs.Select(p => p.Identity.ProcessId));
        // FileName holds only the file part of the path.
        Assert.Equal("app.exe", programs[0].FileName);
    }

    [Fact]
    public void AnIdHandedOutAgainIsNotTheProgram()
    {
        var catalog = new ProgramCatalog(Tree());

        // Find needs the same creation time as well, so id 200 created at 999 is another process.
        Assert.NotNull(catalog.Find(new ProgramIdentity(200, 1000)));
        Assert.Null(catalog.Find(new ProgramIdentity(200, 999)));
    }

    [Fact]
    public void EndingAProgramEndsItsHelpersOfTheSameFileOnly()
    {
        var system = Tree();

        // Matching the file ignores case: 203 runs App.exe while 200 runs app.exe.
        var result = new ProgramCloser(system).End(new ProgramIdentity(200, 1000));

        // 203 runs the same file below another helper and goes too; 202 stays.
        Assert.Equal(ProgramEnd.Ended, result.Outcome);
        Assert.Equal([200u, 201u, 203u], system.Ended.Order());
        Assert.Equal(3, result.Ended);
    }

    [Fact]
    public void ARefusedHelperDoesNotStopTheRestOfTheTree()
    {
        var system = Tree();
        // 201 cannot be opened, so it is counted as not allowed while 200 and 203 are still ended.
        system.Locked.Add(201);

        var result = new ProgramCloser(system).End(new ProgramIdentity(200, 1000));

        Assert.Equal((2, 1), (result.Ended, result.NotAllowed));
        Assert.DoesNotContain(201u, system.Ended);
    }

    [Fact]
    public void ARefusedProgramIsNeitherAskedNorEnded()
    {
        var system = Tree();
        var closer = new ProgramCloser(system);

        // explorer.exe is refused by its protected name, so neither a close request nor an end
        // reaches it.
        var asked = closer.AskToClose(new ProgramIdentity(100, 10));
        var ended = closer.End(new ProgramIdentity(100, 10));

        Assert.Equal((ProgramAsk.NotAllowed, ProgramRefusal.ProtectedName), (asked.Outcome, asked.Refusal));
        Assert.Equal(ProgramEnd.NotAllowed, ended.Outcome);
        Assert.Empty(system.Ended);
    }

    [Fact]
    public void DescendantsSkipAChildOlderThanItsParent()
    {
        // 301's creation time is older than 300's: its id was handed out again and it is no child.
        var system = new FakeProcesses()
            .Add(300, 0, 1000, "C:/Apps/app.exe")
            .Add(301, 300, 900, "C:/Apps/app.exe");

        Assert.Empty(ProgramTree.DescendantsOf(system, system.List(), system.Read(300)!));
    }
}
