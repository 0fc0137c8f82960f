/*
 * Lists this computer's sound outputs, microphones, cameras and printers and lets a person pick
 * which of them to lend. LoadAsync starts four queries at once, each bounded by AskAsync's
 * timeout. Each answer is stored with its failure message, then poured into its control by a Fill
 * method. That Fill method runs under Apply or FillPrinters, which set _applying so changes made
 * by code raise no ChoiceChanged. Show applies newly remembered settings to lists that have
 * already answered, Choices and Settings read the result back, and one note label gathers a line
 * per device group. In the compact form the section places its own children through ArrangeCompact
 * instead of the flow layout.
 */
using Galnevia.Client.Localization;
using Galnevia.Client.Devices.Audio;
using Galnevia.Client.Devices.Camera;
using Galnevia.Client.Devices.Printing;
using Galnevia.Client.Redirection;
using Galnevia.Client.Settings;

namespace Galnevia.Client.UI;

/// <summary>
/// The "Devices of this PC" part of the connection window and of the session's footer: a switch
/// per device, its list, and the note of what of it cannot be used.
/// </summary>
/// <remarks>
/// It is a <see cref="FlowLayoutPanel"/>, so the one container that stacks its children by itself:
/// each check sits right above its list. In its compact form it places its children itself, in one
/// column or two.
/// </remarks>
internal sealed class DevicesSection : FlowLayoutPanel
{
	/// <summary>
	/// Sizes in logical pixels; the compact layout scales all but the row width with
	/// LogicalToDeviceUnits before use, so they keep their proportions at any DPI.
	/// </summary>
	private const int DefaultRowWidth = 420;
	private const int CompactColumnGap = 32;
	/// <summary>
	/// Two columns appear only when both can be at least this wide: at 100% scaling that takes a
	/// width of 220 * 2 + 32 = 472.
	/// </summary>
	private const int CompactMinColumn = 220;
	/// <summary>
	/// CompactUnder separates a switch from its own list; CompactBetween separates one device from
	/// the next, and the devices from the note.
	/// </summary>
	private const int CompactUnder = 6;
	private const int CompactBetween = 14;
	private const int PrinterListHeight = 92;

	private readonly IDeviceCatalogues _catalogues;
	private readonly bool _compact;
	/// <summary>
	/// Until the constructor has finished, GetPreferredSize and OnLayout skip the compact
	/// arrangement, which would otherwise measure and place controls before all of them are added
	/// and set up.
	/// </summary>
	private readonly bool _built;
	/// <summary>
	/// Replaced by Show; the printers, the camera modes and the settings carried over for unread
	/// lists all read from it.
	/// </summary>
	private DeviceSettings _remembered;
	/// <summary>
	/// The last answers of the catalogues, kept so that Show can refill a list for other remembered
	/// choices without asking the machine again; each list has a failure message beside it, null
	/// when the query succeeded.
	/// </summary>
	private IReadOnlyList<AudioEndpoint> _outputs = [];
	private IReadOnlyList<AudioEndpoint> _inputs = [];
	private IReadOnlyList<CameraEntry> _cameras = [];
	private IReadOnlyList<PrinterEntry> _printerEntries = [];
	private string? _outputsFailure;
	private string? _inputsFailure;
	private string? _camerasFailure;
	private string? _printersFailure;
	/// <summary>
	/// Cancelled on dispose: it ends pending timeouts and makes the load methods return without
	/// touching controls.
	/// </summary>
	private readonly CancellationTokenSource _cancel = new();
	private readonly TimeSpan _listTimeout;
	private readonly SingleDevice _sound;
	private readonly SingleDevice _microphone;
	private readonly SingleDevice _camera;
	private readonly ToggleSwitch _printers;
	private readonly DarkCheckedListBox _printerList;
	private readonly Label _printersStatus;
	/// <summary>
	/// Whether the printers' status line is shown instead of their list; it starts true because the
	/// line first says the printers are being looked for.
	/// </summary>
	private bool _printersStatusShown = true;
	private readonly Label _note;
	/// <summary>
	/// One note per device group, joined into the note label by Note.
	/// </summary>
	private readonly Dictionary<DeviceGroup, string> _notes = [];
	/// <summary>
	/// Starts as Loading, the first member of ListState, until FillPrinters runs.
	/// </summary>
	private ListState _printersState;
	/// <summary>
	/// True while the code itself sets switches, lists and selections, so that the handlers do not
	/// report these as a person's choice.
	/// </summary>
	private bool _applying;
	/// <summary>
	/// Controls stacked under the microphone in the compact layout; in the normal layout they only
	/// follow the children already added.
	/// </summary>
	private readonly List<Control> _underMicrophone = [];

	/// <summary>
	/// A property, so the text is looked up through Tr.T each time a list is created.
	/// </summary>
	private static string Looking => Tr.T("Looking for devices...");

