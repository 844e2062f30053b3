using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Garvavel.Core.I18n;
using Garvavel.Core.Ui;

namespace Garvavel.Revit2024.UI;

/// <summary>
/// The small modeless panel shown while layers are picked: the prompt, one row per picked
/// layer with a remove button, and an Edit button. It never takes the focus, so Revit's
/// PickObject keeps running underneath. Remove raises <see cref="Removed"/> with the row's key;
/// Edit raises <see cref="EndRequested"/>. Closing it by hand ends the pick like Esc.
/// </summary>
internal sealed class LayerPickPanel
{
    /// <summary>A row was removed; the argument is the key it was added with.</summary>
    public event Action<long>? Removed;

    /// <summary>The member asked to finish picking and edit.</summary>
    public event Action? EndRequested;

    private readonly IntPtr _owner;
    private readonly Window _win;
    private readonly StackPanel _rows = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
    private readonly Dictionary<long, UIElement> _byKey = new Dictionary<long, UIElement>();
    private bool _closingByCode;

    public LayerPickPanel(IntPtr owner)
    {
        _owner = owner;
        _win = new Window
        {
            Title = "Garvavel — " + L.T("layer.title.short"),
            Width = 300,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            ShowActivated = false,
            Focusable = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            FontSize = 13,
        };
        VitWindowStyle.Configure(_win, owner);

        var panel = new StackPanel { Margin = new Thickness(16, 10, 16, 14) };
        panel.Children.Add(new TextBlock { Text = L.T("layer.pick.panel.prompt"), FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = VitWindowStyle.Ink, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = L.T("layer.pick.panel.hint"), FontSize = 11.5, Foreground = VitWindowStyle.Ink3, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
        panel.Children.Add(_rows);
        var edit = VitWindowStyle.StylePrimary(new Button { Content = L.T("layer.pick.panel.edit"), Padding = new Thickness(18, 5, 18, 5), Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Focusable = false });
        edit.Click += (_, _) => EndRequested?.Invoke();
        panel.Children.Add(edit);
        VitWindowStyle.SetWindowContent(_win, panel);

        // A close from the window itself (its close button) cancels the pick.
        _win.Closing += (_, _) =>
        {
            if (!_closingByCode) PickKeyHook.SendEscape(_owner);
        };
        // Starts near the top-left of the owner's work area until the first pick moves it.
        var work = SystemParameters.WorkArea;
        _win.Left = work.Left + 40;
        _win.Top = work.Top + 120;
    }

    public void Show() => _win.Show();

    /// <summary>Adds one picked layer; <paramref name="key"/> comes back through <see cref="Removed"/>.</summary>
    public void AddRow(long key, string layerName)
    {
        if (_byKey.ContainsKey(key)) return;
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2), LastChildFill = true };
        var remove = new Button
        {
            Content = "\u2715", Width = 22, Height = 22, Padding = new Thickness(0), Focusable = false,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = VitWindowStyle.Ink3,
            ToolTip = L.T("layer.pick.panel.remove"), Cursor = System.Windows.Input.Cursors.Hand,
        };
        WindowDrag.SetNoDrag(remove, true);
        remove.Click += (_, _) =>
        {
            _rows.Children.Remove(row);
            _byKey.Remove(key);
            Removed?.Invoke(key);
        };
        DockPanel.SetDock(remove, Dock.Left);
        row.Children.Add(remove);
        row.Children.Add(new TextBlock { Text = Bidi.Ltr(layerName), Foreground = VitWindowStyle.Ink, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(6, 0, 0, 0) });
        _rows.Children.Add(row);
        _byKey[key] = row;
    }

    /// <summary>Moves the panel just below-right of the mouse, kept inside that monitor's work area.</summary>
    public void MoveNearCursor()
    {
        try
        {
            if (!GetCursorPos(out POINT p)) return;
            IntPtr mon = MonitorFromPoint(p, MonitorDefaultToNearest);
            var mi = new MONITORINFO { cbSize = Marshal.SizeOf(typeof(MONITORINFO)) };
            if (mon == IntPtr.Zero || !GetMonitorInfo(mon, ref mi)) return;
            double s = VisualTreeHelper.GetDpi(_win).DpiScaleX;
            if (s <= 0) s = 1;
            int w = (int)Math.Round(_win.ActualWidth * s), h = (int)Math.Round(_win.ActualHeight * s);
            int offset = (int)Math.Round(24 * s);
            GlassPlacement.ClampToWorkArea(p.X + offset, p.Y + offset, w, h,
                mi.rcWork.Left, mi.rcWork.Top, mi.rcWork.Right, mi.rcWork.Bottom, out int left, out int top);
            _win.Left = left / s;
            _win.Top = top / s;
        }
        catch (Exception ex) { Garvavel.Core.State.GarvavelLog.Exception("layeredit.panel.move", ex); }
    }

    public void Close()
    {
        _closingByCode = true;
        try { _win.Close(); } catch { /* already closed */ }
    }

    private const int MonitorDefaultToNearest = 2;
    [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] private struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public uint dwFlags; }
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromPoint(POINT pt, int flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(IntPtr monitor, ref MONITORINFO info);
}
