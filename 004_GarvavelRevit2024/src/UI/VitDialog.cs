/*
 * A fluent builder gathers a heading, body text, optional scrolling text, link cards and button
 * labels, and Show turns them into a modal WPF window and returns the VitResult of whatever closed
 * it. Show builds the header, then the body and footer, and may layer the content over a glass
 * backdrop when one can be captured. Every clickable control writes _result and then closes the
 * window, so the value Show returns is the last one written before ShowDialog came back. Focusable
 * controls are also listed in _actions, which lets Return and Space give the same result as a
 * click. Builder calls must come before Show, because Show reads the fields only while it builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;
using Garvavel.Core.Ui;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// Garvavel-branded modal — the dialogue surface every screen shares.
    ///
    /// Calm by default: a heading, short text, and one or more buttons or link
    /// cards. Closes from a titlebar ✕. The result is the VitResult the caller
    /// switches on; Closed is the ✕.
    ///
    /// One builder, one Show(owner). Owner is an HWND, or IntPtr.Zero when
    /// there is no owner window.
    /// </summary>
    public sealed class VitDialog
    {
        /// <summary>
        /// Window caption; the constructor replaces null with "Garvavel".
        /// </summary>
        private readonly string _title;
        private string _heading;
        private string _body;
        private string _primary;
        private string _secondary;
        /// <summary>
        /// Link cards in call order; each card's position decides its result value.
        /// </summary>
        private readonly List<(string Title, string Sub)> _links = new();
        /// <summary>
        /// Maps each keyboard-reachable control to the result it stands for; the KeyDown and Loaded
        /// handlers in Show read it.
        /// </summary>
        private readonly Dictionary<UIElement, VitResult> _actions = new();
        private string _primaryLinkTitle;
        private string _primaryLinkSub;
        private bool _defaultSecondary;
        /// <summary>
        /// Passed to Glass.TrackMaxHeight; it stays 0 unless LimitHeight was called.
        /// </summary>
        private double _limitDip;
        /// <summary>
        /// Written by the ✕, the Escape and Return keys, link cards and buttons just before the
        /// window closes, then returned by Show.
        /// </summary>
        private VitResult _result;
        /// <summary>
        /// Read by the header, body, links and buttons to choose between glass-tinted brushes and
        /// the plain VitTheme brushes.
        /// </summary>
        private bool _glassOn;
        /// <summary>
        /// Set by Show; the close handlers use ?. on it, so nothing runs against a window that was
        /// never built.
        /// </summary>
        private Window _win;

        /// <summary>
        /// A null title falls back to the brand name, so the window caption always has text.
        /// </summary>
        public VitDialog(string title) => _title = title ?? "Garvavel";
        public VitDialog Head(string h) { _heading = h; return this; }
        public VitDialog Text(string b) { _body = b; return this; }
        private string _scrollText;
        /// <summary>
        /// Shown in a capped, read-only, scrollable box under the body text; null means no box is
        /// built.
        /// </summary>
        public VitDialog Scrolling(string text) { _scrollText = text; return this; }
        /// <summary>
        /// Each call adds a card, so repeated calls stack cards in order, and duplicate titles are
        /// kept.
        /// </summary>
        public VitDialog Link(string title, string sub = null) { _links.Add((title, sub)); return this; }
        public VitDialog Primary(string label) { _primary = label; return this; }
        public VitDialog Secondary(string label) { _secondary = label; return this; }
        /// <summary>
        /// A clay-styled card that returns Primary, placed after the ordinary link cards.
        /// </summary>
        public VitDialog PrimaryLink(string title, string sub = null)
        { _primaryLinkTitle = title; _primaryLinkSub = sub; return this; }
        public VitDialog DefaultSecondary(bool when = true) { _defaultSecondary = when; return this; }
        /// <summary>
        /// Every builder method returns this, so calls chain; a later call to the same setter
        /// replaces the earlier value.
        /// </summary>
        public VitDialog LimitHeight(double dip) { _limitDip = dip; return this; }

        /// <summary>
        /// The dialog's window, once Show has built it.
        /// </summary>
        internal Window Window => _win;

        /// <summary>One-line helper: dismiss-only message.</summary>
        public static void Info(nint owner, string title, string heading, string body = null,
            string close = "\u05e1\u05d2\u05d5\u05e8") // "סגור"
            => new VitDialog(title).Head(heading).Text(body).Primary(close).Show(owner);

        /// <summary>True when the Primary button is pressed (yes/no convenience).</summary>
        public static bool Confirm(nint owner, string title, string heading, string yes, string no,
            string body = null)
            => new VitDialog(title).Head(heading).Text(body)
                .Primary(yes).Secondary(no).DefaultSecondary(true).Show(owner) == VitResult.Primary;

        /// <summary>
        /// Builds the window, runs it modally and returns _result; any exception during build or
        /// display is logged through Diag.Error, and whatever _result held at that point is
        /// returned.
        /// </summary>
        public VitResult Show(nint owner)
        {
            try
            {
                // Glass is the default surface; the backdrop is only built
                // when Glass.Enabled() allows it.
                var glassEnabled = Glass.Enabled(out var glassReason);
                // Set before any element is built, so every helper below picks its glass variant
                // of each brush.
                _glassOn = true;
                var didBackdrop = false;

                // Height follows the content at a fixed 430 width; the dialog centres on its owner
                // when an HWND is given and on the screen otherwise.
                _win = new Window
                {
                    Title = _title,
                    SizeToContent = SizeToContent.Height, // natural height to 430 wide
                    Width = 430,
                    ResizeMode = ResizeMode.NoResize,
                    ShowInTaskbar = false,
                    FlowDirection = Garvavel.Core.I18n.L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                    FontFamily = VitTheme.Font,
                    WindowStartupLocation = owner != System.IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                };
                Glass.TrackMaxHeight(_win, owner, _limitDip);
                // Resource-based surface so no control keeps the host's style.
                _win.Resources.MergedDictionaries.Add(VitControls.For(true));
                Glass.Prepare(_win, radius: 40, assistant: false);
                WindowDrag.Attach(_win);
                // The owner arrives as a Win32 HWND, not a WPF Window, so it is attached through
                // WindowInteropHelper; with IntPtr.Zero the dialog stays unowned.
                if (owner != System.IntPtr.Zero)
                    new WindowInteropHelper(_win).Owner = owner;

                // Outer frame; its rounded corners follow Glass.WindowRadius, and the glass branch
                // below swaps its background and border brushes.
                var root = new Border
                {
                    Background = VitTheme.GlassSurface,
                    BorderBrush = VitTheme.Line,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new System.Windows.CornerRadius(Glass.WindowRadius),
                    SnapsToDevicePixels = true,
                };

                FrameworkElement backdrop = null;
                // When glass is allowed but no backdrop comes back, the reason is replaced with
                // "capture failed" so the log line below says why glass is off.
                if (glassEnabled)
                {
                    backdrop = Glass.CreateBackdrop(_win, owner);
                    didBackdrop = backdrop != null;
                    // With a backdrop the frame goes transparent so the captured image shows
                    // through, and only a faint white edge stays.
                    if (backdrop != null)
                    {
                        root.Background = System.Windows.Media.Brushes.Transparent;
                        root.BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x24, 255, 255, 255)); // ~14% white
                        backdrop.Clip = null;
                    }
                    else glassReason = "capture failed";
                }
                else
                {
                    // Without glass the window itself gets the surface brush, so the dialog still
                    // has an opaque fill.
                    _win.Background = VitTheme.GlassSurface;
                }

                // Record whether the glass surface came out, and why not.
                try
                {
                    // Wrapped in an empty catch so a logging failure cannot stop the dialog from
                    // opening. Example: glass allowed but capture returned null gives "glass=off
                    // reason=capture failed".
                    Garvavel.Core.State.GarvavelLog.Write("ui.glass",
                        "glass=" + (didBackdrop ? "on" : "off") + (didBackdrop ? "" : " reason=" + glassReason));
                }
                catch { }

                // LastChildFill makes the last child, the body scroll added by BuildBody, take
                // whatever height is left between header and footer.
                var dock = new DockPanel { LastChildFill = true };
                var header = BuildHeader();
                DockPanel.SetDock(header, Dock.Top);
                dock.Children.Add(header);
                // BuildBody must run after the header is docked: it docks the footer to the bottom
                // and adds the body last, so the body is the child that fills.
                BuildBody(dock);

                if (didBackdrop)
                {
                    // Backdrop, a dark scrim, the content, then a soft sheen on top.
                    var backdropClip = new Border
                    {
                        CornerRadius = new System.Windows.CornerRadius(Math.Max(0, Glass.WindowRadius - 1)),
                        ClipToBounds = true,
                        Child = backdrop,
                    };
                    // Drawn above the content, so it ignores hit testing and clicks go through to
                    // the controls beneath; white at alpha 56 fades to clear 40% of the way along
                    // a 70° gradient.
                    var sheen = new Border
                    {
                        IsHitTestVisible = false,
                        CornerRadius = new System.Windows.CornerRadius(Glass.WindowRadius),
                        Background = new LinearGradientBrush(new GradientStopCollection
                        {
                            new GradientStop(System.Windows.Media.Color.FromArgb(56, 255, 255, 255), 0),
                            new GradientStop(System.Windows.Media.Color.FromArgb(0, 255, 255, 255), 0.4),
                        }, 70),
                    };
                    // The radius is one less than the frame's so the layer sits inside the 1-px
                    // border, and Math.Max keeps it from going negative. Alpha 112 dims the
                    // backdrop to about 44% black, which keeps light text readable.
                    var scrim = new Border
                    {
                        CornerRadius = new System.Windows.CornerRadius(Math.Max(0, Glass.WindowRadius - 1)),
                        Background = GlassDark(112),
                    };

                    // Grid children paint in the order added, so the backdrop is at the bottom,
                    // then the scrim, then the dialog content, with the sheen on top.
                    var outer = new Grid();
                    outer.Children.Add(backdropClip);
                    outer.Children.Add(scrim);
                    outer.Children.Add(dock);
                    outer.Children.Add(sheen);
                    root.Child = outer;
                }
                else
                {
                    root.Child = dock;
                }

                _win.Content = root;

                // Window-level handler, so keys bubbling up from any focused child reach it.
                _win.KeyDown += (_, e) =>
                {
                    // Escape is the ✕; Return and Space press the focused
                    // control, and Return falls back to Primary when that is
                    // the proceed action.
                    if (e.Key == Key.Escape)
                    {
                        _result = VitResult.Closed;
                        _win?.Close();
                        e.Handled = true;
                        return;
                    }
                    // Every other key is left unhandled and passes on normally.
                    if (e.Key != Key.Return && e.Key != Key.Space) return;

                    // A focused card or button listed in _actions wins over the Return fallback,
                    // so Return on a focused Secondary button returns Secondary.
                    var focused = Keyboard.FocusedElement as UIElement;
                    if (focused != null && _actions.TryGetValue(focused, out var r))
                    {
                        _result = r;
                        _win?.Close();
                        e.Handled = true;
                        return;
                    }
                    // Reached only when no listed control has focus; whether Return means Primary
                    // here is decided by DialogKeys from which buttons and cards exist, and Space
                    // never takes this path.
                    if (e.Key == Key.Return && DialogKeys.EnterTakesPrimary(
                            _primary != null, _secondary != null, _links.Count, _primaryLinkTitle != null))
                    {
                        _result = VitResult.Primary;
                        _win?.Close();
                        e.Handled = true;
                    }
                };

                // Starting focus is chosen once the window is loaded, because a control cannot
                // take keyboard focus before it is in a loaded visual tree.
                _win.Loaded += (_, __) =>
                {
                    UIElement dismiss = null;
                    foreach (var kv in _actions)
                    {
                        // A Secondary control always wins and ends the search; a Primary control
                        // is kept only while nothing has been picked and DialogKeys says Return
                        // takes Primary, so a Yes/No dialog starts focused on No.
                        if (kv.Value == VitResult.Secondary) { dismiss = kv.Key; break; }
                        if (dismiss == null && kv.Value == VitResult.Primary
                            && DialogKeys.EnterTakesPrimary(_primary != null, _secondary != null, _links.Count, _primaryLinkTitle != null))
                            dismiss = kv.Key;
                    }
                    dismiss?.Focus();
                };

                // Blocks until a handler closes the window; each handler sets _result before
                // Close, so the return below sees that value.
                _win.ShowDialog();
            }
            catch (System.Exception e) { Garvavel.Core.Diagnostics.Diag.Error("ui", "dialog", Garvavel.Core.Diagnostics.DiagReason.dialog_exception, e); }
            // An Escape press, the ✕ or a listed control writes this value; when none of them
            // fired, the field's initial value is returned.
            return _result;
        }

        /// <summary>
        /// Clay-coloured gradient for primary cards and buttons on glass; hover raises the alpha
        /// from 220/188 to 248/232 (top/bottom), so the surface looks more solid under the mouse.
        /// </summary>
        private static System.Windows.Media.Brush ClayGlass(bool hover)
        {
            // The clay surface, brighter toward the top.
            byte aTop = hover ? (byte)248 : (byte)220, aBottom = hover ? (byte)232 : (byte)188;
            // At 90° the gradient runs from top to bottom, so the first colour is at the top.
            var b = new LinearGradientBrush(
                System.Windows.Media.Color.FromArgb(aTop, 224, 132, 100),
                System.Windows.Media.Color.FromArgb(aBottom, 208, 106, 74),
                90.0);
            // Frozen brushes are read-only, so the same instance can be shared by many elements
            // without extra change tracking.
            b.Freeze();
            return b;
        }

        private static System.Windows.Media.Brush ClayGlassBorder()
        {
            var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x70, 255, 255, 255));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Black at the given alpha; used for the scrim, the ✕ disc and the resting fill of link
        /// cards.
        /// </summary>
        private static System.Windows.Media.Brush GlassDark(byte a)
        {
            var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, 0, 0, 0));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// White at the given alpha; used for hover fills, card borders and secondary buttons on
        /// glass.
        /// </summary>
        private static System.Windows.Media.Brush GlassFill(byte a)
        {
            var b = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(a, 255, 255, 255));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Builds a 40-dip strip with the ✕ in an auto-width column and the brand in a star column
        /// that takes the rest of the width, with a hairline border under it.
        /// </summary>
        private UIElement BuildHeader()
        {
            // Ltr even in an Rtl dialog: the ✕ sits at the left, the logo at
            // the right.
            var head = new Grid
            {
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(15, 0, 15, 0),
                Height = 40,
            };
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var close = new TextBlock
            {
                Text = "\u2715",
                FontSize = 16,
                Foreground = _glassOn ? VitTheme.Ink : VitTheme.InkFaint,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // The TextBlock is wrapped in a 28×28 Border with corner radius 14, so the ✕ becomes a
            // round target of a fixed size.
            var closeButton = new Border
            {
                Child = close,
                Width = 28,
                Height = 28,
                CornerRadius = new System.Windows.CornerRadius(14),
                Background = _glassOn ? GlassDark(80) : System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            WindowDrag.SetNoDrag(closeButton, true);
            // Lets the ✕ receive the mouse even if the window chrome treats this strip as caption
            // area; SetNoDrag marks it for WindowDrag.
            WindowChrome.SetIsHitTestVisibleInChrome(closeButton, true);
            // Announce this control's label to UI Automation.
            System.Windows.Automation.AutomationProperties.SetName(closeButton, Garvavel.Core.I18n.L.T("common.close"));
            // Responds on mouse-up like the cards and buttons do; it is not listed in _actions, so
            // Escape is its only keyboard equivalent.
            closeButton.MouseLeftButtonUp += (_, __) => { _result = VitResult.Closed; _win?.Close(); };
            Grid.SetColumn(closeButton, 0);
            head.Children.Add(closeButton);

            // An image logo when VitTheme.LoadLogo returns one; otherwise a bold text wordmark in
            // the same column.
            FrameworkElement brand;
            var logo = VitTheme.LoadLogo();
            if (logo != null)
            {
                var img = new Image
                {
                    Source = logo,
                    Height = 19,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Effect = _glassOn ? new System.Windows.Media.Effects.DropShadowEffect { Color = Colors.Black, ShadowDepth = 0, BlurRadius = 4, Opacity = 1 } : null,
                };
                brand = img;
            }
            else brand = new TextBlock
            {
                Text = "GARVAVEL",
                FontSize = 15,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = VitTheme.Ink,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            };
            // Over glass the brand is wrapped in a padded card that has its own wider shadow; the
            // image also carries a tight 4-px shadow of its own.
            if (_glassOn)
            {
                // Over a glass field: padding keeps the drop shadow from
                // clipping at the edge.
                var logoCard = new Border
                {
                    Child = brand,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    Padding = new Thickness(2),
                    Effect = new System.Windows.Media.Effects.DropShadowEffect
                    {
                        Color = Colors.Black,
                        ShadowDepth = 0,
                        BlurRadius = 12,
                        Opacity = 0.9,
                    },
                };
                brand = logoCard;
            }
            Grid.SetColumn(brand, 1);
            head.Children.Add(brand);

            // The bottom-only hairline divides the header from the body; on glass it is white at
            // alpha 0x1A.
            return new Border
            {
                Child = head,
                BorderBrush = _glassOn ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x1A, 255, 255, 255)) : VitTheme.LineSoft,
                BorderThickness = new Thickness(0, 0, 0, 1),
            };
        }

        /// <summary>
        /// Text that holds any Hebrew letter is laid out right-to-left even under a left-to-right
        /// UI language; other text follows the UI language.
        /// </summary>
        private static FlowDirection DirOf(string t)
        {
            if (HasHebrew(t)) return FlowDirection.RightToLeft;
            return Garvavel.Core.I18n.L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        /// <summary>
        /// Adds the footer (cards and buttons) first, docked to the bottom, then the scrolling
        /// body, which fills the space that is left. Heading, body and scroll text go into one
        /// StackPanel.
        /// </summary>
        private void BuildBody(DockPanel root)
        {
            var body = new StackPanel();
            // Picks the heading's bottom gap: 7 when anything follows the heading, 4 otherwise.
            bool more = _body != null || _links.Count > 0 || _primaryLinkTitle != null || HasButtons;

            if (!string.IsNullOrWhiteSpace(_heading))
                body.Children.Add(new TextBlock
                {
                    Text = _heading,
                    FontSize = 19,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = VitTheme.Ink,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    FlowDirection = DirOf(_heading),
                    Margin = new Thickness(0, 0, 0, more ? 7 : 4),
                });

            // When this is false the body text and the scroll box get no bottom gap before the
            // footer.
            bool mayNeedButtons = _links.Count > 0 || _primaryLinkTitle != null || HasButtons;
            if (!string.IsNullOrWhiteSpace(_body))
                body.Children.Add(new TextBlock
                {
                    Text = _body,
                    FontSize = 15,
                    Foreground = _glassOn ? VitTheme.Ink : VitTheme.InkSoft,
                    Margin = new Thickness(0, 0, 0, _scrollText != null ? 10 : (mayNeedButtons ? 14 : 0)),
                    LineHeight = 23,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    FlowDirection = DirOf(_body),
                });

            // The box is capped at 360 dip so long text scrolls inside it instead of making the
            // window taller; horizontal scrolling is off so the text wraps.
            if (_scrollText != null)
            {
                var scroll = new ScrollViewer
                {
                    MaxHeight = 360,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Margin = new Thickness(0, 0, 0, mayNeedButtons ? 14 : 0),
                    Content = new TextBox
                    {
                        Text = _scrollText,
                        IsReadOnly = true,
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        FlowDirection = HasHebrew(_scrollText) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                        FontSize = 12.5,
                        Foreground = VitTheme.InkSoft,
                        Background = _glassOn
                            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x38, 0, 0, 0))
                            : VitTheme.Panel2,
                        BorderBrush = VitTheme.LineSoft,
                        BorderThickness = new Thickness(1),
                        Padding = new Thickness(6),
                    },
                };
                body.Children.Add(scroll);
            }

            // Footer container with 17-dip side margins to match the body padding and 16 dip below
            // the last card or row.
            var cards = new StackPanel { Margin = new Thickness(17, 0, 17, 16) };
            for (int i = 0; i < _links.Count; i++)
            {
                var (title, subInner) = _links[i];
                var link = title;
                var sub = subInner;
                // Results count up from Link1 in call order: the third Link call returns Link1 +
                // 2.
                var result = (VitResult)((int)VitResult.Link1 + i);
                cards.Children.Add(BuildLink(link, sub, result));
            }

            // Placed after the plain link cards, so the clay card is the last card above any
            // button row.
            if (_primaryLinkTitle != null)
            {
                cards.Children.Add(BuildLink(_primaryLinkTitle, _primaryLinkSub, VitResult.Primary, clay: true));
            }

            // Example: a dialog given only a heading has no labels and no links, so HasButtons is
            // true and a row with the default primary label is still built.
            if (HasButtons)
            {
                cards.Children.Add(BuildButtonRow());
            }

            // Docked to the bottom before the body is added, so the body stays the last child and
            // takes the fill.
            if (cards.Children.Count > 0)
            {
                DockPanel.SetDock(cards, Dock.Bottom);
                root.Children.Add(cards);
            }

            // Bottom padding drops to 0 when a footer follows, since the footer has its own
            // spacing.
            if (body.Children.Count > 0)
            {
                var scroll = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    // Scrolled area must never take keyboard focus, or it
                    // would swallow Return.
                    Focusable = false,
                };
                // Example: body with cards gives padding 17,16,17,0; body with no footer gives
                // 17,16,17,16.
                scroll.Content = new Border { Padding = new Thickness(17, 16, 17, cards.Children.Count > 0 ? 0 : 16), Child = body };
                root.Children.Add(scroll);
            }
            else
            {
                // The body must still define space above a lone footer.
                root.Children.Add(new Border { Height = 16 });
            }
        }

        /// <summary>
        /// Make a hand-built dialogue control keyboard-reachable: tab stop,
        /// its action registered so Return and Space resolve it.
        /// </summary>
        private void Focusable(Border b, VitResult result)
        {
            // Turns a Border into a tab stop, lists it in _actions so Return and Space resolve to
            // its result, and gives it a white glow instead of the default dashed focus rectangle.
            b.Focusable = true;
            b.FocusVisualStyle = null;
            KeyboardNavigation.SetIsTabStop(b, true);
            // Indexer assignment, so registering the same Border twice only replaces its result.
            _actions[b] = result;

            // The resting border brush is captured here so losing focus restores exactly what the
            // card or button had before.
            var rest = b.BorderBrush;
            var ring = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.White, ShadowDepth = 0, BlurRadius = 7, Opacity = 0.95,
            };
            b.GotKeyboardFocus += (_, __) => { b.Effect = ring; b.BorderBrush = VitTheme.Ink; };
            b.LostKeyboardFocus += (_, __) => { b.Effect = null; b.BorderBrush = rest; };

            // The announced label is the control's visible text.
            string label = (b.Child as TextBlock)?.Text
                ?? (b.Child as StackPanel)?.Children.OfType<TextBlock>().FirstOrDefault()?.Text
                ?? "";
            // The label comes from a direct TextBlock child (buttons) or from the first TextBlock
            // in a StackPanel child (a link card's title, arrow included); anything else gets an
            // empty name.
            System.Windows.Automation.AutomationProperties.SetName(b, label);
        }

        /// <summary>True when the text holds a Hebrew letter.</summary>
        private static bool HasHebrew(string t)
        {
            // U+0590 to U+05FF is the Hebrew Unicode block; null or empty text returns false.
            if (t != null) foreach (var c in t) if (c >= 0x0590 && c <= 0x05FF) return true;
            return false;
        }

        /// <summary>
        /// True when a primary or secondary label is set, and also when there are no link cards of
        /// either kind, so every dialog has at least one way to answer besides the ✕.
        /// </summary>
        private bool HasButtons => _primary != null || _secondary != null
            || (_links.Count == 0 && _primaryLinkTitle == null);

        /// <summary>A link card — title, the link, and what you get.</summary>
        private UIElement BuildLink(string title, string sub, VitResult result, bool clay = false)
        {
            // Carded rows with a hover fill; the clay card is the primary one.
            var rest = clay ? (_glassOn ? ClayGlass(false) : VitTheme.Clay) : (_glassOn ? GlassDark(56) : VitTheme.Panel2);
            // Hover and rest brushes are built once per card and swapped by the mouse handlers;
            // the clay card uses the clay palette, the others use dark or white glass.
            var hover = clay ? (_glassOn ? ClayGlass(true) : VitTheme.ClayHover) : (_glassOn ? GlassFill(28) : VitTheme.Field);
            var titleFg = clay ? VitTheme.OnClay : VitTheme.Ink;
            var subFg = clay ? VitTheme.OnClay : (_glassOn ? VitTheme.Ink : VitTheme.InkFaint);

            var inner = new StackPanel();
            // Plain cards get an arrow after the title that points left in right-to-left UI and
            // right otherwise; the clay card shows its title alone.
            inner.Children.Add(new TextBlock
            {
                Text = clay ? title : $"{title}  {(Garvavel.Core.I18n.L.IsRtl ? "\u2190" : "\u2192")}",
                FontSize = 15.5,
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = titleFg,
                TextWrapping = System.Windows.TextWrapping.Wrap,
            });
            if (!string.IsNullOrWhiteSpace(sub))
                inner.Children.Add(new TextBlock
                {
                    Text = sub,
                    FontSize = 12.5,
                    Foreground = subFg,
                    Opacity = clay ? 0.85 : 1d,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new Thickness(0, 2, 0, 0),
                });

            // The 9-dip bottom margin spaces stacked cards; the footer's own margin adds the gap
            // below the last one.
            var card = new Border
            {
                Background = rest,
                BorderBrush = clay ? (_glassOn ? ClayGlassBorder() : VitTheme.ClayPress)
                                   : (_glassOn ? GlassFill(36) : VitTheme.Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new Thickness(14, 11, 14, 11),
                Margin = new Thickness(0, 0, 0, 9),
                Child = inner,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // The hover fill is set directly on Background and put back on leave; keyboard focus
            // only changes the border and the glow.
            card.MouseEnter += (_, __) => card.Background = hover;
            card.MouseLeave += (_, __) => card.Background = rest;
            WindowDrag.SetNoDrag(card, true);
            // A click sets this card's result and closes the window, the same as Return or Space
            // on it when it is focused.
            card.MouseLeftButtonUp += (_, __) => { _result = result; _win?.Close(); };
            // Registered after the handlers are attached, so the captured resting border is the
            // card's final one.
            Focusable(card, result);
            return card;
        }

        /// <summary>
        /// The primary button is always built; the secondary comes after it only when a Secondary
        /// label was given.
        /// </summary>
        private UIElement BuildButtonRow()
        {
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };

            // Used when HasButtons is true only because there are no links and no label was set.
            string primaryText = _primary ?? "\u05e1\u05d2\u05d5\u05e8"; // "סגור"
            panel.Children.Add(MakeButton(primaryText, VitResult.Primary, true));

            if (_secondary != null)
                panel.Children.Add(MakeButton(_secondary, VitResult.Secondary, false));

            return panel;
        }

        /// <summary>
        /// Builds one rounded, hand-built button: primary buttons use the clay fill, secondary ones
        /// a faint glass or transparent fill with a line border.
        /// </summary>
        private UIElement MakeButton(string label, VitResult result, bool isPrimary)
        {
            var border = new Border
            {
                Background = isPrimary ? (_glassOn ? ClayGlass(false) : VitTheme.Clay) : (_glassOn ? GlassFill(10) : System.Windows.Media.Brushes.Transparent),
                BorderBrush = isPrimary ? (_glassOn ? ClayGlassBorder() : VitTheme.ClayPress) : (_glassOn ? GlassFill(56) : VitTheme.Line),
                BorderThickness = new Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new Thickness(24, 9, 24, 9),
                Margin = new Thickness(0, 0, 0, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Child = new TextBlock
                {
                    Text = label,
                    FontSize = 15,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Foreground = isPrimary ? VitTheme.OnClay : VitTheme.Ink,
                },
            };
            // The hover handlers pick the brush again on each event rather than keeping one, using
            // the same _glassOn choice made at build time.
            if (isPrimary)
            {
                border.MouseEnter += (_, __) => border.Background = _glassOn ? ClayGlass(true) : VitTheme.ClayHover;
                border.MouseLeave += (_, __) => border.Background = _glassOn ? ClayGlass(false) : VitTheme.Clay;
            }
            else
            {
                border.MouseEnter += (_, __) => border.Background = _glassOn ? GlassFill(26) : VitTheme.Panel2;
                border.MouseLeave += (_, __) => border.Background = _glassOn ? GlassFill(10) : System.Windows.Media.Brushes.Transparent;
            }
            // The secondary button is the second child of the horizontal row, so this margin sets
            // the 9-dip gap between it and the primary.
            if (result == VitResult.Secondary)
                border.Margin = new Thickness(9, 0, 0, 0);
            WindowDrag.SetNoDrag(border, true);
            // Mouse-up sets the result and closes, matching the keyboard path through _actions
            // that Focusable sets up next.
            border.MouseLeftButtonUp += (_, __) => { _result = result; _win?.Close(); };
            Focusable(border, result);
            return border;
        }
    }
}
