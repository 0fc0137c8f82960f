/*
 * Keeps a signed-in person's devices and the PCs they added by number as one list of rows, and
 * adds, renames and removes entries on the server. Three pieces of state sit behind one lock: the
 * last device listing (null until the first answer), the catalogue of added PCs, and the rows and
 * status words built from them. Every change goes through ApplyKnown or Apply, which rebuild the
 * rows with RowsOf and then raise Changed outside the lock. Server calls run outside the lock. A
 * failure goes first to Ended: a 401 or a SignedOutException stops the timer and calls the
 * sign-out callback, and any other failure becomes words for the screen. After Dispose, Apply
 * drops every answer, so the list no longer changes.
 */
using System.Net;
using Galnevia.Client.Core;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Sessions;
using Galnevia.Client.Settings;
using Galnevia.Client.UI;
using Galnevia.Protocol.Rest;

namespace Galnevia.Client.Shell;

/// <summary>What a screen does with the list, once it has tried.</summary>
internal enum DeviceChange
{
    /// <summary>It took, and the list has said so itself.</summary>
    Done,
    /// <summary>The person said no where they were asked.</summary>
    Declined,
    /// <summary>The row does not take this at all (this PC, or one of your own devices while it is online).</summary>
    NotAllowed,
    /// <summary>The server said no; <see cref="DeviceChangeResult.Message"/> has what they read.</summary>
    Failed,
    /// <summary>Sign-in ran out and the shell has taken the screens back to the sign-in one.</summary>
    SignedOut
}

/// <summary>What one list change brought back.</summary>
internal sealed record DeviceChangeResult(DeviceChange Outcome, string? Message = null, string? DeviceId = null)
{
    /// <summary>Whether the change took.</summary>
    public bool Succeeded => Outcome == DeviceChange.Done;
}

/// <summary>The things <see cref="DevicesShell"/> is built with: which device on this copy is this PC, who asks, where renamed devices and PCs are saved, and what is told when the sign-in runs out.</summary>
internal sealed class DevicesShellOptions
{
    /// <summary>The id of this device, or null when this copy is not signed in (the local shell).</summary>
    public string? ThisPcDeviceId { get; init; }

    /// <summary>The renamed devices and the renamed PCs, saved wherever that lasts; null when nothing is kept (tests).</summary>
    public ClientSettings? Settings { get; init; }

    /// <summary>The store it is saved in, when <see cref="Settings"/> is.</summary>
    public ClientSettingsStore? Store { get; init; }

    /// <summary>The clock the list is seen on; the system one when none is given.</summary>
    public TimeProvider? Clock { get; init; }

    /// <summary>Who asks, before a device leaves the list; null when none is to be asked.</summary>
    public IDialogs? Dialogs { get; init; }

    /// <summary>Takes the screens back to the sign-in one, with what is to be told under it; null when none is.</summary>
    public Action<string?>? SignOut { get; init; }
}

/// <summary>Fetches the short devices list and adds, renames and removes both kinds of device that rests on it: your own, and the PCs added by number; keeps it fresh every five seconds while it is showing, and tells the one screen each time it has something new.</summary>
internal sealed partial class DevicesShell : IDisposable
{
    /// <summary>How often the list is fetched again while it is showing.</summary>
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>What was made of the sign-in running out under the list, for the person to read on the sign-in screen and to log.</summary>
    internal const string SignInExpiredReason = "Your sign-in has expired. Please sign in again.";

    /// <summary>
    /// Guards every mutable field below. It is held only to read or swap them, never across an
    /// await or while Changed is raised.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly ShellAccount _account;
    private readonly DevicesShellOptions _options;
    private readonly TimeProvider _clock;
    /// <summary>
    /// Null means no answer has been kept yet; Loaded reports this, and ApplyKnown treats it as an
    /// empty listing.
    /// </summary>
    private IReadOnlyList<DeviceInfo>? _devices;
    /// <summary>
    /// Replaced as a whole, never changed in place, so a list read under the lock stays valid after
    /// it is let go.
    /// </summary>
    private IReadOnlyList<AddedPcInfo> _added = [];
    /// <summary>
    /// Built only inside Apply or ApplyKnown from the two lists above, so Rows always hands out a whole snapshot.
    /// </summary>
    private IReadOnlyList<DeviceRow> _rows = [];
    private string? _status;
    /// <summary>
    /// Not null exactly while auto-refresh runs; AutoRefreshing reads this.
    /// </summary>
    private ITimer? _timer;
    private int _refreshing;
    /// <summary>
    /// Set once in Dispose and never cleared; Apply checks it before keeping anything.
    /// </summary>
    private bool _disposed;