	public DevicesSection(IDeviceCatalogues catalogues, DeviceSettings remembered, TimeSpan? listTimeout = null,
		int rowWidth = DefaultRowWidth, bool compact = false)
	{
		ArgumentNullException.ThrowIfNull(catalogues);
		ArgumentNullException.ThrowIfNull(remembered);
		_catalogues   = catalogues;
		_remembered   = remembered;
		_compact      = compact;
		// Without a timeout given, each list gets 20 seconds to answer before AskAsync gives up on
		// it.
		_listTimeout  = listTimeout ?? TimeSpan.FromSeconds(20);
		_printers     = new ToggleSwitch(Tr.T("My printers"), Tr.T("The remote PC prints on the ones that are ticked."))
		{
			SwitchAtEnd = true,
			RowWidth    = rowWidth,
		};
		// A list, not a combo box: a person may want some of the printers but not all of them.
		_printerList    = new DarkCheckedListBox
		{
			CheckOnClick = true,
			IntegralHeight = true,
			Height = PrinterListHeight,
			Width  = rowWidth,
			Visible = false,
			Margin = new Padding(0, 6, 0, 0),
		};
		_printersStatus = DialogText.Hint(Tr.T("Looking for printers..."), rowWidth);
		// Starts empty; Note fills it as the lists answer.
		_note           = DialogText.Hint(string.Empty, rowWidth);

		// Only the normal form sizes itself; the compact form gets its width from its parent and
		// answers GetPreferredSize itself.
		AutoSize     = !compact;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		FlowDirection = FlowDirection.TopDown;
		WrapContents  = false;
		Padding       = Padding.Empty;
		Margin        = Padding.Empty;

		_sound      = new SingleDevice(DeviceGroup.Sound,      Tr.T("Sound of the remote PC"),
			Tr.T("Played on this PC."),                              remembered.Sound, rowWidth);
		_microphone = new SingleDevice(DeviceGroup.Microphone, Tr.T("My microphone"),
			Tr.T("The remote PC hears it as a microphone of its own."), remembered.Microphone, rowWidth);
		_camera     = new SingleDevice(DeviceGroup.Camera,     Tr.T("My camera"),
			Tr.T("The remote PC sees it as a camera of its own."), remembered.Camera, rowWidth);
		// The printer switch takes its remembered state at once, before the printers are known;
		// FillPrinters may clear it later.
		_printers.Checked = remembered.Printers.Enabled;

		if (!compact)
			Controls.Add(DialogText.Section(Tr.T("Devices of this PC")));

		// Each single device adds its switch and then its list right below it, in the order sound,
		// microphone, camera.
		foreach (var row in new[] { _sound, _microphone, _camera })
		{
			Controls.Add(row.Check);
			Controls.Add(row.List);
			if (compact)
			{
				// Beside a check as narrow as a column there is no room for the sentence under it,
				// and the combo box under that already names the device: the row shrinks to its
				// switch alone.
				row.Check.Description = string.Empty;
				// With AutoSize off, the bounds ArrangeCompact gives the switch are kept as set.
				row.Check.AutoSize    = false;
			}
			else
			{
				Controls.Add(DialogText.Divider(rowWidth));
			}
			// The foreach variable is a new one on each pass, so each handler captures its own
			// device.
			row.Check.CheckedChanged  += (_, _) => OnCheckedChanged(row);
			// Selections made while a list is being filled are not a person's choice and raise
			// nothing.
			row.List.SelectedIndexChanged += (_, _) => { if (!_applying) ChoiceChanged?.Invoke(this, EventArgs.Empty); };
		}

		if (compact)
		{
			// As for the three rows, the compact printer row keeps only its switch, and the labels
			// take the bounds ArrangeCompact gives them.
			_printers.Description     = string.Empty;
			_printers.AutoSize        = false;
			_printersStatus.AutoSize  = false;
			_note.AutoSize            = false;
		}
		// After the three rows come the printer switch, the status line, the list that replaces
		// that line once printers are known, and last the shared note.
		Controls.Add(_printers);
		_printersStatus.Margin = new Padding(0, 6, 0, 0);
		Controls.Add(_printersStatus);
		Controls.Add(_printerList);
		_note.Margin = new Padding(0, 10, 0, 0);
		_note.Visible = false;
		Controls.Add(_note);

		_printers.CheckedChanged += (_, _) =>
		{
			// The list follows its switch even while _applying is set, so a switch set by Show or
			// FillPrinters greys or ungreys the list too.
			_printerList.Enabled = _printers.Checked;
			if (!_applying)
			{
				Changed?.Invoke(this, EventArgs.Empty);
				ChoiceChanged?.Invoke(this, EventArgs.Empty);
			}
		};
		// The handler above runs only on a change, so the list's first state is set here.
		_printerList.Enabled = _printers.Checked;
		// ItemCheck comes before the box changes: asked for afterwards, the choice says what it
		// has become.
		_printerList.ItemCheck += (_, _) =>
		{
			// BeginInvoke needs a window handle, so a tick made before the section has one raises
			// nothing.
			if (!_applying && IsHandleCreated)
				BeginInvoke(() => ChoiceChanged?.Invoke(this, EventArgs.Empty));
		};
		_built = true;
	}

	/// <summary>Something ticked or listed changed.</summary>
	public event EventHandler? Changed;

	/// <summary>One of the things only a person asks for moved: a device ticked, or the one in use picked.</summary>
	public event EventHandler? ChoiceChanged;

	/// <summary>Everything that is ticked has a list to answer in.</summary>
	internal bool IsReady =>
		!Needs(_sound) && !Needs(_microphone) && !Needs(_camera) && (!_printers.Checked || _printersState != ListState.Loading);

	/// <summary>Every list has answered, for good or for bad.</summary>
	internal bool IsLoaded => _sound.State != ListState.Loading && _microphone.State != ListState.Loading
		&& _camera.State != ListState.Loading && _printersState != ListState.Loading;

	/// <summary>Same device identifier, whatever its case.</summary>
	private static bool SameId(string left, string right) =>
		string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The joined note text, one line per device group that has something to say.
	/// </summary>
	internal string NoteText => _note.Text;

	/// <summary>
	/// What is chosen and ticked now. Only meaningful once <see cref="IsReady"/> is true.
	/// </summary>
	internal DeviceChoices Choices
	{
		get
		{
			// Printers count only when the switch is on and the list was read; a switch kept on
			// from settings while the list still loads sends none.
			var printers = _printers.Checked && _printersState == ListState.Ready
				? TickedPrinters().Select(item => item.Entry).ToList()
				: [];
			// Speaker and Microphone are null when a default entry is chosen or the list was never
			// read, since those entries carry no device; PlaySound and UseMicrophone say whether
			// to use them at all.
			return new DeviceChoices
			{
				PlaySound      = _sound.IsOn,
				Speaker        = _sound.Selected as AudioEndpoint,
				UseMicrophone  = _microphone.IsOn,
				Microphone     = _microphone.Selected as AudioEndpoint,
				Camera         = _camera.IsOn ? _camera.Selected as CameraEntry : null,
				// The modes sent along with it are those of the *chosen* camera, learned before:
				// another camera's resolutions would not fit it.
				//
				// A choice that matches the remembered camera in nothing sends none.
				CameraModes    = _camera.IsOn && _camera.Selected is CameraEntry chosen
					&& SameId(chosen.Id, _remembered.Camera.Id)
					? _remembered.Camera.KnownModes()
					: null,
				Printers       = printers,
			};
		}
	}

