/*
 * Builds a themed context menu with a title label, a separator and one item per device line. A
 * line's item gains a submenu only when it has actions: first entries for programs holding the
 * device that can be closed or ended, then a switch-off entry. Both kinds of entry call back to
 * the caller with the line's data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Galnevia.Client.Core.Devices;
using Galnevia.Client.Redirection;
using Galnevia.Client.Sessions;

namespace Galnevia.Client.UI;

internal static class DevicesMenu
{
    /// <summary>
    /// Throws on null lines or switchOff. The Boolean returned by switchOff is discarded by the
    /// click handler.
    /// </summary>
    public static ContextMenuStrip Build(
        IReadOnlyList<DeviceLine> lines,
        Func<byte, bool> switchOff,
        Action<DeviceLine, OccupyingProgram>? closeProgram = null)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(switchOff);

        var menu = new ContextMenuStrip
        {
            ShowImageMargin = false,
            ShowItemToolTips = true,
            Renderer = Theme.MenuRenderer,
            BackColor = Theme.TooltipBack,
            ForeColor = Theme.TextSoft,
        };
        menu.Items.Add(new ToolStripLabel(SessionDeviceTexts.DevicesMenuTitle) { ForeColor = Theme.Faint });
        menu.Items.Add(new ToolStripSeparator());
        foreach (var line in lines)
        {
            var item = new ToolStripMenuItem(Plain(line.Text)) { ToolTipText = line.Name };
            // Close entries need both the callback and a redirect id. A null Occupants yields no
            // entries.
            if (closeProgram != null && line.RedirectId is { } closeId)
            {
                var occupants = line.Occupants;
                var closable = occupants == null
                    ? Array.Empty<OccupyingProgram>()
                    : occupants.Programs.Where(program => program.CanClose || program.CanEnd).ToArray();
                foreach (var occupant in closable)
                {
                    var program = occupant;
                    var closeItem = new ToolStripMenuItem(Plain(SessionDeviceTexts.CloseProgramItem(program)))
                    {
                        ToolTipText = SessionDeviceTexts.ProgramDetails(program),
                    };
                    closeItem.Click += (_, _) => closeProgram(line, program);
                    item.DropDownItems.Add(closeItem);
                }
            }

            if (line.CanSwitchOff && line.RedirectId is { } id)
            {
                var off = new ToolStripMenuItem(SessionDeviceTexts.SwitchOffDevice);
                off.Click += (_, _) => switchOff(id);
                item.DropDownItems.Add(off);
            }

            // Only items with children get the themed drop-down, so leaf items keep their default
            // drop-down.
            if (item.DropDownItems.Count > 0)
            {
                item.DropDown.Renderer = Theme.MenuRenderer;
                item.DropDown.BackColor = Theme.TooltipBack;
            }

            menu.Items.Add(item);
        }

        return menu;
    }

    /// <summary>
    /// Windows Forms reads "&amp;" as a mnemonic prefix, so "A&amp;B" becomes "A&amp;&amp;B" and
    /// shows a literal ampersand.
    /// </summary>
    private static string Plain(string text) => text.Replace("&", "&&", StringComparison.Ordinal);
}
