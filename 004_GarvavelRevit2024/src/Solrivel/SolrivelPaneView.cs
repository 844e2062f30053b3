/*
 * Builds the pane's visual tree in code, applies one palette to every native element, and hands
 * the lower area to a web host that reports failures through FallbackChanged. The layout and
 * palette must be finished before the web host exists, because the host receives the web-area
 * border and the current palette. Starting waits until the control is loaded or becomes visible
 * again. Theme changes and notice updates restyle or rewrite the native parts in place. The
 * read-only properties near the end expose what is currently shown so it can be checked from
 * outside.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Garvavel.Revit2024.Solrivel;

// Dockable Solrivel pane content: a native WPF strip (title, Connect control
// and a notice line) above the web area. A native fallback panel covers
// the web area with the matching localized title, body, and Retry control.
internal sealed class SolrivelPaneView : UserControl
{
    /// <summary>
    /// Each failure kind maps to two localization keys, title first and body second. ShowFallback
    /// reads them by those positions, and it treats a kind missing from this map like None.
    /// </summary>
    internal static readonly IReadOnlyDictionary<SolrivelFallback, string[]> FallbackKeys =
        new Dictionary<SolrivelFallback, string[]>
        {
            [SolrivelFallback.RuntimeMissing] =
                ["solrivel.host.fallback.runtime.title", "solrivel.host.fallback.runtime.body"],
            [SolrivelFallback.FilesMissing] =
                ["solrivel.host.fallback.files.title", "solrivel.host.fallback.files.body"],
            [SolrivelFallback.ControllerFailed] =
                ["solrivel.host.fallback.controller.title", "solrivel.host.fallback.controller.body"],
            [SolrivelFallback.StartFailed] =
                ["solrivel.host.fallback.start.title", "solrivel.host.fallback.start.body"],
        };

    private readonly string _addinDir;
    private SolrivelHostNotices? _notices;
    private readonly Border _strip = new();
    private readonly TextBlock _title = new();
    private readonly TextBlock _notice = new();
    private readonly Button _connect;
    private readonly Button _retry;
    private readonly Border _webArea = new();
    private readonly Border _fallbackPanel = new();
    private readonly TextBlock _fallbackTitle = new();
    private readonly TextBlock _fallbackBody = new();
    private readonly Grid _root = new();

    private SolrivelPalette _palette;
    private FontFamily? _font;
    /// <summary>
    /// This field is static, so the missing-font line is written at most once across all panes. Any
    /// non-null value marks it as done.
    /// </summary>
    private static string? _fontMissingLogged;

    public SolrivelPaneView(string addinDir, Func<Action<string>, ISolrivelBackend> backendFactory, string theme)
    {
        _addinDir = addinDir;
        _palette = SolrivelPalette.For(theme);
        // The font is loaded before the buttons are built because ApplyPalette, called later,
        // assigns this family to the control and to both buttons.
        _font = LoadFont(addinDir);
        MinWidth = 300;

        _connect = FlatButton(Garvavel.Core.I18n.L.T("solrivel.host.connect_link"), primary: false);
        _retry = FlatButton(Garvavel.Core.I18n.L.T("solrivel.host.retry"), primary: true);
        _connect.Click += (s, e) => RunConnect();
        // The handler is async void. RetryAsync catches its own exceptions, so none escape to the
        // dispatcher.
        _retry.Click += async (s, e) => await RetryAsync();

        _title.Text = Garvavel.Core.I18n.L.T("solrivel.host.pane_title");
        _title.FontWeight = FontWeights.Medium;
        _title.FontSize = 13;
        _title.VerticalAlignment = VerticalAlignment.Center;
        _title.Margin = new Thickness(12, 0, 12, 0);

        WrapPanel row = new() { Orientation = Orientation.Horizontal };
        // Right-to-left flow puts the first child, the title, at the right edge, with the Connect
        // button to its left.
        row.FlowDirection = FlowDirection.RightToLeft;
        row.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(_title);
        row.Children.Add(_connect);

        _notice.FontSize = 12;
        _notice.TextWrapping = TextWrapping.Wrap;
        _notice.Margin = new Thickness(12, 0, 12, 6);
        _notice.FlowDirection = FlowDirection.RightToLeft;
        // The notice line stays collapsed until a notice with text arrives, so an empty notice
        // takes no height.
        _notice.Visibility = Visibility.Collapsed;

        StackPanel strip = new() { Orientation = Orientation.Vertical };
        strip.Children.Add(row);
        strip.Children.Add(_notice);

        _strip.Child = strip;
        _strip.MinHeight = 32;
        // A one-pixel bottom border, colored with the rule brush in ApplyPalette, separates the
        // strip from the web area.
        _strip.BorderThickness = new Thickness(0, 0, 0, 1);
        _strip.FlowDirection = FlowDirection.RightToLeft;

        _fallbackTitle.FontWeight = FontWeights.Bold;
        _fallbackTitle.FontSize = 15;
        _fallbackTitle.TextWrapping = TextWrapping.Wrap;
        _fallbackBody.FontSize = 13;
        _fallbackBody.TextWrapping = TextWrapping.Wrap;
        _fallbackBody.Margin = new Thickness(0, 8, 0, 16);
        StackPanel fbPanel = new() { Margin = new Thickness(16), MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };
        fbPanel.Children.Add(_fallbackTitle);
        fbPanel.Children.Add(_fallbackBody);
        // Under the panel's right-to-left flow, WPF mirrors alignment, so Left places the button
        // on the visual right, at the start edge.
        _retry.HorizontalAlignment = HorizontalAlignment.Left;
        fbPanel.Children.Add(_retry);
        _fallbackPanel.Child = fbPanel;
        _fallbackPanel.FlowDirection = FlowDirection.RightToLeft;
        _fallbackPanel.Visibility = Visibility.Collapsed;

        _root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The Auto row lets the strip grow when the notice wraps. The star row gives all remaining
        // height to the web area.
        _root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_strip, 0);
        Grid web = new();
        web.Children.Add(_webArea);
        // Both borders share one grid cell. The fallback panel is added second, so it draws on
        // top, and ShowFallback also collapses the web area while the panel shows.
        web.Children.Add(_fallbackPanel);
        Grid.SetRow(web, 1);
        _root.Children.Add(_strip);
        _root.Children.Add(web);

        Content = _root;
        // ApplyPalette must run before the web host is created, since it sets every brush and the
        // font that the native parts use.
        ApplyPalette();

        Web = new SolrivelWebHost(_webArea, addinDir, backendFactory, _palette);
        Web.FallbackChanged += ShowFallback;

        // Start is tried on first load and again whenever an already loaded pane becomes visible.
        // The IsLoaded check keeps visibility changes that happen before load from starting it
        // early.
        Loaded += (s, e) => Web.EnsureStarted();
        IsVisibleChanged += (s, e) =>
        {
            if (IsVisible && IsLoaded) Web.EnsureStarted();
        };
    }

    public SolrivelWebHost Web { get; }

    /// <summary>
    /// Unsubscribing from the previous source first means only one notices object drives the line
    /// at a time. Passing null just detaches and leaves the last text on screen.
    /// </summary>
    public void AttachNotices(SolrivelHostNotices notices)
    {
        if (_notices != null)
        {
            _notices.Changed -= OnNoticesChanged;
        }
        _notices = notices;
        if (notices == null) return;
        notices.Changed += OnNoticesChanged;
        // Shows the current text right away instead of waiting for the next Changed.
        ShowNotice(notices.Text);
    }

    private void OnNoticesChanged()
    {
        // A local copy keeps a concurrent AttachNotices from swapping the source partway through
        // this call.
        SolrivelHostNotices? source = _notices;
        if (source == null) return;
        string text = source.Text;
        // Changed may fire on another thread, and the TextBlock can only be touched on the UI
        // thread, so calls from other threads are queued there. The text read above is what the
        // queued call shows.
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
        // Null is shown as empty text and collapses the line.
        _notice.Text = text ?? "";
        _notice.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    // Heebo is loaded from <addin>/Solrivel/Fonts/. A missing or unreachable
    // Fonts directory falls back to Segoe UI and is logged once.
    private FontFamily LoadFont(string addinDir)
    {
        try
        {
            string fontsDir = Path.Combine(addinDir, "Solrivel", "Fonts");
            if (Directory.Exists(fontsDir))
            {
                // The directory URI needs a trailing separator so the relative "./#Heebo" resolves
                // to fonts inside that folder, not its parent.
                return new FontFamily(new Uri(fontsDir + Path.DirectorySeparatorChar), "./#Heebo");
            }
        }
        catch (Exception)
        {
            // path errors fall through to the system fallback below
        }
        if (_fontMissingLogged == null)
        {
            _fontMissingLogged = "x";
            SolrivelHostLog.Write("font_missing");
        }
        return new FontFamily("Segoe UI");
    }

    // Theme handover from the host: "dark" -> Dark; any other value -> Light.
    public void ApplyTheme(string theme)
    {
        _palette = SolrivelPalette.For(theme);
        // Native brushes are updated before the web host receives the new palette.
        ApplyPalette();
        Web.ApplyTheme(_palette);
    }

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
        StyleButton(_connect, primary: false);
        StyleButton(_retry, primary: true);
    }

    private void StyleButton(Button b, bool primary)
    {
        b.FontFamily = _font;
        b.FontSize = 13;
        // Primary buttons are clay with on-clay text and a clay border. Others are paper with ink
        // text and a rule-colored border.
        b.Foreground = primary ? _palette.OnClayBrush : _palette.InkBrush;
        b.Background = primary ? _palette.ClayBrush : _palette.PaperBrush;
        b.BorderBrush = primary ? _palette.ClayBrush : _palette.RuleBrush;
    }

    // Flat button with no native chrome: the template is a single Border
    // bound to the button's Background and BorderBrush around a centered
    // ContentPresenter; primary buttons get more padding.
    private static Button FlatButton(string text, bool primary)
    {
        ControlTemplate template = new(typeof(Button));
        FrameworkElementFactory border = new(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(primary ? 0 : 0));
        // Primary padding is 16 horizontal and 6 vertical; the other buttons get 8 and 4.
        border.SetValue(Border.PaddingProperty, new Thickness(primary ? 16 : 8, primary ? 6 : 4, primary ? 16 : 8, primary ? 6 : 4));
        FrameworkElementFactory content = new(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        Button b = new() { Content = text, Template = template };
        b.Cursor = Cursors.Hand;
        b.Focusable = true;
        // The right margin of 8 spaces the buttons apart in the row.
        b.Margin = new Thickness(0, 2, 8, 2);
        return b;
    }

    private void RunConnect()
    {
        // The owner stays zero when the control has no hosting window or its handle can't be read,
        // and the action then receives IntPtr.Zero.
        IntPtr owner = IntPtr.Zero;
        try
        {
            Window? win = Window.GetWindow(this);
            if (win != null) owner = new WindowInteropHelper(win).Handle;
        }
        catch (Exception)
        {
            // no owner handle: start without one
        }
        try
        {
            // With no ConnectAction set, a click does nothing. A failure thrown by the action is
            // logged under start_failed with only the exception type name.
            ConnectAction?.Invoke(owner);
        }
        catch (Exception ex)
        {
            SolrivelHostLog.Write("start_failed", ex.GetType().Name);
        }
    }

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

    public Action<IntPtr>? ConnectAction { get; set; }

    private void ShowFallback(SolrivelFallback kind)
    {
        // None, and any kind not found in FallbackKeys, hides the panel and restores the web area.
        if (kind == SolrivelFallback.None || !FallbackKeys.TryGetValue(kind, out string[]? keys))
        {
            _fallbackPanel.Visibility = Visibility.Collapsed;
            _webArea.Visibility = Visibility.Visible;
            return;
        }
        _fallbackTitle.Text = Garvavel.Core.I18n.L.T(keys[0]);
        _fallbackBody.Text = Garvavel.Core.I18n.L.T(keys[1]);
        _fallbackPanel.Visibility = Visibility.Visible;
        _webArea.Visibility = Visibility.Collapsed;
    }

    public bool FallbackVisible => _fallbackPanel.Visibility == Visibility.Visible;
    public string FallbackTitleText => _fallbackTitle.Text;
    public string FallbackBodyText => _fallbackBody.Text;

    /// <summary>
    /// IsVisible stays false until the button is rendered in a shown tree. The second test
    /// therefore also counts Retry as visible when the fallback panel is set visible and the button
    /// itself isn't collapsed.
    /// </summary>
    public bool RetryButtonVisible =>
        _retry.IsVisible || (FallbackVisible && _retry.Visibility == Visibility.Visible);
    public bool WebControlVisible =>
        _webArea.Visibility == Visibility.Visible && _webArea.Child != null;
    public string StripTitleText => _title.Text;
    /// <summary>
    /// Reads empty whenever the notice line is collapsed.
    /// </summary>
    public string NoticeText => _notice.Visibility == Visibility.Visible ? _notice.Text : "";
    public SolrivelPalette Palette => _palette;

    // Raises the native Retry button's Click event, the same path a user click takes.
    public void ClickRetry()
    {
        _retry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
}