	/// <summary>
	/// What to remember for this computer: what got loaded, and what is ticked now.
	/// </summary>
	/// <remarks>
	/// What this section never loaded is carried over as it came in, so as not to forget a choice
	/// taken on a machine that would not give its list.
	/// </remarks>
	internal DeviceSettings Settings =>
		new()
		{
			Sound = new SoundChoiceSettings
			{
				Enabled = SettingsOf(_sound).Enabled,
				Id      = SettingsOf(_sound).Id,
				Name    = SettingsOf(_sound).Name,
			},
			Microphone = SettingsOf(_microphone),
			Camera     = CameraSettings(),
			Printers   = _printersState switch
			{
				ListState.Loading => new PrinterChoiceSettings
				{
					Enabled = _printers.Checked,
					Names   = _remembered.Printers.Names?.ToList(),
				},
				ListState.Ready => new PrinterChoiceSettings
				{
					Enabled = _printers.Checked,
					Names   = TickedPrinters().Select(item => item.Entry.Name).ToList(),
				},
				_ => new PrinterChoiceSettings
				{
					Enabled = _remembered.Printers.Enabled,
					Names   = _remembered.Printers.Names?.ToList(),
				},
			},
		};

	/// <summary>
	/// Shows what was chosen before, per this computer: every switch and every list put back to it.
	/// </summary>
	internal void Show(DeviceSettings remembered)
	{
		ArgumentNullException.ThrowIfNull(remembered);

		// Stored first, because FillPrinters and CameraSettings read _remembered rather than the
		// devices.
		_remembered = remembered;
		// Setting the switches fires CheckedChanged; with _applying on, the handlers only update
		// which lists are enabled.
		_applying   = true;
		try
		{
			// The casts give the tuples one element type, DeviceChoiceSettings, so the sound's and
			// the camera's settings fit beside the microphone's.
			foreach (var (device, choice) in new[] { (_sound, (DeviceChoiceSettings)remembered.Sound),
				(_microphone, remembered.Microphone), (_camera, (DeviceChoiceSettings)remembered.Camera) })
			{
				// Remembered is what the fill methods look up, and what SettingsOf carries over
				// for a list that never answered.
				device.Remembered  = choice;
				device.Check.Checked = choice.Enabled;
			}
			_printers.Checked = remembered.Printers.Enabled;
			_printerList.Enabled = _printers.Checked;
		}
		finally { _applying = false; }

		// Lists that have already answered are rebuilt from the kept answers so the remembered
		// device is picked again; a list still loading uses the new settings when its answer
		// arrives.
		foreach (var device in new[] { _sound, _microphone })
			if (device.State != ListState.Loading)
				Apply(device, () => FillEndpoints(device));
		if (_camera.State != ListState.Loading)
			Apply(_camera, FillCameras);
		if (_printersState != ListState.Loading)
			FillPrinters();
	}

	/// <summary>
	/// Puts a control right under the microphone's list, as one of the devices of this PC.
	///
	/// It is how the footer fits the microphone's level next to the microphone: a control of its
	/// own would start where the lists of the devices are left, and the microphone would have
	/// more space above it than the speaker and the camera.
	/// </summary>
	internal void AddUnderMicrophone(Control control)
	{
		ArgumentNullException.ThrowIfNull(control);
		// Kept in _underMicrophone so that ArrangeCompact stacks it in the microphone's column,
		// below the microphone's list, in the order added.
		_underMicrophone.Add(control);
		Controls.Add(control);
	}

	/// <summary>
	/// What the screen takes. In its compact form, the height of what is on it at the proposed
	/// width and nothing else.
	/// </summary>
	public override Size GetPreferredSize(Size proposedSize)
	{
		// The normal form lets FlowLayoutPanel measure its stacked children.
		if (!_compact)
			return base.GetPreferredSize(proposedSize);
		// Before the constructor is done there is nothing to measure.
		if (!_built)
			return Size.Empty;
		// The offered width is taken as is; the height comes from a dry run of the compact
		// arrangement that places nothing, the same computation OnLayout then places with.
		return new Size(proposedSize.Width, ArrangeCompact(proposedSize.Width, place: false));
	}

	/// <summary>One column when it is narrow, the audio beside the camera and the printers when it is not.</summary>
	protected override void OnLayout(LayoutEventArgs? levent)
	{
		if (!_compact)
		{
			base.OnLayout(levent);
			return;
		}
		// Places the children at the current width; the flow layout's own placement is skipped in
		// the compact form.
		if (_built)
			ArrangeCompact(Width, place: true);
	}

	/// <summary>Reads the devices of this machine.</summary>
	/// <returns>
	/// When the last of the lists has been answered: a device that cannot be read does not
	/// interrupt a session that a person has just started, it is said so in its own list.
	/// </returns>
	internal Task LoadAsync()
	{
		// Must start on the UI thread: every load method resumes with ConfigureAwait(true) and
		// then fills controls.
		UiThread.Ensure();
		// A failing or late list becomes an empty list with a note, and closing the screen makes
		// its task return quietly, so WhenAll ends once every list has answered or timed out, with
		// only OutOfMemoryException passing through.
		return Task.WhenAll(
			LoadEndpointsAsync(_sound,      AudioEndpointKind.Playback),
			LoadEndpointsAsync(_microphone, AudioEndpointKind.Capture),
			LoadCamerasAsync(),
			LoadPrintersAsync());
	}

