/*
 * Centralises the client's dark look as static colour tokens, cached fonts and styling routines.
 * Apply walks a control tree and hands each control to Style, which switches on the control's type
 * to set colours, flat styles or owner-draw handlers. Apply also subscribes ControlAdded, so
 * controls added later go through Apply too. Styling that needs a native window is deferred
 * through WhenCreated until a handle exists, and runs again whenever the handle is recreated. Weak
 * tables record which controls already carry handlers, so a re-apply never stacks duplicates.
 * Button colours follow whether the button is its form's AcceptButton.
 */
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using Galnevia.Client.Native;
using Galnevia.Client.Sessions;

namespace Galnevia.Client.UI;

/// <summary>The reference theme, fixed colours on every screen:
/// dark layered surfaces, a single warm-yellow accent, one typeface at one
/// scale.</summary>
/// <remarks>
/// Components hold no colours of their own. A screen calls
/// <see cref="Apply(Control)"/> once and trees built later style themselves
/// then: a WebView2 popup the user opens at any point must not read as if the
/// theme was forgotten. Taking a colour other than the accent inline is a
/// visual defect — add a token instead.
/// </remarks>
internal static class Theme
{
    // Depth. Three tones, each a single step from the next: window backdrop ->
    // a layer of content -> the layer above (header, panels, list head).
    public static readonly Color Base = Color.FromArgb(30, 31, 34);
    /// <summary>
    /// Surface and Window sit between Base and the brighter tones; Window is the backdrop StyleForm
    /// gives every form.
    /// </summary>
    public static readonly Color Surface = Color.FromArgb(43, 45, 49);
    public static readonly Color Window = Color.FromArgb(49, 51, 56);
    /// <summary>
    /// Hover also serves as the face of a disabled non-default button in ColourButton, so a greyed
    /// secondary button still sits a step off the form behind it.
    /// </summary>
    public static readonly Color Hover = Color.FromArgb(53, 55, 60);
    /// <summary>
    /// Selected marks the chosen combo item and every highlighted or pressed menu item, so one
    /// selection tone appears throughout.
    /// </summary>
    public static readonly Color Selected = Color.FromArgb(64, 66, 73);
    /// <summary>
    /// Divider outlines tooltips, group-box frames and menus, and draws the dark line of menu
    /// separators.
    /// </summary>
    public static readonly Color Divider = Color.FromArgb(63, 65, 71);

    // Text has three weights. Two neutral steps only: more colours invite a
    // little more hue each time, and the palette is meant to read as mono.
    public static readonly Color Text = Color.FromArgb(242, 243, 245);
    /// <summary>
    /// TextSoft is the default foreground for forms, list boxes, group boxes and menus, and the
    /// fallback colour in Of.
    /// </summary>
    public static readonly Color TextSoft = Color.FromArgb(219, 222, 225);
    /// <summary>
    /// Muted colours only the submenu arrows drawn by the menu renderer.
    /// </summary>
    public static readonly Color Muted = Color.FromArgb(181, 186, 193);
    /// <summary>Hints and group labels. The palest of the three while remaining
    /// readable.</summary>
    public static readonly Color Faint = Color.FromArgb(148, 155, 164);
    /// <summary>
    /// Disabled is the text colour for disabled menu items, combo items, group captions and links,
    /// so every disabled surface greys out the same way.
    /// </summary>
    public static readonly Color Disabled = Color.FromArgb(109, 111, 120);

    // The accent is the only colour with any saturation: use spend on the CTA.
    public static readonly Color Gold = Color.FromArgb(227, 179, 65);
    /// <summary>
    /// GoldHover and GoldPressed become the FlatAppearance mouse-over and mouse-down faces of the
    /// default button, and GoldHover is also the active link colour.
    /// </summary>
    public static readonly Color GoldHover = Color.FromArgb(240, 196, 84);
    public static readonly Color GoldPressed = Color.FromArgb(201, 154, 46);
    /// <summary>
    /// GoldDisabled replaces Gold only while the default button is disabled, so the primary action
    /// stays recognisable yet plainly inactive.
    /// </summary>
    public static readonly Color GoldDisabled = Color.FromArgb(110, 92, 48);
    /// <summary>
    /// OnGold is the text colour on any gold face; it matches Base, so labels read dark on the
    /// accent.
    /// </summary>
    public static readonly Color OnGold = Color.FromArgb(30, 31, 34);

