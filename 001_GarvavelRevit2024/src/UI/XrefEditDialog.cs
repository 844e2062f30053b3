/*
 * Builds and shows a modal WPF dialog that lists XrefDialogRow items, each with a checkbox bound
 * to its Shown flag, plus buttons that set every row at once. Apply returns an XrefEditResult
 * wrapping the same row list. Cancel, closing the window, or an empty or null list returns null.
 * The checkboxes write into the caller's row objects as the user clicks, so after Cancel the rows
 * still hold the user's toggles even though Show returns null.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Garvavel.Core.I18n;
using Garvavel.Core.Ui;

namespace Garvavel.Revit2024.UI
{
    /// <summary>One referenced file with its layer count and whether it is shown.</summary>
    public sealed class XrefDialogRow
    {
        /// <summary>
        /// No validation is done here. The name, count and initial state are stored as given.
        /// </summary>
        public XrefDialogRow(string xrefName, int layerCount, bool initiallyShown)
        { XrefName = xrefName; LayerCount = layerCount; Shown = initiallyShown; }

        public string XrefName { get; }
        /// <summary>The file name wrapped for left-to-right display.</summary>
        public string DisplayName => Bidi.Ltr(XrefName);
        /// <summary>
        /// This is only displayed, as "&lt;count&gt; &lt;localized word&gt;", and is never changed
        /// by the dialog.
        /// </summary>
        public int LayerCount { get; }
        /// <summary>
        /// The setter is public because the checkbox's TwoWay binding writes to it. The class
        /// raises no change notifications, so code that sets Shown has to refresh the list itself.
        /// </summary>
        public bool Shown { get; set; }
    }

    /// <summary>
    /// This is created only by Apply. Rows is the very list passed to Show, not a copy.
    /// </summary>
    public sealed class XrefEditResult
    {
        public XrefEditResult(IReadOnlyList<XrefDialogRow> rows) { Rows = rows; }
        public IReadOnlyList<XrefDialogRow> Rows { get; }
    }

    /// <summary>Dialog listing the referenced files of an import, each with its layer count, where the
    /// user shows or hides single files or all of them at once.</summary>
    public static class XrefEditDialog
    {
        public static XrefEditResult? Show(string importName, IReadOnlyList<XrefDialogRow> rows, nint revitHandle)
        {
            // Nothing to edit: no dialog.
            if (rows == null || rows.Count == 0) return null;

            // The window's flow direction follows the UI language. The import name and each row's
            // file name are forced back to left-to-right further down.
            Window win = new Window
            {
                Title = "Garvavel — " + L.T("xref.title.short"),
                Width = 540, Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                FontSize = 13,
                ShowInTaskbar = false,
            };
            VitWindowStyle.Configure(win, revitHandle);

            var content = new Grid { Margin = new Thickness(16) };
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // heading
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // import name
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // subheading
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // show/hide all
            // This star-sized row takes all the height the auto rows leave, so resizing the window
            // grows or shrinks only the list.
            content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // list
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // Cancel/Apply

            var heading = new TextBlock
            {
                Text = L.T("xrefDlg.heading"),
                FontSize = 18, FontWeight = FontWeights.SemiBold, Foreground = VitWindowStyle.Ink,
                Margin = new Thickness(0, 0, 0, 4),
            };
            Grid.SetRow(heading, 0); content.Children.Add(heading);

            // The name is wrapped with Bidi.Ltr and shown left-to-right, so in a right-to-left
            // layout the file name's characters keep their order.
            var importNameText = new TextBlock
            {
                Text = L.T("layerDlg.linkLabel.prefix") + Bidi.Ltr(importName),
                FontSize = 12, Foreground = VitWindowStyle.Ink3, Margin = new Thickness(0, 0, 0, 10),
                FlowDirection = FlowDirection.LeftToRight,
            };
            Grid.SetRow(importNameText, 1); content.Children.Add(importNameText);

            var sub = new TextBlock
            {
                Text = L.T("xrefDlg.subheading"),
                FontSize = 12, Foreground = VitWindowStyle.Ink2, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10),
            };
            Grid.SetRow(sub, 2); content.Children.Add(sub);

            var allBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var showAll = VitWindowStyle.NewUtilityButton(L.T("xrefDlg.btn.showAll"));
            var hideAll = VitWindowStyle.NewUtilityButton(L.T("xrefDlg.btn.hideAll"));
            hideAll.Margin = new Thickness(8, 0, 0, 0);
            allBar.Children.Add(showAll); allBar.Children.Add(hideAll);
            Grid.SetRow(allBar, 3); content.Children.Add(allBar);

            var list = VitWindowStyle.StyleListBox(new ListBox { ItemsSource = rows, ItemTemplate = BuildItemTemplate() });
            Grid.SetRow(list, 4); content.Children.Add(list);

            // Items.Refresh rebuilds the item containers. Without it the checkboxes would keep
            // their old state, because XrefDialogRow does not notify bindings when Shown changes.
            showAll.Click += (_, _) => { foreach (var r in rows) r.Shown = true; list.Items.Refresh(); };
            hideAll.Click += (_, _) => { foreach (var r in rows) r.Shown = false; list.Items.Refresh(); };

            // The button handlers capture this variable. It stays null unless Apply runs, so
            // closing from the title bar also yields null.
            XrefEditResult? result = null;
            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 10, 0, 0),
            };
            var btnCancel = VitWindowStyle.StyleSecondary(NewBtn(L.T("common.cancel")));
            // IsCancel makes Escape click this button, and IsDefault on Apply makes Enter click
            // Apply.
            btnCancel.IsCancel = true; btnCancel.Margin = new Thickness(0, 0, 8, 0); btnCancel.Padding = new Thickness(20, 6, 20, 6);
            btnCancel.Click += (_, _) => { result = null; win.Close(); };
            var btnApply = VitWindowStyle.StylePrimary(NewBtn(L.T("xrefDlg.btn.apply")));
            btnApply.FontWeight = FontWeights.Bold; btnApply.IsDefault = true; btnApply.Padding = new Thickness(22, 6, 22, 6);
            btnApply.Click += (_, _) => { result = new XrefEditResult(rows); win.Close(); };
            buttons.Children.Add(btnCancel); buttons.Children.Add(btnApply);
            Grid.SetRow(buttons, 5); content.Children.Add(buttons);

            VitWindowStyle.SetWindowContent(win, content);
            // ShowDialog blocks until the window closes, so the return below sees whatever the
            // last button handler set.
            win.ShowDialog();
            return result;
        }

        private static DataTemplate BuildItemTemplate()
        {
            // The template is built in code with FrameworkElementFactory and typed to
            // XrefDialogRow. It is created again on every Show.
            var template = new DataTemplate(typeof(XrefDialogRow));
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            panel.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 6, 4, 6));

            var check = new FrameworkElementFactory(typeof(CheckBox));
            // The binding is TwoWay, so each click writes Shown straight into the row, with no
            // Apply step in between.
            check.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Shown") { Mode = BindingMode.TwoWay });
            check.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            check.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 12, 0));
            panel.AppendChild(check);

            var nameText = new FrameworkElementFactory(typeof(TextBlock));
            nameText.SetBinding(TextBlock.TextProperty, new Binding("DisplayName")); // already wrapped for LTR
            nameText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            nameText.SetValue(FrameworkElement.FlowDirectionProperty, FlowDirection.LeftToRight);
            nameText.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            nameText.SetValue(TextBlock.ForegroundProperty, VitWindowStyle.Ink);
            // The minimum width of 220 keeps the layer counts roughly lined up when file names are
            // short.
            nameText.SetValue(FrameworkElement.MinWidthProperty, 220d);
            panel.AppendChild(nameText);

            var layerText = new FrameworkElementFactory(typeof(TextBlock));
            // The localized word is read once, when the template is built. For example, a
            // LayerCount of 12 is shown as "12 " followed by that word.
            layerText.SetBinding(TextBlock.TextProperty, new Binding("LayerCount") { StringFormat = "{0} " + L.T("xrefDlg.col.layers") });
            layerText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            layerText.SetValue(TextBlock.ForegroundProperty, VitWindowStyle.Ink3);
            layerText.SetValue(TextBlock.FontSizeProperty, 12d);
            layerText.SetValue(FrameworkElement.MarginProperty, new Thickness(12, 0, 0, 0));
            panel.AppendChild(layerText);

            template.VisualTree = panel;
            return template;
        }

        /// <summary>
        /// This default padding is replaced on both Cancel and Apply after styling.
        /// </summary>
        private static Button NewBtn(string text) => new Button { Content = text, Padding = new Thickness(12, 6, 12, 6) };
    }
}
