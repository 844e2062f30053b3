using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.UI;

/// <summary>
/// Modeless "waiting for you to sign in in the browser" window that the sign-in controller
/// keeps open while the browser flow runs. Cancel, or closing the window, calls the controller's
/// cancel action; the controller closes the window itself when the flow ends. When the browser
/// could not be started, <see cref="ShowUrl"/> shows the sign-in address to open by hand.
/// </summary>
internal sealed class SignInWaitWindow : Window
{
    private readonly TextBlock _link = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed, FlowDirection = FlowDirection.LeftToRight };
    private Action? _onCancel;

    public SignInWaitWindow(IntPtr owner, Action onCancel)
    {
        _onCancel = onCancel;
        Title = "Garvavel — " + L.T("license.signin.cta");
        Width = 420;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = owner != IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        VitWindowStyle.Configure(this, owner);

        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(new TextBlock { Text = L.T("license.signin.cta"), FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = VitWindowStyle.Ink, Margin = new Thickness(0, 0, 0, 8) });
        panel.Children.Add(new TextBlock { Text = L.T("license.signin.waiting"), FontSize = 13, Foreground = VitWindowStyle.Ink2, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4, Margin = new Thickness(0, 14, 0, 0) });
        panel.Children.Add(_link);

        var cancel = VitWindowStyle.StyleSecondary(new Button { Content = L.T("license.signin.cancel"), Padding = new Thickness(20, 6, 20, 6), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left });
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        panel.Children.Add(cancel);

        VitWindowStyle.SetWindowContent(this, panel);
        // Every way of closing the window cancels the flow; a flow that already ended ignores it.
        Closed += (_, _) =>
        {
            Action? cancelFlow = _onCancel;
            _onCancel = null;
            cancelFlow?.Invoke();
        };
    }

    /// <summary>Shows the sign-in address as a link, for when the default browser did not open.</summary>
    public void ShowUrl(string url)
    {
        var link = new Hyperlink(new Run(url));
        link.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Garvavel.Core.State.GarvavelLog.Write("revit_signin_link_failed", ex.GetType().Name); }
        };
        _link.Inlines.Clear();
        _link.Inlines.Add(link);
        _link.Visibility = Visibility.Visible;
    }
}
