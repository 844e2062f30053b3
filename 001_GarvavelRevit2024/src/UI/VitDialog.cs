/*
 * Builds and runs a modal message dialog from fluent settings: heading, body, optional scrolling
 * text, link-style options and up to two buttons, and returns which of them closed it as a
 * VitResult. The builder methods only store fields. Show creates the window, picks a blurred
 * backdrop or an opaque background, assembles header and body through BuildHeader and BuildBody,
 * wires the keyboard and blocks in ShowDialog. Each clickable option registers itself in _actions
 * through Focusable, and that map is shared by the Enter/Space handler and the Loaded pre-focus.
 * Every option writes _result and closes the window, so Show returns the last value written, or
 * Closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Shapes;
using System.Windows.Threading;
using Garvavel.Core;
using Garvavel.Core.Diagnostics;

namespace Garvavel.Revit2024.UI
{
    public sealed class VitDialog
    {
        readonly string _title;
        string _heading, _body, _primary, _secondary;
        string _primaryLinkTitle, _primaryLinkSub;
        string _scrollText;
        readonly List<(string Title, string Sub)> _links = new List<(string, string)>();
        /// <summary>
        /// Maps each focusable option border to the result it produces; filled while the body is
        /// built, then read by the key handler and the Loaded pre-focus.
        /// </summary>
        readonly Dictionary<UIElement, VitResult> _actions = new Dictionary<UIElement, VitResult>();
        bool _defaultSecondary;
        double _limitDip;
        bool _glassOn;
        /// <summary>
        /// Starts as Closed, so Escape, the X, or an exception inside Show all yield Closed unless
        /// an option stored something else first.
        /// </summary>
        VitResult _result = VitResult.Closed;
        System.Windows.Window _win;

        /// <summary>
        /// A null title falls back to "Garvavel" for the window title.
        /// </summary>
        public VitDialog(string title) { _title = title ?? "Garvavel"; }
        public VitDialog Head(string h) { _heading = h; return this; }
        public VitDialog Text(string b) { _body = b; return this; }
        public VitDialog Scrolling(string text) { _scrollText = text; return this; }
        /// <summary>
        /// Links accumulate in call order, and that order later decides the result value each one
        /// returns.
        /// </summary>
        public VitDialog Link(string title, string sub = null) { _links.Add((title, sub)); return this; }
        public VitDialog Primary(string label) { _primary = label; return this; }
        public VitDialog Secondary(string label) { _secondary = label; return this; }
        public VitDialog PrimaryLink(string title, string sub = null) { _primaryLinkTitle = title; _primaryLinkSub = sub; return this; }
        public VitDialog DefaultSecondary(bool when = true) { _defaultSecondary = when; return this; }
        /// <summary>
        /// Handed to Glass.TrackMaxHeight in Show; stays 0 when this is never called.
        /// </summary>
        public VitDialog LimitHeight(double dip) { _limitDip = dip; return this; }

        internal System.Windows.Window Window => _win;

        /// <summary>
        /// One-button notice whose result is discarded; the close label defaults to the Hebrew
        /// literal unless another is passed.
        /// </summary>
        public static void Info(IntPtr owner, string title, string heading,
            string body = null, string close = "סגור")
        {
            new VitDialog(title).Head(heading).Text(body).Primary(close).Show(owner);
        }

        /// <summary>
        /// Returns true only when the primary (yes) option closed the dialog; Escape, the X, the no
        /// button or an exception inside Show all give false.
        /// </summary>
        public static bool Confirm(IntPtr owner, string title, string heading,
            string yes, string no, string body = null)
        {
            return new VitDialog(title)
                .Head(heading).Text(body)
                .Primary(yes).Secondary(no).DefaultSecondary()
                .Show(owner) == VitResult.Primary;
        }

        /// <summary>
        /// All of the work, ShowDialog included, runs inside one try: a failure is logged through
        /// Diag.Error and the method still returns _result.
        /// </summary>
        public VitResult Show(IntPtr owner)
        {
            try
            {
            // glassReason explains a false answer and is logged below; it is replaced with
            // "capture failed" when glass was wanted but no backdrop came back.
            var glassWanted = Glass.Enabled(out var glassReason);
            _glassOn = true;
            bool glassed = false;
            _win = new System.Windows.Window
            {
                // Height is content-driven on purpose: the window is not resizable.
                Title = _title, SizeToContent = System.Windows.SizeToContent.Height, Width = 430,
                ResizeMode = System.Windows.ResizeMode.NoResize, ShowInTaskbar = false,
                FlowDirection = I18n.L.IsRtl ? System.Windows.FlowDirection.RightToLeft
                                    : System.Windows.FlowDirection.LeftToRight,
                FontFamily = VitTheme.Font,
                WindowStartupLocation = owner != IntPtr.Zero
                    ? System.Windows.WindowStartupLocation.CenterOwner
                    : System.Windows.WindowStartupLocation.CenterScreen,
            };
            Glass.TrackMaxHeight(_win, owner, _limitDip);
            _win.Resources.MergedDictionaries.Add(VitControls.For(true));

            Glass.Prepare(_win, 40, false);
            WindowDrag.Attach(_win);
            // Setting the native owner goes with the CenterOwner start location chosen above for a
            // non-zero handle.
            if (owner != System.IntPtr.Zero)
            {
                var helper = new System.Windows.Interop.WindowInteropHelper(_win);
                helper.Owner = owner;
            }
            var chrome = new System.Windows.Controls.Border
            {
                Background = VitTheme.GlassSurface,
                BorderBrush = VitTheme.Line, BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(Glass.WindowRadius),
                SnapsToDevicePixels = true,
            };
            System.Windows.FrameworkElement blurBack = null;
            if (glassWanted)
            {
                blurBack = Glass.CreateBackdrop(_win, owner);
                // glassed is true only when a backdrop element was actually created; every later
                // glass-only layer depends on it rather than on glassWanted.
                glassed = blurBack != null;
                if (blurBack != null)
                {
                    // With a backdrop the chrome turns transparent and gets a faint white edge
                    // (alpha 36 of 255), so the backdrop behind it shows through.
                    chrome.Background = System.Windows.Media.Brushes.Transparent;
                    chrome.BorderBrush = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(36, 255, 255, 255));
                    blurBack.Clip = null;
                }
                else glassReason = "capture failed";
            }
            else _win.Background = VitTheme.GlassSurface; // styled opaque fallback
            // Logging is best-effort and cannot stop the dialog; a fallback writes, for example,
            // "glass=off reason=capture failed".
            try { Garvavel.Core.State.GarvavelLog.Write("ui.glass", "glass=" + (glassed ? "on" : "off") + (glassed ? "" : " reason=" + glassReason)); } catch { }

            // With LastChildFill, the body added last by BuildBody takes the space left between
            // the top header and the bottom action row.
            var docked = new DockPanel { LastChildFill = true };
            UIElement header = BuildHeader();
            DockPanel.SetDock(header, Dock.Top);
            docked.Children.Add(header);
            BuildBody(docked);

            // Over the blurred backdrop: a clipped backdrop, a dark translucent tint,
            // the content, and a top sheen.
            if (glassed)
            {
                // The backdrop sits in a border rounded one unit less than the window; Math.Max
                // keeps that radius from going negative.
                var surfaceClip = new Border
                {
                    CornerRadius = new System.Windows.CornerRadius(Math.Max(0, Glass.WindowRadius - 1)),
                    ClipToBounds = true,
                };
                surfaceClip.Child = (System.Windows.FrameworkElement)blurBack;
                var sheen = new System.Windows.Controls.Border
                {
                    IsHitTestVisible = false,
                    CornerRadius = new System.Windows.CornerRadius(Glass.WindowRadius),
                    Background = new System.Windows.Media.LinearGradientBrush(
                        new System.Windows.Media.GradientStopCollection
                        {
                            new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(56, 255, 255, 255), 0.0),
                            new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.4),
                        }, 70),
                };
                var grid = new System.Windows.Controls.Grid();
                var tint = new System.Windows.Controls.Border
                {
                    CornerRadius = new System.Windows.CornerRadius(Math.Max(0, Glass.WindowRadius - 1)),
                    Background = GlassDark(112),   // ~44% dark glass: readable text + clear glass
                };
                // Grid children stack in add order: backdrop at the back, then the tint, then the
                // content, with the sheen on top; the sheen is not hit-testable, so clicks pass
                // through to the content.
                grid.Children.Add(surfaceClip);
                grid.Children.Add(tint);
                grid.Children.Add(docked);
                grid.Children.Add(sheen);
                chrome.Child = grid;
            }
            else chrome.Child = docked;
            _win.Content = chrome;

            // Escape always closes with Closed. Enter or Space first look for a registered option
            // that has keyboard focus and return its result. Only when none has focus does Enter
            // fall back to Primary, and only if DialogKeys.EnterTakesPrimary accepts the current
            // mix of buttons and links; Space has no fallback.
            _win.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape) { _result = VitResult.Closed; _win?.Close(); e.Handled = true; }
                // option rows are focusable controls; Enter/Space activate the one
                // that has focus.
                else if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    if (System.Windows.Input.Keyboard.FocusedElement is UIElement fe
                        && _actions.TryGetValue(fe, out var action))
                    {
                        _result = action; _win?.Close(); e.Handled = true;
                    }
                    // Enter takes the primary action only where that is safe.
                    else if (e.Key == Key.Enter && Garvavel.Core.Ui.DialogKeys.EnterTakesPrimary(
                        _primary != null, _secondary != null, _links.Count,
                        _primaryLinkTitle != null))
                    {
                        _result = VitResult.Primary; _win?.Close(); e.Handled = true;
                    }
                }
            };
            _win.Loaded += (s, e) =>
            {
                // Pre-focus the secondary action; otherwise the primary one when
                // Enter may take it.
                UIElement pre = null;
                // The scan stops at the first Secondary option, so a second button always wins. A
                // Primary option is remembered only while nothing has been chosen yet and Enter
                // may take it. Link options (values 3 and up) are never pre-focused, and when
                // nothing qualifies, focus is left alone.
                foreach (var kv in _actions)
                {
                    if (kv.Value == VitResult.Secondary) { pre = kv.Key; break; }
                    if (pre == null && kv.Value == VitResult.Primary
                        && Garvavel.Core.Ui.DialogKeys.EnterTakesPrimary(
                            _primary != null, _secondary != null, _links.Count,
                            _primaryLinkTitle != null))
                        pre = kv.Key;
                }
                pre?.Focus();
            };
            // Blocks until a handler closes the window; the value returned afterwards is whatever
            // those handlers stored.
            _win.ShowDialog();
            }
            catch (Exception ex) { Diag.Error("ui", "dialog", DiagReason.External, ex); }
            return _result;
        }

        /// <summary>
        /// Hover raises the alpha of both gradient stops (220 to 248 and 188 to 232), so the clay
        /// fill grows more opaque under the mouse; the brush is frozen like the others below.
        /// </summary>
        static System.Windows.Media.Brush ClayGlass(bool hover)
        {
            byte a = hover ? (byte)248 : (byte)220;
            byte b = hover ? (byte)232 : (byte)188;
            var gb = new LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(a, 0xE0, 0x84, 0x64),
                System.Windows.Media.Color.FromArgb(b, 0xD0, 0x6A, 0x4A), 90);
            gb.Freeze();
            return gb;
        }
        static System.Windows.Media.Brush ClayGlassBorder()
        {
            var br = new SolidColorBrush(System.Windows.Media.Color.FromArgb(112, 0xFF, 0xFF, 0xFF));
            br.Freeze();
            return br;
        }
        /// <summary>
        /// Black at the given alpha: for example 0x50 (80) behind the close circle and 112 for the
        /// body tint.
        /// </summary>
        static System.Windows.Media.Brush GlassDark(byte a)
        {
            var br = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, 0, 0, 0));
            br.Freeze();
            return br;
        }
        /// <summary>
        /// White at the given alpha, used for faint fills and edges drawn over glass.
        /// </summary>
        static System.Windows.Media.Brush GlassFill(byte a)
        {
            var br = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, 0xFF, 0xFF, 0xFF));
            br.Freeze();
            return br;
        }

        /// <summary>
        /// Builds the 40-unit title bar: the close circle sits in the Auto column, the wordmark
        /// fills the Star column, and a 1-unit line runs along the bottom.
        /// </summary>
        System.Windows.UIElement BuildHeader()
        {
            var grid = new System.Windows.Controls.Grid
            {
                FlowDirection = System.Windows.FlowDirection.LeftToRight, // close left, wordmark right — in both languages
                Margin = new System.Windows.Thickness(15, 0, 15, 0),
                Height = 40,
            };
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var xText = new System.Windows.Controls.TextBlock
            {
                Text = "✕", FontSize = 16,
                Foreground = _glassOn ? VitTheme.Ink : VitTheme.InkFaint,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            var close = new Border
            {
                Child = xText, Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
                Background = _glassOn ? GlassDark(0x50) : System.Windows.Media.Brushes.Transparent,
                Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            };
            // the close X must not start a window drag and stays clickable in the chrome
            WindowDrag.SetNoDrag(close, true);
            System.Windows.Shell.WindowChrome.SetIsHitTestVisibleInChrome(close, true);
            AutomationProperties.SetName(close, I18n.L.T("common.close"));
            // Mouse-up on the circle closes with Closed; it is not registered in _actions, so
            // Enter and Space never reach it.
            close.MouseLeftButtonUp += (s, e) => { _result = VitResult.Closed; _win?.Close(); };
            System.Windows.Controls.Grid.SetColumn(close, 0);
            grid.Children.Add(close);

            FrameworkElement wordmark;
            // When no logo image loads, a bold text wordmark takes its place.
            var logo = VitTheme.LoadLogo();
            if (logo != null)
            {
                var img = new System.Windows.Controls.Image
                {
                    Source = logo, Height = 19, Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Effect = _glassOn ? new System.Windows.Media.Effects.DropShadowEffect
                             { Color = System.Windows.Media.Colors.Black, ShadowDepth = 0, BlurRadius = 4, Opacity = 1 } : null,
                };
                wordmark = img;
            }
            else
            {
                wordmark = new System.Windows.Controls.TextBlock
                {
                    Text = "GARVAVEL", FontSize = 15, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = VitTheme.Ink, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                };
            }
            // soft black glow over the wordmark only, never a boxed panel
            if (_glassOn)
            {
                var glow = new Border
                {
                    Child = wordmark, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Padding = new System.Windows.Thickness(2),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                        { Color = System.Windows.Media.Colors.Black, ShadowDepth = 0, BlurRadius = 12, Opacity = 0.9 },
                };
                wordmark = glow;
            }
            System.Windows.Controls.Grid.SetColumn(wordmark, 1);
            grid.Children.Add(wordmark);

            return new Border
            {
                Child = grid,
                BorderBrush = _glassOn ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(26, 255, 255, 255)) : VitTheme.LineSoft,
                BorderThickness = new System.Windows.Thickness(0, 0, 0, 1),
            };
        }

        // Text containing Hebrew gets its own RTL flow; other text keeps the dialog direction.
        static FlowDirection DirOf(string t) => HasHebrew(t) ? FlowDirection.RightToLeft
            : (I18n.L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight);

        /// <summary>
        /// Fills the DockPanel under the header: text goes into a scrollable stack, options into a
        /// bottom-docked action row. The action row is added before the scroll viewer, so under
        /// LastChildFill the viewer takes the remaining height; long text then scrolls while the
        /// options stay visible.
        /// </summary>
        void BuildBody(DockPanel root)
        {
            var stack = new StackPanel();
            // Sets the heading's bottom margin: 7 when anything follows, otherwise 4. HasButtons
            // makes this true for most dialogs, because even a bare dialog gets a default button.
            bool hasText = _body != null || _links.Count > 0 || _primaryLinkTitle != null || HasButtons;
            if (!string.IsNullOrWhiteSpace(_heading))
                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = _heading, FontSize = 19, FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = VitTheme.Ink, TextWrapping = System.Windows.TextWrapping.Wrap,
                    FlowDirection = DirOf(_heading),
                    Margin = new System.Windows.Thickness(0, 0, 0, hasText ? 7 : 4),
                });
            // The body's bottom margin is 10 when a scrolling box follows, 14 when only options
            // follow, and 0 otherwise.
            bool rowBelow = _links.Count > 0 || _primaryLinkTitle != null || HasButtons;
            if (!string.IsNullOrWhiteSpace(_body))
                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = _body, FontSize = 15, Foreground = _glassOn ? VitTheme.Ink : VitTheme.InkSoft,
                    LineHeight = 23, TextWrapping = System.Windows.TextWrapping.Wrap,
                    FlowDirection = DirOf(_body),
                    Margin = new System.Windows.Thickness(0, 0, 0, _scrollText != null ? 10 : (rowBelow ? 14 : 0)),
                });
            // a long text stays inside the window: capped height, scrolls.
            if (_scrollText != null)
                stack.Children.Add(new System.Windows.Controls.ScrollViewer
                {
                    MaxHeight = 360, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                    Margin = new System.Windows.Thickness(0, 0, 0, rowBelow ? 14 : 0),
                    Content = new System.Windows.Controls.TextBox
                    {
                        Text = _scrollText, IsReadOnly = true, TextWrapping = System.Windows.TextWrapping.Wrap,
                        FlowDirection = HasHebrew(_scrollText) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                        FontSize = 12.5, Foreground = VitTheme.InkSoft,
                        Background = _glassOn ? new System.Windows.Media.SolidColorBrush(
                            System.Windows.Media.Color.FromArgb(0x38, 0, 0, 0)) : VitTheme.Panel2,
                        BorderBrush = VitTheme.LineSoft, BorderThickness = new System.Windows.Thickness(1),
                        Padding = new System.Windows.Thickness(6),
                    },
                });

            var actionRow = new StackPanel { Margin = new System.Windows.Thickness(17, 0, 17, 16) };
            for (int i = 0; i < _links.Count; i++)
            {
                var (t, s) = _links[i];
                // Links take result values from 3 upward in the order they were added: the first
                // gives (VitResult)3, the second 4, so a caller can map the value back to a link
                // index.
                var result = (VitResult)(3 + i);
                actionRow.Children.Add(BuildLink(t, s, result, clay: false));
            }
            if (_primaryLinkTitle != null)
                actionRow.Children.Add(BuildLink(_primaryLinkTitle, _primaryLinkSub, VitResult.Primary, clay: true));
            // HasButtons is also true when there are no links and no primary link, so a dialog
            // with only a heading still gets the default close button.
            if (HasButtons)
                actionRow.Children.Add(BuildButtonRow());

            if (actionRow.Children.Count > 0)
            {
                DockPanel.SetDock(actionRow, Dock.Bottom);
                root.Children.Add(actionRow);
            }
            // Bottom padding is 0 when options follow, since the action row carries its own
            // margins; an empty stack is replaced by a 16-unit spacer.
            if (stack.Children.Count > 0)
                root.Children.Add(new System.Windows.Controls.ScrollViewer
                {
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                    // never steal Tab from the action row; wheel/scrollbar still work
                    Focusable = false,
                    Content = new Border { Padding = new System.Windows.Thickness(17, 16, 17, actionRow.Children.Count > 0 ? 0 : 16), Child = stack },
                });
            else
                root.Children.Add(new System.Windows.Controls.Border { Height = 16 });
        }

        /// <summary>
        /// Turns an option border into a keyboard target. It becomes a tab stop registered in
        /// _actions, shows a white glow and ink border while focused, restores its border on
        /// leaving, and gets an automation name.
        /// </summary>
        void Focusable(Border b, VitResult result)
        {
            b.Focusable = true;
            b.FocusVisualStyle = null; // the white glow + border color IS the ring
            System.Windows.Input.KeyboardNavigation.SetIsTabStop(b, true);
            _actions[b] = result;
            // Captures the brush the caller already set, so this must run after BorderBrush is
            // assigned, or losing focus would restore the wrong brush.
            var rest = b.BorderBrush;
            var ring = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = System.Windows.Media.Colors.White, ShadowDepth = 0, BlurRadius = 7, Opacity = 0.95,
            };
            b.GotKeyboardFocus += (s, e) => { b.Effect = ring; b.BorderBrush = VitTheme.Ink; };
            b.LostKeyboardFocus += (s, e) => { b.Effect = null; b.BorderBrush = rest; };
            // screen readers name the option by its (first) text
            var text = (b.Child as TextBlock)?.Text
                ?? (b.Child as StackPanel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text
                ?? "";
            AutomationProperties.SetName(b, text);
        }

        /// <summary>
        /// True when any character falls in the Unicode Hebrew block U+0590–U+05FF; a null or empty
        /// string gives false.
        /// </summary>
        static bool HasHebrew(string t)
        {
            if (t != null) foreach (char ch in t) if (ch >= '\u0590' && ch <= '\u05FF') return true;
            return false;
        }

        /// <summary>
        /// Example: with only Link("A") set this is false, so just the link row shows; with nothing
        /// set it is true, and BuildButtonRow then supplies the default label.
        /// </summary>
        bool HasButtons => _primary != null || _secondary != null || (_links.Count == 0 && _primaryLinkTitle == null);

        /// <summary>
        /// Builds one option row. The clay variant serves the primary link and has no arrow; plain
        /// rows get an arrow that points along the reading direction.
        /// </summary>
        UIElement BuildLink(string title, string sub, VitResult result, bool clay = false)
        {
            // Celestial clay: translucent burnt-orange glass gradient
            var rest = clay ? (_glassOn ? ClayGlass(false) : VitTheme.Clay) : (_glassOn ? GlassDark(0x38) : VitTheme.Panel2);
            var hover = clay ? (_glassOn ? ClayGlass(true) : VitTheme.ClayHover) : (_glassOn ? GlassFill(0x1C) : VitTheme.Field);
            var titleBrush = clay ? VitTheme.OnClay : VitTheme.Ink;
            var subBrush = clay ? VitTheme.OnClay : (_glassOn ? VitTheme.Ink : VitTheme.InkFaint);
            var stack = new StackPanel();
            stack.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = clay ? title : title + (I18n.L.IsRtl ? "  ←" : "  →"),
                FontSize = 15.5, FontWeight = System.Windows.FontWeights.Bold, Foreground = titleBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            });
            if (!string.IsNullOrWhiteSpace(sub))
                stack.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = sub, FontSize = 12.5, Foreground = subBrush,
                    Opacity = clay ? 0.85 : 1.0,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 2, 0, 0),
                });
            var border = new Border
            {
                Background = rest,
                BorderBrush = clay ? (_glassOn ? ClayGlassBorder() : VitTheme.ClayPress)
                                   : (_glassOn ? GlassFill(0x24) : VitTheme.Line),
                BorderThickness = new Thickness(1), CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(14, 11, 14, 11),
                Margin = new System.Windows.Thickness(0, 0, 0, 9),
                Cursor = Cursors.Hand,
                Child = stack,
            };
            border.MouseEnter += (s, e) => border.Background = hover;
            border.MouseLeave += (s, e) => border.Background = rest;
            WindowDrag.SetNoDrag(border, true);
            // Mouse-up stores this row's result and closes the window; keyboard activation goes
            // through the _actions entry added by Focusable.
            border.MouseLeftButtonUp += (s, e) => { _result = result; _win?.Close(); };
            Focusable(border, result);
            return border;
        }

        UIElement BuildButtonRow()
        {
            var row = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
            };
            // When only a secondary label is set, a primary button with the default label still
            // appears, and it comes first.
            string primary = _primary ?? "סגור";
            row.Children.Add(MakeButton(primary, VitResult.Primary, true));
            if (_secondary != null) row.Children.Add(MakeButton(_secondary, VitResult.Secondary, false));
            return row;
        }

        UIElement MakeButton(string label, VitResult result, bool isPrimary)
        {
            var border = new Border
            {
                Background = isPrimary ? (_glassOn ? ClayGlass(false) : VitTheme.Clay)
                                       : (_glassOn ? GlassFill(10) : System.Windows.Media.Brushes.Transparent),
                BorderBrush = isPrimary ? (_glassOn ? ClayGlassBorder() : VitTheme.ClayPress)
                                        : (_glassOn ? GlassFill(56) : VitTheme.Line),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(24, 9, 24, 9),
                Margin = new System.Windows.Thickness(0, 0, isPrimary ? 0 : 0, 0),
                Cursor = Cursors.Hand,
                Child = new System.Windows.Controls.TextBlock
                {
                    Text = label, FontSize = 15, FontWeight = FontWeights.Bold,
                    Foreground = isPrimary ? VitTheme.OnClay : VitTheme.Ink,
                },
            };
            if (isPrimary)
            {
                border.MouseEnter += (s, e) => border.Background = _glassOn ? ClayGlass(true) : VitTheme.ClayHover;
                border.MouseLeave += (s, e) => border.Background = _glassOn ? ClayGlass(false) : VitTheme.Clay;
            }
            else
            {
                border.MouseEnter += (s, e) => border.Background = _glassOn ? GlassFill(26) : VitTheme.Panel2;
                border.MouseLeave += (s, e) => border.Background = _glassOn ? GlassFill(10) : System.Windows.Media.Brushes.Transparent;
            }
            // Only the secondary button gets a 9-unit start-side gap, which separates it from the
            // primary button before it.
            if (result == VitResult.Secondary) border.Margin = new System.Windows.Thickness(9, 0, 0, 0);
            WindowDrag.SetNoDrag(border, true);
            border.MouseLeftButtonUp += (s, e) => { _result = result; _win?.Close(); };
            Focusable(border, result);
            return border;
        }
    }
}