    /// <summary>Takes the person's sign-in over the new endpoint; nothing is fetched until the list is refreshed or the timer is started.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="account"/> is null.</exception>
    public DevicesShell(ShellAccount account, DevicesShellOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(account);
        _account = account;
        // Without options there is no this-PC id, no saved settings, no dialogs and no sign-out
        // callback.
        _options = options ?? new DevicesShellOptions();
        // The refresh timer is made from this clock, so a caller that passes its own TimeProvider
        // decides when ticks fire.
        _clock = _options.Clock ?? TimeProvider.System;
        // Copied once into a settable property, so a screen can set its asker later and every
        // later question uses that one.
        Dialogs = _options.Dialogs;
    }

    /// <summary>Who is asked before a device leaves the list, and said what went wrong with the removal; read on every question, so a screen that has an asker by then takes it even when the shell was opened before one was.</summary>
    public IDialogs? Dialogs { get; set; }

    /// <summary>The list as the last answer made it; empty until the first one is here: your own devices, then the PCs added by number.</summary>
    public IReadOnlyList<DeviceRow> Rows
    {
        get
        {
            lock (_gate) return _rows;
        }
    }

    /// <summary>What may be done with a row, beyond the session it opens: the offer of one of your own devices, the trusted keys on a PC added by number.</summary>
    /// <param name="device">The row, or none.</param>
    public OpenModeOffer OfferFor(DeviceRow? device)
    {
        lock (_gate)
        {
            // Traced: a null row gives None. An added row gives ForAdded with the trusted keys
            // saved under its number (or id), or null when no settings are kept. This PC gives
            // None. One of your own devices gives Of with its listing entry, found by
            // case-insensitive id, or null when none is loaded or none matches.
            return device is null || device.Added || device.ThisPc
                ? device is not null && device.Added
                    ? OpenModeOffer.ForAdded(_options.Settings?.TrustedOf(device.Number ?? device.Id))
                    : OpenModeOffer.None
                : OpenModeOffer.Of(_devices?.FirstOrDefault(info => string.Equals(info.DeviceId, device.Id, StringComparison.OrdinalIgnoreCase)));
        }
    }

    /// <summary>Whether at least one answer has been made of the asking; nothing shows one before this is.</summary>
    public bool Loaded
    {
        get
        {
            // True after the first Apply, even when that answer held no devices.
            lock (_gate) return _devices is not null;
        }
    }

    /// <summary>The words over the list, or the first thing it shows when there is none to show.</summary>
    public string? Status
    {
        get
        {
            lock (_gate) return _status;
        }
    }

    /// <summary>Whether the refresh timer is running.</summary>
    public bool AutoRefreshing
    {
        get
        {
            lock (_gate) return _timer is not null;
        }
    }

    /// <summary>Raised, possibly from a timer thread, when the list changed, its rows and its words with it; a screen goes to the window's dispatcher before it shows any of it.</summary>
    public event Action? Changed;

    /// <summary>Asks every <see cref="RefreshInterval"/> while this is running; a second call does nothing, and <see cref="Dispose"/> ends it.</summary>
    public void StartAutoRefresh()
    {
        lock (_gate)
        {
            // A disposed shell cannot start its timer again.
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Checked and set under the lock, so two calls at once still make only one timer.
            if (_timer is null)
            {
                // The shell is passed as timer state rather than captured. The first tick comes
                // after one interval, not at once. The task RefreshAsync returns is not awaited,
                // so a tick does not wait for a slow refresh before the next.
                _timer = _clock.CreateTimer(state => ((DevicesShell)state!).RefreshAsync(), this, RefreshInterval, RefreshInterval);
            }
        }
    }

    /// <summary>Ends the timer; the last-known list stays where it is.</summary>
    public void StopAutoRefresh()
    {
        ITimer? running;
        lock (_gate)
        {
            // Taken out and cleared under the lock but disposed outside it. A second call finds
            // null and does nothing.
            running = _timer;
            _timer = null;
        }

        running?.Dispose();
    }

