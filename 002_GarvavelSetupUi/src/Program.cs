/*
 * Runs a one-window WPF installer front end that moves through states: choosing which detected
 * Revit years to install for, asking to close a running Revit, running the setup executable
 * silently, and then an optional browser sign-in step. Each state calls Reset to clear the shared
 * body and button panels before adding its own text and buttons, so only one state's controls are
 * ever shown. The _busy flag is shared by every long step and blocks closing, Escape and all
 * button clicks while an install, a Revit shutdown or the replace prompt's wait is in progress.
 * Sign-in runs on a ThreadPool task and posts its result back through the window's dispatcher.
 * ExitCode reports the outcome of the install to the caller after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Garvavel.Core.Licensing;
using Garvavel.Core.Licensing.Server;
using Garvavel.Core.Licensing.SignIn;
using Garvavel.Core.State;
using Garvavel.Revit2024.UI;

namespace Garvavel.SetupUi
{
    /// <summary>
    /// Runs the Revit-version picker, the Revit-open prompt and - on success -
    /// the optional account step, all inside ONE window.
    /// </summary>
    internal sealed class SetupWindow
    {
        /// <summary>
        /// Path of the setup executable that Install launches with silent switches; the same file
        /// is rerun as the child installer.
        /// </summary>
        private readonly string _setupExe;
        private readonly string _version;
        /// <summary>
        /// Year strings as passed in; they fix both the checkbox order and the order Picked returns
        /// selections in.
        /// </summary>
        private readonly string[] _years;
        /// <summary>
        /// Install log in the user's temp folder, passed to the child installer and also appended
        /// to here when the child cannot be started, so the failure screen can point at it.
        /// </summary>
        private readonly string _log = Path.Combine(Path.GetTempPath(), "Garvavel-Setup.log");

        /// <summary>
        /// _body holds the heading, text and widgets of the current state and _buttons the state's
        /// buttons; Reset empties both.
        /// </summary>
        private Window _win;
        private StackPanel _body;
        private StackPanel _buttons;
        /// <summary>
        /// Checkboxes are kept by year so Picked can still read the choices after Reset has removed
        /// them from the visible tree, as ShowDone does.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _boxes = new Dictionary<string, CheckBox>();
        /// <summary>
        /// True while an install, a Revit shutdown or a forced shutdown is running; the Closing
        /// handler, Escape, the header close glyph and every button check it.
        /// </summary>
        private bool _busy;

        /// <summary>Exit code: 0 installed, 1 cancelled, 2 failed.</summary>
        public int ExitCode { get; private set; } = 1;

        /// <summary>"done" skips straight to the final state.</summary>
        public string Preview { get; set; }

        /// <summary>
        /// Only stores its arguments; no window is built until Run is called.
        /// </summary>
        public SetupWindow(string setupExe, string version, string[] years)
        {
            _setupExe = setupExe;
            _version = version;
            _years = years;
        }

        /// <summary>
        /// Builds the window, shows the first state and blocks in ShowDialog until the window
        /// closes, so ExitCode is final when Run returns.
        /// </summary>
        public void Run()
        {
            _win = new Window
            {
                Title = "התקנת Garvavel",
                Width = 460,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                FlowDirection = FlowDirection.RightToLeft,
                FontFamily = VitTheme.Font,
                ShowInTaskbar = true
            };
            // Glass setup runs before content is assigned; the backdrop below is created only when
            // Glass.Enabled reports glass is available.
            Glass.Prepare(_win, 40, false);
            WindowDrag.Attach(_win);

            var card = new Border
            {
                Background = VitTheme.GlassSurface,
                BorderBrush = VitTheme.Line,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(Glass.WindowRadius),
                SnapsToDevicePixels = true
            };

            // Dock order matters: the header is docked top and the buttons bottom before _body is
            // added last, so LastChildFill gives the body the remaining space.
            var root = new DockPanel { LastChildFill = true };
            var header = Header();
            DockPanel.SetDock(header, Dock.Top);
            root.Children.Add(header);

            _buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(20, 6, 20, 18),
                FlowDirection = FlowDirection.LeftToRight
            };
            DockPanel.SetDock(_buttons, Dock.Bottom);
            root.Children.Add(_buttons);

            _body = new StackPanel { Margin = new Thickness(22, 6, 22, 12) };
            root.Children.Add(_body);

            // When no backdrop is created the else branch paints a plain surface, so the window
            // still has an opaque background.
            var backdrop = Glass.Enabled(out _) ? Glass.CreateBackdrop(_win, System.IntPtr.Zero) : null;
            if (backdrop != null)
            {
                // The backdrop ignores the window's clip, so its corners are wrapped in a
                // Border that clips; a dark tint and a key light are layered over it.
                card.Background = Brushes.Transparent;
                card.BorderBrush = new SolidColorBrush(Color.FromArgb(36, 255, 255, 255));
                // Layers stack in order: clipped backdrop, dark tint, the real content, then a
                // non-hit-testable highlight gradient on top. Inner radii are one less than the
                // window radius so they sit inside the 1px card border, and Math.Max keeps the
                // radius from going negative when WindowRadius is 0.
                var layers = new Grid();
                layers.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(Math.Max(0, Glass.WindowRadius - 1)),
                    ClipToBounds = true,
                    Child = backdrop
                });
                layers.Children.Add(new Border
                {
                    CornerRadius = new CornerRadius(Math.Max(0, Glass.WindowRadius - 1)),
                    Background = Fill(112, 0)
                });
                layers.Children.Add(root);
                layers.Children.Add(new Border
                {
                    IsHitTestVisible = false,
                    CornerRadius = new CornerRadius(Glass.WindowRadius),
                    Background = new LinearGradientBrush(new GradientStopCollection
                    {
                        new GradientStop(Color.FromArgb(56, 255, 255, 255), 0.0),
                        new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.4)
                    }, 70)
                });
                card.Child = layers;
            }
            else
            {
                // No glass: the window paints the solid surface itself.
                _win.Background = VitTheme.GlassSurface;
                card.Child = root;
            }
            _win.Content = card;

            // Cancelling Closing while busy also stops the system close button and Alt+F4 from
            // closing the window mid-install.
            _win.Closing += (s, e) => { if (_busy) e.Cancel = true; };
            _win.KeyDown += (s, e) => { if (e.Key == Key.Escape && !_busy) _win.Close(); };

            // ShowChoose always runs first because it creates the checkboxes; the "done" preview
            // then ticks every year and jumps to the final screen without running the installer,
            // leaving ExitCode at 1.
            ShowChoose();
            if (Preview == "done")
            {
                foreach (var y in _years) _boxes[y].IsChecked = true;
                ShowDone();
            }
            _win.ShowDialog();
        }

        /// <summary>
        /// Header row is forced left-to-right so the close glyph sits in the left auto column and
        /// the logo is right-aligned in the star column, whatever the window's right-to-left flow.
        /// </summary>
        private UIElement Header()
        {
            var row = new Grid
            {
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Thickness(15, 0, 15, 0),
                Height = 40
            };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var close = new TextBlock
            {
                Text = "✕",
                FontSize = 15,
                Foreground = VitTheme.InkSoft,
                VerticalAlignment = VerticalAlignment.Center,
                Cursor = Cursors.Hand,
                Padding = new Thickness(4)
            };
            // Marked no-drag so pressing the glyph closes the window instead of starting a window
            // drag.
            WindowDrag.SetNoDrag(close, true);
            close.MouseLeftButtonUp += (s, e) => { if (!_busy) _win.Close(); };
            row.Children.Add(close);

            UIElement logo;
            // Falls back to a text wordmark when LoadLogo returns null.
            var pic = VitTheme.LoadLogo();
            if (pic != null)
                logo = new Image { Source = pic, Height = 20, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            else
                logo = new TextBlock
                {
                    Text = "GARVAVEL",
                    Foreground = VitTheme.Ink,
                    FontSize = 14,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center
                };
            Grid.SetColumn(logo, 1);
            row.Children.Add(logo);

            return new Border { Background = Fill(80, 0), Child = row };
        }

        // ---- states ---------------------------------------------------------

        private void ShowChoose()
        {
            // Checkboxes are created once per year and reused from _boxes; each starts checked, as
            // set in Check.
            Reset("התקנת Garvavel " + _version,
                "בחר לאילו גרסאות Revit להתקין. מופיעות רק הגרסאות שמותקנות במחשב.");

            var list = new StackPanel { Margin = new Thickness(0, 10, 0, 4) };
            foreach (var y in _years)
            {
                CheckBox cb;
                if (!_boxes.TryGetValue(y, out cb)) _boxes[y] = cb = Check("Revit " + y);
                list.Children.Add(cb);
            }
            _body.Children.Add(Card(list));

            // Error note starts collapsed and is only shown when Install is pressed with nothing
            // ticked.
            var err = Note("", VitTheme.Red);
            err.Visibility = Visibility.Collapsed;
            _body.Children.Add(err);

            // Order of checks on Install: an empty selection shows the error and stays here, a
            // running Revit process leads to the close prompt, otherwise installation starts right
            // away.
            AddButton("התקן", primary: true, onClick: () =>
            {
                if (!Picked().Any())
                {
                    err.Text = "בחר לפחות גרסת Revit אחת.";
                    err.Visibility = Visibility.Visible;
                    return;
                }
                if (IsRevitProcessRunning())
                {
                    ShowRevitOpen();
                    return;
                }
                Install();
            });
            AddButton("ביטול", primary: false, onClick: () => _win.Close());
        }

        private void ShowRevitOpen()
        {
            // Offers a polite close first; the force option only appears after the polite close
            // times out.
            Reset("Revit פתוח",
                "כדי להתקין צריך לסגור את Revit. אם יש עבודה שלא נשמרה, Revit ישאל אם לשמור אותה.");

            AddButton("סגור את Revit והמשך", primary: true, onClick: async () =>
            {
                // A non-forced taskkill asks Revit to close, so Revit may show its own save
                // prompt; WaitExit(60) runs on a pool thread so the UI stays live while polling
                // for up to about a minute.
                Reset("סוגר את Revit…", "ענה ל-Revit אם הוא שואל על שמירה.");
                Spinner();
                _busy = true;
                Kill(force: false);

                var exited = await System.Threading.Tasks.Task.Run(() => WaitExit(60));
                _busy = false;
                if (exited) { Install(); return; }

                Reset("Revit לא נסגר",
                    "אפשר לסגור אותו בכוח, אבל עבודה שלא נשמרה תאבד.");
                // Forced kill adds /F /T and waits up to 15 seconds; if Revit still runs, the only
                // way out is closing the setup window.
                AddButton("סגור בכוח", primary: true, onClick: async () =>
                {
                    _busy = true;
                    Kill(force: true);
                    var closed = await System.Threading.Tasks.Task.Run(() => WaitExit(15));
                    _busy = false;
                    if (closed) Install();
                    else
                    {
                        Reset("Revit עדיין פתוח", "סגור את Revit בעצמך והפעל את ההתקנה שוב.");
                        AddButton("סגור", primary: true, onClick: () => _win.Close());
                    }
                });
                AddButton("ביטול", primary: false, onClick: () => _win.Close());
            });
            AddButton("ביטול", primary: false, onClick: () => _win.Close());
        }

        /// <summary>
        /// async void because it is called from button handlers; the child installer runs and is
        /// waited on inside Task.Run so the window keeps repainting the spinner.
        /// </summary>
        private async void Install()
        {
            Reset("מתקין את Garvavel…", "זה לוקח פחות מדקה.");
            Spinner();
            _busy = true;

            int code;
            try
            {
                // Each picked year becomes a task name with a "y" prefix, joined by commas; for
                // example picking 2023 and 2024 gives /TASKS="y2023,y2024".
                var tasks = string.Join(",", Picked().Select(y => "y" + y));
                var psi = new System.Diagnostics.ProcessStartInfo(_setupExe,
                    "/VERYSILENT /SUPPRESSMSGBOXES /CURRENTUSER /NORESTART /VITCHILD=1 " +
                    "/TASKS=\"" + tasks + "\" " +
                    "/LOG=\"" + _log + "\"")
                { UseShellExecute = false };
                code = await System.Threading.Tasks.Task.Run(() =>
                {
                    // Blocks the pool thread until the child installer exits and returns its exit
                    // code as the result of the await.
                    using (var p = System.Diagnostics.Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
                });
            }
            catch (System.Exception ex)
            {
                // If Start() itself throws there is no .log - without the log the failure screen
                // points the user at a file that does not exist.
                code = -1;
                try { File.AppendAllText(_log, "\r\nSetupUi: " + ex.GetType().Name + ": " + ex.Message + "\r\n"); } catch { }
            }
            // _busy is cleared before either result screen so its Close button responds.
            _busy = false;

            // Only an exit code of 0 counts as success (ExitCode 0); any other code, including -1
            // from a failed start, sets ExitCode 2 and shows the code and the log path.
            if (code == 0)
            {
                ExitCode = 0;
                ShowDone();
            }
            else
            {
                ExitCode = 2;
                Reset("ההתקנה לא הושלמה", "אפשר להפעיל את ההתקנה שוב. אם זה חוזר, שלח לנו את היומן.");
                _body.Children.Add(Note("קוד " + code + " · יומן: " + _log, VitTheme.InkFaint));
                AddButton("סגור", primary: true, onClick: () => _win.Close());
            }
        }

        /// <summary>
        /// The install has already finished by the time this shows, so every way out of
        /// here leaves the ExitCode as it is. "Skip sign-in" is not a failure state.
        /// </summary>
        private void ShowDone()
        {
            // Picked is read again here, so the "installed for" line lists exactly the years that
            // were ticked when Install ran, or all years in the "done" preview.
            Reset("Garvavel הותקן",
                "בפתיחה הבאה של Revit הוא ישאל אם לטעון את Garvavel. בחר Always\u00A0Load כדי שייטען בכל פתיחה.");
            _body.Children.Add(Note("הותקן עבור: " + string.Join(", ", Picked().Select(y => "Revit " + y)), VitTheme.InkSoft));

            _body.Children.Add(SignInPanel());

            AddButton("דלג", primary: false, onClick: () => _win.Close());
        }

        /// <summary>
        /// Starts the browser flow for one provider id from SignInPanel ("google", "microsoft" or
        /// "email") and returns at once; the outcome arrives later through SignInDone on the UI
        /// thread.
        /// </summary>
        private void SignIn(string provider)
        {
            Reset("ממשיכים בדפדפן…", "נפתח דפדפן לכניסה או להרשמה. אחרי שתסיים שם, חזור לכאן.");
            Spinner();

            // The Cancel button only cancels this token; the flow itself decides how it ends and
            // still reports through SignInDone.
            var cts = new System.Threading.CancellationTokenSource();
            AddButton("ביטול", primary: false, onClick: () => { try { cts.Cancel(); } catch { } });

            var disp = _win.Dispatcher;
            // The exchange callback writes its SignInResult here from a background thread; it
            // stays null if the exchange never reports, and is read only after RunAsync finishes.
            SignInResult? stored = null;
            Action<SignInResult> sink = res => stored = res;

            // Callbacks given to the flow: a new loopback listener per run, opening the URL
            // through the shell so the default browser handles it, the UTC clock, and logging.
            var flow = new BrowserSignIn(
                () => new LoopbackCallback(),
                url => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true }),
                () => System.DateTime.UtcNow,
                (k, v) => GarvavelLog.Write(k, v));

            System.Threading.Tasks.Task.Run(async () =>
            {
                BrowserSignInResult result;
                try
                {
                    // The exchange delegate builds a server exchange for each received code and
                    // verifier, wired to the sink above and to AskReplace for the device-limit
                    // prompt.
                    result = await flow.RunAsync(
                        System.Environment.MachineName,
                        (code, verifier) =>
                            ServerLicenseSource.SignInExchange(verifier, sink, AskReplace)(code),
                        cts.Token,
                        provider).ConfigureAwait(false);
                }
                catch (System.Exception ex)
                {
                    // Any exception is turned into an ExchangeFailed result so the UI always gets
                    // a screen instead of a stuck spinner.
                    GarvavelLog.Write("setup_signin_failed", ex.GetType().Name);
                    result = new BrowserSignInResult
                    {
                        Outcome = BrowserSignInOutcome.ExchangeFailed,
                        Message = "הכניסה לא הושלמה."
                    };
                }

                // Posts back to the dispatcher because SignInDone touches WPF controls, which only
                // the UI thread may do.
                disp.BeginInvoke(new System.Action(() => SignInDone(result, stored)));
            });
        }

        /// <summary>
        /// The only prompt the account step shows. Runs on a ThreadPool thread and
        /// blocks until the user answers.
        /// </summary>
        private bool AskReplace(string name)
        {
            // The question is shown through BeginInvoke and the calling thread waits on the task's
            // Result; calling this from the UI thread would deadlock, since the posted action
            // could never run. TrySetResult means a second button press cannot complete the task
            // twice.
            var answer = new System.Threading.Tasks.TaskCompletionSource<bool>();
            _win.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                Reset("החשבון מלא",
                    "החשבון כבר פעיל במספר המחשבים המרבי. להחליף את " + "\"" + name + "\"" + " במחשב הזה?");
                AddButton("החלף", primary: true, onClick: () =>
                {
                    Reset("ממשיכים…", "");
                    Spinner();
                    answer.TrySetResult(true);
                });
                AddButton("לא עכשיו", primary: false, onClick: () =>
                {
                    Reset("ממשיכים…", "");
                    Spinner();
                    answer.TrySetResult(false);
                });
            }));
            return answer.Task.Result;
        }

        /// <summary>
        /// Logs the outcome with the stored result first, then picks one of three screens.
        /// </summary>
        private void SignInDone(BrowserSignInResult r, SignInResult? stored)
        {
            GarvavelLog.Write("setup_signin", "outcome=" + r.Outcome + " result=" + stored);

            // A NotConfigured outcome quietly returns to the done screen with the provider list.
            if (r.Outcome == BrowserSignInOutcome.NotConfigured)
            {
                // Sign-in is not set up: skip it.
                ShowDone();
                return;
            }

            // Completed chooses its text by the stored result; any other outcome shows the flow's
            // message, or a default text when the message is blank, and "try again" just redraws
            // the done screen.
            if (r.Outcome == BrowserSignInOutcome.Completed)
            {
                // stored may be null if the exchange never reported. Only HeldElsewhere gets the
                // "active on another computer" text.
                if (stored == SignInResult.HeldElsewhere)
                    Reset("נכנסת לחשבון",
                        "החשבון פעיל כרגע במחשב אחר. כשתפתח את Revit, Garvavel יציע להעביר אותו לכאן.");
                else
                    Reset("נכנסת לחשבון", "הכל מוכן. כשתפתח את Revit, Garvavel כבר יהיה מחובר.");
                AddButton("סיום", primary: true, onClick: () => _win.Close());
                return;
            }

            Reset("הכניסה לא הושלמה",
                string.IsNullOrWhiteSpace(r.Message) ? "אפשר לנסות שוב, או להיכנס אחר כך מ-Revit." : r.Message);
            AddButton("נסה שוב", primary: true, onClick: ShowDone);
            AddButton("דלג", primary: false, onClick: () => _win.Close());
        }

        // ---- Revit ----------------------------------------------------------

        private static bool IsRevitProcessRunning()
        {
            // Matches by process name; any exception counts as "not running", so WaitExit would
            // then report that Revit has exited.
            try { return System.Diagnostics.Process.GetProcessesByName("Revit").Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Runs the system taskkill.exe without a window; without force it only asks Revit.exe to
        /// close, with force it adds /F /T to end the whole process tree. It waits at most 10
        /// seconds for taskkill itself, and all errors are swallowed.
        /// </summary>
        private static void Kill(bool force)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(System.Environment.SystemDirectory, "taskkill.exe"),
                    force ? "/F /T /IM Revit.exe" : "/IM Revit.exe")
                { UseShellExecute = false, CreateNoWindow = true };
                using (var p = System.Diagnostics.Process.Start(psi)) p?.WaitForExit(10000);
            }
            catch { }
        }

        /// <summary>
        /// Polls once a second and returns true as soon as no Revit process is found; a final check
        /// after the loop means WaitExit(60) makes up to 61 checks over about 60 seconds.
        /// </summary>
        private static bool WaitExit(int seconds)
        {
            for (var i = 0; i < seconds; i++)
            {
                if (!IsRevitProcessRunning()) return true;
                System.Threading.Thread.Sleep(1000);
            }
            return !IsRevitProcessRunning();
        }

        // ---- widgets --------------------------------------------------------

        private IEnumerable<string> Picked()
        {
            // Follows _years order and skips any year without a checkbox or whose IsChecked is
            // false or null.
            return _years.Where(y => _boxes.TryGetValue(y, out var cb) && cb.IsChecked == true);
        }

        /// <summary>
        /// Every state change goes through here: both panels are cleared, then a heading and
        /// wrapped body text are added, and callers append widgets and buttons after it.
        /// </summary>
        private void Reset(string heading, string text)
        {
            _body.Children.Clear();
            _buttons.Children.Clear();
            _body.Children.Add(new TextBlock
            {
                Text = heading,
                FontSize = 20,
                FontWeight = FontWeights.Medium,
                Foreground = VitTheme.Ink,
                Margin = new Thickness(0, 4, 0, 6),
                TextWrapping = TextWrapping.Wrap
            });
            _body.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 13.5,
                Foreground = VitTheme.InkSoft,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21
            });
        }

        /// <summary>
        /// Indeterminate bar used as a busy indicator; it only adds to _body, so it must come after
        /// Reset.
        /// </summary>
        private void Spinner()
        {
            _body.Children.Add(new ProgressBar
            {
                IsIndeterminate = true,
                Height = 4,
                Margin = new Thickness(0, 18, 0, 6),
                Foreground = VitTheme.Clay,
                Background = Fill(34, 255),
                BorderThickness = new Thickness(0)
            });
        }

        /// <summary>
        /// The template is replaced by a bare ContentPresenter, so the default glyph is gone and
        /// the drawn box and tick are updated by Refresh on every Checked and Unchecked event.
        /// Refresh also runs once at creation so the initial checked state is drawn.
        /// </summary>
        private static CheckBox Check(string label)
        {
            var box = new Border
            {
                Width = 18, Height = 18,
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1.2),
                VerticalAlignment = VerticalAlignment.Center
            };
            var tick = new TextBlock
            {
                Text = "✓",
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = VitTheme.OnClay,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -1, 0, 0)
            };
            box.Child = tick;

            var text = new TextBlock
            {
                Text = label,
                FontSize = 14.5,
                Foreground = VitTheme.Ink,
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(box);
            content.Children.Add(text);

            var cb = new CheckBox
            {
                IsChecked = true,
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 6, 0, 6),
                Focusable = true
            };
            cb.Template = new ControlTemplate(typeof(CheckBox))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter))
            };
            cb.Content = content;
            void Refresh()
            {
                var on = cb.IsChecked == true;
                box.Background = on ? VitTheme.Clay : Fill(24, 255);
                box.BorderBrush = on ? Fill(112, 255) : Fill(102, 255);
                tick.Visibility = on ? Visibility.Visible : Visibility.Hidden;
            }
            cb.Checked += (s, e) => Refresh();
            cb.Unchecked += (s, e) => Refresh();
            Refresh();
            return cb;
        }

        /// <summary>
        /// Buttons are Borders with click and key handlers, added in call order to a left-to-right
        /// panel, so the first button added appears leftmost. Clicks, Return and Space all do
        /// nothing while _busy is true.
        /// </summary>
        private void AddButton(string label, bool primary, System.Action onClick)
        {
            var text = new TextBlock
            {
                Text = label,
                FontSize = 14,
                Foreground = primary ? VitTheme.OnClay : VitTheme.Ink,
                FontWeight = primary ? FontWeights.Medium : FontWeights.Normal,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var b = new Border
            {
                MinWidth = 96,
                Padding = new Thickness(16, 8, 16, 8),
                Margin = new Thickness(0, 0, 8, 0),
                CornerRadius = new CornerRadius(8),
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(1),
                Focusable = true,
                Child = text
            };
            WindowDrag.SetNoDrag(b, true);
            // Primary buttons get a two-stop gradient whose alpha rises on hover; secondary
            // buttons get a translucent white fill that brightens on hover.
            void Restyle(bool hover)
            {
                if (primary)
                {
                    b.Background = new LinearGradientBrush(
                        Color.FromArgb(hover ? (byte)0xF8 : (byte)0xDC, 0xE0, 0x84, 0x64),
                        Color.FromArgb(hover ? (byte)0xE8 : (byte)0xBC, 0xD0, 0x6A, 0x4A),
                        90);
                    b.BorderBrush = Fill(112, 255);
                }
                else
                {
                    b.Background = Fill(hover ? (byte)48 : (byte)28, 255);
                    b.BorderBrush = Fill(48, 255);
                }
            }
            Restyle(false);
            b.MouseEnter += (s, e) => Restyle(true);
            b.MouseLeave += (s, e) => Restyle(false);
            b.MouseLeftButtonUp += (s, e) => { if (!_busy) onClick(); };
            b.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
                    if (!_busy) { onClick(); e.Handled = true; }
            };
            _buttons.Children.Add(b);
            // Focus is posted to the dispatcher so it runs after the new button is in the visual
            // tree; with several primaries the last one posted keeps focus.
            if (primary) _win.Dispatcher.BeginInvoke(new System.Action(() => b.Focus()));
        }

        /// <summary>
        /// Makes a gray brush with equal red, green and blue plus the given alpha, for example
        /// Fill(112, 0) is black at 112/255 opacity. Freezing makes it immutable so it can be
        /// shared.
        /// </summary>
        private static Brush Fill(byte a, byte rgb)
        {
            var b = new SolidColorBrush(Color.FromArgb(a, rgb, rgb, rgb));
            b.Freeze();
            return b;
        }

        // ---- account step ---------------------------------------------------

        private UIElement SignInPanel()
        {
            // The lede mixes a medium-weight run with a normal run in one TextBlock; the provider
            // rows each start sign-in with their id, and the badge is docked left beside a wrapped
            // hint. The badge image is optional and is skipped when LoadPng returns null.
            var panel = new StackPanel();
            var lede = new TextBlock
            {
                FontSize = 13.5,
                Foreground = VitTheme.Ink,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21,
                Margin = new Thickness(0, 0, 0, 8)
            };
            lede.Inlines.Add(new Run("מומלץ להיכנס לחשבון עכשיו") { FontWeight = FontWeights.Medium });
            lede.Inlines.Add(new Run(". אין לך עדיין חשבון? ההרשמה נעשית באותו מקום."));
            panel.Children.Add(lede);
            panel.Children.Add(Provider("המשך עם Google", "google", GoogleMark()));
            panel.Children.Add(Provider("המשך עם Microsoft", "microsoft", MicrosoftMark(),
                hint: "(מומלץ להתחבר עם המייל שלך במשרד)"));
            panel.Children.Add(Provider("המשך עם מייל", "email",
                new TextBlock { Text = "✉", FontSize = 15, Foreground = VitTheme.Ink, VerticalAlignment = VerticalAlignment.Center }));

            var card = Card(panel);
            card.Margin = new Thickness(0, 14, 0, 4);

            var row = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
            var tile = new StackPanel { Width = 64, VerticalAlignment = VerticalAlignment.Center };
            var userLogo = LoadPng("signin-dark.png");
            if (userLogo != null)
                tile.Children.Add(new Image
                {
                    Source = userLogo,
                    Width = 24,
                    Height = 24,
                    HorizontalAlignment = HorizontalAlignment.Center
                });
            tile.Children.Add(new TextBlock
            {
                Text = "כניסת משתמש",
                FontSize = 10.5,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });
            var badge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(59, 68, 83)),
                BorderBrush = Fill(64, 255),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(3, 5, 3, 4),
                Margin = new Thickness(0, 0, 12, 0),
                Child = tile,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);
            row.Children.Add(new TextBlock
            {
                Text = "אפשר גם לדלג ולהתחבר אחר כך מהתוסף עצמו: ב-Revit, בלשונית Garvavel, בכפתור כניסת משתמש.",
                FontSize = 12.5,
                Foreground = VitTheme.InkSoft,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                VerticalAlignment = VerticalAlignment.Center
            });

            return new StackPanel { Children = { card, row } };
        }

        /// <summary>
        /// The optional hint is added only when non-null; clicks and Return or Space call SignIn
        /// with the provider id unless _busy is set.
        /// </summary>
        private System.Windows.Controls.Border Provider(string label, string provider, UIElement mark, string hint = null)
        {
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(new Border { Width = 22, Margin = new Thickness(0, 0, 0, 0), Child = mark });
            inner.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 14,
                Foreground = VitTheme.Ink,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            });
            if (hint != null)
                inner.Children.Add(new TextBlock
                {
                    Text = hint,
                    FontSize = 12,
                    Foreground = VitTheme.InkSoft,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(6, 1, 0, 0)
                });
            var b = new Border
            {
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 4, 0, 4),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Focusable = true,
                Child = inner
            };
            WindowDrag.SetNoDrag(b, true);
            void Restyle(bool hover)
            {
                b.Background = Fill(hover ? (byte)52 : (byte)30, 255);
                b.BorderBrush = hover ? VitTheme.Clay : Fill(52, 255);
            }
            Restyle(false);
            b.MouseEnter += (s, e) => Restyle(true);
            b.MouseLeave += (s, e) => Restyle(false);
            b.MouseLeftButtonUp += (s, e) => { if (!_busy) SignIn(provider); };
            b.KeyDown += (s, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Space)
                    if (!_busy) { SignIn(provider); e.Handled = true; }
            };
            return b;
        }

        /// <summary>
        /// UniformGrid fills row by row, so the four colours land top-left, top-right, bottom-left,
        /// bottom-right.
        /// </summary>
        private static UIElement MicrosoftMark()
        {
            var grid = new UniformGrid
            {
                Rows = 2,
                Columns = 2,
                Width = 15,
                Height = 15,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            foreach (var c in new[]
            {
                Color.FromRgb(0xF2, 0x50, 0x22),
                Color.FromRgb(0x7F, 0xBA, 0x00),
                Color.FromRgb(0x00, 0xA4, 0xEF),
                Color.FromRgb(0xFF, 0xB9, 0x00)
            })
                grid.Children.Add(new Border { Background = new SolidColorBrush(c), Margin = new Thickness(0.6) });
            return grid;
        }

        private static UIElement GoogleMark()
        {
            return new TextBlock
            {
                Text = "G",
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                FontFamily = new FontFamily("Segoe UI"),
                Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0xB4, 0xF8)),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// Looks in an Icons folder beside the assembly and returns null when the file is missing
        /// or loading fails. OnLoad caching reads the file fully during EndInit, so the file is not
        /// kept open afterwards.
        /// </summary>
        private static ImageSource LoadPng(string name)
        {
            try
            {
                var dir = Path.GetDirectoryName(typeof(SetupWindow).Assembly.Location) ?? "";
                var path = Path.Combine(dir, "Icons", name);
                if (!File.Exists(path)) return null;
                var b = new System.Windows.Media.Imaging.BitmapImage();
                b.BeginInit();
                b.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                b.UriSource = new Uri(path, UriKind.Absolute);
                b.EndInit();
                b.Freeze();
                return b;
            }
            catch { return null; }
        }

        /// <summary>
        /// Shared rounded panel used for the year list and the sign-in options; callers may
        /// override its margin.
        /// </summary>
        private static Border Card(UIElement child)
        {
            return new Border
            {
                Background = Fill(80, 0),
                BorderBrush = Fill(26, 255),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 8, 14, 8),
                Margin = new Thickness(0, 12, 0, 4),
                Child = child
            };
        }

        /// <summary>
        /// Small wrapped note used for the validation error, the installed-years line and the
        /// failure code and log line.
        /// </summary>
        private static TextBlock Note(string text, Brush color)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12.5,
                Foreground = color,
                Margin = new Thickness(0, 8, 0, 0),
                TextWrapping = TextWrapping.Wrap
            };
        }
    }
}
