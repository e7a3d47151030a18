/*
 * Runs a PowerShell tune-up script in two passes and shows each pass in the same dialog body. A
 * plan pass (-Plan) writes JSON that builds a checklist of steps and nested start-up entries. A
 * run pass (-Run) is started at idle priority with the ticked step keys. Its progress comes back
 * as records in a status file, which a 400 ms timer rereads in full until a done or error record
 * arrives or the process exits. The running flag is shared by Poll, ShowError, CanClose and the
 * Closing handler, which asks before killing the process tree and then deletes the temp files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace NorvaRen
{
    // Tune-up: listed and judged first, cleans only when asked. Same look as the rest of
    // the app (CareDialog): one screen between choose, running and the report.
    public class TuneupWindow : CareDialog
    {
        /// <summary>
        /// Path-data string handed to the CareDialog base constructor; it is public, so other code
        /// can reuse it.
        /// </summary>
        public const string BroomIcon =
            "M19 3l-7.5 7.5M8 9l7 7M3 21c3 0 6-1 8-3l2-2-7-7-2 2c-2 2-3 5-3 8z";

        /// <summary>
        /// Key is the name sent in -Steps and the index into stepBoxes and runRows, while Name and
        /// Desc are display text only in this class. The order here sets the checklist order, the
        /// order of keys sent to the script and the order of the progress rows.
        /// </summary>
        static readonly (string Key, string Name, string Desc)[] Steps = {
            ("Temp", "Temporary files", "Windows and user temp files older than 1 day, error reports, crash dumps"),
            ("Browser", "Browser cache", "Chrome, Edge, Brave and Firefox cache only. Passwords, history, cookies and bookmarks are not touched."),
            ("RecycleBin", "Recycle Bin", "Only items deleted more than 30 days ago"),
            ("WindowsUpdate", "Old Windows Update files", "Downloads older than 10 days and the Delivery Optimisation cache"),
            ("Startup", "Start-up programs", "Turned off the same way as Task Manager, so they can be switched back on there"),
            ("Ssd", "Optimise SSD", "TRIM on C: (SSD only; hard disks are skipped, no defrag)"),
            ("BigDownloads", "Big old downloads", "Finds files over 500 MB older than 90 days in Downloads. Nothing is deleted."),
        };

        readonly string script, reportsRoot;
        /// <summary>
        /// One checkbox per Steps key, filled by ShowChoices; StartRun indexes it by every key, so
        /// all keys must be present before a run starts.
        /// </summary>
        readonly Dictionary<string, CheckBox> stepBoxes = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Pairs each start-up checkbox with the plan's id for that entry, which is what gets
        /// written to the start-up file, not the shown name.
        /// </summary>
        readonly List<(CheckBox Check, string Id)> startupBoxes = new List<(CheckBox, string)>();
        /// <summary>
        /// Progress-table widgets per step key, so each status record can update its own row by
        /// key.
        /// </summary>
        readonly Dictionary<string, (TextBlock Mark, ContentControl Spin, TextBlock Size)> runRows = new Dictionary<string, (TextBlock, ContentControl, TextBlock)>();
        /// <summary>
        /// The stepdone records found on the latest poll, in file order; ShowDone builds its table
        /// from them.
        /// </summary>
        readonly List<Dictionary<string, object>> stepResults = new List<Dictionary<string, object>>();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so Poll can change controls directly.
        /// </summary>
        readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        readonly Stopwatch clock = new Stopwatch();

        Process proc;
        /// <summary>
        /// statusFile and startupFile are temp paths created by StartRun and deleted on close;
        /// htmlPath and jsonPath come from the done record.
        /// </summary>
        string statusFile, startupFile, htmlPath, jsonPath;
        bool running;

        /// <summary>
        /// Stays null until a done record has been read.
        /// </summary>
        public string SavedHtml { get { return htmlPath; } }

        public TuneupWindow(Window owner, string engineDir, string reportsRoot)
            : base(owner, 720, BroomIcon)
        {
            script = Path.Combine(engineDir, "Elvelix-Tuneup.ps1");
            this.reportsRoot = reportsRoot;
            TitleText.Text = "Tune-up";
            SubText.Text = "Safe clean-up. Runs at low priority, so the PC can be used while it works.";
            Body.Content = T("Checking this PC...", 14, DimB);
            FooterButtons.Children.Add(Btn("Cancel", "DarkButton", Close));
            timer.Tick += (s, e) => Poll();
            // The scan starts only once the window has loaded, so the "Checking this PC..." text
            // is already on screen while PowerShell runs.
            Loaded += async (s, e) => await LoadPlan();
            Closing += (s, e) =>
            {
                // Only a running session asks; answering No cancels the close and leaves the run
                // going.
                if (running && MessageBox.Show(this, "Stop the Tune-up? Steps already finished stay done.",
                        "Elvelix TrueTest", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                { e.Cancel = true; return; }
                if (running) Kill();
                timer.Stop();
                // The process handle and the run's temp files are released when the window closes.
                proc?.Dispose();
                // startupFile is null when no start-up entry was chosen, and both are null if no
                // run started, hence the checks; delete errors are ignored.
                foreach (var f in new[] { statusFile, startupFile })
                    if (f != null) try { File.Delete(f); } catch { }
            };
        }

        protected override bool CanClose() { return !running; }

        // ---------- scan ----------
        async Task LoadPlan()
        {
            // With the script missing, no process is started and the error screen replaces the
            // placeholder.
            if (!File.Exists(script)) { ShowError("The Tune-up script is missing:\n" + script + "\n\nPlease reinstall Elvelix TrueTest."); return; }
            // A GUID in the name keeps separate scans from writing to the same temp file.
            var planFile = Path.Combine(Path.GetTempPath(), "truetest-tuneplan-" + Guid.NewGuid().ToString("N") + ".json");
            // RunPs blocks until exit, so it runs on the thread pool to keep the window
            // responsive; 120000 ms is a two-minute limit.
            var res = await Task.Run(() => RunPs("-Plan -ResultFile \"" + planFile + "\"", 120000));
            Dictionary<string, object> plan = null;
            // Success is judged only by a readable plan file, not by the exit code; any read or
            // parse error leaves plan null.
            try { if (File.Exists(planFile)) plan = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(planFile)); } catch { }
            try { File.Delete(planFile); } catch { }
            if (plan == null)
            {
                // Output holds stdout and stderr together; unless it mentions Windows Server, the
                // message ends with its last six non-blank lines.
                var fail = res.Output.Contains("Windows Server")
                    ? "Tune-up is for PCs, not Windows Server."
                    : "Could not read this PC for the Tune-up.\n\n" + Last(res.Output, 6);
                ShowError(fail);
                return;
            }
            ShowChoices(plan);
        }

        void ShowChoices(Dictionary<string, object> plan)
        {
            var panel = new StackPanel();
            // Compared as text ignoring case, so any value that reads "true" marks C: as an SSD;
            // anything else swaps the Ssd description below.
            bool isSsd = S(plan, "ssd").Equals("True", StringComparison.OrdinalIgnoreCase);

            // Accepts any list value and keeps only its dictionary entries; a missing or non-list
            // "startup" gives an empty list and the "none switched on" note.
            var startup = (plan.TryGetValue("startup", out var o) ? o as System.Collections.IEnumerable : null)
                ?.Cast<object>().OfType<Dictionary<string, object>>().ToList()
                ?? new List<Dictionary<string, object>>();

            for (int i = 0; i < Steps.Length; i++)
            {
                var (key, name, desc) = Steps[i];
                // Only the text changes: the box is still ticked by default, and a ticked Ssd key
                // is still sent to the script.
                if (key == "Ssd" && !isSsd) desc = "C: is a hard disk, so this step will be skipped (no defrag)";
                var check = Check(name, desc, true);
                if (key == "BigDownloads")
                {
                    // Assumes Check builds a StackPanel whose first child is the title; the cast
                    // throws otherwise, and the title is swapped for a row holding the title and a
                    // pill.
                    var body = (StackPanel)check.Content;
                    var head = new StackPanel { Orientation = Orientation.Horizontal };
                    body.Children.RemoveAt(0);
                    head.Children.Add(T(name, 14, TextB, true));
                    var pill = Pill("LIST ONLY", "#24324F", "#B9C5DD");
                    pill.Margin = new Thickness(8, 0, 0, 0);
                    head.Children.Add(pill);
                    body.Children.Insert(0, head);
                }
                stepBoxes[key] = check;

                if (key == "Startup")
                {
                    // Nested checklist, indented under the main tick.
                    var wrap = new StackPanel();
                    wrap.Children.Add(check);
                    if (startup.Count == 0)
                    {
                        ((StackPanel)check.Content).Children.Add(T("None of the usual start-up programs (Spotify, Steam, Discord...) are switched on.", 12, GreenB, false, true));
                    }
                    else
                    {
                        // Two equal columns; entries fill left to right, then wrap to a new row.
                        var grid = new UniformGrid2(2);
                        foreach (var s in startup)
                        {
                            var c = new CheckBox
                            {
                                Content = T(S(s, "name"), 13, null),
                                IsChecked = true,
                                Margin = new Thickness(0, 3, 12, 3),
                                Style = (Style)Application.Current.FindResource("DarkCheck"),
                                ToolTip = S(s, "exe")
                            };
                            startupBoxes.Add((c, S(s, "id")));
                            grid.Add(c);
                        }
                        var inset = new Border
                        {
                            Background = InsetB, CornerRadius = new CornerRadius(8),
                            Padding = new Thickness(10, 6, 10, 6),
                            Margin = new Thickness(28, 8, 0, 0),
                            Child = grid.Panel
                        };
                        // Unticking turns the whole list visually off, so it's clear what "no" means.
                        check.Checked += (s, e) => inset.IsEnabled = true;
                        check.Unchecked += (s, e) => inset.IsEnabled = false;
                        wrap.Children.Add(inset);
                    }
                    // The second argument is true for every step but the last, the same rule the
                    // progress and result tables use.
                    panel.Children.Add(Row(wrap, i < Steps.Length - 1));
                }
                else panel.Children.Add(Row(check, i < Steps.Length - 1));
            }

            panel.Children.Add(new Border
            {
                Background = InsetB, CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 10, 0, 0),
                Child = T("Never done: registry cleaning, driver updates, deleting documents or downloads, turning off antivirus, services or Windows Update, restarting the PC.", 12, DimB, false, true)
            });

            Body.Content = panel;
            double free = D(plan, "freeBytes"), total = D(plan, "totalBytes");
            FooterNote.Text = S(plan, "drive") + " " + Size(free) + " free of " + Size(total);
            FooterButtons.Children.Clear();
            FooterButtons.Children.Add(Btn("Cancel", "DarkButton", Close));
            // The Start button appears only after a plan has loaded, so StartRun always finds
            // every key in stepBoxes.
            FooterButtons.Children.Add(GreenBtn(Btn("Start Tune-up", "BaseButton", StartRun, true)));
        }

        void StartRun()
        {
            // Keys keep the Steps order, not the order in which boxes were ticked.
            var keys = Steps.Select(s => s.Key).Where(k => stepBoxes[k].IsChecked == true).ToList();
            if (keys.Count == 0) { MessageBox.Show(this, "Tick at least one step.", "Elvelix TrueTest"); return; }
            // Ticked sub-boxes are the entries to turn off, and they are sent only while the main
            // Start-up box is ticked; unticking it only disables the inset visually.
            var disabled = stepBoxes["Startup"].IsChecked == true
                ? startupBoxes.Where(b => b.Check.IsChecked == true).Select(b => b.Id).ToList()
                : new List<string>();

            statusFile = Path.Combine(Path.GetTempPath(), "truetest-tuneup-" + Guid.NewGuid().ToString("N") + ".jsonl");
            // The empty file exists before the process starts, so the first Poll reads a file that
            // is there even if the script has written nothing yet.
            File.WriteAllText(statusFile, "");
            string args = "-Run -Steps " + string.Join(",", keys) + " -StatusFile \"" + statusFile + "\" -OutputRoot \"" + reportsRoot + "\"";
            if (disabled.Count > 0)
            {
                startupFile = Path.Combine(Path.GetTempPath(), "truetest-startup-" + Guid.NewGuid().ToString("N") + ".txt");
                // One id per line, UTF-8 without a byte-order mark; the file is written only when
                // at least one id was chosen.
                File.WriteAllLines(startupFile, disabled, new UTF8Encoding(false));
                args += " -DisableStartupFile \"" + startupFile + "\"";
            }

            var table = Table(-1, -1.4, 90);
            AddRow(table, true, Head("STEP"), Head("STATUS"), new TextBlock { Text = "CLEANED", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = DimB, TextAlignment = TextAlignment.Right });
            // Each chosen step gets a row that starts as "Waiting" with an empty spinner slot and
            // size cell.
            for (int i = 0; i < keys.Count; i++)
            {
                var name = Steps.First(s => s.Key == keys[i]).Name;
                var mark = T("Waiting", 13, DimB);
                var spin = new ContentControl();
                var statusWrap = new StackPanel { Orientation = Orientation.Horizontal, Children = { spin, mark } };
                var size = new TextBlock { FontSize = 13.5, Foreground = TextB, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                runRows[keys[i]] = (mark, spin, size);
                AddRow(table, i < keys.Count - 1, T(name, 13.5, null, false, true), statusWrap, size);
            }
            Body.Content = table;
            TitleText.Text = "Tune-up running";
            SubText.Text = "You can keep using the PC. Files in use are skipped.";
            FooterNote.Text = "";
            FooterButtons.Children.Clear();
            // Stop goes through Close, so stopping uses the same confirm-and-kill path as closing
            // the window.
            FooterButtons.Children.Add(Btn("Stop", "DarkButton", Close));

            // Idle priority is best effort and its failure is ignored; if the start itself throws,
            // running stays false and the error screen shows.
            try { proc = StartPs(args); try { proc.PriorityClass = ProcessPriorityClass.Idle; } catch { } }
            catch (Exception ex) { ShowError("Could not start the Tune-up:\n" + ex.Message); return; }
            // running is set only after a successful start, so a failed start never prompts on
            // close.
            running = true; clock.Restart(); timer.Start();
        }

        // ---------- progress ----------
        void Poll()
        {
            // The whole file is read again on each tick, so every handler here runs again for
            // lines it has already seen; the results are rebuilt from it each time.
            stepResults.Clear();
            foreach (var m in ReadStatus(statusFile))
            {
                // t is the record type (step, stepdone, error, done) and key names the step it
                // belongs to.
                string t = S(m, "t");
                string key = S(m, "key");
                if (t == "step")
                {
                    // Records for keys with no row in the table are skipped.
                    if (!runRows.TryGetValue(key, out var row)) continue;
                    row.Spin.Content = Spinner();
                    row.Mark.Text = "Working...";
                    row.Mark.Foreground = BlueB;
                }
                else if (t == "stepdone")
                {
                    if (runRows.TryGetValue(key, out var row))
                    {
                        var status = S(m, "status");
                        row.Spin.Content = null;
                        row.Mark.Text = S(m, "detail");
                        // failed is red, skipped dim, listed amber, any other status green; so a
                        // BigDownloads result with status "listed" shows amber.
                        row.Mark.Foreground = status == "failed" ? RedB : status == "skipped" ? DimB : status == "listed" ? AmberB : GreenB;
                        // An empty size shows as "-".
                        row.Size.Text = S(m, "size").Length > 0 ? S(m, "size") : "-";
                    }
                    // Added even when the key has no row, so the final table can still list it.
                    stepResults.Add(m);
                }
                else if (t == "error")
                {
                    // An error record ends polling at once; any records after it are not read.
                    running = false; timer.Stop();
                    ShowError(S(m, "text"));
                    return;
                }
                else if (t == "done")
                {
                    running = false; timer.Stop();
                    htmlPath = S(m, "html"); jsonPath = S(m, "json");
                    ShowDone(m);
                    return;
                }
            }
            bool exited;
            // If HasExited throws, the process is treated as ended.
            try { exited = proc == null || proc.HasExited; } catch { exited = true; }
            if (running && exited)
            {
                // The process has ended: read the status once more in case the last lines came late.
                Thread.Sleep(300);
                foreach (var m in ReadStatus(statusFile))
                    if (S(m, "t") == "done") { running = false; timer.Stop(); htmlPath = S(m, "html"); jsonPath = S(m, "json"); ShowDone(m); return; }
                running = false; timer.Stop();
                ShowError("The Tune-up stopped before it finished.");
            }
        }

        void ShowDone(Dictionary<string, object> m)
        {
            TitleText.Text = "Tune-up finished";
            SubText.Text = "Took " + S(m, "durationText") + " · report saved";
            // Names of entries the script turned off, with blank ones dropped; only their count is
            // shown.
            var startupOff = (m.TryGetValue("startupOff", out var o) ? o as System.Collections.IEnumerable : null)
                ?.Cast<object>().Select(x => Convert.ToString(x)).Where(x => x.Length > 0).ToList() ?? new List<string>();

            var summary = new StackPanel();
            var stats = new Grid { Margin = new Thickness(0, 4, 0, 14) };
            for (int i = 0; i < 3; i++) stats.ColumnDefinitions.Add(new ColumnDefinition());
            Kpi(stats, 0, "SPACE CLEANED", S(m, "cleaned"), GreenB, null);
            // The before and after values are shown exactly as the done record gives them.
            Kpi(stats, 1, "C: FREE", S(m, "freeBefore") + " → " + S(m, "freeAfter"), TextB, null);
            Kpi(stats, 2, "START-UP", startupOff.Count > 0 ? $"{startupOff.Count} turned off" : "none turned off", TextB, null);
            summary.Children.Add(stats);

            var table = Table(-1, -1.6, 90);
            AddRow(table, true, Head("STEP"), Head("RESULT"), new TextBlock { Text = "CLEANED", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = DimB, TextAlignment = TextAlignment.Right });
            // Rows follow the stepdone records in status-file order, so a step with no stepdone
            // record is not listed.
            for (int i = 0; i < stepResults.Count; i++)
            {
                var r = stepResults[i];
                var result = S(r, "status");
                var resultColor = result == "failed" ? RedB : result == "skipped" ? DimB : result == "listed" ? AmberB : GreenB;
                AddRow(table, i < stepResults.Count - 1,
                    T(S(r, "name"), 13.5, null, false, true),
                    T(S(r, "detail"), 13.5, resultColor, false, true),
                    new TextBlock { Text = S(r, "size").Length > 0 ? S(r, "size") : "-", FontSize = 13.5, Foreground = TextB, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
            }
            summary.Children.Add(table);

            Body.Content = summary;
            // Shows the JSON report's file name without its extension, or nothing when no path
            // came back.
            FooterNote.Text = "Saved: " + (jsonPath != null ? Path.GetFileNameWithoutExtension(jsonPath) : "") + " in All reports";
            FooterButtons.Children.Clear();
            // The button is offered only when the HTML file exists; errors from opening it are
            // ignored.
            if (File.Exists(htmlPath ?? "")) FooterButtons.Children.Add(Btn("Open report", "DarkButton", () => { try { Process.Start(htmlPath); } catch { } }));
            FooterButtons.Children.Add(Btn("Close", "BaseButton", Close));
        }

        /// <summary>
        /// Builds one card in column col of a three-column grid; sub adds a smaller third line when
        /// not null.
        /// </summary>
        static void Kpi(Grid g, int col, string label, string value, Brush fg, string sub)
        {
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = DimB });
            sp.Children.Add(new TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.Bold, Foreground = fg, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            if (sub != null) sp.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = DimB });
            var b = new Border
            {
                Background = InsetB, CornerRadius = new CornerRadius(10), Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(col == 0 ? 0 : 6, 0, col == 2 ? 0 : 6, 0),
                Child = sp
            };
            Grid.SetColumn(b, col);
            g.Children.Add(b);
        }

        void ShowError(string text)
        {
            // Clearing running means closing after an error does not ask to stop.
            running = false;
            Body.Content = T(text, 14, TextB, false, true);
            FooterNote.Text = "";
            FooterButtons.Children.Clear();
            FooterButtons.Children.Add(Btn("Close", "BaseButton", Close));
        }

        // ---------- process ----------
        Process StartPs(string args)
        {
            // Both streams are redirected and read by empty handlers so the pipes keep draining;
            // the output is thrown away, and progress comes only through the status file.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" " + args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(script),
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            var p = new Process { StartInfo = psi };
            p.OutputDataReceived += (s, e) => { };
            p.ErrorDataReceived += (s, e) => { };
            p.Start(); p.BeginOutputReadLine(); p.BeginErrorReadLine();
            return p;
        }

        (int Code, string Output) RunPs(string args, int timeoutMs)
        {
            // Same command line as StartPs, but the output is collected and the call waits for
            // exit.
            var psi = new ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" " + args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(script),
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
            };
            var sb = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // The handlers run on thread-pool threads, so the shared builder is locked on each
                // append and on the final read.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                // A start failure returns -1 and the exception message as the output.
                try { p.Start(); } catch (Exception ex) { return (-1, ex.Message); }
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                // On timeout the process is killed and (-1, "timed out") is returned, discarding
                // collected output.
                if (!p.WaitForExit(timeoutMs)) { try { p.Kill(); } catch { } return (-1, "timed out"); }
                // The wait without a timeout lets the asynchronous output handlers finish before
                // the text is read.
                p.WaitForExit();
                lock (sb) return (p.ExitCode, sb.ToString());
            }
        }

        void Kill()
        {
            // taskkill /T /F ends the whole process tree by force, then waits up to 5 s; every
            // error is ignored.
            try { if (proc != null && !proc.HasExited) Process.Start(new ProcessStartInfo("taskkill", $"/PID {proc.Id} /T /F") { CreateNoWindow = true, UseShellExecute = false })?.WaitForExit(5000); } catch { }
        }

        static string Last(string text, int n)
        {
            // Lines are split on \n, trimmed at the end (dropping \r) and emptied of blanks; e.g.
            // "a\r\n\r\nb\r\nc" with n = 2 gives "b\nc".
            var lines = (text ?? "").Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0).ToArray();
            return string.Join("\n", lines.Skip(Math.Max(0, lines.Length - n)));
        }
    }

    // Fills a Grid row by row with a fixed number of equal columns.
    class UniformGrid2
    {
        /// <summary>
        /// n counts the elements added so far and decides each one's cell.
        /// </summary>
        readonly int cols; int n;
        public readonly Grid Panel = new Grid();
        public UniformGrid2(int columns) { cols = columns; for (int i = 0; i < cols; i++) Panel.ColumnDefinitions.Add(new ColumnDefinition()); }
        public void Add(UIElement e)
        {
            // A new auto-height row is added whenever n is a multiple of cols; with 2 columns the
            // third element (n = 2) opens row 1 and lands in column 0.
            if (n % cols == 0) Panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(e, n / cols); Grid.SetColumn(e, n % cols);
            Panel.Children.Add(e); n++;
        }
    }
}