    /// <summary>How the server's catalogue of PCs added by number is read: a server that does not keep one (404) is an empty catalogue rather than a fault, any other server failure but 401 keeps what the screen has; 401 goes to the caller.</summary>
    private async Task<IReadOnlyList<AddedPcInfo>> ReadAddedPcsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // A 401 and any exception that is not a GalneviaApiException are not caught here and
            // reach the caller.
            return await _account.Api.GetAddedPcsAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (GalneviaApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // Example: a server without this catalogue answers 404, and no added rows are shown.
            return [];
        }
        catch (GalneviaApiException exception) when (exception.StatusCode != HttpStatusCode.Unauthorized)
        {
            lock (_gate)
            {
                // Any other API failure gives back the last-known catalogue, so a passing server
                // error does not blank the added rows.
                return _added;
            }
        }
    }

    /// <summary>Asks for a PC by number; added on a true answer, kept as the server made it and shown on its row like the others. The words in the result are what the screen shows on a failure.</summary>
    /// <param name="number">The nine-digit number of the PC.</param>
    /// <param name="label">A name of the screen's own for it, or none.</param>
    /// <exception cref="ArgumentNullException"><paramref name="number"/> is null.</exception>
    public async Task<DeviceChangeResult> AddByNumberAsync(string number, string? label = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(number);
        // When Normalize gives null, the trimmed text is sent as typed, and the server's own
        // refusal reaches the person through AddPcFailure.
        var normalized = DeviceNumber.Normalize(number) ?? number.Trim();
        // A blank or whitespace-only label becomes null: no name of the screen's own.
        var cleaned = string.IsNullOrWhiteSpace(label) ? null : label.Trim();
        AddedPcInfo added;
        try
        {
            added = await _account.Api.AddPcAsync(normalized, cleaned, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is GalneviaApiException or SignedOutException or TokenRefreshException or ObjectDisposedException or OperationCanceledException)
        {
            // Ended is tried first, so a 401 signs out instead of showing failure words.
            return Ended(exception) ?? new DeviceChangeResult(DeviceChange.Failed, AddPcFailure(exception));
        }

        // The list is updated from the server's answer without a fresh fetch; the result carries
        // the PC's number as its device id.
        KeepAdded(added);
        return new DeviceChangeResult(DeviceChange.Done, DeviceId: added.Number);
    }

    /// <summary>Renames the row (no name of the screen's own when <paramref name="name"/> is empty or the PC's own name): one of your own through the account's device label, one added by number by adding it again with the new name. A refusal keeps it as it was and returns the words for the screen.</summary>
    public async Task<DeviceChangeResult> RenameAsync(DeviceRow device, string name, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // A null name is treated like an empty one.
        var typed = (name ?? string.Empty).Trim();
        // Example: with PcName "OFFICE-7", typing " OFFICE-7 " trims to the PC's own name and
        // gives null, which clears the custom name; typing "Desk" gives "Desk". The comparison is
        // ordinal, so "office-7" counts as a name of the screen's own.
        var label = typed.Length == 0 || string.Equals(typed, device.PcName, StringComparison.Ordinal) ? null : typed;
        try
        {
            if (device.Added)
            {
                // An added PC is renamed by adding its number again with the new label. The number
                // falls back to Id, which AddedRow also sets to the number.
                var added = await _account.Api.AddPcAsync(device.Number ?? device.Id, label, cancellationToken).ConfigureAwait(false);
                KeepAdded(added);
            }
            else
            {
                await _account.Api.SetDeviceLabelAsync(device.Id, label, cancellationToken).ConfigureAwait(false);
                // The new label shows at once on every listing entry with this id, before the
                // fetch below.
                ApplyKnown(devices => [.. devices.Select(known => SameId(known.DeviceId, device.Id) ? known with { Label = label } : known)]);
            }
        }
        catch (Exception exception) when (exception is GalneviaApiException or SignedOutException or TokenRefreshException or ObjectDisposedException or OperationCanceledException)
        {
            // The failure words depend on the row's kind: add words for an added PC, rename words
            // for one of your own.
            return Ended(exception) ?? new DeviceChangeResult(DeviceChange.Failed, device.Added ? AddPcFailure(exception) : RenamePcFailure(exception), device.Id);
        }

        // Fetches again after success, so the server's view replaces the local edit.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        return new DeviceChangeResult(DeviceChange.Done, DeviceId: device.Id);
    }

    /// <summary>Removes a row once the person has said yes: your own device is struck off the account's devices, one added by number leaves the server's list of added PCs; its saved settings are forgotten with it. The row is never this PC, nor one of your own devices while it is online.</summary>
    public async Task<DeviceChangeResult> RemoveAsync(DeviceRow device, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Allowed only when the row is offline or added, is not flagged as this PC, and its id
        // does not match the configured this-PC id. Example: one of your own devices that is
        // online gives NotAllowed, while an added PC that is online may be removed.
        if (!((!device.Online || device.Added) && !device.ThisPc && (_options.ThisPcDeviceId is null || !SameId(device.Id, _options.ThisPcDeviceId))))
        {
            return new DeviceChangeResult(DeviceChange.NotAllowed, DeviceId: device.Id);
        }

        // Without an asker the removal goes ahead with no question.
        if (Dialogs is { } dialogs)
        {
            var (question, text) = device.Added
                ? (ShellQuestion.RemoveAddedPc, ListTexts.RemoveAddedQuestion(device.Name))
                : (ShellQuestion.RemoveDevice, ListTexts.RemoveQuestion(device.Name));
            // Any answer other than Yes declines, and nothing is sent to the server.
            if (await dialogs.AskAsync(question, text, cancellationToken).ConfigureAwait(false) != ShellAnswer.Yes)
            {
                return new DeviceChangeResult(DeviceChange.Declined, DeviceId: device.Id);
            }
        }

        try
        {
            if (device.Added)
            {
                // An added PC is removed by its number, or by Id when there is no number.
                await _account.Api.RemoveAddedPcAsync(device.Number ?? device.Id, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await _account.Api.RemoveDeviceAsync(device.Id, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (GalneviaApiException exception) when (exception.StatusCode == HttpStatusCode.NotFound)
        {
            // The server has nothing under this name already; the local list is made right like the rest.
        }
        catch (Exception exception) when (exception is GalneviaApiException or SignedOutException or TokenRefreshException or ObjectDisposedException or OperationCanceledException)
        {
            // A sign-out result goes back unchanged, with no notice shown.
            if (Ended(exception) is { } ended)
            {
                return ended;
            }

            // The exception's own message is passed through Tr.T and wrapped in the removal-failed
            // words.
            var couldNot = ListTexts.RemoveFailed(Tr.T(exception.Message));
            if (Dialogs is { } hereafter)
            {
                // Uses CancellationToken.None, so the notice still shows when the removal failed
                // because its own token was cancelled.
                await hereafter.TellAsync(ShellNotice.RemoveFailed, couldNot, CancellationToken.None).ConfigureAwait(false);
            }

            return new DeviceChangeResult(DeviceChange.Failed, couldNot, device.Id);
        }

        // Saved only when ForgetPc reports that settings were kept for this id; the result of
        // TrySave is not checked.
        if (_options.Settings is { } settings && settings.ForgetPc(device.Id))
        {
            _options.Store?.TrySave(settings);
        }

        // A 404 from the server also reaches this point, so a PC the server no longer had still
        // leaves the local list.
        if (device.Added)
        {
            var number = device.Number ?? device.Id;
            lock (_gate)
            {
                // Every added entry with this number is dropped.
                _added = [.. _added.Where(known => known.Number != number)];
            }

            // The identity change leaves the listing as it is but rebuilds the rows without the
            // dropped PC.
            ApplyKnown(devices => devices);
        }
        else
        {
            // Your own device is dropped from the kept listing by case-insensitive id.
            ApplyKnown(devices => [.. devices.Where(known => !SameId(known.DeviceId, device.Id))]);
        }

        // Fetches again so the server's list replaces the local edit.
        await RefreshAsync(cancellationToken).ConfigureAwait(false);
        return new DeviceChangeResult(DeviceChange.Done, DeviceId: device.Id);
    }

    /// <summary>The words for one device list row's second line (under its name): "This PC" for this one; for one added by number its number (when the name is not that already) and its owner, or online or offline when there is neither; for your other devices online, the last time seen, or "Never seen".</summary>
    /// <param name="device">Its row.</param>
    /// <param name="now">The moment it is seen at.</param>
    public static string SecondLine(DeviceRow device, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Checked first, so a row flagged as this PC reads "This PC" even when it is also an added
        // one.
        if (device.ThisPc)
        {
            return Tr.T("This PC");
        }

        if (device.Added)
        {
            var number = device.Number;
            // An empty or missing number falls back to the row's Id, unformatted.
            var numbered = number is { Length: > 0 } ? DeviceNumber.Format(number) : device.Id;
            // The number is left out when the row is already named by it, so the number does not
            // show twice. Example: a row named "Desk" with an owner shows the formatted number, "
            // · ", and the owner; one named by its number with no owner gives an empty string.
            var joined = string.Join(" · ", new[] { DeviceNumber.Format(device.Name) == numbered ? null : numbered, device.Owner }.Where(part => !string.IsNullOrEmpty(part)));
            // With neither part to show, the line falls back to online or offline.
            return joined.Length == 0 ? Tr.T(device.Online ? "Online" : "Offline") : joined;
        }

        if (device.Online)
        {
            return Tr.T("Online");
        }

        // A device with no LastSeen reads "Never seen".
        return device.LastSeen is { } lastSeen ? Tr.F("Seen {0}", ListTexts.Ago(lastSeen, now)) : Tr.T("Never seen");
    }

    /// <summary>The row one PC added by number is shown as: named by the name given to it, else the name of its system, else its number as written; its last time seen is unknown.</summary>
    /// <param name="pc">What the server kept of it.</param>
    /// <exception cref="ArgumentNullException"><paramref name="pc"/> is null.</exception>
    public static DeviceRow AddedRow(AddedPcInfo pc)
    {
        ArgumentNullException.ThrowIfNull(pc);
        var number = pc.Number;
        // Label first, then the system's name, then the formatted number; an empty string counts
        // as missing.
        var name = pc.Label is { Length: > 0 } label ? label : pc.Name is { Length: > 0 } system ? system : DeviceNumber.Format(pc.Number);
        // The row's Id is the number too, which RemoveAsync and RenameAsync fall back on. The null
        // is the unknown last time seen.
        return new DeviceRow(number, name, pc.Online, null, Number: pc.Number, Added: true, Owner: pc.Owner, PcName: pc.Name, Platform: pc.Platform);
    }

    /// <summary>The rows of the screens: your own devices as the listing made them (the one whose id is <paramref name="thisPcDeviceId"/>, on any spelling, standing for this PC), then the PCs added by number as the server kept them; <see cref="DevicesShell.SecondLine"/> for the words under a name.</summary>
    /// <param name="devices">What the listing said.</param>
    /// <param name="added">What the server kept of the PCs added by number.</param>
    /// <param name="thisPcDeviceId">The id of the device on this copy, or none.</param>
    /// <exception cref="ArgumentNullException"><paramref name="devices"/> or <paramref name="added"/> is null.</exception>
    public static IReadOnlyList<DeviceRow> RowsOf(IEnumerable<DeviceInfo> devices, IEnumerable<AddedPcInfo> added, string? thisPcDeviceId)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(added);

        // Your own devices come first, then the added PCs, in the order given. With a null
        // thisPcDeviceId no row is flagged as this PC.
        return [.. devices.Select(device => DeviceRow.From(device) with { ThisPc = thisPcDeviceId is not null && SameId(device.DeviceId, thisPcDeviceId) }), .. added.Select(AddedRow)];
    }

    /// <summary>The words for adding a PC by number failing: too many at once, the server's own words where it gave one of the known ones, a note when the server does not keep PCs added by number (404 or 405), the words of connecting failing otherwise.</summary>
    public static string AddPcFailure(Exception exception)
    {
        // Checked first, so the server's detail words are never shown for a 429.
        if (exception is GalneviaApiException { StatusCode: HttpStatusCode.TooManyRequests })
        {
            return Tr.T("Too many PCs added at once: try again in a minute.");
        }

        // The server's detail is shown, through Tr.T, only when it is exactly one of these four
        // known texts. Any other detail falls through to the status check, and then to the
        // connect-failure words.
        return exception is GalneviaApiException failure
            && failure.Detail is "The number of a PC is nine digits." or "No PC has this number." or "This PC is one of your devices already." or "The list holds 100 PCs at most."
            ? Tr.T(failure.Detail)
            : exception is GalneviaApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed }
                ? Tr.T("The server does not keep PCs added by number yet.")
                : SessionTexts.ConnectFailure(exception);
    }

    /// <summary>The words for renaming one of your own devices failing: a server that does not keep names answers 404 or 405; the words of connecting failing otherwise.</summary>
    public static string RenamePcFailure(Exception exception) =>
        exception is GalneviaApiException { StatusCode: HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed }
            ? Tr.T("The server does not keep names of PCs yet.")
            : SessionTexts.ConnectFailure(exception);

    /// <summary>Silences the timer; the list is no longer changed after this. A second one does nothing.</summary>
    public void Dispose()
    {
        lock (_gate)
        {
            // Set before the timer stops, so a refresh that ends in between is dropped by Apply.
            _disposed = true;
        }

        // Runs outside the lock, since StopAutoRefresh takes the lock itself.
        StopAutoRefresh();
    }

    /// <summary>Whether the shell has been disposed.</summary>
    private bool IsDisposed
    {
        get
        {
            lock (_gate) return _disposed;
        }
    }

    /// <summary>Signs out when the failure says the sign-in ran out (a 401 or a <see cref="SignedOutException"/>).</summary>
    /// <returns>The result for the screen when it signed out, or null for any other failure.</returns>
    private DeviceChangeResult? Ended(Exception exception)
    {
        // A 401 passes the fixed English reason to the sign-out callback and puts its translation
        // in the result.
        if (exception is GalneviaApiException { StatusCode: HttpStatusCode.Unauthorized })
        {
            SignOut(SignInExpiredReason);
            return new DeviceChangeResult(DeviceChange.SignedOut, Tr.T(SignInExpiredReason));
        }

        // The exception's own message is the reason. A TokenRefreshException is not handled here,
        // so it becomes ordinary failure words.
        if (exception is SignedOutException signedOut)
        {
            SignOut(signedOut.Message);
            return new DeviceChangeResult(DeviceChange.SignedOut, Tr.T(signedOut.Message));
        }

        return null;
    }

    /// <summary>Stops the refresh and takes the screens back to the sign-in one, with the given words underneath.</summary>
    private void SignOut(string? reason)
    {
        // The timer stops first, so no further tick calls the server with the expired sign-in.
        StopAutoRefresh();
        _options.SignOut?.Invoke(reason);
    }

    /// <summary>Keeps a PC added by number on the screen (over the one of the same number there was before it), then rebuilds the rows from it.</summary>
    private void KeepAdded(AddedPcInfo pc)
    {
        lock (_gate)
        {
            // The old entry with this number is dropped and the new one is appended. A renamed
            // added PC therefore moves to the end of the added rows.
            _added = [.. _added.Where(known => known.Number != pc.Number), pc];
        }

        ApplyKnown(devices => devices);
    }

    /// <summary>Changes the listing the screen keeps and rebuilds what it shows of it at once, so a rename or a removal shows without waiting for the next answer.</summary>
    private void ApplyKnown(Func<IReadOnlyList<DeviceInfo>, IReadOnlyList<DeviceInfo>> change)
    {
        lock (_gate)
        {
            // After Dispose nothing is kept and Changed is not raised.
            if (_disposed)
            {
                return;
            }

            // The change is run and kept under one hold of the lock; the catalogue and status words
            // are left as they are.
            _devices = change(_devices ?? []);
            _rows = RowsOf(_devices, _added, _options.ThisPcDeviceId);
        }

        // Raised outside the lock, like in Apply.
        Changed?.Invoke();
    }

    /// <summary>Keeps the answer, rebuilds the rows from it and tells the screen; nothing once the shell is disposed.</summary>
    private void Apply(IReadOnlyList<DeviceInfo> devices, IReadOnlyList<AddedPcInfo> added, string? status)
    {
        lock (_gate)
        {
            // After Dispose nothing is kept and Changed is not raised.
            if (_disposed)
            {
                return;
            }

            _devices = devices;
            _added = added;
            _status = status;
            _rows = RowsOf(devices, added, _options.ThisPcDeviceId);
        }

        // Raised outside the lock, so a handler can read Rows or Status without blocking. It runs
        // on whichever thread called Apply, which may be the timer's.
        Changed?.Invoke();
    }

    /// <summary>
    /// Device ids are matched ignoring case everywhere in this class.
    /// </summary>
    private static bool SameId(string one, string other) => string.Equals(one, other, StringComparison.OrdinalIgnoreCase);
}
