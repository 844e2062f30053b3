/*
 * Builds the add-in's window look in code: a palette of brushes, a prepared window shell and
 * hand-built control templates. Callers run Configure first. It merges the control resources,
 * attaches the drag and sizing helpers and sets the owner, and when glass is allowed and enabled
 * it records the owner handle in a weak table. SetWindowContent then reads that record to choose
 * between a layered glass shell and an opaque bordered frame, and marks the window so the Loaded
 * guard set up in Configure knows the content arrived. The Style* and New* helpers change and
 * return the control passed in, sharing templates and item styles that are built once on first use
 * and cached in static fields.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Garvavel.Revit2024.UI;

/// <summary>Shared palette, window shell and control styles for the add-in's windows.</summary>
public static class VitWindowStyle
{
    /// <summary>
    /// Palette entries are read once, when the class initializes, from VitTheme; the glass-specific
    /// tones below are built locally with Tone.
    /// </summary>
    public static readonly Brush Paper = VitTheme.GlassSurface;
    /// <summary>
    /// Each tone is a gray of one channel value with an alpha: Tone(56, 0) is black at 56/255,
    /// about 22% opacity, and Tone(51, 255) is white at 20%.
    /// </summary>
    private static readonly Brush Paper2Glass = Tone(56, 0), Paper3Glass = Tone(28, 255), LineGlass = Tone(51, 255), LineFaintGlass = Tone(28, 255);
    public static readonly Brush Ink = VitTheme.Ink, Ink2 = VitTheme.InkSoft;
    public static readonly Brush Clay = VitTheme.Clay, ClayInk = VitTheme.ClayPress, ClayStrong = VitTheme.ClayHover, OnClay = VitTheme.OnClay;
    public static readonly Brush ClayDeep = VitTheme.Red;
    public static readonly Brush ClayTint = VitTheme.ClayTint, ClayTintStrong = VitTheme.ClayTintStrong;
    public static readonly Brush Good = VitTheme.Green, Bad = VitTheme.Red;
    public static readonly FontFamily Font = VitTheme.Font, MonoFont = VitTheme.MonoFont;

    /// <summary>
    /// Templates are built lazily by the first call that needs them and then shared by every
    /// control of that kind styled afterwards.
    /// </summary>
    private static ControlTemplate _primaryTpl;
    private static ControlTemplate _secondaryTpl;
    private static ControlTemplate _utilityTpl;
    private static ControlTemplate _textBoxTpl;

    /// <summary>True when the glass look is enabled.</summary>
    internal static bool GlassOn { get { return Glass.Enabled(out _); } }

    /// <summary>
    /// Builds a frozen brush in which R, G and B all equal c; freezing makes it immutable, so one
    /// instance can be shared by many elements and templates.
    /// </summary>
    private static SolidColorBrush Tone(byte a, byte c)
    {
        SolidColorBrush b = new SolidColorBrush(Color.FromArgb(a, c, c, c));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// These properties expose the private glass tones; Ink3 and Ink4 both resolve to the soft ink.
    /// </summary>
    public static Brush Paper2 { get { return Paper2Glass; } }
    public static Brush Paper3 { get { return Paper3Glass; } }
    public static Brush Ink3 => VitTheme.InkSoft;
    public static Brush Ink4 => VitTheme.InkSoft;
    public static Brush Sheet => LineGlass;
    public static Brush Line => LineGlass;
    public static Brush LineFaint => LineFaintGlass;

    /// <summary>Sets up the window look and, for a non-zero handle, its owner.</summary>
    public static Window Configure(Window win, IntPtr ownerHandle)
    {
        // Glass is allowed by default; whether it is actually used still depends on GlassOn.
        return Configure(win, ownerHandle, true);
    }

    /// <summary>Same as the two-arg version but lets the caller keep a dialog opaque (<paramref name="allowGlass" /> false).</summary>
    public static Window Configure(Window win, IntPtr ownerHandle, bool allowGlass)
    {
        // Glass needs both the caller's permission and the global switch; either one false gives
        // the opaque path, including the Paper background below.
        bool glass = allowGlass && GlassOn;
        win.Foreground = Ink;
        win.FontFamily = VitWindowStyle.Font;
        // The merged dictionary is picked for the glass or opaque variant, so implicit control
        // styles match the shell chosen here.
        win.Resources.MergedDictionaries.Add(VitControls.For(glass));
        // Resizability is passed as the third argument: true unless ResizeMode is NoResize.
        Glass.Prepare(win, 40, win.ResizeMode != ResizeMode.NoResize);
        WindowDrag.Attach(win);
        // The owner handle is passed through even when it is zero.
        Glass.TrackMaxHeight(win, ownerHandle, 0);
        if (glass)
        {
            // The owner handle is kept per window; SetWindowContent needs it later for the backdrop.
            GlassOwners.Remove(win);
            // ConditionalWeakTable.Add throws when the key already exists, so the old entry is
            // removed first; this lets Configure run more than once on the same window.
            GlassOwners.Add(win, new OwnerBox(ownerHandle));
        }
        else { win.Background = Paper; }
        // A zero handle means no owner: the window gets no native owner and so is not tied to
        // another window's stacking or minimizing.
        if (ownerHandle != IntPtr.Zero)
        {
            new System.Windows.Interop.WindowInteropHelper(win).Owner = ownerHandle;
        }
        // A configured window that never got its content through SetWindowContent falls back to the opaque panel.
        win.Loaded += delegate
        {
            // Only presence matters here; the stored object is a marker. SetWindowContent must run
            // before Loaded fires for the glass or framed layout to be kept.
            if (ContentSet.TryGetValue(win, out _)) { return; }
            win.Background = Paper;
            // Logging is wrapped so a failure in the log cannot break window loading.
            try { Garvavel.Core.State.GarvavelLog.Write("ui.guard", "window " + win.GetType().Name + " was configured but never got its content from SetWindowContent: the opaque panel is used"); } catch { }
        };
        return win;
    }

    /// <summary>Windows whose content was set through SetWindowContent.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, object> ContentSet = new System.Runtime.CompilerServices.ConditionalWeakTable<Window, object>();

    /// <summary>Owner handle keyed per window. ConditionalWeakTable drops the entry when the window is gone; a static dictionary would keep every dialog ever opened alive.</summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, OwnerBox> GlassOwners = new System.Runtime.CompilerServices.ConditionalWeakTable<Window, OwnerBox>();
    /// <summary>
    /// ConditionalWeakTable values must be reference types, so the IntPtr handle is boxed in this
    /// small class.
    /// </summary>
    private sealed class OwnerBox { public readonly IntPtr Handle; public OwnerBox(IntPtr h) { Handle = h; } }

    /// <summary>
    /// Puts the brand header and the body into the window. Glass windows get a backdrop, a tinted layer and a top sheen; all others get an opaque panel.
    /// </summary>
    public static void SetWindowContent(Window win, UIElement body)
    {
        // An entry exists only if Configure ran with glass on, so a window never passed through
        // Configure, or configured with glass off, takes the opaque branch.
        bool glass = GlassOwners.TryGetValue(win, out OwnerBox ownerBox);
        // Remove before Add for the same duplicate-key reason as in Configure; the marker tells
        // the Loaded guard that content was supplied.
        ContentSet.Remove(win);
        ContentSet.Add(win, new object());
        // When the window sizes its height to content, the body is wrapped in a vertical-only
        // ScrollViewer, so that if the window's height is limited the body scrolls instead of
        // being clipped; horizontal scrolling is disabled, so content is measured to the window
        // width.
        if (win.SizeToContent == SizeToContent.WidthAndHeight || win.SizeToContent == SizeToContent.Height)
        {
            ScrollViewer sv = new ScrollViewer();
            sv.Content = body;
            sv.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            sv.Focusable = false;
            body = sv;
        }
        // Passing the window makes the header include the close button and glow; the opaque branch
        // gets the same header because the window is always passed.
        UIElement header = BuildBrandHeader(win);
        // A null backdrop counts as a failed capture: the window stays on the glass branch but
        // uses a solid GlassSurface fill in place of the see-through layers.
        FrameworkElement backdrop = glass ? Glass.CreateBackdrop(win, ownerBox.Handle) : null;
        bool glassOn = glass && backdrop != null;
        // Only glass windows log, recording whether the backdrop was obtained.
        if (glass) { try { Garvavel.Core.State.GarvavelLog.Write("ui.glass", "window glass=" + (glassOn ? "on" : "off reason=capture failed")); } catch { } }
        // Inner layers sit inside the 1px shell border, so their radius is one less.
        double inset = Math.Max(0, Glass.WindowRadius - 1);

        // Layers in the Grid draw in the order added, bottom to top: the clipped backdrop, then
        // the tinted slab holding the header and body, then the sheen.
        if (glass)
        {
            DockPanel pane = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(header, Dock.Top);
            pane.Children.Add(header);
            pane.Children.Add(body);

            Border slabLayer = new Border();
            slabLayer.Child = pane;
            slabLayer.CornerRadius = new CornerRadius(inset);
            // Over a live backdrop the slab is black at 112/255 (about 44%) so text stays
            // readable; without one it falls back to the solid glass surface.
            slabLayer.Background = glassOn ? Tone(112, 0) : VitTheme.GlassSurface;
            // The shell's own background is transparent only when the backdrop is live, so the
            // layers show through; its 1px border is white at 36/255.
            Border shell = new Border { CornerRadius = new CornerRadius(Glass.WindowRadius), BorderThickness = new Thickness(1), SnapsToDevicePixels = true, BorderBrush = Tone(36, 255), Background = glassOn ? Brushes.Transparent : VitTheme.GlassSurface };
            Grid layers = new Grid();
            // The backdrop gets its own rounded, clipping border so its square corners do not poke
            // past the shell's rounded edge.
            Border backdropClip = new Border { CornerRadius = new CornerRadius(inset), ClipToBounds = true };
            backdropClip.Child = backdrop;
            if (glassOn) { layers.Children.Add(backdropClip); }
            layers.Children.Add(slabLayer);
            // Top sheen, so the pane reads as lit glass rather than a flat tint.
            Border sheenLayer = new Border { IsHitTestVisible = false, CornerRadius = new CornerRadius(Glass.WindowRadius) };
            GradientStopCollection sheenStops = new GradientStopCollection();
            // White at 56/255 fades to fully clear by a quarter of the way along a 70-degree
            // gradient, so only the top-left band is lit.
            sheenStops.Add(new GradientStop(Color.FromArgb(56, 255, 255, 255), 0.0));
            sheenStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.25));
            sheenLayer.Background = new LinearGradientBrush(sheenStops, 70);
            if (glassOn) { layers.Children.Add(sheenLayer); }
            shell.Child = layers;
            win.Content = shell;
            // Keep every layer edge on the same radius when the window maximizes, so no inner rim shows past the now-sharp outer shell.
            win.StateChanged += delegate
            {
                bool max = win.WindowState == WindowState.Maximized;
                double outerR = max ? 0.0 : Glass.WindowRadius;
                // For example, with a WindowRadius of 12 a normal window uses 12 outside and 11
                // inside; Math.Max above keeps the inner radius at 0 rather than -1 if the radius
                // is 0.
                double innerR = max ? 0.0 : inset;
                shell.CornerRadius = new CornerRadius(outerR);
                sheenLayer.CornerRadius = new CornerRadius(outerR);
                backdropClip.CornerRadius = new CornerRadius(innerR);
                slabLayer.CornerRadius = new CornerRadius(innerR);
            };
        }
        else
        {
            // The opaque path stacks the same header and body in one Paper-filled frame with the
            // shell's border and radius, and has no backdrop, sheen or maximize handling.
            DockPanel pane = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(header, Dock.Top);
            pane.Children.Add(header);
            pane.Children.Add(body);
            Border frame = new Border { Child = pane, Background = Paper, BorderBrush = Tone(36, 255), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(Glass.WindowRadius), SnapsToDevicePixels = true };
            win.Content = frame;
        }
    }

    /// <summary>Window header: the wordmark (logo image, or text when the logo is missing) and, for glass windows, a round close button.</summary>
    public static UIElement BuildBrandHeader(System.Windows.Window glassWindow = null)
    {
        // Layout direction is forced to left-to-right so the close button stays left and the
        // wordmark stays right even under a right-to-left parent.
        Grid row = new Grid { FlowDirection = System.Windows.FlowDirection.LeftToRight };
        row.Margin = new Thickness(15, 0, 15, 0);
        row.Height = 40;
        // Column 0 sizes to the close button, and is zero-wide when there is none; column 1 takes
        // the rest, and the wordmark is right-aligned within it.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Only a passed-in window gets a close button; without one the header shows just the
        // wordmark.
        if (glassWindow != null)
        {
            TextBlock xlabel = new TextBlock { Text = "\u2715", FontSize = 16, Foreground = Ink, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Border closeButton = new Border();
            closeButton.Child = xlabel;
            closeButton.Width = 28;
            closeButton.Height = 28;
            closeButton.CornerRadius = new CornerRadius(14);
            // Black at 0x50 (80/255) gives the round button a dark disc visible on bright
            // backdrops.
            closeButton.Background = Tone(0x50, 0);
            closeButton.Cursor = Cursors.Hand;
            closeButton.VerticalAlignment = VerticalAlignment.Center;
            // Marking the button hit-testable in the chrome and no-drag lets the click reach it
            // instead of being taken by the caption area or the drag helper.
            System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(closeButton, true);
            WindowDrag.SetNoDrag(closeButton, true);
            System.Windows.Automation.AutomationProperties.SetName(closeButton, Garvavel.Core.I18n.L.T("common.close"));
            // The window closes on button release, not press; any exception from Close is
            // swallowed.
            closeButton.MouseLeftButtonUp += delegate (object xs, System.Windows.Input.MouseButtonEventArgs xe)
            {
                try { glassWindow.Close(); } catch { }
            };
            Grid.SetColumn(closeButton, 0);
            row.Children.Add(closeButton);
        }
        // A null logo switches to a bold text wordmark, so the header always has a brand element.
        ImageSource logo = VitTheme.LoadLogo();
        FrameworkElement wordmark;
        if (logo != null)
        {
            wordmark = new Image { Source = logo, Height = 19, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        }
        else
        {
            wordmark = new TextBlock { Text = "GARVAVEL", FontSize = 15, FontWeight = FontWeights.Bold, Foreground = Ink, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        }
        if (glassWindow != null)
        {
            // Dark glow under the wordmark keeps it readable on a bright backdrop.
            wordmark.Effect = new DropShadowEffect { Color = System.Windows.Media.Colors.Black, ShadowDepth = 0, BlurRadius = 4, Opacity = 1.0 };
            Border glow = new Border();
            glow.Child = wordmark;
            glow.HorizontalAlignment = HorizontalAlignment.Right;
            glow.Padding = new Thickness(2);
            glow.Effect = new DropShadowEffect { Color = System.Windows.Media.Colors.Black, ShadowDepth = 0, BlurRadius = 12, Opacity = 0.90 };
            wordmark = glow;
        }
        System.Windows.Automation.AutomationProperties.SetName(wordmark, "Garvavel");
        Grid.SetColumn(wordmark, 1);
        row.Children.Add(wordmark);

        Border headerBorder = new Border();
        headerBorder.Child = row;
        // The header's bottom rule is a faint white (0x1a alpha) on glass and the palette's faint
        // line otherwise.
        headerBorder.BorderBrush = glassWindow != null ? Tone(0x1a, 255) : LineFaint;
        headerBorder.BorderThickness = new Thickness(0, 0, 0, 1);
        System.Windows.Automation.AutomationProperties.SetName(headerBorder, "Garvavel");
        return headerBorder;
    }

    /// <summary>
    /// Helper for a section heading in full ink; the size can be overridden and defaults to 15.
    /// </summary>
    public static TextBlock SectionLabel(string text, double fontSize = 15)
        => new TextBlock { Text = text, FontSize = fontSize, FontWeight = FontWeights.SemiBold, Foreground = Ink };

    /// <summary>
    /// Field labels use Ink3, which resolves to the soft ink, so they read lighter than section
    /// labels.
    /// </summary>
    public static TextBlock FieldLabel(string text)
        => new TextBlock { Text = text, FontSize = 12, Foreground = Ink3 };

    /// <summary>
    /// A 1px bottom rule with 8 units of space above and below.
    /// </summary>
    public static Border FaintDivider()
        => new Border { BorderBrush = LineFaint, BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 8, 0, 8) };

    // ============================================================
    // Controls.
    // ============================================================

    // Buttons: rounded border, hover and pressed fills, ink border on keyboard focus.
    private static ControlTemplate ButtonTemplate(Brush hover, Brush pressed)
    {
        // The root Border is named "bd" so the triggers below can target its properties by name.
        FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border), "bd");
        // Background, border, thickness and padding are template-bound, so each Style* helper
        // controls the look through the button's own properties while the corner radius stays
        // fixed at 8.
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        bd.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Lets an underscore in button text mark an access key.
        cp.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
        bd.AppendChild(cp);
        ControlTemplate t = new ControlTemplate(typeof(Button));
        t.VisualTree = bd;
        // When several triggers set the same property, the one later in the collection wins, so
        // the pressed fill added after the hover fill takes precedence while the button is held
        // down.
        Trigger tr1 = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        tr1.Setters.Add(new Setter(Border.BackgroundProperty, hover, "bd"));
        t.Triggers.Add(tr1);
        Trigger tr2 = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        // Keyboard focus changes only the border, so it shows together with any hover or pressed
        // fill.
        tr2.Setters.Add(new Setter(Border.BorderBrushProperty, VitTheme.Ink, "bd"));
        t.Triggers.Add(tr2);
        Trigger tr3 = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
        tr3.Setters.Add(new Setter(Border.BackgroundProperty, pressed, "bd"));
        t.Triggers.Add(tr3);
        // Disabled state is grayed: opacity 0.45 on the whole template, so the control reads as clearly inactive.
        Trigger tr4 = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // The setter targets the root, so the whole visible button fades, not just its fill.
        tr4.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "bd"));
        t.Triggers.Add(tr4);
        return t;
    }

    // Primary = clay fill (the accent for the forward action). Hover/pressed use the clay hover and press tones.
    public static Button StylePrimary(Button b)
    {
        // The first primary button builds the template with the clay hover and press tones; later
        // ones reuse it.
        b.Template = _primaryTpl ?? (_primaryTpl = ButtonTemplate(VitTheme.ClayHover, VitTheme.ClayPress));
        b.Background = Clay; b.Foreground = OnClay; b.BorderBrush = VitTheme.ClayPress; b.BorderThickness = new Thickness(1); b.FontWeight = FontWeights.SemiBold;
        b.Cursor = Cursors.Hand;
        return b;
    }

    // Secondary = transparent with line border, hover picks up a tone tint.
    public static Button StyleSecondary(Button b)
    {
        // Hover is white at 28/255 and pressed at 46/255 over a transparent fill.
        b.Template = _secondaryTpl ?? (_secondaryTpl = ButtonTemplate(Tone(28, 255), Tone(46, 255)));
        b.Background = Brushes.Transparent; b.Foreground = Ink; b.BorderBrush = Line; b.BorderThickness = new Thickness(1);
        b.Cursor = Cursors.Hand;
        return b;
    }

    // Utility buttons: paper-2 fill, more contrast against the page.
    public static Button NewUtilityButton(string text)
    {
        // The button is created here with its text and padding, unlike the Style* helpers, which
        // change a button passed in.
        Button b = new Button { Content = text, Padding = new Thickness(12, 6, 12, 6) };
        b.Cursor = Cursors.Hand;
        b.Background = Paper2; b.Foreground = Ink; b.BorderBrush = Line; b.BorderThickness = new Thickness(1);
        // The utility hover and pressed tones (white at 38 and 56) are one step stronger than the
        // secondary ones.
        b.Template = _utilityTpl ?? (_utilityTpl = ButtonTemplate(Tone(38, 255), Tone(56, 255)));
        return b;
    }

    // Text box: rounded border, hidden scroll bars, clay accent on focus.
    private static ControlTemplate TextBoxTemplate()
    {
        // The same "bd" naming lets the focus and disabled triggers reach the border.
        FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        // TextBoxBase looks for an element named PART_ContentHost to host its text, so this exact
        // name is required for typing and display to work.
        FrameworkElementFactory sv = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        // The host is not focusable, so focus stays on the text box itself; hidden scroll bars
        // still allow scrolling with the caret or wheel.
        sv.SetValue(UIElement.FocusableProperty, false);
        sv.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        sv.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Hidden);
        bd.AppendChild(sv);
        // The template targets TextBoxBase, so TextBox can use it.
        ControlTemplate t = new ControlTemplate(typeof(TextBoxBase));
        t.VisualTree = bd;
        // IsKeyboardFocusWithin also covers focus inside the template, so the border turns clay
        // whenever the caret is in the box.
        Trigger tr = new Trigger { Property = UIElement.IsKeyboardFocusWithinProperty, Value = true };
        tr.Setters.Add(new Setter(Border.BorderBrushProperty, ClayInk, "bd"));
        t.Triggers.Add(tr);
        // Disabled state grayed, as in the button template.
        Trigger tr2 = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        tr2.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "bd"));
        t.Triggers.Add(tr2);
        return t;
    }

    public static TextBox StyleTextBox(TextBox tb)
    {
        // Caret and selection brushes are set with the template because the dark fill would
        // otherwise hide the default ones.
        tb.Template = _textBoxTpl ?? (_textBoxTpl = TextBoxTemplate());
        tb.Background = Paper2; tb.Foreground = Ink; tb.CaretBrush = Ink; tb.SelectionBrush = Clay; tb.BorderBrush = Line; tb.BorderThickness = new Thickness(1);
        return tb;
    }

    // CheckBox keeps its default template; only the foreground is themed.
    public static CheckBox StyleCheckBox(CheckBox cb) { cb.Foreground = Ink; return cb; }
    /// <summary>
    /// Like the check box, only the foreground is themed.
    /// </summary>
    public static RadioButton StyleRadioButton(RadioButton rb) { rb.Foreground = Ink; return rb; }

    /// <summary>
    /// The ComboBox keeps its own template; only foreground, border and a shared item style are
    /// applied.
    /// </summary>
    public static ComboBox StyleComboBox(ComboBox cb) { cb.Foreground = Ink; cb.BorderBrush = Line; cb.ItemContainerStyle = _comboItemStyle ?? (_comboItemStyle = ComboItemStyle()); return cb; }

    /// <summary>
    /// Styled ComboBox with its own template: a full-size toggle, the selected item, a chevron and a popup list.
    /// </summary>
    public static ComboBox StyleNumberComboBox(ComboBox cb)
    {
        // Runs the base combo styling first, then replaces the whole template; the item style set
        // there stays in effect.
        StyleComboBox(cb);
        FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
        FrameworkElementFactory toggle = new FrameworkElementFactory(typeof(ToggleButton), "tb");
        ControlTemplate tbTpl = new ControlTemplate(typeof(ToggleButton));
        FrameworkElementFactory tbBd = new FrameworkElementFactory(typeof(Border));
        tbBd.SetValue(Border.BackgroundProperty, Paper2);
        tbBd.SetValue(Border.BorderBrushProperty, Line);
        tbBd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        tbBd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        tbTpl.VisualTree = tbBd;
        toggle.SetValue(Control.TemplateProperty, tbTpl);
        // A two-way binding to IsDropDownOpen makes clicking the full-size toggle open and close
        // the list, and closing the list clears the toggle.
        toggle.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("IsDropDownOpen") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent), Mode = System.Windows.Data.BindingMode.TwoWay });
        // The toggle is not focusable, so keyboard focus remains on the combo box.
        toggle.SetValue(UIElement.FocusableProperty, false);
        grid.AppendChild(toggle);
        FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
        // SelectionBoxItem is the combo box's view of the current selection, so the centered
        // presenter shows the selected item; hit testing is off so clicks fall through to the
        // toggle.
        cp.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(ComboBox.SelectionBoxItemProperty));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        cp.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 0));
        cp.SetValue(UIElement.IsHitTestVisibleProperty, false);
        grid.AppendChild(cp);
        FrameworkElementFactory arrow = new FrameworkElementFactory(typeof(Path));
        // Stroked chevron (two segments).
        arrow.SetValue(Path.DataProperty, Geometry.Parse("M0,0 L5,5 L10,0"));
        arrow.SetValue(Shape.StrokeProperty, Ink);
        arrow.SetValue(Shape.StrokeThicknessProperty, 1.6);
        arrow.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        arrow.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        arrow.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
        arrow.SetValue(UIElement.IsHitTestVisibleProperty, false);
        grid.AppendChild(arrow);
        FrameworkElementFactory pop = new FrameworkElementFactory(typeof(Popup));
        pop.SetValue(Popup.PlacementProperty, PlacementMode.Bottom);
        pop.SetValue(Popup.AllowsTransparencyProperty, true);
        // StaysOpen false closes the popup on a click outside it.
        pop.SetValue(Popup.StaysOpenProperty, false);
        pop.SetBinding(Popup.IsOpenProperty, new System.Windows.Data.Binding("IsDropDownOpen") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        FrameworkElementFactory pbd = new FrameworkElementFactory(typeof(Border));
        pbd.SetValue(Border.BackgroundProperty, Paper2);
        pbd.SetValue(Border.BorderBrushProperty, Line);
        pbd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        pbd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        // The list is at least as wide as the combo box; MaxHeight 220 on the scroller below caps
        // its height, and longer lists scroll.
        pbd.SetBinding(FrameworkElement.MinWidthProperty, new System.Windows.Data.Binding("ActualWidth") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        FrameworkElementFactory svc = new FrameworkElementFactory(typeof(ScrollViewer));
        svc.SetValue(FrameworkElement.MaxHeightProperty, 220.0);
        // The ItemsPresenter is where the combo box places its generated items inside the popup.
        FrameworkElementFactory itemsPresenter = new FrameworkElementFactory(typeof(ItemsPresenter));
        svc.AppendChild(itemsPresenter);
        pbd.AppendChild(svc);
        pop.AppendChild(pbd);
        grid.AppendChild(pop);

        ControlTemplate cbTemplate = new ControlTemplate(typeof(ComboBox));
        cbTemplate.VisualTree = grid;
        cb.Template = cbTemplate;
        return cb;
    }

    /// <summary>
    /// Shared across every combo box styled here; built on first use.
    /// </summary>
    private static Style? _comboItemStyle;
    private static Style ComboItemStyle()
    {
        FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        ControlTemplate tpl = new ControlTemplate(typeof(ComboBoxItem)); tpl.VisualTree = bd;
        // IsHighlighted follows both mouse and keyboard navigation; the selected trigger comes
        // after it, so a selected item keeps the stronger tint even while highlighted.
        Trigger hi = new Trigger { Property = ComboBoxItem.IsHighlightedProperty, Value = true };
        hi.Setters.Add(new Setter(Border.BackgroundProperty, ClayTint, "bd"));
        tpl.Triggers.Add(hi);
        Trigger sel = new Trigger { Property = ComboBoxItem.IsSelectedProperty, Value = true };
        sel.Setters.Add(new Setter(Border.BackgroundProperty, ClayTintStrong, "bd"));
        tpl.Triggers.Add(sel);
        // Disabled state grayed out, matching the button/textbox template pattern.
        Trigger d = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        d.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "bd"));
        tpl.Triggers.Add(d);
        Style s = new Style(typeof(ComboBoxItem));
        s.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
        s.Setters.Add(new Setter(Control.TemplateProperty, tpl));
        return s;
    }

    private static Style? _listItemStyle;
    /// <summary>
    /// Mirrors ComboItemStyle but highlights on mouse-over, since ListBoxItem has no IsHighlighted;
    /// selection again wins because its trigger is added later.
    /// </summary>
    private static Style ListItemStyle()
    {
        FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border), "bd");
        bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        bd.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        bd.AppendChild(cp);
        ControlTemplate tpl = new ControlTemplate(typeof(ListBoxItem)); tpl.VisualTree = bd;
        Trigger hi = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hi.Setters.Add(new Setter(Border.BackgroundProperty, ClayTint, "bd"));
        tpl.Triggers.Add(hi);
        Trigger sel = new Trigger { Property = ListBoxItem.IsSelectedProperty, Value = true };
        sel.Setters.Add(new Setter(Border.BackgroundProperty, ClayTintStrong, "bd"));
        tpl.Triggers.Add(sel);
        // Disabled state grayed, same 0.5 opacity as ComboItemStyle.
        Trigger d = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        d.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "bd"));
        tpl.Triggers.Add(d);
        Style s = new Style(typeof(ListBoxItem));
        s.Setters.Add(new Setter(Control.ForegroundProperty, Ink));
        s.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8, 4, 8, 4)));
        s.Setters.Add(new Setter(Control.TemplateProperty, tpl));
        return s;
    }

    // ListBox itself gets the paper-2 background, themed foreground and border, plus the item style.
    public static ListBox StyleListBox(ListBox lb) { lb.Background = Paper2; lb.Foreground = Ink; lb.BorderBrush = Line; lb.BorderThickness = new Thickness(1); lb.ItemContainerStyle = _listItemStyle ?? (_listItemStyle = ListItemStyle()); return lb; }
}
