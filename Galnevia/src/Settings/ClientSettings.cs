/*
 * Holds the client's settings, converts them to and from the JSON file, and brings every value
 * read back into the form and range the client accepts. ClientSettings keeps client-wide choices
 * plus one PcChoices record per PC in Pcs; its methods create that record on first use and remove
 * it once it holds nothing. Logins, refusals, trust, SSH bindings and queued detaches all live in
 * that per-PC record. ClientSettingsStore reads the file, normalizes each part through the
 * Normalize methods of the types below, and saves by writing a temporary file that then replaces
 * the real one.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Galnevia.Client.Core.Ssh;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Input;
using Galnevia.Client.Layout;
using Galnevia.Client.Localization;
using Galnevia.Client.Rendering;
using Galnevia.Client.Sessions;
using Galnevia.Protocol.Session;

namespace Galnevia.Client.Settings;

/// <summary>
/// What the client remembers between runs: its server and the account it signs in as,
/// its video, language and keyboard choices, the connection settings last used, and
/// the choices it keeps for each PC it connects to.
///
/// <see cref="Pcs"/> is what keeps the device choices apart too: the sound card, the
/// microphone, the camera and the printers may differ from one PC to the next, as the
/// login does.
/// </summary>
internal sealed class ClientSettings
{
    /// <summary>Set when the file could not be read, so these settings are never saved over it.</summary>
    [JsonIgnore]
    public bool LoadFailed { get; init; }

    /// <summary>Whether the automatic preparation is skipped.</summary>
    public bool SkipAutomaticPreparation { get; set; }

    /// <summary>Whether the user was already told that the client keeps running.</summary>
    public bool ToldStillRunning { get; set; }

    /// <summary>The graphics card the video decoder is asked to use, if any.</summary>
    public string? DecoderCard { get; set; }

    /// <summary>
    /// Empty by default; when the file holds null here, the store puts the empty string back after
    /// reading.
    /// </summary>
    public string ServerUrl { get; set; } = string.Empty;

    /// <summary>
    /// Empty by default; the store also turns a null from the file back into the empty string.
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// The hardware decoder asked for, as <see cref="VideoDecoderChoice"/> normalizes it:
    /// "auto" by default.
    /// </summary>
    public string VideoDecoder { get; set; } = "auto";

    /// <summary>How the decoded picture is scaled up for the screen; "auto" by default.</summary>
    public string VideoUpscaler { get; set; } = "auto";

    /// <summary>
    /// The client-wide <see cref="ConnectOptions.LowerSpeedResolution"/>: on by default.
    /// </summary>
    public bool LowerSpeedResolution { get; set; } = true;

    /// <summary>The language the client's own text is shown in; "system" by default.</summary>
    public string Language { get; set; } = "system";

    /// <summary>Whether the clipboard is shared with the PC (on by default).</summary>
    public bool ShareClipboard { get; set; } = true;

    /// <summary>
    /// How the Mac's modifier keys are mapped for the PC; "mac" by default.
    /// </summary>
    public string MacModifiers { get; set; } = "mac";

    /// <summary>
    /// How system shortcuts are handled while the session window is focused;
    /// "fullScreen" by default.
    /// </summary>
    public string MacShortcuts { get; set; } = "fullScreen";

    /// <summary>
    /// The connection settings last used, remembered so the client opens as it was left.
    /// </summary>
    public ConnectSettings Connect { get; set; } = new();

    /// <summary>
    /// The devices the client offers the PC: the speaker, the microphone, the camera
    /// and the printers.
    /// </summary>
    [JsonConverter(typeof(DeviceSettingsConverter))]
    public DeviceSettings Devices { get; set; } = new();

    /// <summary>
    /// Every PC the client keeps choices for, by its device id, compared without regard
    /// to case: its connect choices, the login it asks to sign in with, its SSH records
    /// and whether it is trusted.
    /// </summary>
    [JsonConverter(typeof(PcChoicesConverter))]
    public Dictionary<string, PcChoices> Pcs { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The SSH keys the client holds, by their ids.
    /// The records only: the keys are their files'.
    /// </summary>
    [JsonConverter(typeof(SshRecordListConverter<SshKeyEntry>))]
    public List<SshKeyEntry> SshKeys { get; set; } = [];

    /// <summary>The connect choices kept for this PC, or the defaults if it has none of its own.</summary>
    internal ConnectChoices ChoicesFor(string deviceId) =>
        ConnectChoices.Of(this, Pcs.GetValueOrDefault(deviceId));

    /// <summary>True when this PC's choices are its own rather than the defaults.</summary>
    internal bool HasOwnChoices(string deviceId) =>
        Pcs.TryGetValue(deviceId, out PcChoices? entry) && entry.HasConnectChoices;

    /// <summary>
    /// Remembers the connect choices for this PC, keeping its login, its refusal, its SSH
    /// records and whether it is trusted.
    /// </summary>
    internal void KeepChoices(string deviceId, ConnectChoices choices)
    {
        // Both guards run before any lookup, so an empty id or null choices never creates or
        // replaces a record.
        ArgumentException.ThrowIfNullOrEmpty(deviceId);
        ArgumentNullException.ThrowIfNull(choices);

        // The new record is built from the choices alone, so every per-PC item that is not a
        // connect choice has to be carried over from the old record below.
        PcChoices kept = PcChoices.From(choices);
        kept.Login = LoginOf(deviceId);
        // Only a refusal that still names the current login is carried over: a refusal of "a"
        // while the login is now "b" is dropped here.
        kept.Refused = RefusalOf(deviceId);
        // The SSH bindings and queued detaches are carried over from the old record, or stay null
        // when the PC had none.
        kept.Ssh = Pcs.GetValueOrDefault(deviceId)?.Ssh;
        kept.SshDetach = Pcs.GetValueOrDefault(deviceId)?.SshDetach;
        kept.Trusted = TrustedOf(deviceId);
        // The old record is replaced as a whole, so anything not copied above is lost.
        Pcs[deviceId] = kept;
    }

    /// <summary>
    /// Drops this PC's own connect choices, so it follows the defaults again. The login,
    /// the SSH records and the trust stay.
    /// </summary>
    internal bool ForgetChoices(string deviceId)
    {
        // With no own connect choices there is nothing to drop, and the answer is false with no
        // change made.
        if (!HasOwnChoices(deviceId)) return false;

        // The retired record keeps only the non-connect parts; as in KeepChoices, a stale refusal
        // is left out.
        PcChoices kept = Pcs[deviceId];
        PcChoices retired = new()
        {
            Login = kept.Login,
            Refused = RefusalOf(deviceId),
            Ssh = kept.Ssh,
            SshDetach = kept.SshDetach,
            Trusted = kept.Trusted
        };
        // A record left with nothing in it is removed rather than kept empty, so a PC with no
        // login, SSH records or trust leaves no trace.
        if (retired.IsEmpty)
            Pcs.Remove(deviceId);
        else
            Pcs[deviceId] = retired;
        return true;
    }

    /// <summary>
    /// Null both when the PC has no record and when its record holds no trust answer.
    /// </summary>
    internal bool? TrustedOf(string number) =>
        Pcs.GetValueOrDefault(number)?.Trusted;

    internal bool KeepTrusted(string number, bool trusted)
    {
        // A PC with no record reads as null, which never equals true or false, so the first answer
        // given always creates a record.
        if (TrustedOf(number) == trusted)
            return false;

        PcChoices entry = Pcs.GetValueOrDefault(number) ?? new PcChoices();
        entry.Trusted = trusted;
        // The entry is written back so that a newly created record lands in the dictionary.
        Pcs[number] = entry;
        return true;
    }

    /// <summary>
    /// Drops everything kept for the PC at once: connect choices, login, refusal, trust and SSH
    /// records.
    /// </summary>
    internal bool ForgetPc(string deviceId) =>
        Pcs.Remove(deviceId);

    /// <summary>The login id this PC asks to sign in with, or <see langword="null"/> when it signs in as itself.</summary>
    internal string? LoginOf(string deviceId) =>
        Pcs.GetValueOrDefault(deviceId)?.Login;

    /// <summary>The login this PC may be signed in with, or null while it was refused or none was chosen.</summary>
    internal string? LoginToSignInWith(string deviceId) =>
        RefusalOf(deviceId) is null ? LoginOf(deviceId) : null;

    /// <summary>The record of why this PC is not signed in with its login – or <see langword="null"/>.</summary>
    internal LoginRefusal? RefusalOf(string deviceId) =>
        Pcs.GetValueOrDefault(deviceId) is { Refused: { } refused, Login: { } login }
            && string.Equals(refused.Login, login, StringComparison.OrdinalIgnoreCase)
            ? refused
            : null;

    /// <summary>
    /// Records that the PC signed in as itself because the login was not accepted. This does
    /// not change the login that is asked for next time, so trying again remains possible.
    /// </summary>
    internal bool RefuseLogin(string deviceId, string loginId, DateTimeOffset at)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);
        ArgumentException.ThrowIfNullOrEmpty(loginId);
        // Refuses only the login currently chosen for this PC, compared without regard to case; a
        // PC with no record or a different login is left alone and false is answered.
        if (Pcs.GetValueOrDefault(deviceId) is not { Login: { } chosen } pc
            || !string.Equals(chosen, loginId, StringComparison.OrdinalIgnoreCase))
            return false;

        // The chosen login is stored rather than the caller's spelling, so RefusalOf keeps
        // matching it.
        pc.Refused = new LoginRefusal
        {
            Login = chosen,
            At = at
        };
        // The login stays chosen; LoginToSignInWith will answer null until the refusal is cleared
        // or a different login is chosen.
        return true;
    }

    /// <summary>Clears this login's refusals on every PC, so it is tried again.</summary>
    internal int ForgetRefusals(string loginId)
    {
        // Every refusal naming this login is cleared on every PC, whatever login that PC now has;
        // they are collected first so their number can be answered.
        var cleared = Pcs.Values
            .Where(pc => pc.Refused is { } refused
                && string.Equals(refused.Login, loginId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        foreach (PcChoices pc in cleared) pc.Refused = null;
        // The count is of the refusals cleared, which is zero when none named the login.
        return cleared.Count;
    }

    /// <summary>
    /// Chooses the login a PC asks to be signed in with - or, given null, stops asking for
    /// one, so that it signs in as its own account again. Naming the login it already
    /// has asks for nothing: it is not a change.
    /// </summary>
    internal bool ChooseLogin(string deviceId, string? loginId)
    {
        // A null login is allowed and means signing in as the PC's own account; any other value
        // must pass WindowsLogin.IsId or an exception is thrown.
        ArgumentException.ThrowIfNullOrEmpty(deviceId);
        if (loginId is not null && !WindowsLogin.IsId(loginId))
            throw new ArgumentException("Not the id of a login.", nameof(loginId));

        // Case is ignored, and null equals null, so clearing the login of a PC that has none
        // answers false and creates no record.
        if (string.Equals(LoginOf(deviceId), loginId, StringComparison.OrdinalIgnoreCase))
            return false;

        // A change of login drops any refusal, so the newly chosen login is tried; a record left
        // empty by clearing the login is removed.
        if (Pcs.TryGetValue(deviceId, out PcChoices? entry))
        {
            entry.Login = loginId;
            entry.Refused = null;
            if (entry.IsEmpty)
                Pcs.Remove(deviceId);
        }
        else
            Pcs[deviceId] = new PcChoices { Login = loginId };

        return true;
    }

    /// <summary>The device ids of the PCs the given login has been chosen for.</summary>
    internal IReadOnlyList<string> PcsWithLogin(string loginId) =>
        [.. Pcs.Where(pc => string.Equals(pc.Value.Login, loginId, StringComparison.OrdinalIgnoreCase))
            .Select(pc => pc.Key)];

    /// <summary>
    /// Takes the login away wherever it had been chosen, and answers for how many PCs
    /// remembered it.
    /// </summary>
    internal int ForgetLogin(string loginId)
    {
        // The ids are gathered into a list first, because ChooseLogin may remove records from Pcs
        // and the dictionary must not change while it is enumerated.
        IReadOnlyList<string> forgotten = PcsWithLogin(loginId);
        foreach (string number in forgotten)
            ChooseLogin(number, null);

        return forgotten.Count;
    }

    /// <summary>
    /// The bank over the keys, in the given folder or, without one, in the default folder.
    /// </summary>
    internal SshKeyBank SshBank(string? folder = null) =>
        new(folder ?? SshKeyBank.DefaultFolder(), SshKeys);

    /// <summary>The keys bound to the PC's accounts, or none.</summary>
    internal IReadOnlyList<SshBinding> SshBindingsOf(string deviceId) =>
        Pcs.TryGetValue(deviceId, out PcChoices? entry) ? SshPcRecords.BindingsOf(entry) : [];

    /// <summary>The detaches waiting for the PC, or none.</summary>
    internal IReadOnlyList<SshPendingDetach> SshDetachOf(string deviceId) =>
        Pcs.TryGetValue(deviceId, out PcChoices? entry) ? SshPcRecords.DetachOf(entry) : [];

    /// <summary>The PCs and accounts the key is <see cref="SshPcRecords.Bind">bound</see> to.</summary>
    internal IReadOnlyList<(string Number, string User)> SshUsesOf(string keyId) =>
    [
        .. Pcs.SelectMany(pc =>
            SshPcRecords.BindingsOf(pc.Value)
                .Where(binding => string.Equals(binding.Key, keyId, StringComparison.OrdinalIgnoreCase))
                .Select(binding => (pc.Key, binding.User)))
    ];

    /// <summary>Binds the key to the account on the PC; answers whether anything changed.</summary>
    internal bool BindSshKey(string deviceId, string keyId, string user)
    {
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        // A PC with no record gets a new one, which is stored even when Bind reports no change.
        PcChoices entry = Pcs.GetValueOrDefault(deviceId) ?? new PcChoices();
        bool changed = SshPcRecords.Bind(entry, keyId, user);
        Pcs[deviceId] = entry;
        return changed;
    }

    /// <summary>Takes the key away from the PC, leaving its other keys and every detach waiting for it.</summary>
    internal bool UnbindSshKey(string deviceId, string keyId, string? user = null)
    {
        // A PC with no record has nothing bound, so the answer is false and nothing is created.
        if (!Pcs.TryGetValue(deviceId, out PcChoices? entry))
            return false;

        bool changed = SshPcRecords.Unbind(entry, keyId, user);
        // Removing the last key can leave the record empty, and an empty record is dropped.
        if (entry.IsEmpty)
            Pcs.Remove(deviceId);
        return changed;
    }

    /// <summary>
    /// Queues a detach of the key's public half from the account on the PC, for the next
    /// time there is a way to make it. Answers <see langword="false"/> when that very
    /// detach is already queued, in which case there is nothing to change.
    /// </summary>
    internal bool QueueSshDetach(string deviceId, string user, string publicKey)
    {
        // As with binding, a record is created for an unknown PC and stored whatever QueueDetach
        // answers.
        ArgumentException.ThrowIfNullOrEmpty(deviceId);

        PcChoices entry = Pcs.GetValueOrDefault(deviceId) ?? new PcChoices();
        bool queued = SshPcRecords.QueueDetach(entry, user, publicKey);
        Pcs[deviceId] = entry;
        return queued;
    }

    /// <summary>
    /// Takes away the detaches that have been <b>done</b>, counting the ones it takes.
    /// Drops the record of the PC when it has nothing left in it.
    /// </summary>
    internal int ForgetSshDetach(string deviceId, IEnumerable<SshPendingDetach> done)
    {
        // No record means no queued detaches, so the count is zero.
        if (!Pcs.TryGetValue(deviceId, out PcChoices? entry))
            return 0;

        int taken = SshPcRecords.ForgetDetach(entry, done);
        // Once the last detach is forgotten, a record holding nothing else is removed.
        if (entry.IsEmpty)
            Pcs.Remove(deviceId);
        return taken;
    }

    /// <summary>
    /// Takes the key out of the client: out of the bank and off every PC it was
    /// <see cref="SshPcRecords.Bind">bound</see> to. Answers for the key it was.
    /// </summary>
    internal SshKeyEntry? DeleteSshKey(string keyId, string? folder = null) =>
        SshBank(folder).Delete(keyId, Pcs.Values);

    /// <summary>
    /// The connect options for this PC, each carrying the client-wide
    /// <see cref="LowerSpeedResolution"/> rather than a per-PC one.
    /// </summary>
    internal ConnectOptions ConnectOptionsFor(string deviceId) =>
        ChoicesFor(deviceId).ToOptions() with { LowerSpeedResolution = LowerSpeedResolution };

    /// <summary>The devices this PC was last to use, or the default set if it has none of its own.</summary>
    internal DeviceSettings DevicesFor(string deviceId) =>
        ChoicesFor(deviceId).Devices;
}

/// <summary>
/// The connect options as they are kept in the settings file, with the mode and the
/// quality written as words.
/// </summary>
internal sealed class ConnectSettings
{
    /// <summary>
    /// The connection mode: "Open", or absent for assistance. Any other word reads as
    /// assistance.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Mode { get; set; }

    /// <summary>The number of monitors; zero is read as one.</summary>
    public int Monitors
    {
        // The setter turns only zero into one; a negative count is stored as it is and rejected
        // later by ToOptions.
        get;
        // For example, a file that says 0 monitors reads back as 1, while -2 is stored unchanged.
        set => field = value == 0 ? 1 : value;
    } = 1;

    /// <summary>
    /// Zero is kept by ToOptions as a value of its own; any other value must lie between
    /// LayoutPlanner.MinDimension and MaxWidth.
    /// </summary>
    public int Resolution { get; set; }
    /// <summary>
    /// As with Resolution, zero passes through, and other values must lie within the ScalePlea
    /// range.
    /// </summary>
    public int Scale { get; set; }

    /// <remarks>
    /// Defaults to the fps a new session asks for.
    /// </remarks>
    public int Fps { get; set; } = new ConnectOptions().Fps;

    /// <remarks>
    /// "Low" by default. A word the options do not accept falls back to the default.
    /// </remarks>
    public string Quality { get; set; } = nameof(QualityStrategy.Low);

    /// <summary>The settings that remember the given connect options.</summary>
    public static ConnectSettings From(ConnectOptions options) => new()
    {
        Mode = options.Mode is SessionMode.Open ? nameof(SessionMode.Open) : null,
        Monitors = options.Monitors,
        Resolution = options.Resolution,
        Scale = options.Scale,
        Fps = options.Fps,
        Quality = options.Quality.ToString()
    };

    /// <summary>
    /// The options this reads as: a value out of the range a session accepts falls back
    /// to the default.
    /// </summary>
    public ConnectOptions ToOptions()
    {
        // A fresh ConnectOptions supplies the default for each field whose stored value falls
        // outside its range.
        ConnectOptions model = new();

        // Each field is checked on its own, so one bad value leaves the others as stored: five
        // monitors above MonitorLayout.MaxMonitors give the default count while the fps is kept;
        // Quality accepts only High or Low, in any case, so any other enum name or an unknown word
        // gives the default.
        return new ConnectOptions
        {
            Mode = ModeOf(Mode),
            Monitors = Monitors is >= 1 and <= MonitorLayout.MaxMonitors ? Monitors : model.Monitors,
            Resolution = Resolution is 0 or >= LayoutPlanner.MinDimension and <= LayoutPlanner.MaxDimension ? Resolution : model.Resolution,
            Scale = Scale is 0 or >= MonitorScale.MinPercent and <= MonitorScale.MaxPercent ? Scale : model.Scale,
            Fps = Fps is 0 or >= ConnectOptions.MinFps and <= ConnectOptions.MaxFps ? Fps : model.Fps,
            Quality = Enum.TryParse(Quality, ignoreCase: true, out QualityStrategy asked) && asked is QualityStrategy.High or QualityStrategy.Low
                ? asked
                : model.Quality
        };
    }

    /// <summary>What the remembered word stands for: "Open", or assistance for anything else.</summary>
    internal static SessionMode ModeOf(string? mode) =>
        string.Equals(mode, nameof(SessionMode.Open), StringComparison.OrdinalIgnoreCase)
            ? SessionMode.Open
            : SessionMode.Hidden;
}

/// <summary>Reads and writes the client's settings file in the given folder.</summary>
internal sealed partial class ClientSettingsStore
{
    /// <summary>
    /// The settings file's name inside the store's directory.
    /// </summary>
    public const string FileName = "client.json";

    private static readonly TimeSpan ReadRetryTime = TimeSpan.FromSeconds(1);

    /// <summary>
    /// The web defaults write camelCase property names and read them without regard to case; the
    /// output is indented.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    /// <summary>
    /// The directory must be given; it is only combined into a path here and is created when
    /// saving.
    /// </summary>
    public ClientSettingsStore(string directory)
    {
        ArgumentException.ThrowIfNullOrEmpty(directory);
        Directory = directory;
        // The file path is fixed at construction, so every read and save of this store uses the
        // same file.
        Path = System.IO.Path.Combine(directory, FileName);
    }

    public string Directory { get; }

    public string Path { get; }

    private ClientSettings Read()
    {
        // A missing file is not a failure: the defaults are answered.
        if (!File.Exists(Path))
            return new ClientSettings();

        using FileStream reading = File.OpenRead(Path);
        // A file whose content is the JSON literal null deserializes to null, which also gives the
        // defaults.
        ClientSettings loaded = JsonSerializer.Deserialize<ClientSettings>(reading, Json) ?? new ClientSettings();
        // The file can set these properties to null despite their types, so the empty defaults are
        // restored.
        loaded.ServerUrl ??= string.Empty;
        loaded.UserName ??= string.Empty;
        // A null "connect" object is replaced with default connection settings, so ConnectSettings
        // can be used without a null check.
        loaded.Connect ??= new ConnectSettings();

        // Whatever the file says, each choice is brought back to a form this build knows.
        loaded.VideoDecoder = VideoDecoderChoice.Normalize(loaded.VideoDecoder);
        // Each Normalize returns a value this client accepts in place of whatever the file held.
        loaded.VideoUpscaler = VideoUpscalerChoices.Normalize(loaded.VideoUpscaler);
        loaded.DecoderCard = VideoDecoderChoice.NormalizeCard(loaded.DecoderCard);
        loaded.Language = Tr.Normalize(loaded.Language);
        loaded.MacModifiers = MacModifierProfiles.Normalize(loaded.MacModifiers);
        loaded.MacShortcuts = SystemShortcutPolicies.Normalize(loaded.MacShortcuts);
        // Device choices are rebuilt with lengths and counts capped, as DeviceSettings.Normalize
        // does.
        loaded.Devices = DeviceSettings.Normalize(loaded.Devices);
        // Per-PC records are normalized together, so every record reaches ClientSettings through
        // this step.
        loaded.Pcs = PcChoices.Normalize(loaded.Pcs);
        loaded.SshKeys = SshKeyBank.Normalize(loaded.SshKeys);
        return loaded;
    }

    /// <summary>
    /// Writes the settings through a temporary file that then replaces the old one.
    /// Answers <see langword="false"/> when the settings were not loaded properly or
    /// could not be written.
    /// </summary>
    public bool TrySave(ClientSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Settings whose load failed are never written, so the unreadable file stays as it is.
        if (settings.LoadFailed)
            return false;

        // A skip already recorded in the file stays: an ordinary save never clears it.
        if (!settings.SkipAutomaticPreparation && Load().SkipAutomaticPreparation)
            settings.SkipAutomaticPreparation = true;

        // Only I/O and access errors are caught below; any other exception leaves this method.
        try
        {
            // Creates the folder on first save; this does nothing when it already exists.
            System.IO.Directory.CreateDirectory(Directory);
            // The process id in the temporary name keeps two running clients from writing the same
            // temporary file; the number is formatted with the invariant culture.
            string temporary = Path + "." + Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".tmp";
            // The whole JSON is written to the temporary file first, so a failed write leaves the
            // existing settings file untouched.
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings, Json));
            // The move replaces the settings file in one step with overwrite on, so a reader sees
            // either the old or the new content.
            File.Move(temporary, Path, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failed write can leave the temporary file behind; the answer false reports that
            // nothing was saved.
            return false;
        }
    }
}

/// <summary>
/// The client's own devices offered to the PC: the speaker, the microphone, the camera
/// and the printers.
/// </summary>
internal sealed class DeviceSettings
{
    /// <summary>
    /// The most characters kept of a device's name or identifier; longer text is cut.
    /// </summary>
    internal const int MaxTextLength = 512;

    /// <summary>
    /// The most printer names kept.
    /// </summary>
    internal const int MaxPrinters = 252;

    /// <summary>
    /// Takes what was read back and brings it to a usable form: missing parts get their
    /// defaults and text is cut to <see cref="MaxTextLength"/>. A camera without an
    /// identifier keeps only its name.
    /// </summary>
    public static DeviceSettings Normalize(DeviceSettings? loaded)
    {
        // A missing "devices" object gives the default set, with the speaker on.
        if (loaded is null)
            return new DeviceSettings();

        // The camera is normalized first because the next step looks at its identifier.
        CameraChoiceSettings camera = CameraChoiceSettings.Normalize(loaded.Camera);
        // Every part is rebuilt rather than edited in place. A missing sound entry gets the
        // speaker's default of on, while a present one keeps its own setting.
        return new DeviceSettings
        {
            Sound = loaded.Sound is null
                ? new SoundChoiceSettings()
                : new SoundChoiceSettings
                {
                    Enabled = loaded.Sound.Enabled,
                    Id = Limit(loaded.Sound.Id),
                    Name = Limit(loaded.Sound.Name)
                },
            Microphone = DeviceChoiceSettings.Normalize(loaded.Microphone),
            Camera = camera.Id.Length == 0 ? new CameraChoiceSettings { Name = camera.Name } : camera,
            Printers = PrinterChoiceSettings.Normalize(loaded.Printers)
        };
    }

    /// <summary>The text cut to <see cref="MaxTextLength"/>, or empty for none.</summary>
    internal static string Limit(string text) =>
        text is null ? string.Empty : text.Length <= MaxTextLength ? text : text[..MaxTextLength];

    /// <summary>The speaker the PC's sound is played through.</summary>
    public SoundChoiceSettings Sound { get; set; } = new();

    /// <summary>The microphone offered to the PC.</summary>
    public DeviceChoiceSettings Microphone { get; set; } = new();

    /// <summary>The camera offered to the PC, its modes included.</summary>
    public CameraChoiceSettings Camera { get; set; } = new();

    /// <summary>The printers the PC's printing is delivered to.</summary>
    public PrinterChoiceSettings Printers { get; set; } = new();
}

/// <summary>
/// One device's choice as the settings file carries it: whether it is used, and its
/// identifier and name.
/// </summary>
internal class DeviceChoiceSettings
{
    /// <summary>Whether this device is used.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The device's own identifier – what it is asked for with, not the name
    /// it is known by – as far as <see cref="DeviceSettings.MaxTextLength"/> letters.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The name the device is known by on the machine it was chosen from – as far as
    /// <see cref="DeviceSettings.MaxTextLength"/> letters.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The choice as read back, with its text cut to length; a missing one becomes the default.
    /// </summary>
    internal static DeviceChoiceSettings Normalize(DeviceChoiceSettings? loaded)
    {
        // A missing choice is off, with empty identifier and name.
        if (loaded is null)
            return new DeviceChoiceSettings();

        // Text longer than DeviceSettings.MaxTextLength is cut: a 600-character name keeps its
        // first 512 characters.
        return new DeviceChoiceSettings
        {
            Enabled = loaded.Enabled,
            Id = DeviceSettings.Limit(loaded.Id),
            Name = DeviceSettings.Limit(loaded.Name)
        };
    }
}

/// <summary>
/// The camera's <see cref="DeviceChoiceSettings"/>, with its modes: each by its size,
/// frame rate and pixel format. Omitted while there are none.
/// </summary>
internal sealed class CameraChoiceSettings : DeviceChoiceSettings
{
    /// <summary>
    /// The most modes kept or read back from a file.
    /// </summary>
    internal const int MaxModes = 256;

    /// <summary>The camera's modes, or <see langword="null"/> while there are none.</summary>
    public List<CameraModeSettings>? Modes { get; set; }

    /// <summary>The modes kept for this camera, each under its index in the file, or <see langword="null"/> when there are none.</summary>
    internal IReadOnlyList<NativeCameraMode>? KnownModes()
    {
        // The list is read once into a local, so the null and count checks and the projection all
        // see the same list.
        List<CameraModeSettings>? known = Modes;
        // Each mode's position in the list becomes its index, and an empty list answers null just
        // as a missing one does.
        return known is null || known.Count == 0
            ? null
            : [.. known.Select((mode, index) => mode.ToNative(index))];
    }

    /// <summary>The camera's modes as they are kept: those with a known format, at most <see cref="MaxModes"/>.</summary>
    internal static List<CameraModeSettings>? Keep(IReadOnlyList<NativeCameraMode> modes) =>
        [.. modes
            .Where(mode => mode.Format is not CameraPixelFormat.Other)
            .Take(MaxModes)
            .Select(CameraModeSettings.From)];

    /// <summary>
    /// The camera's choice as read back: what <see cref="DeviceChoiceSettings"/> keeps,
    /// and its usable modes, at most <see cref="MaxModes"/>.
    /// </summary>
    internal new static CameraChoiceSettings Normalize(CameraChoiceSettings? loaded)
    {
        // A missing camera entry gives the default camera, which is off.
        if (loaded is null)
            return new CameraChoiceSettings();

        // Null entries and unusable modes are dropped before the cap, so up to 256 usable modes
        // survive even if earlier entries were rejected.
        List<CameraModeSettings>? modes = loaded.Modes?.Where(mode => mode is not null && mode.IsUsable).Take(MaxModes).ToList();
        // An empty mode list is stored as null, so an empty list never reaches KnownModes and the
        // modes can be left out of the file.
        return new CameraChoiceSettings
        {
            Enabled = loaded.Enabled,
            Id = DeviceSettings.Limit(loaded.Id),
            Name = DeviceSettings.Limit(loaded.Name),
            Modes = modes is null or { Count: 0 } ? null : modes
        };
    }
}

/// <summary>
/// One camera mode in the file: its size, its frame rate and its pixel format.
/// </summary>
internal sealed class CameraModeSettings
{
    /// <summary>The width in pixels.</summary>
    public int Width { get; set; }

    /// <summary>The height in pixels.</summary>
    public int Height { get; set; }

    /// <summary>The frames per second.</summary>
    public double Fps { get; set; }

    /// <summary>The pixel format's name.</summary>
    public string Format { get; set; } = string.Empty;

    /// <summary>Whether the mode has a sensible size and frame rate and a known pixel format.</summary>
    internal bool IsUsable =>
        Width is > 0 and <= 16384
        && Height is > 0 and <= 16384
        && double.IsFinite(Fps) && Fps is > 0 and <= 1000
        && Enum.TryParse(Format, true, out CameraPixelFormat known) && known is not CameraPixelFormat.Other
        && Enum.IsDefined(known);

    /// <summary>The mode as it is kept in the file.</summary>
    internal static CameraModeSettings From(NativeCameraMode mode) =>
        new()
        {
            Width = mode.Width,
            Height = mode.Height,
            // Rounded to three places, as the file spells it.
            Fps = Math.Round(mode.FramesPerSecond, 3),
            Format = mode.Format.ToString()
        };

    /// <summary>The mode the file says, under the given index.</summary>
    internal NativeCameraMode ToNative(int index) =>
        new(Width, Height, Enum.Parse<CameraPixelFormat>(Format, ignoreCase: true), Fps, string.Empty, index);

    /// <summary>How the mode reads wherever it is shown.</summary>
    public override string ToString() =>
        $"{Width}x{Height} {Fps.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} {Format}";
}

/// <summary>The speaker the PC's sound is played through.</summary>
internal sealed class SoundChoiceSettings : DeviceChoiceSettings
{
    // The speaker is on by default.
    public SoundChoiceSettings()
    {
        // Deserialization starts from this constructor, so a file entry without an "enabled" value
        // leaves the speaker on.
        Enabled = true;
    }
}

/// <summary>The printers the PC's printing is delivered to.</summary>
internal sealed class PrinterChoiceSettings
{
    /// <summary>Whether the PC's printing is delivered to the client's printers.</summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// The printers' names, each as far as <see cref="DeviceSettings.MaxTextLength"/> letters,
    /// at most <see cref="DeviceSettings.MaxPrinters"/> of them, or <see langword="null"/> while
    /// none was chosen; a name given twice is kept once.
    /// </summary>
    public List<string>? Names { get; set; }

    /// <summary>
    /// The printers' choice as read back: blank names dropped, names cut to length,
    /// repeats dropped and the list kept to <see cref="DeviceSettings.MaxPrinters"/>.
    /// </summary>
    internal static PrinterChoiceSettings Normalize(PrinterChoiceSettings? loaded)
    {
        // A missing printers entry means printing is off and no names are chosen.
        if (loaded is null)
            return new PrinterChoiceSettings();

        // Blank names are dropped, the rest cut to length, then repeats are removed ignoring case
        // while keeping the first spelling, and only then is the list capped. For example
        // "Office", "office" and " " leave only "Office". Null Names stay null.
        return new PrinterChoiceSettings
        {
            Enabled = loaded.Enabled,
            Names = loaded.Names?
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(DeviceSettings.Limit)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(DeviceSettings.MaxPrinters)
                .ToList()
        };
    }
}
