/*
 * Builds every sentence a session shows about the devices of this PC that it lends to the remote
 * PC: state lines for the menu, paused and camera notices, print notices, and the questions and
 * results about closing or ending remote programs that hold what a device needs. DeviceLineText
 * joins DeviceLabel to DeviceSentence. DeviceSentence picks a wording from the device state and
 * failure code, and hands off to ReadySentence, Refusal, Failure, Closed or OccupiedSentence.
 * Because gives one reason phrase per failure code, and both refusals and closures use it. Any
 * text from the remote PC goes through Shorten or Said before it reaches a sentence, so its length
 * is capped. The class keeps no state, and each method builds its result only from its arguments.
 */
using System.Globalization;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Localization;
using Galnevia.Client.Redirection;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Sessions;

/// <summary>
/// Builds the words about the devices of a session, so the window and the menu of the session always
/// say the same thing about a microphone or about the camera.
/// </summary>
internal static class SessionDeviceTexts
{
    /// <summary>What a failed print says when the remote PC gave no reason.</summary>
    public const string DocumentNotPrinted = "the printer could not print the document";

    /// <summary>The most characters of a text the remote PC sent that are put into a sentence.</summary>
    private const int LongestText = 160;

    /// <summary>The most characters of a device named in a program name.</summary>
    private const int LongestProgramName = 60;

    /// <summary>The most characters of the full list of names of the programs that use a device.</summary>
    private const int LongestProgramList = 120;

    /// <summary>What the session bar calls the button that opens this session's devices menu.</summary>
    public static string DevicesButton => Tr.T("Devices");

    /// <summary>
    /// What the session bar calls the same button when there is something about the devices worth
    /// looking into, so the user sees it without opening the menu.
    /// </summary>
    public static string DevicesButtonWithProblem => Tr.T("Devices (!)");

    /// <summary>The heading of the devices menu.</summary>
    public static string DevicesMenuTitle => Tr.T("Devices of this PC in this session");

    /// <summary>The item that takes a device off for this session.</summary>
    public static string SwitchOffDevice => Tr.T("Switch off for this session");

    /// <summary>What the session says when the remote PC does not take part in the device negotiation.</summary>
    public static string DevicesUnsupported
    {
        get { return Tr.T("The remote PC does not know about devices, so nothing of this PC is lent to it."); }
    }

    /// <summary>The name used when a program on the remote PC has no name to show.</summary>
    private static string UnnamedProgram => Tr.T("a program without a name");

    /// <summary>
    /// The line the session window shows while the session is paused, naming the microphone and the
    /// camera of this PC that are closed until it goes on.
    /// </summary>
    public static string PausedBanner(bool microphone, bool camera)
    {
        // With neither device closed, the banner is the plain paused text with no second line.
        if (!microphone && !camera)
        {
            return SessionTexts.Paused;
        }
        // Both flags false have already returned, so the last branch here means the camera alone.
        string closed = microphone && camera
            ? Tr.T("The microphone and the camera of this PC are closed until the session goes on.")
            : microphone
                ? Tr.T("The microphone of this PC is closed until the session goes on.")
                : Tr.T("The camera of this PC is closed until the session goes on.");
        // The closed devices go on a line of their own under the paused text.
        return SessionTexts.Paused + "\n" + closed;
    }

    /// <summary>The short name of a kind of device, as the menu and the log of the session use it.</summary>
    public static string DeviceLabel(DeviceKind kind, string name)
    {
        string label;
        switch (kind)
        {
            case DeviceKind.Speaker:
                label = Tr.T("sound");
                break;
            case DeviceKind.Microphone:
                label = Tr.T("microphone");
                break;
            case DeviceKind.Camera:
                label = Tr.T("camera");
                break;
            case DeviceKind.Printer:
                // A missing name, or a name that is only "printer" in any case and spacing, gives
                // the bare word, so the label never reads "printer printer". A name such as "
                // Office " is trimmed and added after the word.
                label = string.IsNullOrWhiteSpace(name)
                    || name.Trim().Equals("printer", StringComparison.OrdinalIgnoreCase)
                        ? Tr.T("printer")
                        : Tr.F("printer {0}", name.Trim());
                break;
            default:
                label = Tr.T("device");
                break;
        }
        return label;
    }

