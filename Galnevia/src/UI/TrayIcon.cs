/*
 * Wraps a notification-area icon and its context menu. Open, a left click and Exit only raise
 * events: the owner decides what opening and exiting do. TellStillRunning shows its balloon at
 * most once. ShowLeaving disables the menu as the process ends, and Dispose hides the icon and
 * releases what this class created.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows.Forms;
using Galnevia.Client.Localization;

namespace Galnevia.Client.UI;

/// <summary>
/// What the application says when its window is gone: its icon in the notification area, with a menu to bring it
/// back or to stop for good. Closing the window and ending the process are different things and now look it.
/// This icon speaks only about the application itself.
/// </summary>
internal sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private readonly ContextMenuStrip _menu;
    /// <summary>
    /// Created here from the program icon and so disposed here. The system fallback icon is never
    /// stored in it.
    /// </summary>
    private readonly Icon? _small;
    /// <summary>
    /// Set once the balloon has been shown, so it is not shown again.
    /// </summary>
    private bool _told;

    public TrayIcon(bool visible)
    {
        _menu = new ContextMenuStrip { ShowImageMargin = false, Renderer = Theme.MenuRenderer, BackColor = Theme.TooltipBack, ForeColor = Theme.TextSoft };
        ToolStripMenuItem open = new(TrayTexts.Open);
        // Bold marks Open as the item that a left click also performs.
        open.Font = new Font(open.Font, FontStyle.Bold);
        open.Click += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
        ToolStripMenuItem exit = new(TrayTexts.Exit);
        exit.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);
        _menu.Items.AddRange([open, new ToolStripSeparator(), exit]);

        // A tray icon sized for the tray, not the window's 32 px one.
        Icon? large = Theme.ProgramIcon;
        // Null when there is no program icon, in which case the system application icon is used.
        _small = large is null ? null : new Icon(large, SystemInformation.SmallIconSize);
        _icon = new NotifyIcon { Icon = _small ?? SystemIcons.Application, Text = "Galnevia", ContextMenuStrip = _menu, Visible = visible };
        _icon.MouseClick += (_, e) =>
        {
            // Only a left click opens the window; a right click brings up the context menu
            // instead.
            if (e.Button == MouseButtons.Left)
            {
                OpenRequested?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    /// <summary>Asked for by "Open Galnevia" or a left click on the icon.</summary>
    public event EventHandler? OpenRequested;

    /// <summary>Asked for by "Exit".</summary>
    public event EventHandler? ExitRequested;

    /// <summary>The menu's items, for the tests.</summary>
    internal ToolStripItemCollection Items => _menu.Items;

    /// <summary>Says, once, that the window - not Galnevia - is what was closed. Balloon tips are swallowed without a visible icon.</summary>
    public void TellStillRunning()
    {
        // When the icon is hidden, _told stays false, so a later call can still show the balloon
        // once the icon is visible.
        if (_told || !_icon.Visible)
        {
            return;
        }
        _told = true;
        // The balloon is asked to stay for 5000 ms.
        _icon.ShowBalloonTip(5000, "Galnevia", TrayTexts.StillRunning, ToolTipIcon.None);
    }

    /// <summary>The tooltip and the menu only, once Exit has been chosen: by the time this shows, the process is ending.</summary>
    public void ShowLeaving()
    {
        // A translated text of 128 characters or more falls back to the program name, as the
        // TurningOff comment describes.
        _icon.Text = TrayTexts.TurningOff.Length < 128 ? TrayTexts.TurningOff : "Galnevia";
        foreach (ToolStripItem item in _menu.Items)
        {
            // Disabled so neither Open nor Exit can be chosen again while the process ends.
            item.Enabled = false;
        }
    }

    public void Dispose()
    {
        // The icon is hidden before it is disposed so it leaves the notification area, and the
        // menu and small icon are released after it.
        _icon.Visible = false;
        _icon.Dispose();
        _menu.Dispose();
        _small?.Dispose();
    }
}
