/*
 * Runs a modal WPF dialog in which the user picks a linked model from the current view, a CTB file
 * for it and a per-view or global scope, and returns that decision as an ApplyCtbChoice. The
 * caller passes ApplyCtbLinkOption entries. Each list item's Tag holds its option, and
 * GetSelectedOption reads the selected one back. Changing the link selection rebuilds the CTB
 * combo and shows or hides the restore button. The apply, restore and pick handlers each store a
 * different ApplyCtbChoice in one captured local and close the window; cancelling or closing the
 * window leaves it null, and Show returns it once ShowDialog ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.UI
{
    /// <summary>
    /// Read-only description of one offered link: DisplayName is what the list shows, AvailableCtbs
    /// fills the CTB combo, and HasExistingRestore decides whether the restore button is shown.
    /// </summary>
    public sealed class ApplyCtbLinkOption
    {
        public ApplyCtbLinkOption(
            long elementIdValue,
            string displayName,
            string sourcePath,
            IReadOnlyList<string> availableCtbs,
            bool hasExistingRestore)
        {
            ElementIdValue = elementIdValue;
            DisplayName = displayName;
            SourcePath = sourcePath;
            AvailableCtbs = availableCtbs;
            HasExistingRestore = hasExistingRestore;
        }

        /// <summary>
        /// Matched against the preselect id and copied unchanged into
        /// ApplyCtbChoice.SelectedElementIdValue when applying or restoring.
        /// </summary>
        public long ElementIdValue { get; }
        public string DisplayName { get; }
        public string SourcePath { get; }
        public IReadOnlyList<string> AvailableCtbs { get; }
        public bool HasExistingRestore { get; }
    }

    /// <summary>
    /// Result of Show, in one of three shapes: apply (both flags false, CtbFilePath set), restore
    /// (RestoreRequested true, empty path) or pick (PickRequested true, element id 0, empty path);
    /// PerViewOnly holds the radio state in all three.
    /// </summary>
    public sealed class ApplyCtbChoice
    {
        public long SelectedElementIdValue { get; set; }
        public string CtbFilePath { get; set; } = "";
        public bool PerViewOnly { get; set; }
        public bool RestoreRequested { get; set; }
        public bool PickRequested { get; set; }
    }

    public static class ApplyCtbDialog
    {
        /// <summary>
        /// Blocks until the window closes and returns null on cancel or close. If
        /// preselectElementIdValue matches a link, that link starts selected; otherwise the first
        /// link does.
        /// </summary>
        public static ApplyCtbChoice Show(
            IReadOnlyList<ApplyCtbLinkOption> linksInView,
            long? preselectElementIdValue,
            IntPtr revitHandle)
        {
            // Material-3 dialog: primary action = apply to link; FAB = pick a
            // different link; tonal chip = restore the captured links' original.
            var win = new Window
            {
                Title = "Garvavel — " + L.T("ctb.title.short"),
                Width = 560,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                FontSize = 13,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize
            };
            VitWindowStyle.Configure(win, revitHandle);

            var panel = new StackPanel { Margin = new Thickness(18) };

            panel.Children.Add(new TextBlock
            {
                Text = L.T("ctbDlg.heading"),
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = VitWindowStyle.Ink,
                Margin = new Thickness(0, 0, 0, 4)
            });
            panel.Children.Add(new TextBlock
            {
                Text = L.T("ctbDlg.subtitle"),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 16),
                Foreground = VitWindowStyle.Ink3,
                TextWrapping = TextWrapping.Wrap
            });

            var linkList = VitWindowStyle.StyleListBox(new ListBox
            {
                MaxHeight = 160,
                Margin = new Thickness(0, 4, 0, 6),
            });
            // Stays -1 when nothing matches. With duplicate ids the last match wins because the
            // loop keeps overwriting. Example: ids [10, 20, 30] with preselect 20 gives index 1;
            // preselect 99 or null falls back to index 0.
            int preselectIndex = -1;
            for (int i = 0; i < linksInView.Count; i++)
            {
                var opt = linksInView[i];
                var item = new ListBoxItem
                {
                    Content = opt.DisplayName,
                    Tag = opt,
                    Padding = new Thickness(8, 4, 8, 4)
                };
                linkList.Items.Add(item);
                if (preselectElementIdValue.HasValue
                    && opt.ElementIdValue == preselectElementIdValue.Value)
                    preselectIndex = i;
            }
            // The selection is set before any SelectionChanged handler is attached, so the
            // explicit RefreshCtbCombo and RefreshRestoreVisibility calls below build the initial
            // state. With zero links SelectedIndex stays -1.
            if (preselectIndex >= 0) linkList.SelectedIndex = preselectIndex;
            else if (linksInView.Count >= 1) linkList.SelectedIndex = 0;

            // « Change link » FAB — only shown when the view does not have exactly
            // one link. With zero links it lets the user pick any link — even one
            // the view doesn't reference.
            var pickBtn = VitWindowStyle.NewUtilityButton(L.T("ctbDlg.pick"));
            pickBtn.Margin = new Thickness(0, 0, 0, 16);
            pickBtn.HorizontalAlignment = HorizontalAlignment.Left;
            // In this branch neither linkList nor pickBtn is added to the panel. The hidden list
            // still holds the single item selected at index 0, so apply and restore keep reading
            // it through GetSelectedOption.
            if (linksInView.Count == 1)
            {
                // One link → nothing to choose between: show a themed confirmation
                // of the linked model, replacing the "model" dropdown label and
                // its (single-item) list box.
                var banner = new Border
                {
                    Background = VitWindowStyle.ClayTint,
                    BorderBrush = VitWindowStyle.ClayInk,
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 0, 0, 16),
                };
                var bannerRow = new StackPanel { Orientation = Orientation.Horizontal };
                bannerRow.Children.Add(new TextBlock
                {
                    Text = "✓  ",
                    FontSize = 15,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = VitWindowStyle.Good,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                bannerRow.Children.Add(new TextBlock
                {
                    Text = L.T("ctbDlg.linkBanner.prefix"),
                    Foreground = VitWindowStyle.Ink,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                bannerRow.Children.Add(new TextBlock
                {
                    Text = linksInView[0].DisplayName,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = VitWindowStyle.Ink,
                    FlowDirection = FlowDirection.LeftToRight,
                    VerticalAlignment = VerticalAlignment.Center,
                });
                banner.Child = bannerRow;
                panel.Children.Add(banner);
            }
            else
            {
                panel.Children.Add(Label(L.T("ctbDlg.linkLabel")));
                // The placeholder is disabled and has no Tag, so it can never yield an option, and
                // with zero links nothing is selected, so Apply reports the pick-link message.
                if (linksInView.Count == 0)
                {
                    // No link references this view — show an explanatory entry;
                    // « Change link » lets the user pick any link to use.
                    linkList.Items.Add(new ListBoxItem
                    {
                        Content = L.T("ctbDlg.noLinks"),
                        IsEnabled = false,
                        Foreground = VitWindowStyle.Ink4
                    });
                }
                panel.Children.Add(linkList);
                panel.Children.Add(pickBtn);
            }

            // This text is replaced by RefreshCtbCombo whenever a link is selected.
            var ctbLabel = Label(L.T(""));
            panel.Children.Add(ctbLabel);
            var ctbCombo = VitWindowStyle.StyleComboBox(new ComboBox { Margin = new Thickness(0, 4, 0, 4) });
            // Announce the auto-user case so the (now pre-resolved) chooser
            // doesn't read as a bug — user expectation was "no selection ability".
            var ctbHint = new TextBlock
            {
                Text = L.T("ctbDlg.autoBadge"),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 16),
                Foreground = VitWindowStyle.Good,
                Visibility = Visibility.Collapsed
            };
            // A local function may be called before its declaration; this works because ctbLabel,
            // ctbCombo and ctbHint are all assigned above this call.
            RefreshCtbCombo();

            // Rebuilds the combo from the selected link's AvailableCtbs. When no link is selected,
            // it leaves the combo empty and the label unchanged.
            void RefreshCtbCombo()
            {
                ctbCombo.Items.Clear();
                var selected = GetSelectedOption(linkList);
                if (selected == null)
                {
                    ctbHint.Visibility = Visibility.Collapsed;
                    return;
                }
                // Each entry shows only the file name, with the full path as tooltip and Tag; e.g.
                // "plot/mono.ctb" shows "mono.ctb", and the apply handler reads the path back from
                // Tag.
                foreach (var path in selected.AvailableCtbs)
                {
                    ctbCombo.Items.Add(new ComboBoxItem
                    {
                        Content = Path.GetFileName(path),
                        ToolTip = path,
                        Tag = path
                    });
                }
                // Exactly one CTB switches to the single-file label and shows the auto hint; two
                // or more use the general label and hide it.
                bool singleCtb = selected.AvailableCtbs.Count == 1;
                ctbLabel.Text = singleCtb
                    ? L.T("ctbDlg.ctbLabel.single")
                    : L.T("");
                ctbHint.Visibility = singleCtb ? Visibility.Visible : Visibility.Collapsed;
                // Selecting the first entry lets Apply work without touching the combo. An empty
                // list gets a disabled, untagged placeholder instead, which Apply turns into the
                // pick-CTB message.
                if (ctbCombo.Items.Count > 0) ctbCombo.SelectedIndex = 0;
                else
                {
                    ctbCombo.Items.Add(new ComboBoxItem
                    {
                        Content = L.T(""),
                        IsEnabled = false
                    });
                    ctbCombo.SelectedIndex = 0;
                    ctbHint.Visibility = Visibility.Collapsed;
                }
            }
            // Errors are logged and then rethrown, so they still reach the WPF dispatcher after
            // being recorded.
            linkList.SelectionChanged += (s, e) =>
            {
                try { RefreshCtbCombo(); }
                catch (Exception ex) { Core.Diagnostics.Diag.Error("apply_ctb", "select_link", Core.Diagnostics.DiagReason.VitDialog, ex); throw; }
            };
            panel.Children.Add(ctbCombo);
            panel.Children.Add(ctbHint);

            panel.Children.Add(Label(L.T("ctbDlg.scopeLabel")));
            // Per-view is the default. The shared GroupName makes the two options exclusive, and
            // only radioPerView is read, so "global" simply means PerViewOnly is false.
            var radioPerView = VitWindowStyle.StyleRadioButton(new RadioButton
            {
                Content = L.T("ctbDlg.scopePerView"),
                IsChecked = true,
                Margin = new Thickness(0, 6, 0, 4),
                GroupName = "scope",
            });
            var radioGlobal = VitWindowStyle.StyleRadioButton(new RadioButton
            {
                Content = L.T("ctbDlg.scopeGlobal"),
                Margin = new Thickness(0, 0, 0, 16),
                GroupName = "scope",
            });
            panel.Children.Add(radioPerView);
            panel.Children.Add(radioGlobal);

            // Captured by every button handler; it stays null unless apply, restore or pick
            // assigns it before closing.
            ApplyCtbChoice result = null;

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            var applyBtn = VitWindowStyle.StylePrimary(NewBtn(L.T("")));
            applyBtn.FontWeight = FontWeights.Bold;
            // IsDefault makes Enter trigger Apply, and IsCancel on the cancel button makes Escape
            // close the dialog with a null result.
            applyBtn.IsDefault = true;
            applyBtn.Padding = new Thickness(22, 6, 22, 6);
            var restoreBtn = VitWindowStyle.NewUtilityButton(L.T("ctbDlg.restore"));
            restoreBtn.Padding = new Thickness(16, 6, 16, 6);
            restoreBtn.Margin = new Thickness(8, 0, 0, 0);
            var cancelBtn = VitWindowStyle.StyleSecondary(NewBtn(L.T("common.cancel")));
            cancelBtn.IsCancel = true;
            cancelBtn.Padding = new Thickness(20, 6, 20, 6);
            cancelBtn.Margin = new Thickness(8, 0, 0, 0);

            // Hides and disables the restore button unless the selected link has a restore
            // available; with no selection the null-coalesce gives false.
            void RefreshRestoreVisibility()
            {
                var selected = GetSelectedOption(linkList);
                bool show = selected?.HasExistingRestore ?? false;
                restoreBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                restoreBtn.IsEnabled = show;
            }
            RefreshRestoreVisibility();
            // A second subscriber, so each selection change rebuilds the CTB combo and then
            // updates restore visibility, in subscription order.
            linkList.SelectionChanged += (s, e) =>
            {
                try { RefreshRestoreVisibility(); }
                catch (Exception ex) { Core.Diagnostics.Diag.Error("apply_ctb", "restore_visibility", Core.Diagnostics.DiagReason.VitDialog, ex); throw; }
            };

            // Checks the link first, then the CTB. On a failed check it shows an info box owned by
            // this window and leaves the dialog open.
            applyBtn.Click += (s, e) =>
            {
                var selected = GetSelectedOption(linkList);
                if (selected == null)
                {
                    VitDialog.Info(new WindowInteropHelper(win).Handle,
                        "Garvavel", L.T("ctbDlg.pickLinkFirst"), null, L.T("common.close"));
                    return;
                }
                var ctbItem = ctbCombo.SelectedItem as ComboBoxItem;
                // Both casts tolerate null, so a missing selection or the untagged placeholder
                // both end up as "" and fail the next check.
                string ctbPath = ctbItem?.Tag as string ?? "";
                if (string.IsNullOrEmpty(ctbPath))
                {
                    VitDialog.Info(new WindowInteropHelper(win).Handle,
                        "Garvavel", L.T("ctbDlg.pickCtbFirst"), null, L.T("common.close"));
                    return;
                }
                result = new ApplyCtbChoice
                {
                    SelectedElementIdValue = selected.ElementIdValue,
                    CtbFilePath = ctbPath,
                    PerViewOnly = radioPerView.IsChecked == true,
                    RestoreRequested = false,
                    PickRequested = false
                };
                win.Close();
            };

            // Returns silently when the button is clicked without a selection or without a
            // restore; otherwise it records a restore with no CTB path.
            restoreBtn.Click += (s, e) =>
            {
                var selected = GetSelectedOption(linkList);
                if (selected == null || !selected.HasExistingRestore) return;
                result = new ApplyCtbChoice
                {
                    SelectedElementIdValue = selected.ElementIdValue,
                    CtbFilePath = "",
                    PerViewOnly = radioPerView.IsChecked == true,
                    RestoreRequested = true,
                    PickRequested = false
                };
                win.Close();
            };

            // Resets any earlier value so cancel always returns null.
            cancelBtn.Click += (s, e) => { result = null; win.Close(); };

            // Records only the scope choice and the pick request; no link id or CTB is carried.
            pickBtn.Click += (s, e) =>
            {
                result = new ApplyCtbChoice
                {
                    SelectedElementIdValue = 0,
                    CtbFilePath = "",
                    PerViewOnly = radioPerView.IsChecked == true,
                    RestoreRequested = false,
                    PickRequested = true
                };
                win.Close();
            };

            buttonPanel.Children.Add(applyBtn);
            buttonPanel.Children.Add(restoreBtn);
            buttonPanel.Children.Add(cancelBtn);
            panel.Children.Add(buttonPanel);

            VitWindowStyle.SetWindowContent(win, panel);
            // Blocks until a handler calls Close or the user closes the window; whatever result
            // holds at that point is returned.
            win.ShowDialog();
            return result;
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selected item's Tag is not an
        /// ApplyCtbLinkOption, as with the placeholder.
        /// </summary>
        private static ApplyCtbLinkOption GetSelectedOption(ListBox box)
        {
            return (box.SelectedItem as ListBoxItem)?.Tag as ApplyCtbLinkOption;
        }

        private static TextBlock Label(string text) => VitWindowStyle.FieldLabel(text);

        /// <summary>
        /// Base button with default padding; Show overrides the padding on the buttons it builds
        /// this way.
        /// </summary>
        private static Button NewBtn(string text) => new Button
        {
            Content = text,
            Padding = new Thickness(12, 6, 12, 6)
        };
    }
}
