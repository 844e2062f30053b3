/*
 * Shows scanned links in a modal check-list and returns the ones the user keeps. Show builds one
 * row per LinkPickItem through BuildRow and keeps the row checkboxes in a list in the same order
 * as the items, so both can be matched by index. Checkbox states are copied back into the items'
 * IsSelected only when the action button is pressed. Cancel, Escape or closing the window leaves
 * the items untouched and returns null.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Garvavel.Core.Dwg;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.UI;

/// <summary>
/// Row model for the Fix / Restore picker: one scanned link, whether it was fixed before,
/// and whether the user keeps it selected.
/// </summary>
public sealed class LinkPickItem
{
    /// <summary>
    /// Rows start selected. LinkSelectionBuilder.BuildFixItems overrides this with an initializer
    /// so links that are already fixed start unchecked.
    /// </summary>
    public LinkPickItem(DwgScanResult scan, bool wasFixedBefore)
    {
        Scan = scan;
        WasFixedBefore = wasFixedBefore;
        IsSelected = true;
    }

    public DwgScanResult Scan { get; }
    public bool WasFixedBefore { get; }
    public bool IsSelected { get; set; }

    /// <summary>
    /// With no SourcePath, the link name is used instead. Path.GetFileName keeps only the last
    /// segment, so "C:\a\b.dwg" gives "b.dwg".
    /// </summary>
    public string FileName => Path.GetFileName(Scan.Link.SourcePath ?? Scan.Link.Name);
    /// <summary>
    /// The trailing ?? "" turns the null that GetDirectoryName returns for a root path such as
    /// "C:\" into an empty string.
    /// </summary>
    public string Folder   => Path.GetDirectoryName(Scan.Link.SourcePath ?? "") ?? "";
    /// <summary>
    /// The label is the enum member name upper-cased, so DwgFileFormat.Dwg shows as "DWG".
    /// </summary>
    public string FormatLabel => Scan.Format.ToString().ToUpperInvariant();   // "MICROSTATION", "AUTOCAD", ...
}

/// <summary>
/// Modal multi-select picker used before Fix/Restore. Returns the selected
/// items (in original order) or null if the user cancelled.
/// </summary>
public static class LinkSelectionDialog
{
    public enum Mode { Fix, Restore }

    /// <summary>
    /// A null or empty list returns null without opening a window. The caller therefore gets the
    /// same value for "nothing to pick" as for a cancel.
    /// </summary>
    public static IReadOnlyList<LinkPickItem>? Show(IReadOnlyList<LinkPickItem> items, Mode mode, nint revitHandle)
    {
        if (items == null || items.Count == 0) return null;

        string title   = mode == Mode.Fix ? $"Garvavel — {L.T("fix.title.short")}"     : $"Garvavel — {L.T("restore.title.short")}";
        string heading = mode == Mode.Fix ? L.T("linkDlg.heading.fix") : L.T("linkDlg.heading.restore");
        string sub     = mode == Mode.Fix
            ? L.T("linkDlg.sub.fix")
            : L.T("linkDlg.sub.restore");

        // Only the height is fixed here and ResizeMode is left at its default. Any extra height
        // from resizing goes to the star-sized list row.
        var win = new Window { Title = title,
            Width = 780, Height = 540,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            FontSize = 13,
            ShowInTaskbar = false };
        VitWindowStyle.Configure(win, revitHandle);

        var root = new Grid { Margin = new Thickness(16) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // heading
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // sub
        // The list row takes whatever height the auto-sized heading, subtitle and footer leave.
        // When there are more rows than fit, the ScrollViewer scrolls.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // list
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // footer

        var headingText = new TextBlock
        {
            Text = heading,
            FontSize = 18, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4),
            Foreground = VitWindowStyle.Ink
        };
        Grid.SetRow(headingText, 0);
        root.Children.Add(headingText);

        var subText = new TextBlock
        {
            Text = sub,
            FontSize = 12, Margin = new Thickness(0, 0, 0, 10),
            Foreground = VitWindowStyle.Ink3
        };
        Grid.SetRow(subText, 1);
        root.Children.Add(subText);

        // List
        var rowsPanel = new StackPanel { Orientation = Orientation.Vertical };
        // The index of each checkbox matches its item's index in items. The OK handler relies on
        // this pairing when it reads states back.
        var checkBoxes = new List<CheckBox>(items.Count);
        foreach (var it in items)
        {
            var row = BuildRow(it, out var cb);
            rowsPanel.Children.Add(row);
            checkBoxes.Add(cb);
        }

        var container = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = rowsPanel,
            Background = VitWindowStyle.Paper2,
            BorderBrush = VitWindowStyle.Line,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4)
        };
        Grid.SetRow(container, 2);
        root.Children.Add(container);

        // Footer
        var footer = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // Select all
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // Clear
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // spacer
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // Cancel
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // Action

        var selectAll = VitWindowStyle.NewUtilityButton(L.T("linkDlg.selectAll"));
        selectAll.Margin = new Thickness(0, 0, 8, 0);
        // Select all and Clear only change the checkboxes. The items' IsSelected is not touched
        // until OK is pressed.
        selectAll.Click += (_, _) => { foreach (var cb in checkBoxes) cb.IsChecked = true; };
        Grid.SetColumn(selectAll, 0);
        footer.Children.Add(selectAll);

        var clearAll = VitWindowStyle.NewUtilityButton(L.T("linkDlg.clear"));
        clearAll.Click += (_, _) => { foreach (var cb in checkBoxes) cb.IsChecked = false; };
        Grid.SetColumn(clearAll, 1);
        footer.Children.Add(clearAll);

        // The result stays null if the window is closed from the title bar. Only true, which the
        // OK handler sets, leads to a returned list.
        bool? result = null;

        var ok = VitWindowStyle.StylePrimary(NewBtn(mode == Mode.Fix ? L.T("linkDlg.ok.fix") : L.T("linkDlg.ok.restore")));
        ok.FontWeight = FontWeights.Bold;
        // IsDefault makes Enter press this button from anywhere in the window.
        ok.IsDefault  = true;
        ok.Padding    = new Thickness(20, 6, 20, 6);
        ok.Margin     = new Thickness(8, 0, 0, 0);
        ok.Click += (_, _) =>
        {
            // This writes into the caller's own LinkPickItem objects, so the new selection is
            // visible to the caller as well as in the returned list.
            for (int i = 0; i < items.Count; i++)
                items[i].IsSelected = checkBoxes[i].IsChecked == true;
            result = true;
            win.Close();
        };
        Grid.SetColumn(ok, 4);

        var cancel = VitWindowStyle.StyleSecondary(NewBtn(L.T("common.cancel")));
        cancel.IsCancel = true;
        cancel.Padding  = new Thickness(20, 6, 20, 6);
        // IsCancel makes Escape trigger this handler.
        cancel.Click += (_, _) => { result = false; win.Close(); };
        Grid.SetColumn(cancel, 3);

        // Cancel is added before OK, but the column indexes set above decide where each appears:
        // Cancel in column 3, then the action button in column 4.
        footer.Children.Add(cancel);
        footer.Children.Add(ok);
        Grid.SetRow(footer, 3);
        root.Children.Add(footer);

        VitWindowStyle.SetWindowContent(win, root);
        win.ShowDialog();
        // Selected items come back in their original order. If the user cleared every box and
        // pressed OK, the result is an empty list, not null.
        if (result != true) return null;
        return items.Where(i => i.IsSelected).ToList();
    }

    /// <summary>
    /// The row's checkbox is handed back through <paramref name="checkBox"/> so the caller can read
    /// <see cref="System.Windows.Controls.Primitives.ToggleButton.IsChecked"/> after ShowDialog.
    /// </summary>
    private static Border BuildRow(LinkPickItem it, out CheckBox checkBox)
    {
        // The columns are checkbox, file text filling the free width, format badge, and an
        // optional already-fixed badge.
        var grid = new Grid { Margin = new Thickness(8, 8, 8, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });       // check
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });  // file
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });       // format badge
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });       // already-fixed badge

        // Checkbox is at column 0 in flow space; under LTR that's the leftmost column (natural
        // Windows layout), under RTL the mirroring puts it on the reading-start edge.
        var cb = new CheckBox { IsChecked = it.IsSelected, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0) };
        // The initial IsChecked comes from the item's IsSelected, so the builder's pre-selection
        // is shown. The control returned by StyleCheckBox is the one placed in the row and handed
        // back through the out parameter.
        checkBox = VitWindowStyle.StyleCheckBox(cb);
        Grid.SetColumn(checkBox, 0);
        grid.Children.Add(checkBox);

        var txtPanel = new StackPanel();
        // Force every file/path string LTR (incl. trailing digits) so it renders correctly
        // under document/window RTL instead of being re-bidi'd.
        txtPanel.Children.Add(new TextBlock { Text = it.FileName, FontWeight = FontWeights.SemiBold, FontSize = 14,
            Foreground = VitWindowStyle.Ink,
            FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Left });
        // Horizontal scrolling is disabled on the list, so a long folder path is cut with an
        // ellipsis rather than widening the row.
        txtPanel.Children.Add(new TextBlock { Text = it.Folder, FontSize = 11, Opacity = 0.8, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = VitWindowStyle.Ink3,
            FlowDirection = FlowDirection.LeftToRight, TextAlignment = TextAlignment.Left });
        Grid.SetColumn(txtPanel, 1);
        grid.Children.Add(txtPanel);

        // Format badge goes in column 2 beside the file name; the "already fixed" badge,
        // when shown, goes in column 3.
        var formatBadge = new Border
        {
            Background      = VitWindowStyle.Paper3,
            BorderBrush     = VitWindowStyle.Line,
            BorderThickness = new Thickness(1),
            CornerRadius    = new CornerRadius(4),
            Padding         = new Thickness(8, 2, 8, 2),
            Margin          = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text       = it.FormatLabel,
                FontSize   = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = VitWindowStyle.Ink2
            }
        };
        Grid.SetColumn(formatBadge, 2);
        grid.Children.Add(formatBadge);

        // Restore items are all created with wasFixedBefore true, so in Restore mode every row
        // shows this badge. In Fix mode only links found to be already fixed show it.
        if (it.WasFixedBefore)
        {
            var fixedBadge = new Border
            {
                Background      = VitWindowStyle.Paper3,
                BorderBrush     = VitWindowStyle.Good,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(4),
                Padding         = new Thickness(8, 2, 8, 2),
                Margin          = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text       = L.T("linkDlg.fixedBadge"),
                    FontSize   = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = VitWindowStyle.Good
                }
            };
            Grid.SetColumn(fixedBadge, 3);
            grid.Children.Add(fixedBadge);
        }

        // Only the bottom edge gets a border, so stacked rows are separated by a single faint
        // line.
        return new Border
        {
            Child = grid,
            BorderBrush     = VitWindowStyle.LineFaint,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    /// <summary>
    /// The default padding set here is overridden by Show for both the OK and Cancel buttons.
    /// </summary>
    private static Button NewBtn(string text) =>
        new Button { Content = text, Padding = new Thickness(12, 6, 12, 6) };
}