    /// <summary>
    /// The three Secondary tones are the face, hover and pressed colours of every button that is
    /// not its form's AcceptButton.
    /// </summary>
    public static readonly Color Secondary = Color.FromArgb(78, 80, 88);
    public static readonly Color SecondaryHover = Color.FromArgb(109, 111, 120);
    public static readonly Color SecondaryPressed = Color.FromArgb(94, 96, 105);

    // Joinability reads from hue alone, because the white shade still earns its
    // place as the monochrome of the palette.
    public static readonly Color Online = Color.FromArgb(35, 165, 90);
    /// <summary>
    /// Limited, Warning and Danger reach the session library through Of; the matching BarState
    /// values map onto these tokens one to one.
    /// </summary>
    public static readonly Color Limited = Color.FromArgb(88, 166, 255);
    public static readonly Color Offline = Color.FromArgb(128, 132, 142);
    public static readonly Color Danger = Color.FromArgb(218, 55, 60);
    public static readonly Color DangerHover = Color.FromArgb(161, 40, 40);
    public static readonly Color DangerText = Color.FromArgb(250, 119, 124);
    public static readonly Color Warning = Color.FromArgb(240, 160, 48);

    /// <summary>Tooltip backing. A touch deeper than the base: a raised layer
    /// under the pointer must read as above the surface it floats on.</summary>
    public static readonly Color TooltipBack = Color.FromArgb(17, 18, 20);

    /// <summary>The single typeface. The loose design riding the traditional
    /// build — that pairing is the point.</summary>
    public const string FontFamily = "Segoe UI";

    /// <summary>
    /// Semibold weight comes from this separate family name rather than from a FontStyle flag,
    /// which is why the SemiboldFont overloads always pass FontStyle.Regular.
    /// </summary>
    public const string SemiboldFamily = "Segoe UI Semibold";

    /// <summary>The colour of a session-library joinability marker — the bar
    /// and the dots under a host's avatar.</summary>
    public static Color Of(BarState state) => state switch
    {
        BarState.Good => Online,
        BarState.Limited => Limited,
        BarState.Lowered => Warning,
        BarState.Bad => Danger,
        _ => TextSoft,
    };

    /// <summary>The program's own icon, loaded once from the assembly's
    /// resources and set on every themed form.</summary>
    private static readonly Lazy<Icon?> AppIcon = new(LoadIcon);

    /// <summary>
    /// The first read triggers LoadIcon through the Lazy; if the resource is missing, null is
    /// cached and forms keep their default icon.
    /// </summary>
    public static Icon? ProgramIcon => AppIcon.Value;

    /// <summary>
    /// The Lazy uses its default thread-safe mode, so this runs at most once even if several
    /// threads ask for the icon at the same time.
    /// </summary>
    private static Icon? LoadIcon()
    {
        using var stream = typeof(Theme).Assembly
            .GetManifestResourceStream("Galnevia.Icon.ico");
        // A missing manifest resource returns a null stream rather than throwing, and that null
        // becomes the cached icon.
        return stream is null ? null : new Icon(stream);
    }

    /// <summary>A themed font, cached so a re-apply does not churn handles.</summary>
    public static Font Font(float size, FontStyle style = FontStyle.Regular)
        => Cached(FontFamily, size, style);

    /// <summary>
    /// Point-sized like Font(float): the cache key is the family, the point size and Regular, so
    /// every caller asking for the same size shares one instance.
    /// </summary>
    public static Font SemiboldFont(float size)
        => Cached(SemiboldFamily, size, FontStyle.Regular);

    /// <summary>A themed font sized in PIXELS for a control's monitor. Use this
    /// for fixed-size chrome owner-drawn at a pixel height (the title bar's
    /// native caption). <see cref="Font(float,System.Drawing.FontStyle)"/> is
    /// point-sized, and a point is 1/72 of an INCH — an inch-relative size
    /// stops scaling once it is converted back to the device pixels that
    /// actually draw, so chrome sized that way collapses below its native size
    /// the moment the window moves off the primary monitor.</summary>
    public static Font Font(Control control, float size,
        FontStyle style = FontStyle.Regular)
        => InPixels(FontFamily, control, size, style);