	/// <summary>
	/// Any group other than the three single devices is taken as the printers.
	/// </summary>
	internal ListState StateOf(DeviceGroup group) => group switch
	{
		DeviceGroup.Sound      => _sound.State,
		DeviceGroup.Microphone => _microphone.State,
		DeviceGroup.Camera     => _camera.State,
		_                      => _printersState,
	};

	/// <summary>
	/// These accessors and Tick, Pick and TickPrinter work on a group as a person would; Single
	/// throws when the printers are passed where a single device is needed.
	/// </summary>
	internal bool IsOn(DeviceGroup group) => group == DeviceGroup.Printers ? _printers.Checked : Single(group).Check.Checked;

	internal bool CanTick(DeviceGroup group) => group == DeviceGroup.Printers ? _printers.Enabled : Single(group).Check.Enabled;

	/// <summary>
	/// The texts as shown, including placeholder entries such as the looking or not-found line; for
	/// printers, each PrinterText label.
	/// </summary>
	internal IReadOnlyList<string> Items(DeviceGroup group) => group == DeviceGroup.Printers
		? _printerList.Items.Cast<object>().Select(item => item.ToString() ?? string.Empty).ToList()
		: Single(group).List.Items.Cast<object>().Select(item => item.ToString() ?? string.Empty).ToList();

	/// <summary>
	/// The printers have no single selection, so Single throws for them here.
	/// </summary>
	internal string SelectedText(DeviceGroup group) => Single(group).List.SelectedItem?.ToString() ?? string.Empty;

	internal IReadOnlyList<string> TickedPrinterNames =>
		TickedPrinters().Select(item => item.Entry.Name).ToList();

	/// <summary>What the line about the printers says, while it is shown instead of their list.</summary>
	internal string PrintersStatusText => _printersStatusShown ? _printersStatus.Text : string.Empty;

	internal void Tick(DeviceGroup group, bool on)
	{
		if (group == DeviceGroup.Printers)
		{
			// Not under _applying, so Changed and ChoiceChanged are raised as for a person's
			// click.
			_printers.Checked = on;
			return;
		}
		Single(group).Check.Checked = on;
	}

	internal void Pick(DeviceGroup group, string text)
	{
		var combo = Single(group).List;
		// Matched by exact, case-sensitive text; if two items read the same, the first one is
		// picked.
		var index = combo.Items.Cast<object>().Select(item => item.ToString()).ToList().IndexOf(text);
		if (index < 0)
			throw new ArgumentException($"There is no item \"{text}\" in the list.", nameof(text));
		combo.SelectedIndex = index;
	}

	internal void TickPrinter(string name, bool ticked)
	{
		// Unlike Pick, printer names are matched ignoring case, as FillPrinters does with
		// remembered names.
		for (var i = 0; i < _printerList.Items.Count; i++)
		{
			if (_printerList.Items[i] is PrinterItem item
				&& string.Equals(item.Entry.Name, name, StringComparison.OrdinalIgnoreCase))
			{
				// SetItemChecked raises ItemCheck, so ChoiceChanged follows once the section has a
				// handle.
				_printerList.SetItemChecked(i, ticked);
				return;
			}
		}
		throw new ArgumentException($"There is no printer \"{name}\" in the list.", nameof(name));
	}

	/// <summary>The label of one printer in its check box, the state of its print queue with it.</summary>
	internal static string PrinterText(PrinterEntry entry)
	{
		ArgumentNullException.ThrowIfNull(entry);
		var notes = new List<string>();
		// A print-to-file printer gets only that remark; the remark about a virtual printer is
		// sought only otherwise.
		if (entry.PrintsToFile)
			notes.Add(Tr.T("asks for a file name when it prints"));
		else if (entry.Remark?.Contains("virtual printer", StringComparison.OrdinalIgnoreCase) == true)
			notes.Add(Tr.T("a virtual printer"));
		if (entry.Capabilities is null)
			notes.Add(Tr.T("did not say what it can do"));
		// The spooler's status text goes through Tr.T like the fixed texts.
		if (!entry.IsReady)
			notes.Add(Tr.T(entry.StatusText));
		var label = entry.IsDefault ? Tr.F("{0} (default)", entry.Name) : entry.Name;
		// Example: a default printer Office with no capabilities and the status Paused reads
		// Office (default) - did not say what it can do, Paused.
		return notes.Count == 0 ? label : $"{label} - {string.Join(", ", notes)}";
	}

	/// <summary>What an item of a combo box carries: its text, and the device it chooses.</summary>
	/// <remarks>Its <c>ToString</c> is all a combo box shows of it.</remarks>
	private sealed record Entry(string Text, object? Device)
	{
		/// <summary>
		/// Combo boxes show items by ToString, so the Text is all they show; Device is null for the
		/// default, looking and not-found entries.
		/// </summary>
		public override string ToString() => Text;
	}

	/// <summary>One printer of the list of them, its spooler's knowledge with it.</summary>
	private sealed class PrinterItem(PrinterEntry entry)
	{
		public PrinterEntry Entry { get; } = entry;
		/// <summary>
		/// The label is recomputed each time it is asked for, from the entry kept when the list was
		/// filled.
		/// </summary>
		public override string ToString() => PrinterText(Entry);
	}

	/// <summary>How a device of this machine's list of them got filled.</summary>
	internal enum ListState
	{
		/// <summary>Asked for, not yet answered.</summary>
		Loading,

		/// <summary>The device can be used.</summary>
		Ready,

		/// <summary>Nothing to choose from, said where it comes from.</summary>
		Empty,
	}