    /// <summary>One line of the menu: the sound, the microphone, the camera or this PC's printer, and what it means.</summary>
    public static string DeviceLineText(DeviceStatus status, bool switchedOffByUser = false, bool paused = false)
    {
        // The label comes first, then a colon and the sentence for the state, so the menu line and
        // the log line match.
        return DeviceLabel(status.Kind, status.Name) + ": " + DeviceSentence(status, switchedOffByUser, paused);
    }

    /// <summary>The sentence that goes with the state of a device the remote PC has as one of its own.</summary>
    public static string DeviceSentence(DeviceStatus status, bool switchedOffByUser = false, bool paused = false)
    {
        ArgumentNullException.ThrowIfNull(status);
        // This shortened copy is used only to test whether the remote PC gave any text for the
        // Broken case below.
        string said = Shorten(status.Text);
        switch (status.State)
        {
            case DeviceState.Offered:
                // While negotiating, the failure code tells the kind of wait apart: StillBusy
                // means a retry after the remote PC removes the earlier device, Occupied names
                // what holds the resource, and any other code is a plain wait for the answer.
                return status.FailureCode == DeviceFailureCode.Busy
                    ? Tr.T("the remote PC is still removing the one before; trying again")
                    : status.FailureCode == DeviceFailureCode.Occupied
                        ? OccupiedSentence(status)
                        : Tr.T("waiting for the remote PC to answer");
            case DeviceState.Pending:
                return Tr.T("the remote PC is setting it up");
            case DeviceState.Ready:
                // A live device is worded by kind, and the paused flag switches sound, microphone
                // and camera to their closed or silent wording.
                return ReadySentence(status, paused);
            case DeviceState.Unsupported:
                return Refusal(status.Kind, status.FailureCode);
            case DeviceState.Failed:
                // A failure with a code that Because knows is worded like a refusal with its
                // reason. Any other code shows "failed" and adds the remote text when there is
                // some.
                return Because(status.FailureCode) != null
                    ? Refusal(status.Kind, status.FailureCode)
                    : Failure(Tr.T("failed"), status.Text);
            case DeviceState.Closed:
                // The order matters: the user's own switch-off wins over any code the remote PC
                // sent, so it is tested first.
                if (switchedOffByUser)
                {
                    return Tr.T("switched off for this session");
                }
                // A crash reads as a failure and not a closure.
                if (status.FailureCode == DeviceFailureCode.InternalError)
                {
                    return Failure(Tr.T("failed"), status.Text);
                }
                // For Broken, a text from the remote PC says more than the generic Broken phrase,
                // so it is shown when present. With no text, the Because phrase is used.
                if (status.FailureCode == DeviceFailureCode.MalformedParameters && said.Length > 0)
                {
                    return Closed(status.Text);
                }
                // A known code gives "closed by the remote PC (reason)". A code without a phrase
                // falls back to the remote text through Closed.
                string stopped = Because(status.FailureCode);
                return stopped == null
                    ? Closed(status.Text)
                    : Tr.F("closed by the remote PC ({0})", stopped);
            default:
                // Covers states that this switch does not handle, and keeps whatever the remote PC
                // said.
                return Failure(Tr.T("in a state that this version does not know"), status.Text);
        }
    }

    /// <summary>The sentence for a device that could not be made here at all (before the remote PC was asked).</summary>
    public static string DeviceNotMade(DeviceProblem problem)
    {
        ArgumentNullException.ThrowIfNull(problem);
        // The reason is capped at 160 characters, like any other text from outside.
        return DeviceLabel(problem.Kind, problem.Name) + ": " + Tr.F("cannot be lent: {0}", Shorten(problem.Reason));
    }