    /// <summary>
    /// Pixel-sized like Font(Control, float), so the result follows the monitor DPI of the control
    /// passed in.
    /// </summary>
    public static Font SemiboldFont(Control control, float size)
        => InPixels(SemiboldFamily, control, size, FontStyle.Regular);

    /// <summary>`size` points at <paramref name="dpi"/>: a point is an inch of
    /// 72, so its pixel height is the point height times the dpi over 72.
    /// Exposed so the arithmetic carries no font or widget dependency.</summary>
    internal static float PixelsOf(float points, int dpi) => points * dpi / 72f;

    /// <summary>
    /// Point-sized fonts keyed on family, size and style. This dictionary also serves as the lock
    /// object for both caches, so the point and pixel dictionaries are never changed at the same
    /// time.
    /// </summary>
    private static readonly Dictionary<(string, float, FontStyle), Font> Fonts = new();

    /// <summary>Keyed on the exact size: a pixel size varies with the monitor's
    /// DPI, so keying on the family alone would hand a control the size
    /// measured on whichever monitor asked first.</summary>
    private static readonly Dictionary<(string, float, FontStyle), Font>
        PixelFonts = new();

    /// <summary>
    /// Callers receive the shared cached instance, so they must never dispose it; a disposed entry
    /// would stay in the dictionary and be handed to every later caller.
    /// </summary>
    private static Font Cached(string family, float size, FontStyle style)
    {
        lock (Fonts)
        {
            // A missing key creates the font once under the lock; a second call with the same
            // family, size and style returns that same object.
            if (!Fonts.TryGetValue((family, size, style), out var font))
            {
                font = new Font(family, size, style);
                Fonts[(family, size, style)] = font;
            }
            return font;
        }
    }

    /// <summary>
    /// Same cache pattern as Cached, but the key holds the converted pixel size: 9 points gives key
    /// 12 for a control at 96 dpi and key 18 at 144 dpi, so each DPI gets its own font.
    /// </summary>
    private static Font InPixels(string family, Control control, float size,
        FontStyle style)
    {
        // A null control fails fast, because its DeviceDpi is needed before any lookup.
        ArgumentNullException.ThrowIfNull(control);
        // For example, PixelsOf(9, 96) = 9 * 96 / 72 = 12 pixels, and PixelsOf(9, 144) = 18
        // pixels.
        var pixels = PixelsOf(size, control.DeviceDpi);
        lock (Fonts)
        {
            if (!PixelFonts.TryGetValue((family, pixels, style), out var font))
            {
                // GraphicsUnit.Pixel makes the size a device-pixel height instead of points, so
                // the size stays fixed once it is drawn on the control's monitor.
                font = new Font(family, pixels, style, GraphicsUnit.Pixel);
                PixelFonts[(family, pixels, style)] = font;
            }
            return font;
        }
    }

    /// <summary>A tooltip dressed to the theme. The framework's white balloon
    /// cuts out of a dark theme like a hole in it: custom-drawn, the same
    /// colours as everything else and a touchier hover delay, because a balloon
    /// that needs a deliberate stop to appear reads as broken.</summary>
    public static ToolTip CreateToolTip()
    {
        // The delays are in milliseconds. OwnerDraw is what makes the Popup and Draw handlers
        // below take effect; without it the framework draws its own balloon.
        var tip = new ToolTip
        {
            OwnerDraw = true,
            InitialDelay = 400,
            ReshowDelay = 100,
            AutoPopDelay = 8000,
            UseAnimation = false,
            UseFading = false,
        };

        tip.Popup += (_, e) =>
        {
            // Popup fires before Draw, so the size is set here from the same font and text that
            // Draw later centres.
            var text = tip.GetToolTip(e.AssociatedControl);
            var measured = TextRenderer.MeasureText(text, TipFont(e.AssociatedControl));
            // The padding adds 16 to the width and 10 to the height, leaving 8 pixels on each side
            // and 5 above and below the centred text: 100 by 15 measured becomes a 116 by 25 tip.
            e.ToolTipSize = new Size(measured.Width + 16, measured.Height + 10);
        };

        tip.Draw += (_, e) =>
        {
            using (var back = new SolidBrush(TooltipBack))
                e.Graphics.FillRectangle(back, e.Bounds);
            // The right and bottom edges are drawn at Width - 1 and Height - 1 because a one-pixel
            // pen draws beside the outline; full bounds would leave those two edges outside the
            // tip.
            using (var border = new Pen(Divider))
                e.Graphics.DrawRectangle(border, e.Bounds.X, e.Bounds.Y,
                    e.Bounds.Width - 1, e.Bounds.Height - 1);

            // NoPrefix keeps an ampersand in the tooltip text literal instead of turning it into a
            // mnemonic underline.
            TextRenderer.DrawText(e.Graphics, e.ToolTipText,
                TipFont(e.AssociatedControl), e.Bounds, Text, TooltipBack,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                | TextFormatFlags.NoPrefix);
        };
        return tip;
    }

