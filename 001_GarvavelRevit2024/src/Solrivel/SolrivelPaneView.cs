/*
 * Builds the WPF content of the Solrivel pane: a header strip holding the title, a Connect button
 * and an optional notice, above a region that either hosts the web view or shows a fallback panel
 * with a Retry button. The constructor resolves a palette and font, builds the controls, then
 * creates SolrivelWebHost over the web region and listens to its FallbackChanged event to swap the
 * two panels. Starting the web host waits for Loaded and is repeated when the pane becomes visible
 * again. Notices from an attached SolrivelHostNotices are marshalled onto the dispatcher, and
 * ApplyTheme repaints both the WPF controls and the web host from one SolrivelPalette.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using Garvavel.Core.I18n;
using Garvavel.Core.Solrivel;

namespace Garvavel.Revit2024.Solrivel
{
    /// <summary>
    /// The Solrivel WPF pane content. A Connect strip and a host-owned WebView2
    /// region fill the whole control, with a fallback panel shown in place of
    /// the web region when startup fails. MinWidth is pinned to 300. Theme and
    /// font are resolved by the host.
    /// </summary>
    internal sealed class SolrivelPaneView : UserControl
    {
        private readonly string _addinDir;
        /// <summary>
        /// Current notice source; AttachNotices replaces it and moves the Changed subscription
        /// along with it.
        /// </summary>
        private SolrivelHostNotices _notices;
        private readonly Button _connect;
        private readonly Button _retry;
        private readonly Border _strip = new Border();
        private readonly System.Windows.Controls.TextBlock _title = new System.Windows.Controls.TextBlock();
        private readonly System.Windows.Controls.TextBlock _notice = new System.Windows.Controls.TextBlock();
        private readonly Border _webArea = new Border();
        private readonly Border _fallbackPanel = new Border();
        private readonly System.Windows.Controls.TextBlock _fallbackTitle = new System.Windows.Controls.TextBlock();
        private readonly System.Windows.Controls.TextBlock _fallbackBody = new System.Windows.Controls.TextBlock();
        private readonly Grid _root = new Grid();
        private SolrivelPalette _palette;
        private FontFamily _font;
        /// <summary>
        /// Static one-shot flag: once it holds any non-null value, every later pane in the same
        /// process skips the font_missing log line.
        /// </summary>
        private static string _fontMissingLogged;

        public SolrivelWebHost Web { get; }
        /// <summary>
        /// Invoked by the Connect button with the owning window handle, or IntPtr.Zero when none is
        /// found; while it is null, clicks do nothing.
        /// </summary>
        public Action<IntPtr> ConnectAction { get; set; }

        public SolrivelPaneView(string addinDir, Func<Action<string>, ISolrivelBackend> backendFactory, string theme)
        {
            _addinDir = addinDir;
            // Palette and font are resolved before any control is built because ApplyPalette and
            // StyleButton read both fields.
            _palette = SolrivelPalette.For(theme);
            _font = LoadFont(addinDir);
            // Floor so the web UI doesn't collapse when the pane is dragged narrow.
            MinWidth = 300;

            // Connect is built as a secondary button and Retry as primary; ApplyPalette passes the
            // same flags to StyleButton, so padding and colours stay matched.
            _connect = FlatButton(L.T("solrivel.host.connect_link"), false);
            _retry = FlatButton(L.T("solrivel.host.retry"), true);
            _connect.Click += (s, e) => RunConnect();
            // Both handlers end in methods that catch exceptions and log them by type name, so a
            // failing action does not propagate out of the click.
            _retry.Click += async (s, e) => await RetryAsync();

            _title.Text = L.T("solrivel.host.pane_title");
            _title.FontWeight = FontWeights.Medium;
            _title.FontSize = 13;
            _title.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            _title.Margin = new System.Windows.Thickness(12, 0, 12, 0);

            // With right-to-left flow the wrap panel places its first child, the title, at the
            // right edge and Connect to its left, and moves Connect to a new row when the pane is
            // too narrow for both.
            System.Windows.Controls.WrapPanel strip = new System.Windows.Controls.WrapPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                FlowDirection = System.Windows.FlowDirection.RightToLeft,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            strip.Children.Add(_title);
            strip.Children.Add(_connect);

            _notice.FontSize = 12;
            _notice.TextWrapping = TextWrapping.Wrap;
            _notice.Margin = new System.Windows.Thickness(12, 0, 12, 6);
            _notice.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            // Starts collapsed; ShowNotice makes it visible only for non-empty text.
            _notice.Visibility = System.Windows.Visibility.Collapsed;

            System.Windows.Controls.StackPanel stripStack = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical
            };
            stripStack.Children.Add(strip);
            stripStack.Children.Add(_notice);

            _strip.Child = stripStack;
            _strip.MinHeight = 32;
            _strip.BorderThickness = new System.Windows.Thickness(0, 0, 0, 1);
            _strip.FlowDirection = System.Windows.FlowDirection.RightToLeft;

            // Fallback panel: title bold 15 / body 13.
            _fallbackTitle.FontWeight = FontWeights.Bold;
            _fallbackTitle.FontSize = 15;
            _fallbackTitle.TextWrapping = TextWrapping.Wrap;
            _fallbackBody.FontSize = 13;
            _fallbackBody.TextWrapping = TextWrapping.Wrap;
            _fallbackBody.Margin = new System.Windows.Thickness(0, 8, 0, 16);

            // MaxWidth keeps the fallback text in a column of at most 420 on wide panes, while
            // Stretch lets it shrink with the pane down to its minimum width.
            System.Windows.Controls.StackPanel fbStack = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(16),
                MaxWidth = 420,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
                VerticalAlignment = System.Windows.VerticalAlignment.Top
            };
            fbStack.Children.Add(_fallbackTitle);
            fbStack.Children.Add(_fallbackBody);
            // Retry sits in the fallback panel.
            _retry.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            fbStack.Children.Add(_retry);
            _fallbackPanel.Child = fbStack;
            _fallbackPanel.FlowDirection = System.Windows.FlowDirection.RightToLeft;
            // Stays hidden until ShowFallback receives a kind that has an entry in FallbackKeys.
            _fallbackPanel.Visibility = System.Windows.Visibility.Collapsed;

            // Full-width composition: thin Connect strip, then the
            // host-owned WebView2 region filling all remaining height.
            _root.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
            _root.RowDefinitions.Add(new RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            System.Windows.Controls.Grid.SetRow(_strip, 0);
            // The web region and the fallback panel share one grid cell and overlap; ShowFallback
            // keeps exactly one of them visible.
            System.Windows.Controls.Grid main = new System.Windows.Controls.Grid();
            main.Children.Add(_webArea);
            main.Children.Add(_fallbackPanel);
            System.Windows.Controls.Grid.SetRow(main, 1);
            _root.Children.Add(_strip);
            _root.Children.Add(main);
            Content = _root;

            // Runs before SolrivelWebHost is created, so the pane already shows the palette's
            // paper colour while the web region is still empty.
            ApplyPalette();

            // The host is given the empty web region to fill, plus the backend factory and current
            // palette; Web is get-only, so this host stays for the life of the view.
            Web = new SolrivelWebHost(_webArea, addinDir, backendFactory, _palette);
            Web.FallbackChanged += ShowFallback;

            // Load gated on real visibility.
            Loaded += (s, e) => Web.EnsureStarted();
            // Together with the Loaded handler, EnsureStarted can run many times: once on load and
            // again each time the pane turns visible after loading; turning hidden calls nothing.
            IsVisibleChanged += (s, e) =>
            {
                if (IsVisible && IsLoaded)
                {
                    Web.EnsureStarted();
                }
            };
        }

        /// <summary>
        /// Unsubscribes from the previous source first, so re-attaching never leaves two handlers.
        /// Null detaches but leaves the last shown notice in place; otherwise the current text is
        /// shown at once instead of waiting for the next Changed.
        /// </summary>
        public void AttachNotices(SolrivelHostNotices notices)
        {
            if (_notices != null)
            {
                _notices.Changed -= OnNoticesChanged;
            }
            _notices = notices;
            if (notices == null)
            {
                return;
            }
            notices.Changed += OnNoticesChanged;
            ShowNotice(notices.Text);
        }

        private void OnNoticesChanged()
        {
            // Copies the field to a local so the null check and the Text read use the same
            // instance.
            SolrivelHostNotices n = _notices;
            if (n == null)
            {
                return;
            }
            // Text is read on the raising thread; only the control update is posted,
            // asynchronously, to the dispatcher, since WPF controls may be touched only from their
            // own thread.
            string text = n.Text;
            if (Dispatcher.CheckAccess())
            {
                ShowNotice(text);
            }
            else
            {
                Dispatcher.BeginInvoke(new Action(() => ShowNotice(text)));
            }
        }

        private void ShowNotice(string text)
        {
            // Null becomes an empty string, and null or empty text collapses the row so the strip
            // shrinks back to its title line.
            _notice.Text = text == null ? "" : text;
            _notice.Visibility = string.IsNullOrEmpty(text)
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Looks for a Solrivel/Fonts folder under the add-in directory and, if it exists, builds a
        /// family named Heebo from the fonts there; a missing folder or any exception falls back to
        /// Segoe UI.
        /// </summary>
        private FontFamily LoadFont(string addinDir)
        {
            try
            {
                string dir = Path.Combine(addinDir, "Solrivel", "Fonts");
                if (Directory.Exists(dir))
                {
                    // The trailing separator makes the Uri a folder base, so ./#Heebo resolves
                    // relative to that folder.
                    return new FontFamily(new Uri(dir + Path.DirectorySeparatorChar), "./#Heebo");
                }
            }
            catch (Exception)
            {
            }
            if (_fontMissingLogged == null)
            {
                _fontMissingLogged = "x";
                SolrivelHostLog.Write("font_missing");
            }
            return new FontFamily("Segoe UI");
        }

        /// <summary>
        /// Repaints the WPF controls first, then passes the same palette instance to the web host
        /// so both sides use identical colours.
        /// </summary>
        public void ApplyTheme(string theme)
        {
            _palette = SolrivelPalette.For(theme);
            ApplyPalette();
            Web.ApplyTheme(_palette);
        }

        /// <summary>
        /// Each palette brush property returns a new frozen brush per read, so these assignments do
        /// not share brush instances.
        /// </summary>
        private void ApplyPalette()
        {
            Background = _palette.PaperBrush;
            _root.Background = _palette.PaperBrush;
            _strip.Background = _palette.PaperBrush;
            _strip.BorderBrush = _palette.RuleBrush;
            _webArea.Background = _palette.PaperBrush;
            _fallbackPanel.Background = _palette.PaperBrush;

            FontFamily = _font;
            Foreground = _palette.InkBrush;
            _title.Foreground = _palette.InkBrush;
            _notice.Foreground = _palette.InkBrush;
            _fallbackTitle.Foreground = _palette.InkBrush;
            _fallbackBody.Foreground = _palette.InkBrush;

            StyleButton(_connect, false);
            StyleButton(_retry, true);
        }

        /// <summary>
        /// Sets only properties the FlatButton template binds or inherits, so a theme change
        /// restyles an existing button without rebuilding its template.
        /// </summary>
        private void StyleButton(Button b, bool primary)
        {
            b.FontFamily = _font;
            b.FontSize = 13;
            b.Foreground = primary ? _palette.OnClayBrush : _palette.InkBrush;
            b.Background = primary ? _palette.ClayBrush : _palette.PaperBrush;
            b.BorderBrush = primary ? _palette.ClayBrush : _palette.RuleBrush;
        }

        /// <summary>
        /// Builds a minimal template: a Border bound to the button's Background and BorderBrush
        /// around a centred ContentPresenter. With no triggers, the button keeps one look on hover
        /// and press. Primary buttons get 16/6 padding, others 8/4.
        /// </summary>
        private static Button FlatButton(string text, bool primary)
        {
            ControlTemplate template = new ControlTemplate(typeof(Button));
            System.Windows.FrameworkElementFactory border = new System.Windows.FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new System.Windows.Thickness(0));
            border.SetValue(Border.PaddingProperty, primary
                ? new System.Windows.Thickness(16, 6, 16, 6)
                : new System.Windows.Thickness(8, 4, 8, 4));
            System.Windows.FrameworkElementFactory cp = new System.Windows.FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Center);
            border.AppendChild(cp);
            template.VisualTree = border;

            return new Button
            {
                Content = text,
                Template = template,
                Cursor = Cursors.Hand,
                Focusable = true,
                Margin = new System.Windows.Thickness(0, 2, 8, 2)
            };
        }

        private void RunConnect()
        {
            // The owner handle comes from the WPF window that contains the pane; if there is none,
            // or the lookup throws, IntPtr.Zero is passed on.
            IntPtr owner = IntPtr.Zero;
            try
            {
                Window w = Window.GetWindow(this);
                if (w != null)
                {
                    owner = new WindowInteropHelper(w).Handle;
                }
            }
            catch (Exception)
            {
            }
            try
            {
                if (ConnectAction != null)
                {
                    ConnectAction(owner);
                }
            }
            catch (Exception ex)
            {
                // Only the exception's type name is logged, under start_failed.
                SolrivelHostLog.Write("start_failed", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Wraps the web host's retry so a failure is logged instead of escaping the async click
        /// handler.
        /// </summary>
        private async Task RetryAsync()
        {
            try
            {
                await Web.RetryAsync();
            }
            catch (Exception ex)
            {
                SolrivelHostLog.Write("start_failed", ex.GetType().Name);
            }
        }

        // Host i18n keys (title, body) for each fallback kind.
        internal static readonly IReadOnlyDictionary<SolrivelFallback, string[]> FallbackKeys =
            new Dictionary<SolrivelFallback, string[]>
            {
                { SolrivelFallback.RuntimeMissing, new[] { "solrivel.host.fallback.runtime.title", "solrivel.host.fallback.runtime.body" } },
                { SolrivelFallback.FilesMissing, new[] { "solrivel.host.fallback.files.title", "solrivel.host.fallback.files.body" } },
                { SolrivelFallback.ControllerFailed, new[] { "solrivel.host.fallback.controller.title", "solrivel.host.fallback.controller.body" } },
                { SolrivelFallback.StartFailed, new[] { "solrivel.host.fallback.start.title", "solrivel.host.fallback.start.body" } }
            };

        private void ShowFallback(SolrivelFallback kind)
        {
            string[] keys;
            // None, or any kind without an entry in FallbackKeys, restores the web region; a known
            // kind fills title and body from keys[0] and keys[1] and hides the web region.
            if (kind == SolrivelFallback.None || !FallbackKeys.TryGetValue(kind, out keys))
            {
                _fallbackPanel.Visibility = System.Windows.Visibility.Collapsed;
                _webArea.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            _fallbackTitle.Text = L.T(keys[0]);
            _fallbackBody.Text = L.T(keys[1]);
            _fallbackPanel.Visibility = System.Windows.Visibility.Visible;
            _webArea.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Read-only views of the current UI state.
        /// </summary>
        public bool FallbackVisible => _fallbackPanel.Visibility == System.Windows.Visibility.Visible;
        public string FallbackTitleText => _fallbackTitle.Text;
        public string FallbackBodyText => _fallbackBody.Text;
        /// <summary>
        /// True when the button is actually on screen, or when the fallback panel is marked visible
        /// and the button is neither hidden nor collapsed, which also covers a pane not yet
        /// displayed.
        /// </summary>
        public bool RetryButtonVisible => _retry.IsVisible || (FallbackVisible && _retry.Visibility == System.Windows.Visibility.Visible);
        /// <summary>
        /// Requires both that the region is visible and that something has been placed in it.
        /// </summary>
        public bool WebControlVisible => _webArea.Visibility == System.Windows.Visibility.Visible && _webArea.Child != null;
        public string StripTitleText => _title.Text;
        /// <summary>
        /// Returns empty while the notice row is collapsed.
        /// </summary>
        public string NoticeText => _notice.Visibility == System.Windows.Visibility.Visible
            ? _notice.Text : "";
        public SolrivelPalette Palette => _palette;

        /// <summary>
        /// Raises the Click routed event directly, running the same RetryAsync handler as a user
        /// click whatever the panel's visibility.
        /// </summary>
        public void ClickRetry()
        {
            _retry.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        }
    }

    /// <summary>
    /// Immutable colour set for one theme: paper background, ink text, the clay accent and a rule
    /// colour derived from paper and ink. Two instances exist, Light and DarkTheme, and For picks
    /// between them.
    /// </summary>
    internal sealed class SolrivelPalette
    {
        public readonly bool Dark;
        public readonly System.Windows.Media.Color Paper;
        public readonly System.Windows.Media.Color Ink;
        public readonly System.Windows.Media.Color Clay;
        public readonly System.Windows.Media.Color Rule;

        private SolrivelPalette(bool dark, System.Windows.Media.Color paper, System.Windows.Media.Color ink,
            System.Windows.Media.Color clay, System.Windows.Media.Color rule)
        {
            Dark = dark;
            Paper = paper;
            Ink = ink;
            Clay = clay;
            Rule = rule;
        }

        private static System.Windows.Media.Color Rgb(int rgb) => System.Windows.Media.Color.FromRgb(
            SolrivelColors.R(rgb), SolrivelColors.G(rgb), SolrivelColors.B(rgb));

        /// <summary>
        /// Clay is the same constant for both themes; only paper, ink and the derived rule differ.
        /// </summary>
        private static SolrivelPalette Make(bool dark, System.Windows.Media.Color paper, System.Windows.Media.Color ink)
        {
            System.Windows.Media.Color rule = System.Windows.Media.Color.FromRgb(
                Mix(paper.R, ink.R), Mix(paper.G, ink.G), Mix(paper.B, ink.B));
            return new SolrivelPalette(dark, paper, ink, Rgb(0xD97757), rule);
        }

        /// <summary>
        /// Weighted blend of 80% paper channel and 20% ink channel, rounded. Light red channel:
        /// 242*0.8 + 28*0.2 = 199.2, giving 199; dark: 78*0.8 + 242*0.2 = 110.8, giving 111. As an
        /// average of two bytes, the result stays within 0 to 255.
        /// </summary>
        private static byte Mix(byte under, byte over)
        {
            return (byte)Math.Round(under * 0.8 + over * 0.2);
        }

        public static readonly SolrivelPalette Light = Make(false,
            System.Windows.Media.Color.FromRgb(0xF2, 0xEE, 0xE4),
            System.Windows.Media.Color.FromRgb(0x1C, 0x1B, 0x18));

        // Dark theme: grey paper with warm ink.
        public static readonly SolrivelPalette DarkTheme = Make(true,
            System.Windows.Media.Color.FromRgb(0x4E, 0x4E, 0x50),
            System.Windows.Media.Color.FromRgb(0xF2, 0xEE, 0xE4));

        /// <summary>
        /// Every read allocates a fresh brush and freezes it, which makes it immutable and usable
        /// from any thread.
        /// </summary>
        public System.Windows.Media.SolidColorBrush PaperBrush => Frozen(Paper);
        public System.Windows.Media.SolidColorBrush InkBrush => Frozen(Ink);
        public System.Windows.Media.SolidColorBrush ClayBrush => Frozen(Clay);
        public System.Windows.Media.SolidColorBrush RuleBrush => Frozen(Rule);
        public System.Windows.Media.Color OnClay => Rgb(0x2A1712);
        public System.Windows.Media.SolidColorBrush OnClayBrush => Frozen(OnClay);

        private static System.Windows.Media.SolidColorBrush Frozen(System.Windows.Media.Color c)
        {
            System.Windows.Media.SolidColorBrush b = new System.Windows.Media.SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// The same paper colour as a fully opaque System.Drawing.Color, for code that paints with
        /// GDI+ rather than WPF.
        /// </summary>
        public System.Drawing.Color PaperDrawing =>
            System.Drawing.Color.FromArgb(255, Paper.R, Paper.G, Paper.B);

        /// <summary>
        /// Case-sensitive: only the exact string dark selects DarkTheme; null, empty or any other
        /// value gives Light.
        /// </summary>
        public static SolrivelPalette For(string theme) => theme == "dark" ? DarkTheme : Light;
    }
}