    /// <summary>The reason to show for an exception: the first line of its message.</summary>
    public static string ReasonOf(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Split always returns at least one element, so First cannot throw here. Trim also drops a
        // carriage return left by a CRLF line end, so "Access denied\r\nat ..." gives "Access
        // denied".
        string firstLine = exception.Message.Split('\n').First();
        firstLine = firstLine.Trim();
        // A blank first line gives the generic reason even when later lines have text.
        return firstLine.Length == 0 ? Tr.T("it could not be made") : Shorten(firstLine);
    }

    /// <summary>
    /// Picks the print notice by its kind, and by whether the document title still has characters
    /// after trimming. A title is cut to 60 characters. The printer name is put in as given.
    /// </summary>
    public static string PrintNoticeText(PrintNotice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        string title = notice.Title.Trim();
        bool named = title.Length > 0;
        string name = Shorten(title, LongestProgramName);
        // A count of one or less adds nothing. A count of 3 adds a bracketed plural count, and
        // only the Started wording carries it.
        string copies = notice.Copies > 1 ? " (" + Tr.Count(notice.Copies, "{0} copy", "{0} copies") + ")" : string.Empty;
        switch (notice.Kind)
        {
            case PrintNoticeKind.Started:
                return named
                    ? Tr.F("Printing \"{0}\" on {1}{2}...", name, notice.Printer, copies)
                    : Tr.F("Printing a document on {0}{1}...", notice.Printer, copies);
            case PrintNoticeKind.Printed:
                return named
                    ? Tr.F("Printed \"{0}\" on {1}.", name, notice.Printer)
                    : Tr.F("Printed a document on {0}.", notice.Printer);
            case PrintNoticeKind.Failed:
                return named
                    ? Tr.F("\"{0}\" was not printed on {1}: {2}", name, notice.Printer, EndWithStop(notice.Reason))
                    : Tr.F("A document was not printed on {0}: {1}", notice.Printer, EndWithStop(notice.Reason));
            // Any kind other than started, printed or failed is worded as a stopped print.
            default:
                return named
                    ? Tr.F("Printing \"{0}\" on {1} was stopped.", name, notice.Printer)
                    : Tr.F("Printing a document on {0} was stopped.", notice.Printer);
        }
    }

    /// <summary>The reason, said as a finished sentence about a printer.</summary>
    private static string EndWithStop(string text)
    {
        // An empty reason uses DocumentNotPrinted. A reason gets a full stop only when it lacks
        // one, so "paper jam" becomes "paper jam." and "Out of paper." stays the same.
        string said = Said(text);
        if (said.Length == 0)
        {
            // The remote PC gave no reason, so be no more vague than it was.
            return Tr.T(DocumentNotPrinted) + ".";
        }
        return said.EndsWith('.') ? said : said + ".";
    }

    /// <summary>The name of the window of a program, as the menu shows it.</summary>
    public static string ProgramTitle(OccupyingProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // A null, blank or whitespace title gives the unnamed wording. Other titles are cut to 60
        // characters.
        string title = Shorten(program.Title, LongestProgramName);
        return title.Length > 0 ? title : UnnamedProgram;
    }

    /// <summary>The menu item that asks for one program to close, without ending it any other way.</summary>
    public static string CloseProgramItem(OccupyingProgram program)
    {
        // The name comes from ProgramTitle, so the menu item and the questions that follow name
        // the program the same way.
        return Tr.F("Close {0}...", ProgramTitle(program));
    }

