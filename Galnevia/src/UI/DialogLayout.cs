/*
 * Stacks a dialog's content controls in a padded top-down column with the footer strip below it,
 * and makes the form size itself to that stack. Callers pass the parts in the order they should
 * appear and call it once, from the form's constructor.
 */
using System;
using System.Windows.Forms;

namespace Galnevia.Client.UI;

/// <summary>
/// The one way the dialogues that hold their own window are laid out: the content column, then the
/// footer strip under it, with the form sized to both (<see cref="DialogFooter" />
/// takes the place of a form's buttons, it is not a second one below them).
/// </summary>
internal static class DialogLayout
{
    /// <summary>
    /// Docks the <paramref name="parts" /> under one another in a padded column, puts the
    /// <paramref name="footer" /> under them, and sizes <paramref name="form" /> to that, growing and
    /// shrinking with its content.
    /// </summary>
    public static void Build(Form form, DialogFooter footer, params Control[] parts)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(footer);

        // The 28/22/28/18 padding sets the column's margins around all the content, and AutoSize
        // lets the column grow to its widest and tallest part.
        FlowLayoutPanel column = new()
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Margin = Padding.Empty,
            Padding = new Padding(28, 22, 28, 18)
        };
        column.Controls.AddRange(parts);
        // Fill makes the footer stretch to the width the content column sets, not to its own
        // preferred width.
        footer.Dock = DockStyle.Fill;

        TableLayoutPanel layout = new() { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = Padding.Empty };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // The footer row is fixed at 68 units, while the content row takes whatever height the
        // column needs.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        layout.Controls.Add(column, 0, 0);
        layout.Controls.Add(footer, 0, 1);

        form.Padding = Padding.Empty;
        form.AutoSize = true;
        // With GrowAndShrink the window follows the layout both ways, so hiding or resizing a part
        // resizes the dialog.
        form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        form.Controls.Add(layout);
    }
}
