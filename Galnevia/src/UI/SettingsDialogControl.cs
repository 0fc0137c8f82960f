/*
 * Provides three pieces of the settings window: a navigation strip, a keyboard-shortcut row and a
 * bundle of shared configuration. In SettingsNav, OnLayout turns the static Items table into
 * device-pixel row rectangles kept in _rows. The mouse handlers hit-test those rectangles to
 * update _hover or Selected. OnPaint walks Items and _rows by the same index to draw group
 * captions, highlighted rows and a bottom footer. ShortcutRow paints its keycaps from the right
 * edge leftwards, then fits its label into the space that remains. SettingsContext carries plain
 * values alongside optional provider functions.
 */
using System.Drawing.Drawing2D;
using Galnevia.Client.Core;
using Galnevia.Client.Localization;
using Galnevia.Client.Redirection;
using Galnevia.Client.Rendering;
using Galnevia.Client.Layout;
using Microsoft.Extensions.Logging;
using Galnevia.Host.Platform;

namespace Galnevia.Client.UI;

    /// <summary>The left-hand navigation of settings categories; an entry without a heading continues under the previous one.</summary>
    internal sealed class SettingsNav : Control, IThemed
    {
        /// <summary>
        /// Array order is the drawing order, and each index is shared with _rows and _hover; a
        /// non-null Header opens a new group with a caption above that row.
        /// </summary>
        private static readonly (string? Header, SettingsPage Page, string Title)[] Items =
        [
            ("Sessions", SettingsPage.Connection, "Connection"),
            (null, SettingsPage.Logins, "Windows logins"),
            (null, SettingsPage.SshKeys, "SSH keys"),
            (null, SettingsPage.Shortcuts, "Shortcuts"),
            ("Program", SettingsPage.Language, "Language"),
            (null, SettingsPage.Graphics, "Graphics card"),
            (null, SettingsPage.About, "About Galnevia"),
        ];

        /// <summary>
        /// Logical pixels, converted through LogicalToDeviceUnits, so spacing scales with the
        /// display DPI.
        /// </summary>
        private const int FirstRow = 28, RowHeight = 34, HeaderHeight = 30, Inset = 12;
        private readonly string _footer;
        /// <summary>
        /// Rebuilt on every layout; painting and hit-testing both read it, so it must stay
        /// index-aligned with Items.
        /// </summary>
        private readonly List<(SettingsPage Page, Rectangle Bounds)> _rows = [];
        private SettingsPage _selected;
        /// <summary>
        /// -1 means the pointer is over no row; otherwise it is an index into _rows.
        /// </summary>
        private int _hover = -1;

        public SettingsNav(string footer)
        {
            // Full user painting with double buffering avoids flicker, and ResizeRedraw repaints
            // everything on resize so the bottom-anchored footer follows the new height.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            BackColor = Theme.Surface;
            Font = Theme.Font(9.75f);
            _footer = footer;
            AccessibleRole = AccessibleRole.PageTabList;
        }

        public event EventHandler? SelectedChanged;

        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.DesignerSerializationVisibility(
            System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public SettingsPage Selected
        {
            get => _selected;
            set
            {
                // Assigning the current page neither repaints nor raises SelectedChanged, so
                // clicking the already selected row does nothing.
                if (_selected == value) return;
                _selected = value;
                Invalidate();
                // Raised after the field is updated, so handlers that read Selected see the new
                // page.
                SelectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Exposes every page with its untranslated title, leaving out the group headings.
        /// </summary>
        internal static IEnumerable<(SettingsPage Page, string Title)> Pages =>
            Items.Select(item => (item.Page, item.Title));

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            _rows.Clear();
            int y = LogicalToDeviceUnits(FirstRow);
            foreach ((string? header, SettingsPage page, _) in Items)
            {
                // Only the first group skips the extra 10-unit gap; at 100% scaling, rows start at
                // 58, 94, 130 and 166, then Language at 242 after the second caption.
                if (header is not null) y += LogicalToDeviceUnits(HeaderHeight) + (_rows.Count == 0 ? 0 : LogicalToDeviceUnits(10));
                // Width minus 24 leaves the same 12-unit inset on both sides.
                _rows.Add((page, new Rectangle(LogicalToDeviceUnits(Inset), y, Width - LogicalToDeviceUnits(24),
                    LogicalToDeviceUnits(RowHeight))));
                y += LogicalToDeviceUnits(RowHeight) + LogicalToDeviceUnits(2);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // FindIndex returns -1 off every row, which resets the cursor; repainting happens only
            // when the hovered row actually changes.
            int hover = _rows.FindIndex(row => row.Bounds.Contains(e.Location));
            if (hover != _hover)
            {
                _hover = hover;
                Cursor = hover >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // No further move event arrives once the pointer leaves, so the highlight must be
            // cleared here.
            _hover = -1; Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            int hit = _rows.FindIndex(row => row.Bounds.Contains(e.Location));
            // Going through the property means a click on a new row repaints and raises
            // SelectedChanged.
            if (e.Button == MouseButtons.Left && hit >= 0) Selected = _rows[hit].Page;
            base.OnMouseDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            // Painting can happen before any layout has filled _rows; forcing a layout keeps the
            // indexing below in range.
            if (_rows.Count != Items.Length) PerformLayout();
            Font headerFont = Theme.SemiboldFont(this, 8.25f);
            for (int index = 0; index < Items.Length; index++)
            {
                (string? header, SettingsPage page, string title) = Items[index];
                Rectangle bounds = _rows[index].Bounds;
                if (header is not null)
                {
                    // The caption sits in the HeaderHeight band that OnLayout reserved above the
                    // group's first row, bottom-aligned and indented 10 units to line up with the
                    // row text.
                    var headerBounds = new Rectangle(bounds.X + LogicalToDeviceUnits(10),
                        bounds.Y - LogicalToDeviceUnits(HeaderHeight), bounds.Width, LogicalToDeviceUnits(24));
                    TextRenderer.DrawText(g, Tr.T(header).ToUpper(System.Globalization.CultureInfo.CurrentCulture),
                        headerFont, headerBounds, Theme.Faint, BackColor,
                        TextFormatFlags.Bottom | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
                }

                bool selected = page == _selected;
                // Selection takes precedence over hover, and no fill is drawn when the colour
                // equals the background.
                Color color = selected ? Theme.Selected : index == _hover ? Theme.Hover : BackColor;
                if (color != BackColor) Theme.FillRounded(g, color, bounds, LogicalToDeviceUnits(4));
                var text = Rectangle.FromLTRB(bounds.X + LogicalToDeviceUnits(10), bounds.Y,
                    bounds.Right - LogicalToDeviceUnits(8), bounds.Bottom);
                // The fill colour is passed as the text background so the text edges blend with
                // the highlight.
                TextRenderer.DrawText(g, Tr.T(title), selected ? Theme.SemiboldFont(this, 9.75f)
                    : Font, text, selected ? Theme.Text : index == _hover ? Theme.TextSoft : Theme.Muted, color,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
            }

            // The footer box spans from 56 to 16 units above the bottom edge, and the text is
            // bottom-aligned and wrapped inside it.
            var footer = Rectangle.FromLTRB(LogicalToDeviceUnits(22), Height - LogicalToDeviceUnits(56),
                Width - LogicalToDeviceUnits(Inset), Height - LogicalToDeviceUnits(16));
            TextRenderer.DrawText(g, _footer, Theme.Font(this, 8.25f), footer,
                Theme.Faint, BackColor, TextFormatFlags.Bottom | TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }

    }

    /// <summary>
    /// A proportional-font shortcut label followed by one or more keycap chips.
    /// </summary>
    internal sealed class ShortcutRow : Control, IThemed
    {
        private readonly string[] _keys;

        public ShortcutRow(string text, int width, params string[] keys)
        {
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, false);
            Text = text;
            _keys = keys;
            Font = Theme.Font(9.75f);
            Size = new Size(width, LogicalToDeviceUnits(40));
            Margin = Padding.Empty;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Painting with the parent's colour makes the row blend into its container; without a
            // parent it falls back to Theme.Window.
            Color background = Parent?.BackColor ?? Theme.Window;
            g.Clear(background);
            Font keyFont = Theme.SemiboldFont(this, 8.25f);
            int chipHeight = LogicalToDeviceUnits(26);
            int chipY = (Height - chipHeight) / 2;
            int right = Width;
            // Keys are placed from the last one backwards, so for Ctrl, Alt, Del the Del chip
            // touches the right edge and Ctrl ends up leftmost.
            for (int index = _keys.Length - 1; index >= 0; index--)
            {
                // Text width plus 12 units of padding, but never narrower than the chip height;
                // for a one-letter key measuring about 9 px, 21 becomes 26, giving a square chip.
                int chipWidth = Math.Max(chipHeight, TextRenderer.MeasureText(_keys[index], keyFont, Size.Empty,
                    TextFormatFlags.NoPrefix).Width + LogicalToDeviceUnits(12));
                right -= chipWidth;
                var chip = new RectangleF(right, chipY, chipWidth, chipHeight);
                // A base-coloured chip with a bottom lip, like a physical keycap.
                Theme.FillRounded(g, Theme.Mix(Theme.Base, Theme.Divider, 0.5),
                    RectangleF.Inflate(chip, 0, 0), LogicalToDeviceUnits(5));
                // Drawn over the full-height darker fill but 2 units shorter, so only a 2-unit
                // strip of the darker colour shows at the bottom.
                Theme.FillRounded(g, Theme.Base, new RectangleF(chip.X, chip.Y, chip.Width, chip.Height
                    - LogicalToDeviceUnits(2)), LogicalToDeviceUnits(5));
                // The text is centred in the raised face and excludes the lip.
                TextRenderer.DrawText(g, _keys[index], keyFont, Rectangle.Round(new RectangleF(chip.X, chip.Y,
                    chip.Width, chip.Height - LogicalToDeviceUnits(2))), Theme.TextSoft,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
                // Chips are 6 units apart, and a 16-unit gap separates the leftmost chip from the
                // label.
                right -= LogicalToDeviceUnits(index > 0 ? 6 : 16);
            }
            // The label gets whatever width the chips left; Math.Max clamps it to zero when the
            // chips fill the row, and EndEllipsis truncates long text.
            TextRenderer.DrawText(g, Text, Font, new Rectangle(0, 0, Math.Max(0, right), Height),
                Theme.TextSoft, background, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    /// <summary>
    /// The configuration shared by the settings surface — the user and version shown, the local device
    /// catalogues, screen layout, Windows logins and SSH keys. Callers build it once and the pages read
    /// what they need.
    /// </summary>
    internal sealed record SettingsContext(
        string UserName,
        string Version,
        IDeviceCatalogues Catalogues,
        ILocalScreens Screens,
        Func<IReadOnlyList<LoginShown>>? Logins = null,
        Func<IReadOnlyList<SshKeyShown>>? SshKeys = null,
        IGraphicsCatalogue? Graphics = null,
        ILogger? Log = null,
        Func<Task<IReadOnlyList<VideoUpscaler>>>? Upscalers = null,
        // Why each upscaler is (un)available.
        Func<Task<IReadOnlyDictionary<VideoUpscaler, string>>>? UpscalerReasons = null);