	/// <summary>One of the three devices that all work off a list in a combo box.</summary>
	private sealed class SingleDevice
	{
		public SingleDevice(DeviceGroup group, string text, string description, DeviceChoiceSettings remembered, int rowWidth)
		{
			Group      = group;
			Remembered = remembered;
			Check      = new ToggleSwitch(text, description)
			{
				SwitchAtEnd = true,
				RowWidth    = rowWidth,
				Checked     = remembered.Enabled,
			};
			List       = new ComboBox
			{
				DropDownStyle = ComboBoxStyle.DropDownList,
				Width         = rowWidth,
				Enabled       = false, // until there is something in it
				Margin        = new Padding(0, 6, 0, 0),
				Font          = Theme.Font(9.75f),
			};
			// Every list starts with one placeholder entry, so it shows text while disabled; Apply
			// clears it before filling.
			List.Items.Add(new Entry(Looking, null));
			List.SelectedIndex = 0;
		}

		public DeviceGroup Group { get; }
		/// <summary>
		/// Replaced by Show; read when the list is filled and when the choice of an unread list is
		/// carried over.
		/// </summary>
		public DeviceChoiceSettings Remembered { get; set; }
		public ToggleSwitch Check { get; }
		public ComboBox List { get; }
		/// <summary>
		/// ShowChosen sets Ready and ShowNone sets Empty; nothing in this section sets it back to
		/// Loading.
		/// </summary>
		public ListState State { get; set; } = ListState.Loading;

		/// <summary>What is chosen in it, or nothing when there was no list.</summary>
		public object? Selected => (List.SelectedItem as Entry)?.Device;

		/// <summary>A device is only given to the session once <b>and only if</b> its list was read.</summary>
		public bool IsOn => Check.Checked && State == ListState.Ready;
	}

	/// <summary>
	/// The printers are not a SingleDevice, so asking for them here throws.
	/// </summary>
	private SingleDevice Single(DeviceGroup group) => group switch
	{
		DeviceGroup.Sound      => _sound,
		DeviceGroup.Microphone => _microphone,
		DeviceGroup.Camera     => _camera,
		_ => throw new ArgumentException("The printers are a list of their own.", nameof(group)),
	};

	/// <summary>
	/// A device holds readiness back only while it is ticked and still loading; an unticked one
	/// does not.
	/// </summary>
	private static bool Needs(SingleDevice device) => device.Check.Checked && device.State == ListState.Loading;

	/// <summary>
	/// CheckedItems shows the boxes as they are now; during ItemCheck it still shows the old state,
	/// which is why that handler defers its event.
	/// </summary>
	private IEnumerable<PrinterItem> TickedPrinters() => _printerList.CheckedItems.OfType<PrinterItem>();

	private void OnCheckedChanged(SingleDevice device)
	{
		// A list nobody could answer cannot be pushed at: greyed.
		device.List.Enabled = device.Check.Checked && device.State == ListState.Ready;
		// Checks set by code, as in Show, ShowNone or FillCameras, raise neither event, yet the
		// list's enabled state above is still updated.
		if (!_applying)
		{
			Changed?.Invoke(this, EventArgs.Empty);
			ChoiceChanged?.Invoke(this, EventArgs.Empty);
		}
	}

	/// <summary>Saves the choice of a device with a list of its own.</summary>
	private static DeviceChoiceSettings SettingsOf(SingleDevice device)
	{
		// A list that was not read has no selection to save, so the remembered device is carried
		// over unchanged.
		if (device.State != ListState.Ready)
		{
			// Never filled: a computer that could not give its list stays what it was chosen to. A
			// LOADING one is asked for by what a person has ticked so far — the switch is entered
			// already, at Show, and Save may not wait for the lists.
			var enabled = device.State == ListState.Loading ? device.Check.Checked : device.Remembered.Enabled;
			return new DeviceChoiceSettings { Enabled = enabled, Id = device.Remembered.Id, Name = device.Remembered.Name };
		}
		return device.Selected switch
		{
			// The default device has no entry of its own: only the switch is kept for it.
			AudioEndpoint  endpoint => new DeviceChoiceSettings { Enabled = device.Check.Checked, Id = endpoint.Id,      Name = endpoint.Name },
			CameraEntry    camera   => new DeviceChoiceSettings { Enabled = device.Check.Checked, Id = camera.Id,        Name = camera.Name },
			_                       => new DeviceChoiceSettings { Enabled = device.Check.Checked },
		};
	}

	private CameraChoiceSettings CameraSettings()
	{
		var settings = SettingsOf(_camera);
		// Modes are kept only when the saved camera has the remembered identifier, ignoring case;
		// an empty identifier keeps none.
		return new CameraChoiceSettings
		{
			Enabled = settings.Enabled,
			Id      = settings.Id,
			Name    = settings.Name,
			// Only while it is the same camera as last time: another device's sizes would be asked
			// of the wrong thing.
			Modes   = settings.Id.Length > 0 && SameId(settings.Id, _remembered.Camera.Id)
				? _remembered.Camera.Modes?.ToList()
				: null,
		};
	}