    /// <summary>The small line in the menu item: which program this is, on the remote PC.</summary>
    public static string ProgramDetails(OccupyingProgram program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // The image name is cut to 60 characters. The id is written with the invariant culture, so
        // it shows the same in every culture.
        string image = Shorten(program.ReadableImage, LongestProgramName);
        string id = program.ProcessId.ToString(CultureInfo.InvariantCulture);
        return image.Length > 0
            ? Tr.F("{0}, process {1} on the remote PC", image, id)
            : Tr.F("a program without a name, process {0} on the remote PC", id);
    }

    /// <summary>
    /// What the log of the session reports when a device cannot start because something holds what it
    /// needs; the menu says the same thing.
    /// </summary>
    public static string OccupiedNotice(DeviceStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        string label = DeviceLabel(status.Kind, status.Name);
        // Missing occupants or a missing program list count as no programs, which selects the last
        // wording below.
        IReadOnlyList<OccupyingProgram> programs = status.Occupants?.Programs ?? Array.Empty<OccupyingProgram>();
        bool several = programs.Count > 1;
        // There are three cases. If any listed program can be closed or ended from here, the
        // advice points to the Devices menu as well. If programs are listed but none can be acted
        // on, the advice points only to the remote PC. If no programs are known, it says the
        // device starts once the remote PC can take it. The choice of singular or plural follows a
        // count above one.
        string how = programs.Any(program => program.CanClose || program.CanEnd)
            ? several
                ? Tr.F(
                    "Close the programs from the Devices menu or on the remote PC, and the {0} starts by itself.",
                    label)
                : Tr.F(
                    "Close the program from the Devices menu or on the remote PC, and the {0} starts by itself.",
                    label)
            : programs.Count > 0
                ? several
                    ? Tr.F("Close the programs on the remote PC, and the {0} starts by itself.", label)
                    : Tr.F("Close the program on the remote PC, and the {0} starts by itself.", label)
                : Tr.F("The {0} starts by itself as soon as the remote PC can take it.", label);
        // The state line is built as not switched off and not paused. It gets a full stop only
        // when it lacks one, then the advice follows after a space.
        string said = DeviceLineText(status);
        return (said.EndsWith('.') ? said : said + ".") + " " + how;
    }

    /// <summary>The question that asks whether one program may be asked to close.</summary>
    public static string CloseProgramQuestion(DeviceLine line, OccupyingProgram program)
    {
        ArgumentNullException.ThrowIfNull(line);
        string title = ProgramTitle(program);
        // Null occupants give a null resource, so no bracketed resource name shows.
        string thing = OccupiedThing(line.Kind, line.Occupants?.Resource);
        // The title fills {0} twice, in the question and in the explanation. LabelOf copes with a
        // line that has no kind.
        return Tr.F(
            "Close {0} on the remote PC?\n\n{0} is using {1}, so the {2} of this PC cannot be used there. Galnevia asks it to close, the way a click on the close button of its window does. If it has work that is not saved, it may ask about it on the remote PC.",
            title,
            thing,
            LabelOf(line));
    }

    /// <summary>The question that asks about ending one program, with the reason it may not close.</summary>
    public static string EndProgramQuestion(DeviceLine line, OccupyingProgram program, bool afterAsking, string said = null)
    {
        ArgumentNullException.ThrowIfNull(line);
        string title = ProgramTitle(program);
        string thing = OccupiedThing(line.Kind, line.Occupants?.Resource);
        string loss = Tr.T("Galnevia stops it at once on the remote PC, and anything it has not saved is lost.");
        // Without a close request first, the program has no window to ask, and the question says
        // so. After a close request, the question starts with the still-running sentence, with the
        // remote reason given in said.
        if (!afterAsking)
        {
            return Tr.F(
                "End {0} on the remote PC?\n\n{0} is using {1}, and has no window that Galnevia can ask to close. {2}",
                title,
                thing,
                loss);
        }
        return Tr.F(
            "{0}\n\nEnd it anyway? {1} is using {2}. {3}",
            StillRunning(title, said),
            title,
            thing,
            loss);
    }

