/*
 * Supplies the state objects and predicates that the device self-checks poll while waiting,
 * together with a fixed set of made-up speakers, microphones, cameras, printers and device-holding
 * programs. Each nested class holds references to a session window, device board, harness or
 * section, set before use, and exposes parameterless predicates that read that state afresh on
 * every call so a polling wait can re-run them until the expected condition appears. Most
 * predicates compare against exact texts or exact counts, so they pass only while the state
 * matches precisely. OccupantOutcome drives a full step, clicking, clearing questions, raising a
 * result and waiting, while the rest only observe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Core.Devices.Simulation;
using Galnevia.Client.Devices.Audio;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;
using Galnevia.Client.UI;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

internal static partial class DeviceChecks
{
    /// <summary>
    /// Holds many delegate-typed static fields plus one shared Instance, and a set of small
    /// instance methods that pick out a text or test a board line, menu item, printer, notice or
    /// id. None of the methods keeps state, so the single shared Instance can serve every caller.
    /// </summary>
    private sealed class Lambdas
    {
        public static Func<string, bool> TextTest1;

        public static Func<string, bool> TextTest2;

        public static Func<int, string> NumberText;

        public static Func<Galnevia.Client.Devices.Printing.PrinterEntry, string> PrinterText1;

        public static Func<Galnevia.Client.Devices.Printing.PrinterEntry, string> PrinterText2;

        public static Func<Galnevia.Client.Devices.Printing.PrinterEntry, string> PrinterText3;

        public static Func<Galnevia.Client.Devices.Printing.PrinterEntry, string> PrinterText4;

        public static Func<Galnevia.Client.Core.Devices.IPrinterDevice, string> PrinterDeviceText;

        public static Func<Galnevia.Client.Core.Devices.IClientDevice, bool> DeviceTest1;

        public static readonly Lambdas Instance;

        public static Func<Galnevia.Client.Redirection.DeviceProblem, bool> ProblemTest1;

        public static Func<Galnevia.Client.Redirection.DeviceProblem, bool> ProblemTest2;

        public static Func<Galnevia.Client.Core.Devices.IClientDevice, bool> DeviceTest2;

        public static Func<Galnevia.Client.Redirection.PrintNotice, string> NoticeText1;

        public static Func<Galnevia.Client.Redirection.PrintNotice, string> NoticeText2;

        public static Func<Galnevia.Client.Redirection.PrintNotice, string> NoticeText3;

        public static Action<Galnevia.Client.Redirection.PrintNotice> NoticeHandler;

        public static Func<Galnevia.Client.Redirection.DeviceLine, string> LineText1;

        public static Func<Galnevia.Client.Redirection.DeviceLine, string> LineText2;

        public static Func<ToolStripItem, string> ItemText1;

        public static Func<ToolStripMenuItem, bool> MenuTest1;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest1;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest2;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest3;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest4;

        public static Func<ToolStripMenuItem, bool> MenuTest2;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest5;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest6;

        public static Func<Galnevia.Client.Redirection.DeviceLine, string> LineText3;

        public static Func<byte, bool> IdTest;

        public static Func<ToolStripItem, string> ItemText2;

        public static Func<string, bool> TextTest3;

        public static Func<Galnevia.Client.Redirection.DeviceLine, string> LineText4;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest7;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest8;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest9;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest10;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest11;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest12;

        public static Func<ToolStripMenuItem, bool> MenuTest3;

        public static Func<Galnevia.Client.Redirection.DeviceLine, string> LineText5;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest13;

        public static Func<ToolStripItem, string> ItemText3;

        public static Func<ToolStripMenuItem, bool> MenuTest4;

        public static Func<ToolStripItem, string> ItemText4;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest14;

        public static Func<ToolStripItem, string> ItemText5;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest15;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest16;

        public static Func<Galnevia.Client.Redirection.DeviceLine, bool> LineTest17;

        public static Func<Galnevia.Client.Redirection.DeviceLine, string> LineText6;

        public static Func<ToolStripItem, string> ItemText6;

        public static Func<Galnevia.Client.Redirection.DeviceLine, string> LineText7;

        public static Func<Galnevia.Client.Redirection.DeviceLine, string> LineText8;

        public static Func<Galnevia.Client.Devices.Camera.NativeCameraMode, string> ModeText;

        public static Func<Galnevia.Client.Devices.Printing.PrinterEntry, string> PrinterText5;
        /// <summary>
        /// Runs once before the type is first used, so Instance exists before any caller reads it.
        /// </summary>
        static Lambdas()
        {
            DeviceChecks.Lambdas.Instance = new DeviceChecks.Lambdas();
        }

        public Lambdas()
        {
        }

        internal string PrinterName(Galnevia.Client.Devices.Printing.PrinterEntry printer)
        {
            return printer.Name;
        }

        /// <summary>
        /// Joins kind, printer, title and copies with single spaces. For example, a notice for
        /// printer Office laser, title Report.pdf and 2 copies yields the kind's text followed by
        /// "Office laser Report.pdf 2". Because printer names can contain spaces, the result can't
        /// be split back into its fields.
        /// </summary>
        internal string NoticeSummary(Galnevia.Client.Redirection.PrintNotice notice)
        {
            return $"{notice.Kind} {notice.Printer} {notice.Title} {notice.Copies}";
        }

        internal string NoticeKind(Galnevia.Client.Redirection.PrintNotice notice)
        {
            return notice.Kind.ToString();
        }

        internal string NoticeKindAgain(Galnevia.Client.Redirection.PrintNotice notice)
        {
            return notice.Kind.ToString();
        }

        /// <summary>
        /// Always throws InvalidOperationException, whatever notice it gets, so anything that
        /// delivers a notice through it sees a failure instead of a delivered notice.
        /// </summary>
        internal void WindowGone(Galnevia.Client.Redirection.PrintNotice notice)
        {
            throw new InvalidOperationException("the window is gone");
        }

        internal string TextOfLine1(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.Text;
        }

        internal string LevelOfLine(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.Level.ToString();
        }

        /// <summary>
        /// Maps separators to an empty string and a null Text to an empty string too, so a list of
        /// menu texts keeps one entry per item, with blanks where separators sit.
        /// </summary>
        internal string TextOfItemOrSeparator1(ToolStripItem item)
        {
            return item is ToolStripSeparator ? string.Empty : item.Text ?? string.Empty;
        }

        /// <summary>
        /// True only when the submenu holds exactly one entry and that entry's text equals the
        /// switch-off text. An empty submenu or one with a second entry gives false.
        /// </summary>
        internal bool OnlySwitchesOff(ToolStripMenuItem item)
        {
            return item.DropDownItems.Count == 1 && item.DropDownItems[0].Text == SessionDeviceTexts.SwitchOffDevice;
        }

        /// <summary>
        /// Matches only the line whose RedirectId is 1. The same test recurs below under other
        /// names.
        /// </summary>
        internal bool IsRedirectOne1(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId == 1;
        }

        internal bool IsRedirectOne2(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId == 1;
        }

        internal bool IsRedirectOne3(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId == 1;
        }

        /// <summary>
        /// Ordinal prefix test, so it is case-sensitive: "Microphone (headset)" would not match,
        /// only text starting with lower-case "microphone". Null text is treated as empty and never
        /// matches.
        /// </summary>
        internal bool IsMicrophoneItem(ToolStripMenuItem item)
        {
            return (item.Text ?? string.Empty).StartsWith("microphone", StringComparison.Ordinal);
        }

        internal bool IsRedirectTwo(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId == 2;
        }

        internal string TextOfLine2(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.Text;
        }

        /// <summary>
        /// Returns true for every byte value from 0 to 255.
        /// </summary>
        internal bool AcceptsAnyId(byte id)
        {
            return true;
        }

        internal string TextOfItemOrSeparator2(ToolStripItem item)
        {
            return item is ToolStripSeparator ? string.Empty : item.Text ?? string.Empty;
        }

        /// <summary>
        /// Exact, ordinal string equality with the shared unsupported text. A line that only
        /// contains it does not match.
        /// </summary>
        internal bool IsDevicesUnsupported(string line)
        {
            return line == SessionDeviceTexts.DevicesUnsupported;
        }

        internal string TextOfLine3(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.Text;
        }

        internal bool IsRedirectOne4(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId == 1;
        }

        internal bool IsRedirectOne5(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId == 1;
        }

        /// <summary>
        /// True for RedirectId 2 or 3 and false for everything else, including 1.
        /// </summary>
        internal bool IsRedirectTwoOrThree(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId is 2 or 3;
        }

        internal bool IsError(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.Level == DeviceLevel.Problem;
        }

        internal string TextOfLine4(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.Text;
        }

        internal bool IsRedirectOne6(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId == 1;
        }

        internal string TextOfItem1(ToolStripItem item)
        {
            return item.Text ?? string.Empty;
        }

        /// <summary>
        /// Same ordinal, case-sensitive prefix rule as the microphone test, here for "sound".
        /// </summary>
        internal bool IsSoundItem(ToolStripMenuItem item)
        {
            return (item.Text ?? string.Empty).StartsWith("sound", StringComparison.Ordinal);
        }

        internal string TextOfItem2(ToolStripItem item)
        {
            return item.Text ?? string.Empty;
        }

        internal bool IsRedirectOne7(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId == 1;
        }

        internal string TextOfItem3(ToolStripItem item)
        {
            return item.Text ?? string.Empty;
        }

        internal bool IsRedirectOne8(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.RedirectId == 1;
        }

        internal string TextOfLine5(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.Text;
        }

        internal string TextOfItem4(ToolStripItem item)
        {
            return item.Text ?? string.Empty;
        }

        /// <summary>
        /// Raises the unsupported event on the fake session with a fixed reason text, so code under
        /// test reacts as if the host had refused redirection.
        /// </summary>
        internal void RaiseUnsupported(FakeClientSession session)
        {
            session.RaiseDevicesUnsupported("the host does not support device redirection");
        }

        internal string TextOfLine6(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.Text;
        }

        internal string TextOfLine7(Galnevia.Client.Redirection.DeviceLine line)
        {
            return line.Text;
        }
    }

    /// <summary>
    /// Groups one devices section with four hosts, each predicate reading the IsLoaded flag of its
    /// own section. Every field must be assigned before its predicate is polled, because a null
    /// field makes the predicate throw instead of returning false.
    /// </summary>
    private sealed class LoadedSections
    {
        public Galnevia.Client.UI.DevicesSection part;
        public DevicesHost unchosen;
        public DevicesHost known;
        public DevicesHost empty;
        public DevicesHost quiet;
        public LoadedSections()
        {
        }

        internal bool SectionLoaded()
        {
            return part.IsLoaded;
        }

        internal bool UnchosenLoaded()
        {
            return unchosen.DevicesPart.IsLoaded;
        }

        internal bool KnownLoaded()
        {
            return known.DevicesPart.IsLoaded;
        }

        internal bool EmptyLoaded()
        {
            return empty.DevicesPart.IsLoaded;
        }

        internal bool QuietLoaded()
        {
            return quiet.DevicesPart.IsLoaded;
        }
    }

    private sealed class AcceptedSection
    {
        public Galnevia.Client.UI.DevicesSection part;
        public AcceptedSection()
        {
        }

        internal bool AcceptedReady()
        {
            // Ready only when the Sound group's list state is exactly Ready. Any other state,
            // such as one still loading, gives false.
            return part.StateOf(DeviceGroup.Sound) == Galnevia.Client.UI.DevicesSection.ListState.Ready;
        }

        internal bool Loaded()
        {
            return part.IsLoaded;
        }
    }

    /// <summary>
    /// Collects print notices that can arrive from another thread. Add locks on the list itself, so
    /// anything reading or copying the list has to take the same lock to see a consistent count.
    /// The list must be assigned before the first Add. Break only stores its text, and a later call
    /// overwrites an earlier one.
    /// </summary>
    private sealed class NoticeLog
    {
        public List<PrintNotice> notices;

        public string broken;

        public NoticeLog()
        {
        }

        internal void Add(PrintNotice notice)
        {
            lock (notices)
            {
                notices.Add(notice);
            }
        }

        internal void Break(string text)
        {
            broken = text;
        }
    }

    /// <summary>
    /// Two mirror-image predicates on one window's banner, so a check can wait first for it to
    /// appear and then for it to go away.
    /// </summary>
    private sealed class BannerWatch
    {
        public Galnevia.Client.UI.SessionWindow window;

        public BannerWatch()
        {
        }

        internal bool BannerShown()
        {
            return window.Banner.IsActive;
        }

        internal bool BannerHidden()
        {
            return !window.Banner.IsActive;
        }
    }

    private sealed class BoardWatch
    {
        public DeviceBoard board;

        public Galnevia.Client.UI.SessionWindow window;

        public BoardWatch()
        {
        }

        /// <summary>
        /// Scans every board line for the exact switched-off microphone text. A line that differs
        /// in any character, including trailing text, does not count.
        /// </summary>
        internal bool MicrophoneOff()
        {
            return board.Lines.Any(delegate (DeviceLine line)
            {
                return line.Text == "microphone: switched off for this session";
            });
        }

        internal bool NoticesShown()
        {
            return window.Notices.IsActive;
        }

        /// <summary>
        /// Exact count: true at two notices but false at three. If a third notice arrives between
        /// polls, a wait on this never succeeds.
        /// </summary>
        internal bool TwoNotices()
        {
            return window.Notices.Lines.Count == 2;
        }

        internal bool OfficeReady()
        {
            return board.Lines.Any(delegate (DeviceLine line)
            {
                return line.Text == "printer Office laser: ready for the remote PC";
            });
        }

        internal bool OneLine()
        {
            return board.Lines.Count == 1;
        }
    }

    /// <summary>
    /// Watches two windows: its own window's banner and, through the quiet harness, a second
    /// window's banner. This lets a check confirm that one window shows a banner while the other
    /// one does not.
    /// </summary>
    private sealed class QuietBannerWatch
    {
        public Galnevia.Client.UI.SessionWindow window;

        public DeviceHarness quiet;

        public QuietBannerWatch()
        {
        }

        internal bool BannerShown()
        {
            return window.Banner.IsActive;
        }

        internal bool BannerHidden()
        {
            return !window.Banner.IsActive;
        }

        internal bool BannerShownAgain()
        {
            return window.Banner.IsActive;
        }

        internal bool QuietBannerShown()
        {
            return quiet.Window.Banner.IsActive;
        }
    }

    private sealed class ClosedSoundWatch
    {
        public Galnevia.Client.UI.SessionWindow window;

        public DeviceBoard board;

        public ClosedSoundWatch()
        {
        }

        internal bool NoticesShown()
        {
            return window.Notices.IsActive;
        }

        /// <summary>
        /// Looks for the exact closed-sound text anywhere on the board, not just on the first line.
        /// </summary>
        internal bool SoundClosed()
        {
            return board.Lines.Any(delegate (DeviceLine line)
            {
                return line.Text == "sound: closed: the session ended";
            });
        }
    }

    /// <summary>
    /// Observes one window's notices and banner through a series of exact counts and last-line
    /// texts, and can also look at a second harness's window through old.
    /// </summary>
    private sealed class CameraWatch
    {
        public DeviceBoard board;

        public Galnevia.Client.UI.SessionWindow window;

        public DeviceHarness old;

        public CameraWatch()
        {
        }

        /// <summary>
        /// Returns the first line with RedirectId 2. Enumerable.First throws when no such line
        /// exists, so this should be called only after the board has that line.
        /// </summary>
        internal DeviceLine CameraLine()
        {
            return board.Lines.First(delegate (DeviceLine line)
            {
                return line.RedirectId == 2;
            });
        }

        internal bool NoticesShown()
        {
            return window.Notices.IsActive;
        }

        internal bool BannerShown()
        {
            return window.Banner.IsActive;
        }

        /// <summary>
        /// The two, three and four notice tests are exact counts, so a check that waits on them in
        /// turn must see each count before the next notice arrives.
        /// </summary>
        internal bool TwoNotices()
        {
            return window.Notices.Lines.Count == 2;
        }

        internal bool ThreeNotices()
        {
            return window.Notices.Lines.Count == 3;
        }

        internal bool BannerShownAgain()
        {
            return window.Banner.IsActive;
        }

        internal bool BannerHidden()
        {
            return !window.Banner.IsActive;
        }

        internal bool FourNotices()
        {
            return window.Notices.Lines.Count == 4;
        }

        /// <summary>
        /// Reads the newest notice at index Count - 1. With no notices the index would be -1, so
        /// this assumes at least one notice is already present, as a preceding NoticesShown wait
        /// ensures.
        /// </summary>
        internal bool CameraInUseNoticed()
        {
            IReadOnlyList<string> lines = window.Notices.Lines;
            return lines[lines.Count - 1] == "The camera of this PC is on: Camera on the remote PC is using it.";
        }

        internal bool CameraOffNoticed()
        {
            IReadOnlyList<string> lines = window.Notices.Lines;
            return lines[lines.Count - 1] == SessionDeviceTexts.CameraOffNotice;
        }

        /// <summary>
        /// Reads the notices of another harness's window rather than this watch's own, so a check
        /// can tell which session a notice went to.
        /// </summary>
        internal bool OldNoticesShown()
        {
            return old.Window.Notices.IsActive;
        }
    }

    private sealed class NoticeWatch
    {
        public Galnevia.Client.UI.SessionWindow window;

        public NoticeWatch()
        {
        }

        internal bool NoticesShown()
        {
            return window.Notices.IsActive;
        }

        internal bool TwoNotices()
        {
            return window.Notices.Lines.Count == 2;
        }

        internal bool ThreeNotices()
        {
            return window.Notices.Lines.Count == 3;
        }

        internal bool BannerShown()
        {
            return window.Banner.IsActive;
        }
    }

    /// <summary>
    /// Ties a harness, its window and a board together so a check can count pending questions, read
    /// the newest notice and inspect the line with RedirectId 1.
    /// </summary>
    private sealed class OccupantWatch
    {
        public DeviceHarness harness;

        public Galnevia.Client.UI.SessionWindow window;

        public DeviceBoard board;

        public OccupantWatch()
        {
        }

        /// <summary>
        /// Exact count of one from PeekQuestions, so two pending questions fail it just as zero do.
        /// </summary>
        internal bool OneQuestion()
        {
            return harness.PeekQuestions().Count == 1;
        }

        internal bool OneQuestionAgain()
        {
            return harness.PeekQuestions().Count == 1;
        }

        internal bool RecorderEnded()
        {
            IReadOnlyList<string> lines = window.Notices.Lines;
            return lines[lines.Count - 1] == "Made-up recorder was ended on the remote PC.";
        }

        /// <summary>
        /// Takes the first line with RedirectId 1 and compares its text exactly. First throws if no
        /// such line exists yet.
        /// </summary>
        internal bool MicrophoneInUse()
        {
            return board.Lines.First(delegate (DeviceLine line)
            {
                return line.RedirectId == 1;
            }).Text == "microphone: in use by the remote PC";
        }
    }

    /// <summary>
    /// Drives one answer to a held-microphone question and then waits for the resulting notice, so
    /// a single call covers a whole outcome.
    /// </summary>
    private sealed class OccupantOutcome
    {
        public DeviceHarness harness;

        public Galnevia.Client.UI.SessionWindow window;

        public OccupantOutcome()
        {
        }

        /// <summary>
        /// Clicks the first item ItemsOfTheMicrophone returns for the harness, takes the harness's
        /// questions, then raises an occupant result for device id 1 carrying the given status,
        /// which may be null, along with the detail and text. It then pumps until the newest notice
        /// equals said. The label passed to the wait includes the expected text, so a timeout names
        /// the notice that never came.
        /// </summary>
        internal void Answer(System.Nullable<DeviceOccupantCloseStatus> status, DeviceFailureCode detail, string text, string said)
        {
            ItemsOfTheMicrophone(harness)[0].PerformClick();
            harness.TakeQuestions();
            harness.Session.RaiseOccupantResult(1, status, detail, text);
            Pump.Until(delegate
            {
                IReadOnlyList<string> lines = window.Notices.Lines;
                return lines[lines.Count - 1] == said;
            }, "the notice: " + said);
        }

        /// <summary>
        /// Ordinal substring match against every line of the controller's device board. The held-by
        /// program's name counts anywhere within a line, unlike the exact matches used elsewhere.
        /// </summary>
        internal bool StubbornShown()
        {
            return harness.Controller.Devices.Lines.Any(delegate (DeviceLine line)
            {
                return line.Text.Contains("Made-up stubborn tool", StringComparison.Ordinal);
            });
        }
    }

    /// <summary>
    /// Compares the newest notice in the outcome's window with said, so both fields must be set
    /// before polling.
    /// </summary>
    private sealed class SaidWatch
    {
        public string said;

        public OccupantOutcome outcome;

        public SaidWatch()
        {
        }

        internal bool Said()
        {
            IReadOnlyList<string> lines = outcome.window.Notices.Lines;
            return lines[lines.Count - 1] == said;
        }
    }

    private sealed class StubbornWatch
    {
        public Galnevia.Client.UI.SessionWindow window;

        public StubbornWatch()
        {
        }

        /// <summary>
        /// Exact text of the newest notice. Like the other last-line checks, it assumes at least
        /// one notice exists.
        /// </summary>
        internal bool StubbornRefused()
        {
            IReadOnlyList<string> lines = window.Notices.Lines;
            return lines[lines.Count - 1] == "Made-up stubborn tool could not be ended: Windows would not let Galnevia end it";
        }
    }

    private sealed class CableWatch
    {
        public Galnevia.Client.UI.SessionWindow window;

        public DeviceBoard board;

        public CableWatch()
        {
        }

        internal bool NoticesShown()
        {
            return window.Notices.IsActive;
        }

        /// <summary>
        /// Tests only the first board line, with an ordinal suffix match. The board must already
        /// hold a line, or the indexer fails.
        /// </summary>
        internal bool CableInUse()
        {
            return board.Lines[0].Text.EndsWith("the cable is in use there", StringComparison.Ordinal);
        }
    }

    private sealed class NoticesWatch
    {
        public Galnevia.Client.UI.SessionWindow window;

        public NoticesWatch()
        {
        }

        internal bool NoticesShown()
        {
            return window.Notices.IsActive;
        }
    }

    /// <summary>
    /// Starts print jobs on one printer device and tracks the running task. The file path points to
    /// no real file, so the outcome depends on how the printer device handles that.
    /// </summary>
    private sealed class PrintWatch
    {
        public Galnevia.Client.Core.Devices.IPrinterDevice printer;

        public PrintJobParameters settings;

        public Galnevia.Client.UI.SessionWindow window;

        public Task<Galnevia.Client.Core.Devices.PrintOutcome> running;

        public PrintWatch()
        {
        }

        /// <summary>
        /// Prints as PDF with job title Report.pdf and 2 copies, and it can't be cancelled. The
        /// caller stores the returned task in running before polling PrintDone.
        /// </summary>
        internal Task<Galnevia.Client.Core.Devices.PrintOutcome> PrintReport()
        {
            return printer.PrintAsync("not-a-real-file.pdf", PrintJobFormat.Pdf, settings, "Report.pdf", 2, CancellationToken.None);
        }

        internal bool NoticesShown()
        {
            return window.Notices.IsActive;
        }

        /// <summary>
        /// IsCompleted is also true for a faulted or cancelled task, so this shows only that the
        /// job has finished, not that it succeeded.
        /// </summary>
        internal bool PrintDone()
        {
            return running.IsCompleted;
        }

        internal bool TwoNotices()
        {
            return window.Notices.Lines.Count == 2;
        }

        /// <summary>
        /// Same call as PrintReport, except the job title is Letter.pdf and it prints 1 copy.
        /// </summary>
        internal Task<Galnevia.Client.Core.Devices.PrintOutcome> PrintLetter()
        {
            return printer.PrintAsync("not-a-real-file.pdf", PrintJobFormat.Pdf, settings, "Letter.pdf", 1, CancellationToken.None);
        }

        internal bool FourNotices()
        {
            return window.Notices.Lines.Count == 4;
        }
    }

    /// <summary>
    /// Waits for exactly one notice and, separately, for the notice area to become inactive.
    /// </summary>
    private sealed class QuietNotices
    {
        public Galnevia.Client.UI.SessionWindow window;

        public QuietNotices()
        {
        }

        internal bool OneNotice()
        {
            return window.Notices.Lines.Count == 1;
        }

        internal bool NoticesHidden()
        {
            return !window.Notices.IsActive;
        }
    }
}

/// <summary>
/// Stand-ins for devices: the real sound and the real camera sit behind hardware this machine may not have, so the
/// checks use the devices written here.
/// </summary>
internal static class MadeUpDevices
{
    /// <summary>
    /// Default playback device. Headphones below is the second, non-default playback device.
    /// </summary>
    public static readonly Galnevia.Client.Devices.Audio.AudioEndpoint Speakers =
        new(Id: "play-1", Name: "Speakers (Made-up audio)", Kind: AudioEndpointKind.Playback, IsDefault: true);

    public static readonly Galnevia.Client.Devices.Audio.AudioEndpoint Headphones =
        new(Id: "play-2", Name: "Headphones (Made-up USB)", Kind: AudioEndpointKind.Playback, IsDefault: false);

    /// <summary>
    /// Default capture device. Headset below is the non-default one, which Everything picks, so
    /// choosing it differs from falling back to the default.
    /// </summary>
    public static readonly Galnevia.Client.Devices.Audio.AudioEndpoint Microphone =
        new(Id: "rec-1", Name: "Microphone (Made-up audio)", Kind: AudioEndpointKind.Capture, IsDefault: true);

    public static readonly Galnevia.Client.Devices.Audio.AudioEndpoint Headset =
        new(Id: "rec-2", Name: "Headset (Made-up USB)", Kind: AudioEndpointKind.Capture, IsDefault: false);

    /// <summary>
    /// The two cameras have different ids and names, so a check can tell the first camera from the
    /// second, which Everything picks.
    /// </summary>
    public static readonly CameraEntry Camera = new("cam-1", "Made-up camera");

    public static readonly CameraEntry SecondCamera = new("cam-3", "Made-up second camera");

    /// <summary>
    /// Three modes in three different pixel formats. The first omits the final argument that the
    /// other two pass.
    /// </summary>
    public static readonly IReadOnlyList<NativeCameraMode> CameraModes =
    [
        new(1280, 720, CameraPixelFormat.Nv12, 30.0, string.Empty),
        new(1280, 720, CameraPixelFormat.Rgb32, 10.0, string.Empty, 1),
        new(640, 480, CameraPixelFormat.Yuy2, 29.97, string.Empty, 2)
    ];

    /// <summary>
    /// The three programs differ in their two flags: both true for Recorder, false then true for
    /// Stubborn, both false for Sounds, which also has an empty display name.
    /// </summary>
    public static readonly OccupyingProgram Recorder = new(11, true, true, 4242, "recorder.exe", "Made-up recorder");

    /// <summary>A program the demand shows and refuses to end — for the check that says so instead.</summary>
    public static readonly OccupyingProgram Stubborn = new(21, false, true, 777, "stubborn.exe", "Made-up stubborn tool");

    public static readonly OccupyingProgram Sounds = new(0, false, false, 4, "audiodg.exe", string.Empty);

    /// <summary>A status for an emulated device.</summary>
    public static DeviceStatus Status(byte id, DeviceKind kind, string name, DeviceState state,
        DeviceFailureCode code = DeviceFailureCode.None, string text = "") =>
        new(id, kind, name, state, code, text, null, null);

    /// <summary>A device stopped because programs hold it, with the resource they hold.</summary>
    public static DeviceStatus Occupied(byte id, DeviceKind kind, string name, string resource, params OccupyingProgram[] programs) =>
        new(id, kind, name, DeviceState.Offered, DeviceFailureCode.Occupied, "the cable is in use", new DeviceOccupants(resource, programs), null);

    /// <summary>
    /// Expression-bodied, so every read builds a new choices object. A check that changes the
    /// result can't affect the next caller. It selects sound, the non-default headset, the second
    /// camera and the Office and Back room printers.
    /// </summary>
    public static Galnevia.Client.Redirection.DeviceChoices Everything => new()
    {
        PlaySound = true,
        UseMicrophone = true,
        Microphone = Headset,
        Camera = SecondCamera,
        Printers = [Office, BackRoom]
    };

    /// <summary>
    /// The only default among the made-up printers. It shares the default capabilities with the
    /// others that set them.
    /// </summary>
    public static readonly Galnevia.Client.Devices.Printing.PrinterEntry Office = new()
    {
        Name = "Office laser",
        IsDefault = true,
        Port = "IP_10.0.0.5",
        Capabilities = SavingPrinter.DefaultCapabilities
    };

    /// <summary>
    /// Same capabilities as Office laser, but not the default.
    /// </summary>
    public static readonly Galnevia.Client.Devices.Printing.PrinterEntry BackRoom = new()
    {
        Name = "Back room",
        Port = "USB001",
        Capabilities = SavingPrinter.DefaultCapabilities
    };

    /// <summary>One that writes a file the owner is asked for first, and one that only starts a program of its own.</summary>
    public static readonly Galnevia.Client.Devices.Printing.PrinterEntry PdfWriter = new()
    {
        Name = "Made-up PDF writer",
        Port = "PORTPROMPT:",
        PrintsToFile = true,
        Capabilities = SavingPrinter.DefaultCapabilities,
        Remark = "asks for a file name when it prints"
    };

    /// <summary>
    /// Declares no print-to-file flag, unlike the PDF writer above, while its remark says it may
    /// write a file or start a program.
    /// </summary>
    public static readonly Galnevia.Client.Devices.Printing.PrinterEntry NoteBook = new()
    {
        Name = "Made-up notebook",
        Port = "nul:",
        Capabilities = SavingPrinter.DefaultCapabilities,
        Remark = "a virtual printer: it writes a file or starts a program of its own, and may show a window"
    };

    /// <summary>
    /// Not ready, with offline status text, and it is the only printer here that sets no
    /// capabilities, so they keep the type's default.
    /// </summary>
    public static readonly Galnevia.Client.Devices.Printing.PrinterEntry Silent = new()
    {
        Name = "Made-up network printer",
        Port = "IP_10.0.0.99",
        IsReady = false,
        StatusText = "offline",
        Remark = "did not say what it can do in time; offline"
    };
}
