/*
 * Stacks one device card, two optional choice cards and the connect choices into a single
 * scrolling column. Each child is placed at the page's width less a side margin, at the height its
 * own HeightFor gives for that width. The three show flags are the shared state that drives both
 * the children's Visible and the layout. Each setter updates its flag, syncs visibility and asks
 * for layout again. OnLayout then writes the total height into AutoScrollMinSize, which gives the
 * panel its scroll range.
 */
using System.ComponentModel;

namespace Galnevia.Client.UI;

/// <summary>
/// Hosts what is shown for one device in a single scrolling column: the
/// device's card, then the sign-in card, the saved SSH card and the connect
/// choices, each of the last three optional.
///
/// SSH sits above the connect area rather than inside it. The WebRTC cards
/// are <see cref="ConnectChoicesPanel"/>.
/// </summary>
internal sealed class DevicePage : Panel
{
    /// <summary>
    /// Margins and gaps are in logical pixels; LogicalToDeviceUnits scales them at layout, so they
    /// grow with the display's DPI.
    /// </summary>
    private const int Side = 24;
    private const int TopGap = 20;
    private const int BottomGap = 16;
    private const int Gap = 16;

    private readonly DeviceCard _card;
    private readonly ChoiceCard _signIn;
    private readonly ChoiceCard _ssh;
    private readonly ConnectChoicesPanel _choices;
    /// <summary>
    /// All three flags start on. A card's Visible is on only when its own flag and ChoicesShown are
    /// both on.
    /// </summary>
    private bool _choicesShown = true;
    private bool _signInShown = true;
    private bool _sshShown = true;

    public DevicePage(DeviceCard card, ChoiceCard signIn, ChoiceCard ssh, ConnectChoicesPanel choices)
    {
        ArgumentNullException.ThrowIfNull(card);
        ArgumentNullException.ThrowIfNull(signIn);
        ArgumentNullException.ThrowIfNull(ssh);
        ArgumentNullException.ThrowIfNull(choices);

        _card = card;
        _signIn = signIn;
        _ssh = ssh;
        _choices = choices;
        AutoScroll = true;
        BackColor = Theme.Window;
        Controls.Add(card);
        Controls.Add(signIn);
        Controls.Add(ssh);
        Controls.Add(choices);
    }

    /// <summary>
    /// Whether the connect options, and the sign-in and SSH cards above them,
    /// are in the page at all.
    /// </summary>
    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool ChoicesShown
    {
        get => _choicesShown;
        set
        {
            if (value == _choicesShown)
                return;
            _choicesShown = value;
            // Cascade to the cards too, so toggling the panel while a card's own
            // flag is on collapses every visible piece, including the two
            // library cards above the connect area.
            _signIn.Visible = value && _signInShown;
            _ssh.Visible = value && _sshShown;
            _choices.Visible = value;
            PerformLayout();
        }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SignInShown
    {
        get => _signInShown;
        set
        {
            if (_signInShown == value) return;
            _signInShown = value;
            // The page-level flag is needed as well. Turning sign-in on while ChoicesShown is off
            // records the flag without showing the card; the card appears once the choices come
            // back.
            _signIn.Visible = _choicesShown && value;
            PerformLayout();
        }
    }

    [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool SshShown
    {
        get => _sshShown;
        set
        {
            if (_sshShown == value) return;
            _sshShown = value;
            // Same rule as for sign-in: the SSH card shows only while ChoicesShown is also on.
            _ssh.Visible = _choicesShown && value;
            PerformLayout();
        }
    }

    /// <summary>Height of the laid-out content, for the scroll range and the tests.</summary>
    internal int ContentHeight => AutoScrollMinSize.Height;

    protected override void OnLayout(LayoutEventArgs levent)
    {
        int side = LogicalToDeviceUnits(Side);
        // Children get the client width minus both margins, never below zero. At 96 DPI a 600 px
        // client gives 600 - 2 × 24 = 552.
        int width = Math.Max(0, ClientSize.Width - side * 2);
        // AutoScrollPosition.Y is zero or negative, so starting from it places the children in
        // scrolled coordinates. Scrolled down by 100, every child moves up by 100.
        int y = AutoScrollPosition.Y + LogicalToDeviceUnits(TopGap);

        _card.SetBounds(side, y, width, _card.HeightFor(width));
        y += _card.Height;

        if (_choicesShown)
        {
            // Each optional card brings its own trailing gap, so the connect choices always sit
            // one gap below whatever came last.
            y += LogicalToDeviceUnits(Gap);
            if (_signInShown)
            {
                int signInHeight = _signIn.HeightFor(width);
                _signIn.SetBounds(side, y, width, signInHeight);
                y += signInHeight + LogicalToDeviceUnits(Gap);
            }

            if (_sshShown)
            {
                int sshHeight = _ssh.HeightFor(width);
                _ssh.SetBounds(side, y, width, sshHeight);
                y += sshHeight + LogicalToDeviceUnits(Gap);
            }

            int height = _choices.HeightFor(width);
            _choices.SetBounds(side, y, width, height);
            y += height;
        }

        // Subtracting the scroll offset turns the running bottom back into a height that does not
        // depend on scrolling. With only a 232 px card at 96 DPI it is 20 + 232 + 16 = 268,
        // whether y began at 20 or at -80.
        int contentHeight = y - AutoScrollPosition.Y + LogicalToDeviceUnits(BottomGap);
        // Written only when it changes, so a layout pass that finds the same height leaves the
        // scroll range as it is.
        if (AutoScrollMinSize.Height != contentHeight)
            AutoScrollMinSize = new Size(0, contentHeight);

        base.OnLayout(levent);
    }
}
