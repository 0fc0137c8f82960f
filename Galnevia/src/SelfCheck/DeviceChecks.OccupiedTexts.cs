/*
 * Checks, in one long run, the sentences built from a device status whose device is held by
 * programs on the remote PC. MadeUpDevices builds each status and the programs in it,
 * SessionDeviceTexts turns them into text, and Expect compares that text with an exact sentence, a
 * prefix or a fragment. Some results are kept in locals because later checks reuse them. The
 * notice, the four questions and every report from the answer-and-code loop are gathered into one
 * list. At the end that list is scanned for enum member names and for the digits of an
 * out-of-range code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Devices;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.SelfCheck;

// The sentences about what holds a device on the remote PC: the text, and the two questions and
// the notice built from it.
internal static partial class DeviceChecks
{
    /// <summary>
    /// The steps run in order and share locals. oneHolder feeds pcLine and the notice. The question
    /// strings built from pcLine are checked where they are made and then added to the final scan.
    /// </summary>
    public static void OccupiedSentences()
    {
        // This is the cable name given to Occupied. It shows in parentheses after "microphone
        // cable" only when it is not empty: passing string.Empty, as the next check does, leaves
        // out the parentheses.
        const string Cable = "Made-up cable";

        // One program; two; three; more than three; and a program that has neither a name nor a
        // file name.
        Expect.Equal(
            "microphone: the microphone cable (Made-up cable) of the remote PC is in use by "
            + "Made-up recorder",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Occupied(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, Cable,
                    [MadeUpDevices.Recorder]),
                false, false),
            "a program holds the cable");
        // Two holders are joined by "and" with no comma. An empty cable name removes both the
        // parentheses and the space before them, so the phrase reads "cable of the remote PC".
        Expect.Equal(
            "microphone: the microphone cable of the remote PC is in use by "
            + "Made-up recorder and Made-up stubborn tool",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Occupied(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, string.Empty,
                    [MadeUpDevices.Recorder, MadeUpDevices.Stubborn]),
                false, false),
            "two programs, and a cable that the host did not name");
        // Sounds has no display name, so its file audiodg.exe is used. Three names are still
        // listed in full, with commas between the first ones and "and" before the last.
        Expect.Equal(
            "microphone: the microphone cable of the remote PC is in use by "
            + "Made-up recorder, Made-up stubborn tool and audiodg.exe",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Occupied(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, string.Empty,
                    [MadeUpDevices.Recorder, MadeUpDevices.Stubborn, MadeUpDevices.Sounds]),
                false, false),
            "three programs, and one without a name is called by its file");
        // With four holders only the first two are named and the rest are counted: 4 - 2 = 2 gives
        // "2 other programs". So the third name drops out as well, rather than three names plus "1
        // other program".
        Expect.Equal(
            "microphone: the microphone cable of the remote PC is in use by "
            + "Made-up recorder, Made-up stubborn tool and 2 other programs",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Occupied(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, string.Empty,
                    [
                        MadeUpDevices.Recorder,
                        MadeUpDevices.Stubborn,
                        MadeUpDevices.Sounds,
                        new(31, false, false, 9, "other.exe", string.Empty),
                    ]),
                false, false),
            "more than three programs");
        // Both the file and the name are empty here, so the text says "a program without a name"
        // and never leaves a gap after "by".
        Expect.Equal(
            "microphone: the microphone cable of the remote PC is in use by a program without a name",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Occupied(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, string.Empty,
                    [new OccupyingProgram(5, true, true, 1, string.Empty, string.Empty)]),
                false, false),
            "a program that has neither a name nor a file name");
        // For a camera, "the microphone cable" becomes "what the remote PC needs for it". The
        // cable name still follows in parentheses.
        Expect.Equal(
            "camera: what the remote PC needs for it (Made-up cable) is in use by Made-up recorder",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Occupied(
                    2, DeviceKind.Camera, "Made-up camera", Cable, [MadeUpDevices.Recorder]),
                false, false),
            "a device that is not a microphone");

        // The host's words instead of the list: when nothing is named the host may say why, and
        // without its words the line says nothing more.
        Expect.Equal(
            "microphone: the microphone cable (Made-up cable) of the remote PC is in use: "
            + "the cable is a default playback device of the PC",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Occupied(
                        1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, Cable, [])
                    with { Text = "the cable is a default playback device of the PC" },
                false, false),
            "nothing is named, the host says why");
        // With no occupants and an empty Text, the line stops at "in use" with no colon. A colon
        // is added only when the host's words follow it.
        Expect.Equal(
            "microphone: the microphone cable of the remote PC is in use",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Occupied(
                        1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, string.Empty, [])
                    with { Text = string.Empty },
                false, false),
            "nothing is named, the host says nothing");

        // A status with the host's words but no occupants at all: the words follow the line after
        // a colon.
        Expect.Equal(
            "microphone: the microphone cable of the remote PC is in use: the host said so",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Status(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, DeviceState.Offered,
                    DeviceFailureCode.Occupied, "the host said so"),
                false, false),
            "a status without the occupants at all");

        // A name of a few hundred characters is cut, and the line ends with an ellipsis.
        string clipped = SessionDeviceTexts.DeviceLineText(
            MadeUpDevices.Occupied(
                1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, string.Empty,
                [new OccupyingProgram(6, true, true, 1, "x.exe", new string('N', 300))]),
            false,
            false);
        // Only the bound is checked: a 300-character name must give a line under 200 characters
        // that ends in "...". The exact cut point can change without breaking this check.
        Expect.True(
            clipped.Length < 200 && clipped.EndsWith("...", StringComparison.Ordinal),
            "a long name is cut");

        // The entry in the Devices menu and the tip on it.
        Expect.Equal(
            "Close Q&A tool...",
            SessionDeviceTexts.CloseProgramItem(
                new OccupyingProgram(7, true, true, 1, "qa.exe", "Q&A tool")),
            "the name is shown as it is; the menu doubles the ampersand when it builds the item");
        // Stubborn can only be ended, yet its item still begins with "Close". The wording of the
        // menu item does not depend on how the program will be stopped.
        Expect.Equal(
            "Close Made-up stubborn tool...",
            SessionDeviceTexts.CloseProgramItem(MadeUpDevices.Stubborn),
            "the item of a program that can only be ended");
        Expect.Equal(
            "Close audiodg.exe...",
            SessionDeviceTexts.CloseProgramItem(MadeUpDevices.Sounds),
            "a program without a name is called by its file");
        // The tip joins the file name and the process number, 4242 for Recorder, and leaves out
        // the display name that the item uses.
        Expect.Equal(
            "recorder.exe, process 4242 on the remote PC",
            SessionDeviceTexts.ProgramDetails(MadeUpDevices.Recorder),
            "the tip of the item");

        // A name that shows nothing is not shown: the file names the program, and a program
        // without even that is a program without a name. The item, the title, the tip and the
        // question agree on it.
        OccupyingProgram invisibleName = new(8, true, true, 4242, "recorder.exe", "\u200B\u2060");
        // The display name here holds only characters that show nothing. It is treated like an
        // empty name, so the item falls back to the file recorder.exe.
        Expect.Equal(
            "Close recorder.exe...",
            SessionDeviceTexts.CloseProgramItem(invisibleName),
            "a name that shows nothing is not shown, the file is");
        Expect.Equal(
            "recorder.exe", SessionDeviceTexts.ProgramTitle(invisibleName),
            "and it is the title in the questions and the notices");
        // Both the file and the name show nothing, so every text must fall back to the same phrase
        // it uses when both are empty.
        OccupyingProgram invisibleBothWays = new(9, true, true, 4242, "\uFEFF", "\u200B");
        Expect.Equal(
            "Close a program without a name...",
            SessionDeviceTexts.CloseProgramItem(invisibleBothWays),
            "a program whose name and file show nothing has no name");
        Expect.Equal(
            "a program without a name", SessionDeviceTexts.ProgramTitle(invisibleBothWays),
            "and is called so in the questions and the notices");
        Expect.Equal(
            "a program without a name, process 4242 on the remote PC",
            SessionDeviceTexts.ProgramDetails(invisibleBothWays),
            "and so in the tip");
        // The DeviceLine here has an Occupied level and a null occupant list. Only the program's
        // title inside the question is checked.
        Expect.Contains(
            SessionDeviceTexts.CloseProgramQuestion(
                new DeviceLine(
                    1,
                    DeviceKind.Microphone,
                    MadeUpDevices.Headset.Name,
                    "microphone: in use",
                    DeviceLevel.Problem,
                    true,
                    null),
                invisibleBothWays),
            "Close a program without a name on the remote PC?",
            "and in the question");

        // A status that says the remote PC cannot take the device, or closed it, puts the code
        // into words.
        Expect.Equal(
            "microphone: the remote PC cannot take a microphone (something there is using what it needs)",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Status(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name,
                    DeviceState.Unsupported, DeviceFailureCode.Occupied, string.Empty),
                false, false),
            "an answer of unsupported with that code");
        // A Closed state with the same code keeps the same words in parentheses as the unsupported
        // case. Only the lead changes, to "closed by the remote PC".
        Expect.Equal(
            "microphone: closed by the remote PC (something there is using what it needs)",
            SessionDeviceTexts.DeviceLineText(
                MadeUpDevices.Status(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name,
                    DeviceState.Closed, DeviceFailureCode.Occupied, string.Empty),
                false, false),
            "a close with that code");

        // The notice about what holds the device, the two questions about closing a program, and
        // what is said after an answer.
        DeviceStatus oneHolder = MadeUpDevices.Occupied(
            1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, Cable,
            [MadeUpDevices.Recorder]);
        // One holder that can be closed gives a singular "the program", and the Devices menu is
        // offered as one way to close it.
        Expect.Equal(
            "microphone: the microphone cable (Made-up cable) of the remote PC is in use by "
            + "Made-up recorder. Close the program from the Devices menu or on the remote PC, "
            + "and the microphone starts by itself.",
            SessionDeviceTexts.OccupiedNotice(oneHolder),
            "a program that can be closed");
        // With two holders the advice becomes plural, "the programs". The menu is still offered
        // because at least one holder can be closed from it.
        Expect.Equal(
            "microphone: the microphone cable (Made-up cable) of the remote PC is in use by "
            + "Made-up recorder and Made-up stubborn tool. Close the programs from the Devices "
            + "menu or on the remote PC, and the microphone starts by itself.",
            SessionDeviceTexts.OccupiedNotice(
                MadeUpDevices.Occupied(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, Cable,
                    [MadeUpDevices.Recorder, MadeUpDevices.Stubborn])),
            "programs that can be closed");
        // Sounds cannot be closed from the menu, so the Devices menu drops out of the advice and
        // only the remote PC is named.
        Expect.Equal(
            "microphone: the microphone cable of the remote PC is in use by audiodg.exe. "
            + "Close the program on the remote PC, and the microphone starts by itself.",
            SessionDeviceTexts.OccupiedNotice(
                MadeUpDevices.Occupied(
                    1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, string.Empty,
                    [MadeUpDevices.Sounds])),
            "a program that Galnevia may not close");
        // With no holders there is nothing to close, so the advice becomes "as soon as the remote
        // PC can take it". A period is added after the host's words.
        Expect.Equal(
            "microphone: the microphone cable of the remote PC is in use: "
            + "it is the default playback device. "
            + "The microphone starts by itself as soon as the remote PC can take it.",
            SessionDeviceTexts.OccupiedNotice(
                MadeUpDevices.Occupied(
                        1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, string.Empty, [])
                    with { Text = "it is the default playback device" }),
            "nothing is named");

        // The host's words end with the stop of a sentence: a text that already ends in one must
        // not come out with two.
        Expect.Equal(
            "microphone: the microphone cable of the remote PC is in use: "
            + "it is the default playback device. "
            + "The microphone starts by itself as soon as the remote PC can take it.",
            SessionDeviceTexts.OccupiedNotice(
                MadeUpDevices.Occupied(
                        1, DeviceKind.Microphone, MadeUpDevices.Headset.Name, string.Empty, [])
                    with { Text = "it is the default playback device." }),
            "and a text that ends with a stop is not given a second one");

        // This line carries oneHolder.Occupants, so the questions built from it below can name the
        // cable, "(Made-up cable)", taken from that status.
        DeviceLine pcLine = new(
            1,
            DeviceKind.Microphone,
            MadeUpDevices.Headset.Name,
            "microphone: in use",
            DeviceLevel.Problem,
            true,
            oneHolder.Occupants);
        // The first question for a program that can be asked to close begins with "Close ... on
        // the remote PC?". The rest of the text is checked only by fragments.
        string asking = SessionDeviceTexts.CloseProgramQuestion(pcLine, MadeUpDevices.Recorder);
        Expect.True(
            asking.StartsWith("Close Made-up recorder on the remote PC?", StringComparison.Ordinal),
            "the first question is about closing the program");
        Expect.Contains(
            asking, "the microphone cable (Made-up cable) of the remote PC",
            "and names the cable");
        // Here the third argument is true and there is no host reason. The sentence must begin by
        // stating that the program still runs, before asking to end it.
        string askingEnd =
            SessionDeviceTexts.EndProgramQuestion(pcLine, MadeUpDevices.Recorder, true, null);
        Expect.True(
            askingEnd.StartsWith(
                "Made-up recorder is still running.",
                StringComparison.Ordinal),
            "the second question says that the program is still running, which is true whatever "
            + "the host said");
        Expect.Contains(askingEnd, "End it anyway?", "and asks to end it");
        Expect.Contains(
            askingEnd, "the microphone cable (Made-up cable) of the remote PC",
            "and names the cable");
        Expect.Contains(
            askingEnd, "anything it has not saved is lost", "and says what it costs");
        // This negative check keeps the second question from claiming that a close request was
        // made. The request may never have been sent.
        Expect.True(
            !askingEnd.Contains("asked to", StringComparison.Ordinal),
            "and does not say that the program was asked to close, which it may not have been");
        // A host reason goes in parentheses straight after "is still running" and before the
        // period, word for word.
        string askingEndReason = SessionDeviceTexts.EndProgramQuestion(
            pcLine, MadeUpDevices.Recorder, true, "the program has no window to ask to close");
        Expect.True(
            askingEndReason.StartsWith(
                "Made-up recorder is still running (the program has no window to ask to close).",
                StringComparison.Ordinal),
            "the words of the host are shown as they are");
        Expect.Contains(askingEndReason, "End it anyway?", "and it asks to end it all the same");
        // Even when the host's words say the program was asked, they are shown only inside the
        // parentheses. The sentence's own wording stays neutral.
        string askingEndRefused = SessionDeviceTexts.EndProgramQuestion(
            pcLine,
            MadeUpDevices.Recorder,
            true,
            "the program was asked to close and is still running");
        Expect.True(
            askingEndRefused.StartsWith(
                "Made-up recorder is still running (the program was asked to close and is still running).",
                StringComparison.Ordinal),
            "whichever words they are");
        // With false as the third argument there is no window to ask, so the very first question
        // is about ending the program and says why.
        string askingWithoutWindow =
            SessionDeviceTexts.EndProgramQuestion(pcLine, MadeUpDevices.Stubborn, false, null);
        Expect.True(
            askingWithoutWindow.StartsWith(
                "End Made-up stubborn tool on the remote PC?",
                StringComparison.Ordinal),
            "a program with no window to ask is ended on the first question");
        Expect.Contains(
            askingWithoutWindow, "has no window that Galnevia can ask to close",
            "and the question says that");

        // After builds the report on Recorder for one answer. The second argument is true when the
        // program was ended rather than asked to close: Closed with false gives "was closed" and
        // with true gives "was ended".
        Expect.Equal(
            "Made-up recorder was closed on the remote PC.",
            After(DeviceOccupantCloseStatus.Closed, false, DeviceFailureCode.None),
            "asked to close, and closed");
        Expect.Equal(
            "Made-up recorder was ended on the remote PC.",
            After(DeviceOccupantCloseStatus.Closed, true, DeviceFailureCode.None),
            "ended");
        // Gone means the program had already left, so the report says it is no longer in the way
        // rather than that it was closed.
        Expect.Equal(
            "Made-up recorder is not in the way any more.",
            After(DeviceOccupantCloseStatus.Gone, false, DeviceFailureCode.None),
            "gone already");
        // continues: true means another question follows. The report therefore stops after "still
        // running" and gives no advice.
        Expect.Equal(
            "Made-up recorder is still running.",
            After(DeviceOccupantCloseStatus.StillRunning, false, DeviceFailureCode.None, continues: true),
            "still running, and the next question follows");
        Expect.Equal(
            "Made-up recorder is still running (the program has no window to ask to close).",
            After(
                DeviceOccupantCloseStatus.StillRunning,
                false,
                DeviceFailureCode.None,
                "the program has no window to ask to close",
                continues: true),
            "still running because it has no window to ask: the words of the host are shown, "
            + "and it is not said that it was asked");
        Expect.Equal(
            "Made-up recorder is still running (the program was asked to close and is still running).",
            After(
                DeviceOccupantCloseStatus.StillRunning,
                false,
                DeviceFailureCode.None,
                "the program was asked to close and is still running",
                continues: true),
            "still running after it was asked: the words of the host are shown as they are");
        // Without continues and without ending, no further question comes. So after the host's
        // words the report adds "Close it on the remote PC."
        Expect.Equal(
            "Made-up recorder is still running (it has no window to ask). Close it on the remote PC.",
            After(
                DeviceOccupantCloseStatus.StillRunning, false, DeviceFailureCode.None, "it has no window to ask"),
            "still running, and Galnevia may not end it");
        // After ending, there is nothing left to ask. The advice appears even though continues is
        // true.
        Expect.Equal(
            "Made-up recorder is still running. Close it on the remote PC.",
            After(DeviceOccupantCloseStatus.StillRunning, true, DeviceFailureCode.None, continues: true),
            "still running after it was ended");
        // Refused with host words puts those words after a colon, with no closing period.
        Expect.Equal(
            "Made-up recorder was not closed: the PC is locked",
            After(
                DeviceOccupantCloseStatus.Refused, false,
                DeviceFailureCode.AccessDenied, "the PC is locked"),
            "refused, with the reason of the host");
        // Without host words, AccessDenied is put into the client's own words: "the remote PC does
        // not allow it now".
        Expect.Equal(
            "Made-up recorder was not closed: the remote PC does not allow it now",
            After(DeviceOccupantCloseStatus.Refused, false, DeviceFailureCode.AccessDenied),
            "refused, with a reason of ours");
        // LimitReached has its own fallback, which tells the user to wait a minute before trying
        // again.
        Expect.Equal(
            "Made-up recorder was not closed: too many requests; try again in a minute",
            After(DeviceOccupantCloseStatus.Refused, false, DeviceFailureCode.LimitReached),
            "refused, too often");
        // Failed together with the ended flag gives "could not be ended", followed by the host's
        // words after a colon.
        Expect.Equal(
            "Made-up recorder could not be ended: Windows would not let Galnevia end it",
            After(
                DeviceOccupantCloseStatus.Failed, true,
                DeviceFailureCode.AccessDenied, "Windows would not let Galnevia end it"),
            "ending it failed");
        // A null answer means no reply came. The report offers a retry or closing the program on
        // the remote PC.
        Expect.Equal(
            "The remote PC did not answer the request to close Made-up recorder. It may be an older "
            + "version of Galnevia; try again, or close the program on the remote PC.",
            After(null, false, DeviceFailureCode.None),
            "no answer");
        // A status value cast from a number is used here, and the expected sentence treats it as
        // an answer this version does not understand.
        Expect.Equal(
            "The remote PC answered about Made-up recorder in a way that this version does not understand.",
            After((DeviceOccupantCloseStatus)9, false, DeviceFailureCode.None),
            "an answer that this version does not know");

        // No words of the protocol and no number of a code, whichever answer came and whatever
        // the code.
        List<string> outcomes =
        [
            SessionDeviceTexts.OccupiedNotice(oneHolder),
            asking,
            askingEnd,
            askingEndReason,
            askingEndRefused,
            askingWithoutWindow,
        ];
        // The codes include one cast from 999. The digit check at the end then catches any report
        // that prints a raw code number.
        DeviceFailureCode[] codes =
        [
            DeviceFailureCode.None,
            DeviceFailureCode.AccessDenied,
            DeviceFailureCode.LimitReached,
            DeviceFailureCode.ComponentMissing,
            DeviceFailureCode.MalformedParameters,
            DeviceFailureCode.Occupied,
            (DeviceFailureCode)999,
        ];
        // Every answer, including null and the cast value, meets every code: 7 answers × 7 codes ×
        // 2 calls = 98 reports. These are added to the 6 texts already in the list.
        foreach (DeviceOccupantCloseStatus? answer in new DeviceOccupantCloseStatus?[]
        {
            null,
            DeviceOccupantCloseStatus.Closed,
            DeviceOccupantCloseStatus.StillRunning,
            DeviceOccupantCloseStatus.Refused,
            DeviceOccupantCloseStatus.Failed,
            DeviceOccupantCloseStatus.Gone,
            (DeviceOccupantCloseStatus)9,
        })
        {
            foreach (DeviceFailureCode code in codes)
            {
                // Each pair covers a close request that continues to a next question, and an
                // ending that does not continue.
                outcomes.Add(After(answer, false, code, continues: true));
                outcomes.Add(After(answer, true, code));
            }
        }

        // The scan compares ordinally, so it is case-sensitive and bans only the exact member
        // spellings. "was closed" passes even though Closed is a member. None is left out of the
        // banned words.
        string[] words = [.. Enum.GetNames<DeviceFailureCode>().Where(name => name != nameof(DeviceFailureCode.None)), .. Enum.GetNames<DeviceOccupantCloseStatus>()];
        foreach (string sentence in outcomes)
        {
            foreach (string word in words)
            {
                Expect.True(
                    !sentence.Contains(word, StringComparison.Ordinal),
                    "the text shows " + word + ": " + sentence);
            }

            // "999" can only come from printing the cast code, because no expected sentence in
            // this check contains those digits.
            Expect.True(
                !sentence.Contains("999", StringComparison.Ordinal),
                "the text shows the number of a code: " + sentence);
        }
    }

    /// <summary>
    /// What is said after the remote PC answered about MadeUpDevices.Recorder. ended is true for a
    /// request to end the program; continues is true when a question to end it may still follow.
    /// </summary>
    private static string After(DeviceOccupantCloseStatus? status, bool ended, DeviceFailureCode detail, string text = "", bool continues = false) =>
        OccupantText(status, ended, detail, text, canEnd: continues);
}
