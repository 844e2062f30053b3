/*
 * Builds and shows a modal WPF dialog where the user picks one link from those passed in, then a
 * CTB file from that link's list, then a per-view or global scope, and returns that choice. The
 * link list drives the rest of the dialog: each selection change refills the CTB combo box and
 * shows or hides the restore button. Each of the four buttons ends the dialog by setting a
 * captured result and closing the window. OK returns a full choice, restore returns a restore
 * request, pick returns a pick request with no link, and cancel or closing the window returns
 * null.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Garvavel.Core.I18n;

namespace Garvavel.Revit2024.UI
{
    public static class ApplyCtbDialog
    {
        /// <summary>
        /// Blocks until the window closes and returns whatever the button handlers stored in
        /// result. The link whose ElementIdValue equals preselectElementIdValue is selected first;
        /// otherwise the first link is. revitHandle is handed to VitWindowStyle.Configure along
        /// with the window.
        /// </summary>
        public static ApplyCtbChoice? Show(IReadOnlyList<ApplyCtbLinkOption> linksInView, long? preselectElementIdValue, System.IntPtr revitHandle)
        {
            var win = new Window
            {
                Title               = "Garvavel — " + L.T("ctb.title.short"),
                Width               = 560,
                SizeToContent       = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection       = L.IsRtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
                FontSize            = 13,
                ShowInTaskbar       = false,
                ResizeMode          = ResizeMode.NoResize
            };
            VitWindowStyle.Configure(win, revitHandle);

            var root = new StackPanel { Margin = new Thickness(18) };

            root.Children.Add(new TextBlock
            {
                Text       = L.T("ctbDlg.heading"),
                FontSize   = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = VitWindowStyle.Ink,
                Margin     = new Thickness(0,0,0,4)
            });

            root.Children.Add(new TextBlock
            {
                Text       = L.T("ctbDlg.subtitle"),
                FontSize   = 12,
                Margin     = new Thickness(0,0,0,16),
                Foreground = VitWindowStyle.Ink3,
                TextWrapping = TextWrapping.Wrap
            });

            var linkList = VitWindowStyle.StyleListBox(new ListBox
            {
                MaxHeight = 160,
                Margin    = new Thickness(0, 4, 0, 6)
            });

            // Stays -1 unless some option's ElementIdValue matches. If several options match, the
            // loop keeps overwriting it, so the last match wins. Example: ids 10, 20, 30 with
            // preselect 20 give index 1.
            var preselectOpt = -1;
            for (var idx = 0; idx < linksInView.Count; idx++)
            {
                var o = linksInView[idx];
                // Tag carries the option object itself, so GetSelectedOption can recover it from
                // whichever item is selected.
                var li = new ListBoxItem
                {
                    Content = o.DisplayName,
                    Tag     = o,
                    Padding = new Thickness(8,4,8,4)
                };
                linkList.Items.Add(li);
                if (preselectElementIdValue.HasValue && o.ElementIdValue == preselectElementIdValue.Value)
                    preselectOpt = idx;
            }

            // With zero links nothing is selected, so GetSelectedLink returns null and OK shows
            // the pick-link-first message instead of closing.
            if (preselectOpt >= 0) linkList.SelectedIndex = preselectOpt;
            else if (linksInView.Count >= 1) linkList.SelectedIndex = 0;

            // Pick-link button placed after the list (used only when zero or multiple links)
            var pickLinkBtn = VitWindowStyle.NewUtilityButton(L.T("ctbDlg.pick"));
            pickLinkBtn.Margin = new Thickness(0,0,0,16);
            pickLinkBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

            // With exactly one link, the list and the pick button are never added to the window.
            // The list still holds that item and its selection, so GetSelectedLink returns the
            // single link through the hidden list.
            if (linksInView.Count == 1)
            {
                // Single link — show a confirmation banner instead of the list
                var banner = new Border
                {
                    Background      = VitWindowStyle.ClayTint,
                    BorderBrush     = VitWindowStyle.ClayInk,
                    BorderThickness = new Thickness(1),
                    CornerRadius    = new CornerRadius(4),
                    Padding         = new Thickness(12, 8, 12, 8),
                    Margin          = new Thickness(0, 0, 0, 16)
                };
                var bannerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                bannerPanel.Children.Add(new TextBlock { Text = "✓  ", FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = VitWindowStyle.Good, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                bannerPanel.Children.Add(new TextBlock { Text = L.T("ctbDlg.linkBanner.prefix"), Foreground = VitWindowStyle.Ink, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                bannerPanel.Children.Add(new TextBlock { Text = linksInView[0].DisplayName, FontWeight = FontWeights.SemiBold, Foreground = VitWindowStyle.Ink, FlowDirection = FlowDirection.LeftToRight, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                banner.Child = bannerPanel;
                root.Children.Add(banner);
            }
            else
            {
                root.Children.Add(Label(L.T("ctbDlg.linkLabel")));

                // The placeholder is disabled and has no Tag, so even when it is selected
                // GetSelectedOption yields null.
                if (linksInView.Count == 0)
                {
                    linkList.Items.Add(new ListBoxItem
                    {
                        Content  = L.T("ctbDlg.noLinks"),
                        IsEnabled = false,
                        Foreground = VitWindowStyle.Ink4
                    });
                }

                root.Children.Add(linkList);
                root.Children.Add(pickLinkBtn);
            }

            var ctbList = VitWindowStyle.StyleComboBox(new ComboBox { Margin = new Thickness(0,4,0,4) });

            // For any non-null option, PopulateCtb replaces this label's text, depending on
            // whether there is one CTB or several.
            var ctbLabel = Label(L.T(""));
            var ctbHint  = new TextBlock
            {
                Text      = L.T("ctbDlg.autoBadge"),
                FontSize  = 12,
                Margin    = new Thickness(0,0,0,16),
                Foreground = VitWindowStyle.Good,
                Visibility = Visibility.Collapsed
            };
            root.Children.Add(ctbLabel);

            // Rebuilds the combo from opt.AvailableCtbs. Each item shows only the file name, with
            // the full path as its tooltip and its Tag. A null option empties the combo and hides
            // the hint, but leaves the label as it was. An empty CTB list gets a disabled,
            // Tag-less placeholder, so OK reads an empty path and refuses to close.
            void PopulateCtb(ApplyCtbLinkOption? opt)
            {
                ctbList.Items.Clear();
                if (opt is null)
                {
                    ctbHint.Visibility = Visibility.Collapsed;
                    return;
                }

                foreach (var ctb in opt.AvailableCtbs)
                {
                    ctbList.Items.Add(new ComboBoxItem
                    {
                        Content = Path.GetFileName(ctb),
                        ToolTip = ctb,
                        Tag     = ctb
                    });
                }

                // Example: one path gives single true and a visible hint; two paths give false and
                // a hidden hint.
                var single = opt.AvailableCtbs.Count == 1;
                ctbLabel.Text = single ? L.T("ctbDlg.ctbLabel.single") : L.T("");
                ctbHint.Visibility = single ? Visibility.Visible : Visibility.Collapsed;

                // Auto-selecting index 0 means OK works without the user touching the combo.
                if (ctbList.Items.Count > 0)
                    ctbList.SelectedIndex = 0;
                else
                {
                    ctbList.Items.Add(new ComboBoxItem { Content = L.T(""), IsEnabled = false });
                    ctbList.SelectedIndex = 0;
                    ctbHint.Visibility = Visibility.Collapsed;
                }
            }

            // Needed because the link selection above was set before any handler was attached, so
            // no SelectionChanged event fills the combo for it.
            PopulateCtb(GetSelectedOption(linkList));
            // Failures are logged through Diag.Error and then rethrown, so they still reach WPF's
            // normal exception handling.
            linkList.SelectionChanged += delegate
            {
                try { PopulateCtb(GetSelectedOption(linkList)); }
                catch (System.Exception ex) { Garvavel.Core.Diagnostics.Diag.Error("apply_ctb", "select_link", Garvavel.Core.Diagnostics.DiagReason.ui_handler_failed, ex); throw; }
            };

            root.Children.Add(ctbList);
            root.Children.Add(ctbHint);
            root.Children.Add(Label(L.T("ctbDlg.scopeLabel")));
            // GroupName "scope" makes the two radios mutually exclusive. Per-view starts checked,
            // so PerViewOnly is true unless the user picks global.
            var radioPerView = VitWindowStyle.StyleRadioButton(new RadioButton
                { Content = L.T("ctbDlg.scopePerView"),  IsChecked = true, Margin = new Thickness(0,6,0,4), GroupName = "scope" });
            var radioGlobal  = VitWindowStyle.StyleRadioButton(new RadioButton
                { Content = L.T("ctbDlg.scopeGlobal"),                       Margin = new Thickness(0,0,0,16), GroupName = "scope" });
            root.Children.Add(radioPerView);
            root.Children.Add(radioGlobal);

            // Captured by the click handlers below. It stays null if the window is closed by the
            // title bar or Escape, because cancelBtn has IsCancel set.
            ApplyCtbChoice? result = null;

            ApplyCtbLinkOption? GetSelectedLink() => GetSelectedOption(linkList);

            var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            var okBtn = VitWindowStyle.StylePrimary(NewBtn(L.T("")));
            okBtn.FontWeight  = FontWeights.Bold;
            // IsDefault lets Enter trigger the same validation and close as a click.
            okBtn.IsDefault   = true;
            okBtn.Padding     = new Thickness(22,6,22,6);

            var restoreBtn = VitWindowStyle.NewUtilityButton(L.T("ctbDlg.restore"));
            restoreBtn.Padding = new Thickness(16,6,16,6);
            restoreBtn.Margin  = new Thickness(8,0,0,0);

            var cancelBtn = VitWindowStyle.StyleSecondary(NewBtn(L.T("common.cancel")));
            cancelBtn.IsCancel = true;
            cancelBtn.Padding  = new Thickness(20,6,20,6);
            cancelBtn.Margin   = new Thickness(8,0,0,0);

            // Runs once for the initial selection, for the same reason as the first PopulateCtb
            // call. The handler below is attached second, so on each selection change the combo is
            // refilled before the restore button is updated.
            RefreshRestoreVisibility();
            linkList.SelectionChanged += delegate
            {
                try { RefreshRestoreVisibility(); }
                catch (System.Exception ex) { Garvavel.Core.Diagnostics.Diag.Error("apply_ctb", "restore_visibility", Garvavel.Core.Diagnostics.DiagReason.ui_handler_failed, ex); throw; }
            };

            // Checks the link first, then the CTB path. Each failure shows an info box owned by
            // this dialog, through its interop handle, and leaves the dialog open.
            okBtn.Click += delegate
            {
                var sel = GetSelectedLink();
                if (sel is null)
                {
                    VitDialog.Info(new WindowInteropHelper(win).Handle, "Garvavel", L.T("ctbDlg.pickLinkFirst"), null, L.T("common.close"));
                    return;
                }

                // The Tag-less placeholder item, or no selection at all, falls through to "".
                var ctbPath = ((ctbList.SelectedItem as ComboBoxItem)?.Tag as string) ?? "";
                if (string.IsNullOrEmpty(ctbPath))
                {
                    VitDialog.Info(new WindowInteropHelper(win).Handle, "Garvavel", L.T("ctbDlg.pickCtbFirst"), null, L.T("common.close"));
                    return;
                }

                result = new ApplyCtbChoice
                {
                    SelectedElementIdValue = sel.ElementIdValue,
                    CtbFilePath            = ctbPath,
                    PerViewOnly            = radioPerView.IsChecked == true
                };
                win.Close();
            };
            // Returns quietly when there is no link or it has no existing restore.
            // RefreshRestoreVisibility already hides and disables the button in that case. The
            // request carries an empty CTB path and RestoreRequested.
            restoreBtn.Click += delegate
            {
                var sel = GetSelectedLink();
                if (sel is null || !sel.HasExistingRestore) return;
                result = new ApplyCtbChoice
                {
                    SelectedElementIdValue = sel.ElementIdValue,
                    CtbFilePath            = "",
                    PerViewOnly            = radioPerView.IsChecked == true,
                    RestoreRequested       = true
                };
                win.Close();
            };
            cancelBtn.Click += delegate { result = null; win.Close(); };
            // Returns a request with element id 0 and PickRequested, keeping the chosen scope. No
            // link or CTB validation happens here.
            pickLinkBtn.Click += delegate
            {
                result = new ApplyCtbChoice
                {
                    SelectedElementIdValue = 0,
                    CtbFilePath            = "",
                    PerViewOnly            = radioPerView.IsChecked == true,
                    PickRequested          = true
                };
                win.Close();
            };
            btnPanel.Children.Add(okBtn);
            btnPanel.Children.Add(restoreBtn);
            btnPanel.Children.Add(cancelBtn);
            root.Children.Add(btnPanel);

            VitWindowStyle.SetWindowContent(win, root);
            // ShowDialog blocks until a handler or the user closes the window, so result is final
            // when it is returned.
            win.ShowDialog();
            return result;

            // A local function can be called before its declaration in C#, which is why the
            // earlier calls compile. It sets both Visibility and IsEnabled from the same flag.
            void RefreshRestoreVisibility()
            {
                var sel = GetSelectedLink();
                var has = sel is not null && sel.HasExistingRestore;
                restoreBtn.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
                restoreBtn.IsEnabled  = has;
            }
        }

        /// <summary>
        /// Returns null when nothing is selected or when the selected item's Tag is not an
        /// ApplyCtbLinkOption, as with the no-links placeholder.
        /// </summary>
        static ApplyCtbLinkOption? GetSelectedOption(ListBox box)
        {
            return (box.SelectedItem as ListBoxItem)?.Tag as ApplyCtbLinkOption;
        }

        static TextBlock Label(string text)
        {
            return VitWindowStyle.FieldLabel(text);
        }

        static Button NewBtn(string text)
        {
            return new Button { Content = text, Padding = new Thickness(12,6,12,6) };
        }
    }
}