	/// <summary>
	/// Computes the compact layout for a width and returns its height; with place false it only
	/// measures, so GetPreferredSize and OnLayout always agree.
	/// </summary>
	private int ArrangeCompact(int width, bool place)
	{
		var gap    = LogicalToDeviceUnits(CompactColumnGap);
		// Example at 100% scaling: a width of 500 is at least 472, so there are two columns of
		// (500 - 32) / 2 = 234; a width of 400 gives one column of 400.
		var paired = width >= LogicalToDeviceUnits(CompactMinColumn) * 2 + gap;
		var column = Math.Max(0, paired ? (width - gap) / 2 : width);
		// The printers' second row is whichever is shown: the status line until the printers are
		// listed, then their list.
		Control printers = _printersStatusShown ? _printersStatus : _printerList;
		// Each inner array is one device; Stack puts CompactUnder between its controls and
		// CompactBetween between devices, and each added control counts as a device of its own.
		Control[][] left =
		[
			new Control[] { _sound.Check, _sound.List },
			new Control[] { _microphone.Check, _microphone.List },
			.. _underMicrophone.Select(control => new[] { control }),
		];
		var right = new[]
		{
			new Control[] { _camera.Check, _camera.List },
			new Control[] { _printers, printers },
		};
		// In one column, the camera and the printers start below the audio after a CompactBetween
		// gap; side by side, both columns start at the top and the taller one sets the bottom.
		var leftBottom  = Stack(left, 0, 0, column, place);
		var rightBottom = paired ? Stack(right, column + gap, 0, column, place)
			: Stack(right, 0, leftBottom + LogicalToDeviceUnits(CompactBetween), column, place);
		var bottom = paired ? Math.Max(leftBottom, rightBottom) : rightBottom;
		// The note spans the full width under both columns and takes no height when empty; its
		// bounds are then left alone.
		if (_note.Text.Length > 0)
		{
			bottom += LogicalToDeviceUnits(CompactBetween);
			var height = HeightOf(_note, width);
			if (place)
				_note.SetBounds(0, bottom, width, height);
			bottom += height;
		}
		return bottom;
	}

	/// <summary>
	/// Returns the y just below the last control stacked, counting from the y it is given.
	/// </summary>
	private int Stack(Control[][] kinds, int x, int y, int width, bool place)
	{
		for (var section = 0; section < kinds.Length; section++)
		{
			if (section > 0) y += LogicalToDeviceUnits(CompactBetween);
			for (var item = 0; item < kinds[section].Length; item++)
			{
				var control = kinds[section][item];
				if (item > 0) y += LogicalToDeviceUnits(CompactUnder);
				var height = HeightOf(control, width);
				if (place)
					control.SetBounds(x, y, width, height);
				y += height;
			}
		}
		return y;
	}