    /// <summary>What the log reports when the remote PC answered about one program.</summary>
    public static string OccupantResultText(DeviceOccupantResult result, bool canEnd)
    {
        ArgumentNullException.ThrowIfNull(result);
        string title = ProgramTitle(result.Program);
        // Status is nullable, and null means the remote PC sent no answer about the program.
        switch (result.Status)
        {
            case DeviceOccupantCloseStatus.Closed:
                // Force tells an end apart from a close, both here and in the two failure cases
                // below.
                return result.Force
                    ? Tr.F("{0} was ended on the remote PC.", title)
                    : Tr.F("{0} was closed on the remote PC.", title);
            case DeviceOccupantCloseStatus.Gone:
                // Left means the program was already gone when the request arrived.
                return ProgramNotInTheWay(result.Program);
            case DeviceOccupantCloseStatus.StillRunning:
                // If the user can still end the program after a plain close, the sentence stops so
                // an end question can follow. Otherwise it adds advice to close the program at the
                // remote PC. For example, with canEnd true, Force false and text "unsaved work",
                // the result is "X is still running (unsaved work).".
                return canEnd && !result.Force
                    ? StillRunning(title, result.Text)
                    : StillRunning(title, result.Text) + " " + Tr.T("Close it on the remote PC.");
            case DeviceOccupantCloseStatus.Refused:
                return result.Force
                    ? Tr.F("{0} was not ended: {1}", title, OccupantReason(result.Detail, result.Text))
                    : Tr.F("{0} was not closed: {1}", title, OccupantReason(result.Detail, result.Text));
            case DeviceOccupantCloseStatus.Failed:
                return result.Force
                    ? Tr.F("{0} could not be ended: {1}", title, OccupantReason(result.Detail, result.Text))
                    : Tr.F("{0} could not be closed: {1}", title, OccupantReason(result.Detail, result.Text));
            case null:
                return Tr.F(
                    "The remote PC did not answer the request to close {0}. It may be an older version of Galnevia; try again, or close the program on the remote PC.",
                    title);
            default:
                // Covers status values this switch does not know, and adds the remote text when
                // there is some.
                string said = Said(result.Text);
                return said.Length > 0
                    ? Tr.F("The remote PC answered about {0} in a way that this version does not understand: {1}.", title, said)
                    : Tr.F("The remote PC answered about {0} in a way that this version does not understand.", title);
        }
    }

    /// <summary>The sentence that says a program could not be closed, with the remote PC's reason if any.</summary>
    private static string StillRunning(string title, string said)
    {
        string reason = Said(said);
        // An empty reason leaves out the brackets, so no "()" shows.
        return reason.Length > 0
            ? Tr.F("{0} is still running ({1}).", title, reason)
            : Tr.F("{0} is still running.", title);
    }

    /// <summary>The reason that names the program, used when the request turned up too late.</summary>
    public static string ProgramNotInTheWay(OccupyingProgram program)
    {
        return Tr.F("{0} is not in the way any more.", ProgramTitle(program));
    }

    /// <summary>What the session window shows while a request to close one program is waiting for the answer.</summary>
    public static string RequestIsWaiting(OccupyingProgram program)
    {
        return Tr.F("Still waiting for the remote PC to answer about {0}.", ProgramTitle(program));
    }

    /// <summary>
    /// Used when a close request never left this PC. It names the program through ProgramTitle,
    /// like the other program sentences.
    /// </summary>
    public static string RequestNotSent(OccupyingProgram program)
    {
        return Tr.F("The request to close {0} could not be sent.", ProgramTitle(program));
    }

    /// <summary>What a device needs on the remote PC, with the name the remote PC gave it, if any.</summary>
    private static string OccupiedThing(DeviceKind? kind, string resource)
    {
        // The resource name is cut to 40 characters. Only the microphone gets the cable wording,
        // and any other kind, or a null kind, gets the generic wording.
        string resourceName = Shorten(resource, 40);
        string withName = resourceName.Length > 0 ? " (" + resourceName + ")" : string.Empty;
        return kind == DeviceKind.Microphone
            ? Tr.F("the microphone cable{0} of the remote PC", withName)
            : Tr.F("what the remote PC needs for it{0}", withName);
    }

