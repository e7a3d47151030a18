/*
 * Asks winget which installed apps have upgrades, lists them with a checkbox each, installs the
 * checked ones one at a time, and saves a JSON report of the run. The Loaded handler calls
 * LoadList, which finds winget and queries it on a worker thread, then ShowList builds the table
 * and the Update button. StartUpdates goes through Chosen in list order; before each app it checks
 * the stop flag and the battery and offers to close the app if it is running, then runs winget at
 * below-normal priority. The running flag blocks closing while the loop runs, and stopAfterThis,
 * set from the Closing prompt or the stop button, makes the loop skip every app that has not
 * started yet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NorvaRen
{
    public class UpdatesWindow : CareDialog
    {
        public const string UpdIcon = "M21 12a9 9 0 11-3-6.7L21 8M21 3v5h-5M12 8v5l3 2";

        private readonly string reportsRoot;
        /// <summary>
        /// Path found by Winget.Find in LoadList; stays null if winget is missing, in which case no
        /// Update button is ever built.
        /// </summary>
        private string winget;
        /// <summary>
        /// stopAfterThis is never cleared, so once it is set every remaining app in this run is
        /// skipped.
        /// </summary>
        private bool running, stopAfterThis;
        private Button primary;
        private List<AppUpdate> apps = new List<AppUpdate>();
        /// <summary>
        /// Holds a checkbox only for apps that are not SelfUpdating, so Chosen can never return a
        /// self-updating app.
        /// </summary>
        private readonly Dictionary<AppUpdate, CheckBox> boxes = new Dictionary<AppUpdate, CheckBox>();

        public UpdatesWindow(Window owner, string reportsRoot) : base(owner, 860, UpdIcon, true)
        {
            this.reportsRoot = reportsRoot;
            TitleText.Text = "App updates";
            SubText.Text = "Checking for updates...";
            Body.Content = T("Asking winget which apps have updates. This can take up to a minute.",
                14, DimB, false, true);
            FooterButtons.Children.Add(Btn("Close", "DarkButton", Close, false));
            // Loading starts only after the window is shown, so the waiting text above is visible
            // during the winget query.
            Loaded += async (s, e) => await LoadList();
            Closing += (s, e) =>
            {
                // While an update runs, closing is always cancelled; answering Yes only sets the
                // stop flag, and the user closes the window with its Close button after the loop
                // ends.
                if (!running) return;
                if (MessageBox.Show(this, "Stop after the app that is updating now?", "Elvelix TrueTest",
                                    MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    stopAfterThis = true;
                e.Cancel = true;
            };
        }

        /// <summary>
        /// Reports false for as long as an update run is in progress.
        /// </summary>
        protected override bool CanClose() { return !running; }

        private async Task LoadList()
        {
            winget = Winget.Find();
            if (winget == null)
            {
                SubText.Text = "";
                Body.Content = T("winget is not on this PC. Install App Installer from the Microsoft Store. "
                               + "(Windows 10 1809 or later, or Windows 11.)", 14, TextB, false, true);
                return;
            }
            string err = null;
            // The query runs off the UI thread; err is assigned inside the lambda and is read only
            // after the await finishes.
            apps = await Task.Run(() => Winget.ListUpgrades(winget, out err));
            // An error is shown only when no apps came back; if winget returned apps along with an
            // error, the error is ignored and the list is shown.
            if (err != null && apps.Count == 0)
            {
                SubText.Text = "";
                Body.Content = T(err, 14, TextB, false, true);
                return;
            }
            if (apps.Count == 0)
            {
                SubText.Text = "winget found no updates";
                Body.Content = T("Every app winget knows about is up to date.", 14, GreenB, false, true);
                return;
            }
            ShowList();
        }

        private void ShowList()
        {
            // Auto sorts first, then Ask, then Hold, and any other policy (such as SelfUpdating)
            // last; ties sort by name ignoring case, so "adobe" comes before "Zoom".
            apps = apps.OrderBy(a => a.Policy == UpdatePolicy.Auto ? 0
                                   : a.Policy == UpdatePolicy.Ask ? 1 : a.Policy == UpdatePolicy.Hold ? 2 : 3)
                       .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();

            // One app gives "1 update", three give "3 updates".
            SubText.Text = apps.Count + " update" + (apps.Count == 1 ? "" : "s") + " found by winget · "
                         + "installed one at a time, at low priority";
            var grid = Table(34, -1.3, -1, 120);
            // The first header cell is empty because that column holds the checkboxes.
            AddRow(grid, true, new UIElement[] { null, Head("APP"), Head("VERSION"), Head("POLICY") });
            for (int i = 0; i < apps.Count; i++)
            {
                var a = apps[i];
                // Self-updating apps get no checkbox, so cb stays null and their cell is left
                // empty.
                bool blocked = a.Policy == UpdatePolicy.SelfUpdating;
                bool hold = a.Policy == UpdatePolicy.Hold;
                CheckBox cb = null;
                if (!blocked)
                {
                    // Only Auto apps start checked. IsChecked is set before any handler is
                    // attached, so this does not trigger UpdateCount or the Hold prompt.
                    cb = new CheckBox
                    {
                        IsChecked = a.Policy == UpdatePolicy.Auto,
                        Style = (Style)Application.Current.FindResource("DarkCheck"),
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    if (hold)
                    {
                        cb.Opacity = 0.55;
                        // This handler is attached before the UpdateCount one. Answering No sets
                        // IsChecked back to false, which raises Unchecked; because UpdateCount
                        // reads the real IsChecked values, the count stays correct.
                        cb.Checked += (s, e) =>
                        {
                            if (MessageBox.Show(this,
                                    a.Name + " is accounting or business software. Update it only with the "
                                    + "customer's agreement, after a backup.\n\nUpdate it anyway?",
                                    "Elvelix TrueTest", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                            { cb.IsChecked = false; return; }
                            cb.Opacity = 1;
                        };
                    }
                    cb.Checked += (s, e) => UpdateCount();
                    cb.Unchecked += (s, e) => UpdateCount();
                    boxes[a] = cb;
                }
                var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                name.Children.Add(T(a.Name, 13.5, blocked || hold ? DimB : TextB, false, true));
                if (hold) name.Children.Add(T("Accounting / business software: update only with the customer",
                                              12, AmberB, false, true));
                var version = T(a.Version + " → " + a.Available, 13, blocked || hold ? DimB : TextB, false, true);
                Border pill = a.Policy == UpdatePolicy.Auto     ? Pill("Auto", "#0E3A24", "#5BE08F")
                            : a.Policy == UpdatePolicy.Ask      ? Pill("Ask", "#24324F", "#B9C5DD")
                            : a.Policy == UpdatePolicy.Hold     ? Pill("Hold", "#3A2A08", "#F8C800")
                                                                : Pill("Updates itself", "#0F2C4B", "#7DBDFF");
                // Every row except the last is passed true, the same value the header row gets.
                AddRow(grid, i < apps.Count - 1, new UIElement[] { cb, name, version, pill });
            }
            Body.Content = grid;

            // The Close-only footer from the constructor is replaced by Close plus the Update
            // button.
            FooterButtons.Children.Clear();
            FooterButtons.Children.Add(Btn("Close", "DarkButton", Close, false));
            primary = Btn("Update", "BaseButton", StartUpdates, true);
            FooterButtons.Children.Add(primary);
            UpdateCount();
        }

        private List<AppUpdate> Chosen
        {
            get
            {
                // Keeps the sorted list order; comparing with true treats an unset (null) checkbox
                // state as unchecked.
                return apps.Where(a => boxes.TryGetValue(a, out CheckBox c) && c.IsChecked == true).ToList();
            }
        }

        private void UpdateCount()
        {
            int n = Chosen.Count;
            if (primary != null)
            {
                // One app gives "Update 1 app"; none gives "Update 0 apps" with the button
                // disabled.
                primary.Content = n == 1 ? "Update 1 app" : "Update " + n + " apps";
                primary.IsEnabled = n > 0;
            }
            // The note is refreshed on every checkbox change, and the percentage is shown without
            // decimals.
            var (pct, plugged) = Native.Battery();
            FooterNote.Text = !Native.HasBattery() || plugged
                ? "On mains power ✓ · apps that are open will be asked about first"
                : "On battery (" + pct.ToString("0") + "%) · updates need 30% or more";
        }

        private static bool BatteryTooLow()
        {
            // A PC without a battery, or one on mains power, never counts as too low. At 29% on
            // battery this returns true, but at 29% while plugged in it returns false.
            if (!Native.HasBattery()) return false;
            var (pct, plugged) = Native.Battery();
            return !plugged && pct < 30;
        }

        private async void StartUpdates()
        {
            var chosen = Chosen;
            if (chosen.Count == 0) return;
            if (BatteryTooLow())
            {
                MessageBox.Show(this, "The battery is below 30%. Plug in the charger before updating apps.",
                    "Elvelix TrueTest", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Set before the progress table is built so that closing is blocked from here on.
            running = true;
            TitleText.Text = "Updating apps";
            var started = DateTime.Now;

            // Progress table
            var rows = new Dictionary<AppUpdate, (ContentControl icon, TextBlock status)>();
            var grid = Table(-1.3, -1, -1);
            AddRow(grid, true, new UIElement[] { Head("APP"), Head("VERSION"), Head("STATUS") });
            for (int i = 0; i < chosen.Count; i++)
            {
                var icon = new ContentControl();
                var status = T("Waiting", 12.5, DimB, true, true);
                // Each app keeps its icon and status cells so the loop can update its row in
                // place.
                rows[chosen[i]] = (icon, status);
                var line = new StackPanel { Orientation = Orientation.Horizontal, Children = { icon, status } };
                AddRow(grid, i < chosen.Count - 1, new UIElement[]
                {
                    T(chosen[i].Name, 13.5, null, false, true),
                    T("→ " + chosen[i].Available, 13, null, false, true),
                    line,
                });
            }
            Body.Content = grid;
            FooterNote.Text = "Results are saved when it finishes";
            FooterButtons.Children.Clear();
            // Only sets the flag; the winget run already in progress is not interrupted.
            var stopBtn = Btn("Stop after this app", "DarkButton", () => stopAfterThis = true, false);
            FooterButtons.Children.Add(stopBtn);

            var log = new List<Dictionary<string, object>>();
            int ok = 0, failed = 0, skipped = 0, n = 0;
            foreach (var a in chosen)
            {
                n++;
                // The format gives minutes and seconds, so 125 seconds shows as "2 min 5 s".
                SubText.Text = n + " of " + chosen.Count + " · " + (DateTime.Now - started).ToString(@"m\ \m\i\n\ s\ \s");
                var (icon, status) = rows[a];
                string result, detail = "";
                int code = 0;

                // The checks run in this order: stop request, then battery, then whether the app
                // is open.
                if (stopAfterThis) { result = "skipped"; detail = "stopped"; }
                else if (BatteryTooLow()) { result = "skipped"; detail = "battery below 30%"; }
                else
                {
                    bool go = true;
                    var procs = Winget.RunningProcesses(a);
                    // After a Yes the update goes ahead even if the app did not close, since
                    // CloseApp's result is not checked.
                    if (procs.Length > 0)
                    {
                        if (MessageBox.Show(this, "Close " + a.Name + " to update it?\n\n"
                                + "It's open now. Save any open work in it first.",
                                "Elvelix TrueTest", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                            await Task.Run(() => CloseApp(procs));
                        else { go = false; result = "skipped"; detail = "left open"; }
                    }
                    if (go)
                    {
                        icon.Content = Spinner();
                        status.Text = "Updating...";
                        status.Foreground = BlueB;
                        // A null Id becomes empty, and double quotes are removed so the Id cannot
                        // break out of the quoted argument.
                        string id = (a.Id ?? "").Replace("\"", "");
                        // The timeout is 20 × 60 × 1000 = 1,200,000 ms, which is 20 minutes.
                        var exit = await Task.Run(() => Winget.Run(winget,
                            "upgrade --id \"" + id + "\" --exact --silent --accept-package-agreements "
                            + "--accept-source-agreements --disable-interactivity", 20 * 60 * 1000,
                            ProcessPriorityClass.BelowNormal));
                        code = exit.code;
                        result = code == 0 ? "done" : "failed";
                        // Exit code -1 is reported as the timeout. Every other code, including 0,
                        // gets the text from Winget.Describe, but that text is only displayed when
                        // the update failed.
                        detail = code == -1 ? "timed out after 20 min" : Winget.Describe(code);
                    }
                    else result = "skipped";
                }

                // The spinner is cleared whatever the result, including for skipped apps that
                // never showed one.
                icon.Content = null;
                if (result == "done") { ok++; status.Text = "✓ Done"; status.Foreground = GreenB; }
                else if (result == "failed") { failed++; status.Text = "✕ Failed (" + detail + ")"; status.Foreground = RedB; }
                else { skipped++; status.Text = "Skipped (" + detail + ")"; status.Foreground = DimB; }

                // Every chosen app gets an entry, skipped ones too, with exitCode left at 0 when
                // winget did not run.
                log.Add(new Dictionary<string, object>
                {
                    ["name"] = a.Name, ["id"] = a.Id, ["from"] = a.Version, ["to"] = a.Available,
                    ["policy"] = a.PolicyLabel, ["result"] = result, ["exitCode"] = code, ["detail"] = detail,
                });
            }
            running = false;

            // With ok=1, failed=0 and skipped=2 this gives "1 app updated, 0 failed, 2 skipped".
            string summary = ok + " app" + (ok == 1 ? "" : "s") + " updated, " + failed + " failed"
                           + (skipped > 0 ? ", " + skipped + " skipped" : "");
            TitleText.Text = "App updates finished";
            SubText.Text = summary + " · took " + (DateTime.Now - started).ToString(@"m\ \m\i\n\ s\ \s");

            string path = "", saveError = "";
            try
            {
                Directory.CreateDirectory(reportsRoot);
                // The name uses the start time down to the minute, so two runs started in the same
                // minute write to the same file and the later run replaces the earlier one.
                path = Path.Combine(reportsRoot, "app-updates-" + started.ToString("yyyyMMdd-HHmm") + ".json");
                var doc = new Dictionary<string, object>
                {
                    ["tool"] = "Elvelix TrueTest App updates",
                    ["computer"] = Environment.MachineName,
                    ["started"] = started.ToString("s"),
                    ["finished"] = DateTime.Now.ToString("s"),
                    ["updated"] = ok, ["failed"] = failed, ["skipped"] = skipped,
                    ["summary"] = summary,
                    ["apps"] = log,
                };
                File.WriteAllText(path, Json.Serialize(doc));
            }
            catch (Exception ex) { path = ""; saveError = ex.Message; }

            // On failure path was reset to empty, so the exception message is shown instead of a
            // file name.
            FooterNote.Text = path != "" ? "Saved: " + Path.GetFileName(path) + " in All reports" : "Results not saved: " + saveError;
            FooterButtons.Children.Clear();
            FooterButtons.Children.Add(Btn("Close", "BaseButton", Close, false));
        }

        // Ask the app to close itself first (Save prompts), then kill it after 10 seconds
        private static void CloseApp(Process[] procs)
        {
            // Errors from each process, such as one that has already exited, are swallowed so the
            // others are still handled.
            foreach (var p in procs) { try { p.CloseMainWindow(); } catch { } }
            var until = DateTime.Now.AddSeconds(10);
            foreach (var p in procs)
            {
                try
                {
                    // The 10-second deadline is shared by all the processes, so the total wait is
                    // about 10 seconds rather than 10 per process; a later process may get 0 ms,
                    // which only checks once before killing it.
                    int ms = (int)Math.Max(0, (until - DateTime.Now).TotalMilliseconds);
                    if (!p.WaitForExit(ms)) p.Kill();
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Version is the installed version and Available is the target version; ShowList displays them
    /// as "Version → Available".
    /// </summary>
    public class AppUpdate
    {
        public string Name, Id, Version, Available, Source;
        public UpdatePolicy Policy;
        /// <summary>
        /// The default branch covers SelfUpdating and any other value, matching the pill text in
        /// ShowList; this label is also written to the JSON log.
        /// </summary>
        public string PolicyLabel
        {
            get
            {
                switch (Policy)
                {
                    case UpdatePolicy.Auto: return "Auto";
                    case UpdatePolicy.Ask: return "Ask";
                    case UpdatePolicy.Hold: return "Hold";
                    default: return "Updates itself";
                }
            }
        }
    }
}