	/// <summary>
	/// Heights come from what each control reports, not from its bounds: a switch's preferred
	/// height, a combo box's own height, the printer list's fixed height scaled, and a label's
	/// wrapped text height at the column width, kept at least one pixel wide.
	/// </summary>
	private int HeightOf(Control control, int width) => control switch
	{
		ToggleSwitch toggle     => toggle.GetPreferredSize(Size.Empty).Height,
		ComboBox combo          => combo.Height,
		CheckedListBox          => LogicalToDeviceUnits(PrinterListHeight),
		Label label             => TextRenderer.MeasureText(label.Text, label.Font, new Size(Math.Max(1, width), int.MaxValue),
			TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height,
		_ => control.GetPreferredSize(new Size(width, 0)).Height,
	};

	/// <summary>
	/// Bounds how long we are willing to wait for a device to answer, so a machine that never
	/// gives its list cannot hold the screen.
	///
	/// At the end of the timeout the question is only <i>abandoned</i>, not undone: the worker may
	/// still fail later, and that failure is observed so that it is not left unseen.
	/// </summary>
	private async Task<T> AskAsync<T>(Func<Task<T>> ask)
	{
		// The query starts before the timer, and its task is never cancelled here: only the
		// waiting ends.
		var task  = ask();
		// Linked to _cancel, so disposing the section also ends the delay.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cancel.Token);
		// WhenAny does not throw for a failed query; its failure shows only when the task is
		// awaited at the end.
		var done = await Task.WhenAny(task, Task.Delay(_listTimeout, timeout.Token)).ConfigureAwait(true);
		// Whichever came first, the delay is not needed any more.
		await timeout.CancelAsync().ConfigureAwait(true);
		if (done != task)
		{
			// If the wait ended because the section was disposed, a cancellation is thrown, which
			// the load methods swallow; otherwise the time ran out.
			_cancel.Token.ThrowIfCancellationRequested();
			// Reading Exception on a late faulted task marks it observed, so
			// TaskScheduler.UnobservedTaskException is not raised for it.
			task.ContinueWith(t => t.Exception,
				CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
			// The message becomes the failure text shown in the group's note.
			throw new TimeoutException("it did not answer in time");
		}
		// ConfigureAwait(true) keeps the continuation on the UI thread, where the caller fills
		// controls.
		return await task.ConfigureAwait(true);
	}

	private async Task LoadEndpointsAsync(SingleDevice device, AudioEndpointKind kind)
	{
		string? failure = null;
		IReadOnlyList<AudioEndpoint> endpoints;
		try
		{
			// The catalogue call runs on the thread pool; the token only keeps it from starting
			// once the section is closed.
			endpoints = await AskAsync(() =>
				Task.Run(() => _catalogues.Endpoints(kind), _cancel.Token)).ConfigureAwait(true);
		}
		catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
		{
			// Closing the screen while the machine is still asking is normal: nothing to say.
			return;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			// Any other failure, a timeout included, becomes an empty list and its message.
			endpoints = [];
			failure   = ex.Message;
		}
		// The section may have been closed while waiting; its controls are then left alone.
		if (IsDisposed)
			return;
		// The answer is kept by kind before filling, so a later Show can refill from it.
		if (kind == AudioEndpointKind.Playback)
			(_outputs, _outputsFailure) = (endpoints, failure);
		else
			(_inputs, _inputsFailure) = (endpoints, failure);
		Apply(device, () => FillEndpoints(device));
	}

	private void FillEndpoints(SingleDevice device)
	{
		var outputs = device.Group == DeviceGroup.Sound;
		var endpoints = outputs ? _outputs : _inputs;
		var failure = outputs ? _outputsFailure : _inputsFailure;
		// An empty list and a failed one look the same in the box; only a failure adds a note, and
		// an empty answer removes any earlier note of this group.
		if (endpoints.Count == 0)
		{
			ShowNone(device, outputs ? Tr.T("No sound output found") : Tr.T("No microphone found"));
			Note(device.Group, failure is null ? string.Empty
				: outputs ? Tr.F("The sound outputs of this PC cannot be listed: {0}", Tr.T(failure))
				: Tr.F("The microphones of this PC cannot be listed: {0}", Tr.T(failure)));
			return;
		}
		// Index 0 is always the default entry, whose Device is null, followed by the endpoints in
		// the catalogue's order.
		device.List.Items.Add(new Entry(outputs ? Tr.T("The default output") : Tr.T("The default microphone"), null));
		foreach (var endpoint in endpoints)
			device.List.Items.Add(new Entry(endpoint.Name, endpoint));

		// The device this machine chose last time, sought by its identifier while it is still
		// there. Falling back to the default, the check is cleared for a microphone: the default
		// one is not what someone asked to lend when they ticked the microphone.
		var settings = device.Remembered;
		// With no remembered identifier the default, index 0, is picked; otherwise the entry with
		// the same identifier, ignoring case, or -1 when it is gone.
		var chosen = settings.Id.Length == 0 ? 0 : IndexOf(device, item =>
			item is AudioEndpoint endpoint && SameId(endpoint.Id, settings.Id));
		// Example: a remembered identifier that no endpoint has gives -1, so the default is
		// selected; for the microphone the switch is also cleared, for sound it stays.
		var lost = chosen < 0;
		if (lost)
			chosen = 0;
		// The note appears only when the lost device was also switched on; a lost device that was
		// off is replaced without a word.
		Note(device.Group, lost && settings.Enabled
			? outputs
				? settings.Name.Length == 0
					? Tr.T("The sound device you chose is not on this PC any more: the default output is used.")
					: Tr.F("The sound device \"{0}\" is not on this PC any more: the default output is used.", settings.Name)
				: settings.Name.Length == 0
					? Tr.T("The microphone you chose is not on this PC any more: no microphone is lent.")
					: Tr.F("The microphone \"{0}\" is not on this PC any more: no microphone is lent.", settings.Name)
			: string.Empty);
		// This runs under Apply, so clearing the switch raises no ChoiceChanged.
		if (lost && !outputs)
			device.Check.Checked = false;
		ShowChosen(device, chosen);
	}

	private async Task LoadCamerasAsync()
	{
		string? failure = null;
		IReadOnlyList<CameraEntry> cameras;
		try
		{
			cameras = await AskAsync(() =>
				Task.Run(() => _catalogues.Cameras(), _cancel.Token)).ConfigureAwait(true);
		}
		catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
		{
			// Closing the screen while the machine is still asking is normal: nothing to say.
			return;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			cameras = [];
			failure = ex.Message;
		}
		if (IsDisposed)
			return;
		(_cameras, _camerasFailure) = (cameras, failure);
		// The camera has no per-kind field pair of its own to choose, so it fills through
		// FillCameras directly.
		Apply(_camera, FillCameras);
	}

	private void FillCameras()
	{
		var cameras = _cameras;
		var failure = _camerasFailure;
		// Notes are gathered in a list and joined one per line.
		var notes   = new List<string>();
		if (failure is not null)
			notes.Add(Tr.F("The cameras of this PC cannot be listed: {0}", Tr.T(failure)));
		if (cameras.Count == 0)
		{
			ShowNone(_camera, Tr.T("No camera found"));
			Note(DeviceGroup.Camera, string.Join("\n", notes));
			return;
		}
		// There is no default entry here: the cameras alone fill the list, so index 0 is the first
		// camera.
		foreach (var camera in cameras)
			_camera.List.Items.Add(new Entry(camera.Name, camera));

		var remembered = _camera.Remembered;
		// The same lookup as for audio, except that an empty remembered identifier selects the
		// first camera but clears the switch.
		var chosen = remembered.Id.Length == 0
			? 0
			: IndexOf(_camera, item => item is CameraEntry camera && SameId(camera.Id, remembered.Id));
		// With no camera remembered, the camera is best left alone.
		if (remembered.Id.Length == 0)
			_camera.Check.Checked = false;
		// A camera chosen once and gone since: none is lent, and the check goes with it.
		else if (chosen < 0)
		{
			// The first camera is shown selected, but with its switch cleared nothing is lent
			// until a person ticks it.
			chosen = 0;
			if (remembered.Enabled)
				notes.Add(remembered.Name.Length == 0
					? Tr.T("The camera you chose is not on this PC any more: no camera is lent.")
					: Tr.F("The camera \"{0}\" is not on this PC any more: no camera is lent.", remembered.Name));
			_camera.Check.Checked = false;
		}
		// Called even when there are no notes, so a note left from an earlier fill is removed.
		Note(DeviceGroup.Camera, string.Join("\n", notes));
		ShowChosen(_camera, chosen);
	}

	private async Task LoadPrintersAsync()
	{
		string? failure = null;
		IReadOnlyList<PrinterEntry> printers;
		try
		{
			// The printer catalogue is already asynchronous and takes the token itself, so it is
			// not wrapped in Task.Run.
			printers = await AskAsync(() =>
				_catalogues.PrintersAsync(_cancel.Token)).ConfigureAwait(true);
		}
		catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
		{
			// Closing the screen while the machine is still asking is normal: nothing to say.
			return;
		}
		catch (Exception ex) when (ex is not OutOfMemoryException)
		{
			printers = [];
			failure  = ex.Message;
		}
		if (IsDisposed)
			return;
		(_printerEntries, _printersFailure) = (printers, failure);
		// The printers have no SingleDevice, so FillPrinters sets _applying and raises Changed
		// itself instead of going through Apply.
		FillPrinters();
	}

	private void FillPrinters()
	{
		var printers = _printerEntries;
		var failure  = _printersFailure;
		// Clearing the list and adding ticked items raise ItemCheck; with _applying on, no
		// ChoiceChanged is posted.
		_applying = true;
		try
		{
			// The list is rebuilt from scratch each time, so Show can call this again with other
			// remembered names.
			_printerList.Items.Clear();
			if (printers.Count == 0)
			{
				_printersState = ListState.Empty;
				_printersStatus.Text = Tr.T("No printer found");
				_printersStatus.Visible = _printersStatusShown = true;
				_printerList.Visible  = false;
				_printers.Checked     = false; // nothing there to tick
				// Disabled as well as cleared, so the switch cannot be ticked until printers
				// appear, and CanTick reports false.
				_printers.Enabled     = false;
				Note(DeviceGroup.Printers, failure is null ? string.Empty
					: Tr.F("The printers of this PC cannot be listed: {0}", Tr.T(failure)));
			}
			else
			{
				_printersState          = ListState.Ready;
				_printersStatus.Visible = _printersStatusShown = false;
				_printerList.Visible    = true;
				_printers.Enabled       = true;
				// Null names mean no printer choice was ever saved, which differs from an empty
				// list: null ticks the default printer, an empty list ticks none.
				var remembered = _remembered.Printers.Names;
				var notes = new List<string>();
				// Tick what was ticked before, the default printer when nothing was remembered;
				// what was ticked and is gone is named in the note.
				foreach (var printer in printers)
				{
					// Names are compared ignoring case. Example: remembered office, with printers
					// Office and Label, ticks Office only.
					var ticked = remembered is null
						? printer.IsDefault
						: remembered.Contains(printer.Name, StringComparer.OrdinalIgnoreCase);
					_printerList.Items.Add(new PrinterItem(printer), ticked);
				}
				// Remembered names that no printer has are collected for the note, in their
				// remembered order.
				if (remembered is not null)
					notes.AddRange(remembered.Where(name => !printers.Any(
						printer => string.Equals(printer.Name, name, StringComparison.OrdinalIgnoreCase))));
				// Switched on while nothing on the computer is ticked any more — all of the things it
				// was about are gone: the function is turned off too, there is nothing left to print.
				if (remembered is { Count: > 0 } && TickedPrinters().ToArray().Length == 0)
					_printers.Checked = false;
				// Lost printers are named only when the printer function was remembered on; one
				// lost name and several lost names get different sentences, each name quoted.
				Note(DeviceGroup.Printers, notes.Count == 0 || !_remembered.Printers.Enabled ? string.Empty
					: notes.Count == 1 ? Tr.F("The printer {0} is not on this PC any more.", Quoted(notes[0]))
					: Tr.F("The printers {0} are not on this PC any more.", string.Join(", ", notes.Select(Quoted))));
			}
		}
		finally { _applying = false; }
		// Set after _applying ends, from the switch's final state, since this fill may have
		// cleared it.
		_printerList.Enabled = _printers.Checked;
		// Raised once per fill, so listeners can check IsReady and IsLoaded again.
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Shared by the three single devices: it clears the list, lets fill add entries and set State,
	/// then enables the list only for a ticked device whose list was read, and reports the change
	/// once.
	/// </summary>
	private void Apply(SingleDevice device, Action fill)
	{
		_applying = true;
		try
		{
			// Clearing removes the looking placeholder or the previous fill's entries, so fill
			// always starts from an empty list.
			device.List.Items.Clear();
			fill();
		}
		finally { _applying = false; }
		device.List.Enabled = device.Check.Checked && device.State == ListState.Ready;
		Changed?.Invoke(this, EventArgs.Empty);
	}

	private static void ShowChosen(SingleDevice device, int chosen)
	{
		device.State       = ListState.Ready;
		device.Check.Enabled    = true;
		// Setting SelectedIndex raises SelectedIndexChanged; every caller runs this under
		// _applying, so it is not taken for a choice.
		device.List.SelectedIndex = chosen;
	}

	private static void ShowNone(SingleDevice device, string text)
	{
		device.State = ListState.Empty;
		device.List.Items.Add(new Entry(text, null));
		device.List.SelectedIndex = 0;
		// The switch is cleared because a device with nothing to choose from cannot be lent, while
		// SettingsOf still keeps the remembered switch, since the state is Empty.
		device.Check.Checked      = false;
		device.Check.Enabled      = false; // nothing to tick when there is nothing to choose from
	}

	/// <summary>
	/// Only entries that carry a device are matched, so the default and placeholder entries are
	/// never found.
	/// </summary>
	private static int IndexOf(SingleDevice device, Func<object?, bool> match)
	{
		for (var i = 0; i < device.List.Items.Count; i++)
		{
			if (device.List.Items[i] is Entry { Device: { } selected } && match(selected))
				return i;
		}
		return -1;
	}

	private void Note(DeviceGroup group, string text)
	{
		// The boxes are filled as the machine answers, per device, in no set order: a note is put
		// in its own slot, in an order that can only depend on the devices — never on the order
		// the answers came in, so that the window does not swap its lines each time it is shown.
		if (text.Length == 0)
			_notes.Remove(group);
		else
			_notes[group] = text;
		// Ordered by the group's enum value, one line per group that has a note.
		_note.Text = string.Join("\n", _notes.OrderBy(pair => pair.Key).Select(pair => pair.Value));
		// Hidden while empty, and the compact layout then leaves no room for it.
		_note.Visible = _note.Text.Length > 0;
	}

	/// <summary>
	/// The quoting pattern goes through Tr.F like every other text.
	/// </summary>
	private static string Quoted(string name) => Tr.F("\"{0}\"", name);

	protected override void Dispose(bool disposing)
	{
		// The IsDisposed guard keeps a second Dispose from touching the token source again.
		if (disposing && !IsDisposed)
		{
			// Cancelling first ends the waits in AskAsync and makes every load method return
			// without filling; only then is the source released.
			_cancel.Cancel();
			_cancel.Dispose();
		}
		base.Dispose(disposing);
	}
}