    /// <summary>What the remote PC said when something there holds what a device needs: the programs that hold it, by their windows, as the user would know them.</summary>
    private static string OccupiedSentence(DeviceStatus status)
    {
        string thing = OccupiedThing(status.Kind, status.Occupants?.Resource);
        // The pattern matches only when the occupants, their program list and at least one program
        // are all present, and it binds that list to programs. Otherwise the sentence rests on the
        // remote text alone.
        if (status.Occupants?.Programs is not { Count: > 0 } programs)
        {
            // This is an exact, case-sensitive test on the raw remote text, before Said. When the
            // phrase is there, it is replaced by a full instruction about the sound output.
            if (status.Text.Contains("select a different Windows sound output", StringComparison.Ordinal))
            {
                return Tr.F(
                    "{0} is the sound output of the remote PC. Select a different output in Windows Sound settings to use the microphone.",
                    thing);
            }
            string said = Said(status.Text);
            return said.Length > 0
                ? Tr.F("{0} is in use: {1}", thing, said)
                : Tr.F("{0} is in use", thing);
        }
        // The full list is built first only to measure it. Past 120 characters the list itself is
        // cut to 120 with "...". Otherwise the sentence for the count below is used.
        string list = ProgramList(programs);
        if (list.Length > LongestProgramList)
        {
            return Tr.F("{0} is in use by {1}", thing, Shorten(list, LongestProgramList));
        }
        // From four programs on, two names are followed by a count of the rest. Five programs give
        // "A, B and 3 other programs".
        return programs.Count switch
        {
            1 => Tr.F("{0} is in use by {1}", thing, ProgramTitle(programs[0])),
            2 => Tr.F("{0} is in use by {1} and {2}", thing, ProgramTitle(programs[0]), ProgramTitle(programs[1])),
            3 => Tr.F(
                "{0} is in use by {1}, {2} and {3}",
                thing,
                ProgramTitle(programs[0]),
                ProgramTitle(programs[1]),
                ProgramTitle(programs[2])),
            _ => Tr.F(
                "{0} is in use by {1}, {2} and {3}",
                thing,
                ProgramTitle(programs[0]),
                ProgramTitle(programs[1]),
                OtherPrograms(programs.Count - 2)),
        };
    }

    /// <summary>The programs on the remote PC that hold one thing, as one list.</summary>
    private static string ProgramList(IReadOnlyList<OccupyingProgram> programs)
    {
        // The four shapes here match the cases in OccupiedSentence, so the length tested there is
        // the length of the list that sentence shows. A change to one needs the same change in the
        // other.
        return programs.Count switch
        {
            1 => ProgramTitle(programs[0]),
            2 => Tr.F("{0} and {1}", ProgramTitle(programs[0]), ProgramTitle(programs[1])),
            3 => Tr.F("{0}, {1} and {2}", ProgramTitle(programs[0]), ProgramTitle(programs[1]), ProgramTitle(programs[2])),
            _ => Tr.F("{0}, {1} and {2}", ProgramTitle(programs[0]), ProgramTitle(programs[1]), OtherPrograms(programs.Count - 2)),
        };
    }

    /// <summary>"1 other program" and "2 other programs", so a list of several programs reads right.</summary>
    private static string OtherPrograms(int count)
    {
        // Both callers pass the count minus two, and only when there are at least four programs,
        // so count is 2 or more here.
        return Tr.Count(count, "{0} other program", "{0} other programs");
    }

    /// <summary>The word for the device in the question, by the line the user pressed.</summary>
    private static string LabelOf(DeviceLine line)
    {
        // A line with no kind gives the generic word.
        return line.Kind is { } kind ? DeviceLabel(kind, line.Name) : Tr.T("device");
    }