    /// <summary>
    /// When the tip has no associated control there is no DPI to read, so it falls back to the
    /// point-sized 9-point font.
    /// </summary>
    private static Font TipFont(Control? control)
        => control is null ? Font(9f) : Font(control, 9f);

    /// <summary>`(source, destination, amount)`. The alpha channel is not carried:
    /// the blend is between two PAINTING colours, and the result is always drawn
    /// opaque — which is precisely why it has to be computed here rather than left
    /// to <c>Graphics</c> to blend at draw time.</summary>
    public static Color Mix(Color under, Color over, double amount)
    {
        // Each channel is linear: amount 0 gives under, amount 1 gives over. Mixing Base into Gold
        // at 0.5 gives red 30 + 197 * 0.5 = 128.5, which Math.Round's default to-even rule makes
        // 128. Amounts outside 0 to 1 extrapolate, and Color.FromArgb throws once a channel leaves
        // 0 to 255.
        int Channel(int a, int b) => (int)Math.Round(a + (b - a) * amount);
        return Color.FromArgb(
            Channel(under.R, over.R),
            Channel(under.G, over.G),
            Channel(under.B, over.B));
    }

    /// <summary>One visual width at every corner. The panels read as a single
    /// scale of rounding; two radii would read as two different components.</summary>
    public static GraphicsPath RoundedRectangle(RectangleF bounds, float radius)
    {
        // The caller owns the returned path and must dispose it, as FillRounded and PaintGroup do.
        var path = new GraphicsPath();
        // The diameter is clamped to the shorter side, so a 100 by 20 box with radius 15 gets
        // diameter 20 and becomes a pill with half-circle ends instead of overlapping arcs.
        var diameter = Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height));
        // A zero radius or near-empty bounds leaves no drawable arc, so a plain rectangle stands
        // in.
        if (diameter <= 0.5f)
        {
            path.AddRectangle(bounds);
            return path;
        }
        // The arcs run clockwise from the top-left corner: 180, 270, 0, then 90 degrees.
        // GraphicsPath joins consecutive arcs with straight edges, so the sides need no separate
        // lines.
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270f, 90f);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter,
            0f, 90f);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90f, 90f);
        // CloseFigure adds the last left edge back up to the first arc.
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// The path and brush are disposed at the end, and the caller's Graphics comes back with its
    /// original smoothing mode.
    /// </summary>
    public static void FillRounded(Graphics graphics, Color color, RectangleF bounds, float radius)
    {
        var previous = graphics.SmoothingMode;
        // Anti-aliasing is switched on only for this fill, so curved corners do not come out
        // stair-stepped.
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = RoundedRectangle(bounds, radius);
        using var brush = new SolidBrush(color);
        graphics.FillPath(brush, path);
        graphics.SmoothingMode = previous;
    }

    /// <summary>Styles a whole tree. Safe to call once, up front; later
    /// children get the theme through the watch below.</summary>
    public static void Apply(Control root)
    {
        // The root is styled before its children, so a Form's colours are in place before any
        // child is visited.
        ArgumentNullException.ThrowIfNull(root);
        Style(root);

        // A self-styling non-form control stops the walk here and never gets a ControlAdded watch,
        // so children added to it later are left to the control itself.
        if (root is IThemed && root is not Form)
        {
            // Self-styling trees manage their own children. The top-level form
            // is exempt: it may itself be IThemed, which means "paint me
            // yourself", but its children still need themes of their own.
            return;
        }

        // The recursion styles existing descendants, and each descendant that is not self-styling
        // registers its own ControlAdded watch below.
        foreach (Control child in root.Controls)
            Apply(child);

        // The weak table keeps a re-apply on the same root from subscribing a second ControlAdded
        // handler, which would style every added control twice.
        if (!ChildrenWatched.TryGetValue(root, out _))
        {
            // ConditionalWeakTable holds its keys weakly, so recording a control here does not
            // keep a disposed control alive.
            ChildrenWatched.Add(root, Marker);
            root.ControlAdded += (_, e) =>
            {
                if (e.Control is { } added)
                    Apply(added);
            };
        }
    }

    /// <summary>
    /// Marker is the one shared value stored in all three tables; only the presence of a key
    /// matters, so the tables act as weak sets.
    /// </summary>
    private static readonly object Marker = new();
    private static readonly ConditionalWeakTable<Control, object> ChildrenWatched = new();
    /// <summary>
    /// ButtonsWatched guards buttons, combos and group boxes alike; a control has exactly one of
    /// these types, so the entries never collide.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> ButtonsWatched = new();
    /// <summary>
    /// HandlesWatched records controls whose HandleCreated handler WhenCreated has already
    /// subscribed.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> HandlesWatched = new();

    private static void Style(Control control)
    {
        // Order matters: Form comes first because a form may also be IThemed, and IThemed comes
        // next so a self-styling subclass of Button, TextBox and so on is skipped.
        switch (control)
        {
            case Form form:
                StyleForm(form);
                break;
            case IThemed:
                // A self-styling control paints itself.
                break;
            case Button button:
                StyleButton(button);
                break;
            case TextBox box:
                box.BackColor = Base;
                box.ForeColor = Text;
                box.BorderStyle = BorderStyle.FixedSingle;
                // Scroll-bar theming acts on the native window, so it waits for a handle; TextBox,
                // ListBox and auto-scrolling containers all rely on that.
                WhenCreated(box, () => DarkScrollBars(box));
                break;
            case ComboBox combo:
                StyleCombo(combo);
                break;
            case ListBox list:
                list.BackColor = Base;
                list.ForeColor = TextSoft;
                list.BorderStyle = BorderStyle.FixedSingle;
                WhenCreated(list, () => DarkScrollBars(list));
                break;
            case NumericUpDown numeric:
                numeric.BackColor = Base;
                numeric.ForeColor = Text;
                numeric.BorderStyle = BorderStyle.FixedSingle;
                break;
            case CheckBox check:
                check.FlatStyle = FlatStyle.Flat;
                check.FlatAppearance.BorderColor = Faint;
                // CheckedBackColor keeps the checked box on the dark Base instead of the light
                // system fill, and the Faint border keeps the empty box visible on dark surfaces.
                check.FlatAppearance.CheckedBackColor = Base;
                break;
            case RadioButton radio:
                radio.FlatStyle = FlatStyle.Flat;
                radio.FlatAppearance.BorderColor = Faint;
                radio.FlatAppearance.CheckedBackColor = Base;
                break;
            case LinkLabel link:
                link.LinkColor = Gold;
                link.ActiveLinkColor = GoldHover;
                // Visited links keep the plain accent, so a followed link never changes hue.
                link.VisitedLinkColor = Gold;
                link.DisabledLinkColor = Disabled;
                break;
            case GroupBox group:
                group.FlatStyle = FlatStyle.Flat;
                group.ForeColor = TextSoft;
                // Subscribing only once matters because a second PaintGroup subscription would
                // draw the frame twice on every repaint.
                if (!ButtonsWatched.TryGetValue(group, out _))
                {
                    ButtonsWatched.Add(group, Marker);
                    group.Paint += PaintGroup;
                }
                break;
            case ProgressBar progress:
                WhenCreated(progress, () => GoldProgress(progress));
                break;
            case ToolStrip strip:
                // Every styled strip shares the single MenuRenderer instance, so all menus draw
                // from one colour table.
                strip.Renderer = MenuRenderer;
                strip.BackColor = TooltipBack;
                strip.ForeColor = TextSoft;
                break;
            // Form also derives from ScrollableControl but is caught by the first case; this arm
            // reaches panels and similar containers, and only those with AutoScroll set at styling
            // time.
            case ScrollableControl scrollable when scrollable.AutoScroll:
                WhenCreated(scrollable, () => DarkScrollBars(scrollable));
                break;
        }
    }

    /// <summary>A dark menu over a light one is the same hole that squanders
    /// the framework tooltip: one act per surface need not reach the others.
    /// WebView2's own context menu renders in its process and is out of reach
    /// here — it is why native surfaces use hitless regions while a menu is
    /// open (see <c>HostedScreenForm.OpenContextMenu</c>) instead.</summary>
    public static ToolStripRenderer MenuRenderer { get; } = new DarkMenuRenderer();

    private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// RoundedEdges = false keeps strip corners square, so the dark background reaches the very
        /// edge.
        /// </summary>
        public DarkMenuRenderer() : base(new DarkMenuColours()) => RoundedEdges = false;

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // Disabled items are checked first, so a disabled label also turns Disabled; enabled
            // labels use Faint and all other enabled items use TextSoft.
            e.TextColor = !e.Item.Enabled ? Disabled
                : e.Item is ToolStripLabel ? Faint : TextSoft;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = Muted;
            base.OnRenderArrow(e);
        }

        /// <summary>
        /// base is not called, so the professional renderer's own check glyph is replaced entirely.
        /// For a 16 by 16 image rectangle, the tick runs through (3.2, 8.32), (6.72, 11.84) and
        /// (12.8, 4.8) relative to its corner.
        /// </summary>
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            // The checkmark, in the accent: a filled-looking tick the same
            // colour as the selected permission, so checked reads as chosen.
            var rect = e.ImageRectangle;
            using var pen = new Pen(Gold, 2f);
            var previous = e.Graphics.SmoothingMode;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawLines(pen,
            [
                new PointF(rect.Left + rect.Width * 0.20f, rect.Top + rect.Height * 0.52f),
                new PointF(rect.Left + rect.Width * 0.42f, rect.Top + rect.Height * 0.74f),
                new PointF(rect.Left + rect.Width * 0.80f, rect.Top + rect.Height * 0.30f),
            ]);
            // The Graphics belongs to the rest of the strip's rendering, so the smoothing mode is
            // put back after the tick.
            e.Graphics.SmoothingMode = previous;
        }
    }

    /// <summary>The same depth steps as the forms, so a menu reads as one with
    /// the chrome behind it rather than a raised square pasted over it.</summary>
    private sealed class DarkMenuColours : ProfessionalColorTable
    {
        /// <summary>
        /// Image margins and check backgrounds use the drop-down's own colour, so the icon column
        /// shows no lighter stripe.
        /// </summary>
        public override Color ToolStripDropDownBackground => TooltipBack;
        public override Color MenuBorder => Divider;
        public override Color MenuItemBorder => Selected;
        public override Color MenuItemSelected => Selected;
        public override Color MenuItemSelectedGradientBegin => Selected;
        public override Color MenuItemSelectedGradientEnd => Selected;
        public override Color MenuItemPressedGradientBegin => Selected;
        public override Color MenuItemPressedGradientEnd => Selected;
        public override Color ImageMarginGradientBegin => TooltipBack;
        public override Color ImageMarginGradientMiddle => TooltipBack;
        public override Color ImageMarginGradientEnd => TooltipBack;
        public override Color SeparatorDark => Divider;
        /// <summary>
        /// SeparatorLight matches the drop-down background, so only the dark Divider line of a
        /// separator shows.
        /// </summary>
        public override Color SeparatorLight => TooltipBack;
        public override Color CheckBackground => TooltipBack;
        public override Color CheckSelectedBackground => Selected;
        public override Color CheckPressedBackground => Selected;
    }

    /// <summary>Owner-drawn as well as recoloured: recolouring alone leaves the
    /// closed control dark and its open list white. Each item is painted here
    /// from the control's own tokens, so both halves of the control come from
    /// the same colours and cannot disagree.</summary>
    private static void StyleCombo(ComboBox combo)
    {
        // The colours are set on every call, but the owner-draw switch below is guarded so
        // DrawItem is subscribed once.
        combo.FlatStyle = FlatStyle.Standard;
        combo.BackColor = Base;
        combo.ForeColor = Text;
        // The native button and dropdown are themed dark for the closed control,
        // the framework's dark drop-down parts the rest of this method paints
        // over. Without this the native close APPLIES its white selection bar
        // after the last repaint and the dropdown closes onto a white bar.
        WhenCreated(combo, () => NativeMethods.UseDarkComboBox(combo.Handle));
        // Setting DrawMode before subscribing means the handler is in place as soon as the control
        // starts asking for item paints.
        if (!ButtonsWatched.TryGetValue(combo, out _))
        {
            ButtonsWatched.Add(combo, Marker);
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            // OwnerDrawFixed, not Variable: with it the control does no per-item
            // measuring at all, so the `ItemHeight` below is final. Variable
            // mode exists to measure each item, and against the OPEN dropdown's
            // native window that measurement reads back a height taller than the
            // one just set — which heightened the items past the list and let
            // unpainted native colour bleed past the selection bar.
            combo.DrawItem += DrawComboItem;
        }
    }

    /// <summary>
    /// This handler paints both the open list items and the closed control's edit face; e.State
    /// tells the two apart.
    /// </summary>
    private static void DrawComboItem(object? sender, DrawItemEventArgs e)
    {
        // Only ComboBox senders are drawn; any other sender leaves the event unhandled.
        if (sender is not ComboBox combo)
            return;

        // CLASSIC, not system, selection: system selection is `e.State`'s
        // SELECTED and FOCUSED bits, and the combo body only takes focus when it
        // has been clicked or tabbed to. Keyboard and wheel stepping open the
        // list on an unfocused control and move the item, so asking only for
        // FOCUSED left the selection bar white the whole time. Classic selection
        // is `DrawItemState.Selected` alone, unconditional on focus, so it is the
        // same for every way the list moves. The closed control's edit portion
        // is excluded, so its face keeps the base colour.
        var selected = (e.State & DrawItemState.Selected) != 0
            && (e.State & DrawItemState.ComboBoxEdit) == 0;
        // The whole item rectangle is filled before the text, so no native colour is left around
        // it.
        var back = selected ? Selected : Base;
        using (var fill = new SolidBrush(back))
            e.Graphics.FillRectangle(fill, e.Bounds);

        // An index of -1, as on an empty or unselected edit face, leaves only the background, and
        // the bounds check guards against an index past a shrinking item list.
        if (e.Index >= 0 && e.Index < combo.Items.Count)
        {
            // The text is inset 4 pixels from the left; Math.Max keeps the width from going
            // negative on a very narrow control.
            var label = new Rectangle(e.Bounds.X + 4, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 4),
                e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, combo.GetItemText(combo.Items[e.Index]),
                e.Font ?? combo.Font, label, combo.Enabled ? Text : Disabled,
                back, TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix
                    | TextFormatFlags.EndEllipsis);
        }

    }

    /// <summary>
    /// This handler replaces the framework frame: Clear wipes whatever was painted before, then the
    /// frame and caption are drawn again.
    /// </summary>
    private static void PaintGroup(object? sender, PaintEventArgs e)
    {
        if (sender is not GroupBox group)
            return;

        var graphics = e.Graphics;
        graphics.Clear(group.BackColor);
        var label = TextRenderer.MeasureText(group.Text, group.Font, Size.Empty,
            TextFormatFlags.NoPrefix);
        // The frame's top edge sits at half the caption height, so the caption text straddles the
        // line.
        var midLine = label.Height / 2;

        // The half-pixel offsets put the one-pixel anti-aliased stroke on pixel centres, so it
        // draws sharp and stays inside the control.
        var box = new RectangleF(0.5f, midLine + 0.5f, group.Width - 1,
            group.Height - midLine - 1);
        var previous = graphics.SmoothingMode;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = RoundedRectangle(box, 6f))
        using (var pen = new Pen(Divider))
            graphics.DrawPath(pen, path);
        graphics.SmoothingMode = previous;

        // With no text there is no notch, so the rounded frame stays unbroken.
        if (group.Text.Length > 0)
        {
            // The notch starts 8 pixels in and is 6 pixels wider than the caption; filling it with
            // the back colour erases the frame line behind the text.
            var notch = new Rectangle(8, 0, label.Width + 6, label.Height);
            using (var fill = new SolidBrush(group.BackColor))
                graphics.FillRectangle(fill, notch);
            TextRenderer.DrawText(graphics, group.Text, group.Font, notch,
                group.Enabled ? TextSoft : Disabled, group.BackColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.NoPrefix);
        }
    }

    private static void StyleForm(Form form)
    {
        // The icon is set only when the resource loaded; otherwise the form keeps whatever icon it
        // had.
        if (AppIcon.Value is { } mark)
            form.Icon = mark;
        form.BackColor = Window;
        form.ForeColor = TextSoft;
        // The title bar can only be themed on a live window, so this waits for the handle and runs
        // again if the handle is recreated.
        WhenCreated(form, () => DarkTitleBar(form));
    }

    /// <summary>
    /// Colours are set right away and again on enable and parent changes, because the
    /// default-button check depends on the form the button currently sits on.
    /// </summary>
    private static void StyleButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 0;
        // A flat button drawn by UxTheme paints its own face, and that face
        // wins over `BackColor`: with visual styles on (the norm) a colour
        // change renders behind an intact system-coloured button and never
        // shows. `UseVisualStyleBackColor` hands the face over to us.
        button.UseVisualStyleBackColor = false;
        // Hand is the cursor for every themed button.
        button.Cursor = Cursors.Hand;
        ColourButton(button);

        // The guard keeps a re-apply from stacking EnabledChanged and ParentChanged handlers.
        if (!ButtonsWatched.TryGetValue(button, out _))
        {
            ButtonsWatched.Add(button, Marker);
            // A disabled button must LOOK disabled: disabling one whose face
            // never changes is how "Connect via hostID" shipped greyed out and
            // still the accent gold.
            button.EnabledChanged += (_, _) => ColourButton(button);
            // And so must a button the defaulting pass promotes AFTER the form
            // opens: `AcceptButton` lands on `ParentChanged`, not as a setter of
            // its own, so a form that finds its primary action only once
            // controls are ready never repaints on a change event.
            button.ParentChanged += (_, _) => ColourButton(button);
        }
    }

    /// <summary>The default action goes gold, everything else dark secondary,
    /// so a form has one unmistakable primary. Keyed on the form's own
    /// <see cref="Form.AcceptButton"/> reading back as a property rather than
    /// watching for one being SET: the latter misses a form that reads it
    /// before its buttons exist.</summary>
    private static void ColourButton(Button button)
    {
        // FindForm returns null for a button not yet placed on a form; the null-conditional then
        // compares null with the button, so the button gets secondary colours until ParentChanged
        // runs this again.
        var form = button.FindForm();
        // AcceptButton is compared by reference, so only the exact button instance the form
        // reports gets the gold treatment.
        if (form?.AcceptButton == button)
        {
            button.BackColor = button.Enabled ? Gold : GoldDisabled;
            button.ForeColor = OnGold;
            button.FlatAppearance.MouseOverBackColor = GoldHover;
            button.FlatAppearance.MouseDownBackColor = GoldPressed;
        }
        else
        {
            // Hover and pressed colours do not depend on Enabled, because a disabled button
            // receives no mouse input anyway.
            button.BackColor = button.Enabled ? Secondary : Hover;
            button.ForeColor = Text;
            button.FlatAppearance.MouseOverBackColor = SecondaryHover;
            button.FlatAppearance.MouseDownBackColor = SecondaryPressed;
        }
    }

    /// <summary>Runs `action` once the control has a handle, now if it already
    /// has one: scroll-bar and title-bar styling only land on a live window.</summary>
    private static void WhenCreated(Control control, Action action)
    {
        // With an existing handle the action runs at once; otherwise it waits for HandleCreated.
        // It also runs again on every handle recreation.
        if (control.IsHandleCreated)
            action();
        // The table holds one entry per control, so only the first action passed for a given
        // control is subscribed; a later call with another action just runs that action if the
        // handle already exists.
        if (!HandlesWatched.TryGetValue(control, out _))
        {
            HandlesWatched.Add(control, Marker);
            control.HandleCreated += (_, _) => action();
        }
    }

    /// <summary>
    /// Reading form.Handle is valid here because this only runs through WhenCreated, after the
    /// handle exists.
    /// </summary>
    private static void DarkTitleBar(Form form)
        => NativeMethods.UseDarkTitleBar(form.Handle, Base, TextSoft);

    private static void DarkScrollBars(Control control)
        => NativeMethods.UseDarkScrollBars(control.Handle);

    /// <summary>
    /// The bar is drawn in the accent on a Base background; the handle comes from WhenCreated like
    /// the other native calls.
    /// </summary>
    private static void GoldProgress(ProgressBar progress)
        => NativeMethods.ColourProgressBar(progress.Handle, Gold, Base);
}