    /// <summary>The word for one reason the remote PC gave for what it did to a program.</summary>
    private static string OccupantReason(DeviceFailureCode detail, string said)
    {
        // Text from the remote PC wins over the code.
        string spoken = Said(said);
        if (spoken.Length > 0)
        {
            return spoken;
        }
        // These phrases are about programs, so they differ from the Because phrases for the same
        // codes. Any unlisted code gives a generic refusal.
        return detail switch
        {
            DeviceFailureCode.AccessDenied => Tr.T("the remote PC does not allow it now"),
            DeviceFailureCode.LimitReached => Tr.T("too many requests; try again in a minute"),
            DeviceFailureCode.Busy => Tr.T("the remote PC is still busy with an earlier request"),
            DeviceFailureCode.NoSuchDevice => Tr.T("the remote PC does not know that program any more"),
            _ => Tr.T("the remote PC said no"),
        };
    }

    /// <summary>
    /// Words a live device by its kind. Only sound, microphone and camera change while paused, and
    /// a printer always reads as ready.
    /// </summary>
    private static string ReadySentence(DeviceStatus status, bool paused)
    {
        return status.Kind switch
        {
            DeviceKind.Speaker => paused
                ? Tr.T("silent while someone is at the remote PC")
                : Tr.T("playing the sound of the remote PC"),
            DeviceKind.Camera when status.Demand is { } demand => OnDemandSentence(demand, paused),
            DeviceKind.Microphone or DeviceKind.Camera => paused
                ? Tr.T("closed while someone is at the remote PC")
                : Tr.T("in use by the remote PC"),
            DeviceKind.Printer => Tr.T("ready for the remote PC"),
            _ => Tr.T("ready"),
        };
    }

    /// <summary>
    /// Words an on-demand camera. A camera that is not wanted reads as off, even when paused. A
    /// wanted camera reads as closed while paused, and otherwise names the program from By, cut to
    /// 120 characters.
    /// </summary>
    private static string OnDemandSentence(DeviceDemand demand, bool paused)
    {
        if (!demand.Wanted)
        {
            return Tr.T("off; it turns on when a program on the remote PC uses it");
        }
        if (paused)
        {
            return Tr.T("closed while someone is at the remote PC");
        }
        string by = Shorten(demand.By, LongestProgramList);
        // An empty By gives the generic in-use wording.
        return by.Length == 0
            ? Tr.T("in use by the remote PC")
            : Tr.F("in use by {0} on the remote PC", by);
    }

    /// <summary>What the session window shows when the camera switches on: the program on the remote PC that asked.</summary>
    public static string CameraOnNotice(DeviceStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // A null Demand gives a null By, which Shorten turns into an empty string, so the generic
        // notice shows.
        string by = Shorten(status.Demand?.By, LongestProgramList);
        return by.Length == 0
            ? Tr.T("The camera of this PC is on: a program on the remote PC is using it.")
            : Tr.F("The camera of this PC is on: {0} on the remote PC is using it.", by);
    }

    /// <summary>What the session window shows when the camera switches off again.</summary>
    public static string CameraOffNotice
    {
        get { return Tr.T("The camera of this PC is off again: nothing on the remote PC is using it."); }
    }

    /// <summary>The refusal of the remote PC, as the words the window and the menu show.</summary>
    private static string Refusal(DeviceKind kind, DeviceFailureCode code)
    {
        // The kind picks the statement, and Because adds a bracketed reason. For example, Camera
        // with OldSystem gives "the remote PC cannot take a camera (its Windows is too old)", and
        // a code with no phrase gives the statement alone.
        string deviceLabel;
        switch (kind)
        {
            case DeviceKind.Speaker:
                deviceLabel = Tr.T("the remote PC cannot send its sound here");
                break;
            case DeviceKind.Microphone:
                deviceLabel = Tr.T("the remote PC cannot take a microphone");
                break;
            case DeviceKind.Camera:
                deviceLabel = Tr.T("the remote PC cannot take a camera");
                break;
            case DeviceKind.Printer:
                deviceLabel = Tr.T("the remote PC cannot take a printer");
                break;
            default:
                deviceLabel = Tr.T("the remote PC cannot take this device");
                break;
        }
        string label = deviceLabel;
        string reason = Because(code);
        return reason == null ? label : label + " (" + reason + ")";
    }

    /// <summary>The reason of a code to show after the statement, or null when there is none.</summary>
    private static string Because(DeviceFailureCode code)
    {
        // Null is a meaningful result. DeviceSentence uses a non-null phrase to pick refusal
        // wording over failure wording, and in the closed state null sends the sentence to the
        // remote text instead. Any code not listed gives null.
        string phrase;
        switch (code)
        {
            case DeviceFailureCode.DisabledByPolicy:
                phrase = Tr.T("it is switched off there");
                break;
            case DeviceFailureCode.UnsupportedSystem:
                phrase = Tr.T("its Windows is too old");
                break;
            case DeviceFailureCode.ComponentMissing:
                phrase = Tr.T("a part it needs is not installed");
                break;
            case DeviceFailureCode.AccessDenied:
                phrase = Tr.T("it is not allowed to make one");
                break;
            case DeviceFailureCode.ServiceUnavailable:
                phrase = Tr.T("a service it needs is not running");
                break;
            case DeviceFailureCode.LimitReached:
                phrase = Tr.T("it has as many as it takes already");
                break;
            case DeviceFailureCode.MalformedParameters:
                phrase = Tr.T("it could not use what this PC offered");
                break;
            case DeviceFailureCode.NoSuchDevice:
                phrase = Tr.T("it does not know the device any more");
                break;
            case DeviceFailureCode.Busy:
                phrase = Tr.T("it was still removing the one before");
                break;
            case DeviceFailureCode.Occupied:
                phrase = Tr.T("something there is using what it needs");
                break;
            default:
                phrase = null;
                break;
        }
        return phrase;
    }

    /// <summary>
    /// Gives the word alone when the remote text is empty after Said, and "word: text" otherwise.
    /// </summary>
    private static string Failure(string word, string said)
    {
        string text = Said(said);
        return text.Length == 0 ? word : word + ": " + text;
    }

    /// <summary>
    /// The prefix test runs on the shortened raw text, in any case. A text such as "Closed by user"
    /// is shown as is through Said, while "driver stopped" becomes "closed: driver stopped".
    /// </summary>
    private static string Closed(string said)
    {
        // A line that already says it is closed is used as is.
        return Shorten(said).StartsWith("closed", StringComparison.OrdinalIgnoreCase)
            ? Said(said)
            : Failure(Tr.T("closed"), said);
    }

    /// <summary>Shortens what the remote PC wrote, so a long line does not make the window wide.</summary>
    private static string Shorten(string text, int longest = LongestText)
    {
        // Null becomes empty and the text is trimmed. Past the limit it is cut to longest minus 3
        // characters, trailing spaces are trimmed, and "..." is added, so the result is never
        // longer than longest. For example, 200 characters with the default gives 157 plus "...".
        // The limit must be at least 3, and the callers use 40, 60, 120 and 160.
        string said = (text ?? string.Empty).Trim();
        return said.Length <= longest ? said : said[..(longest - 3)].TrimEnd() + "...";
    }

    /// <summary>The line of the remote PC, translated and shortened, for the sentences that carry it.</summary>
    private static string Said(string text, int longest = LongestText)
    {
        // Null becomes empty and the text is trimmed before Tr.T, so the trimmed text is what Tr.T
        // receives. The cap applies to what Tr.T returns.
        return Shorten(Tr.T((text ?? string.Empty).Trim()), longest);
    }
}
