/*
 * Finds winget.exe, runs it with its output captured, and parses the table printed by "winget
 * upgrade" into AppUpdate rows, each tagged with an update policy chosen from id and name
 * patterns. ListUpgrades takes the path returned by Find, calls Run and then Parse, and Parse
 * calls PolicyFor on every row it keeps. RunningProcesses maps an app to process names through
 * ProcessMap, falling back to the first word of its name. Describe turns winget exit codes into
 * short text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace NorvaRen
{
    /// <summary>
    /// PolicyFor returns Ask when none of the three pattern tables match.
    /// </summary>
    public enum UpdatePolicy { Auto, Ask, Hold, SelfUpdating }

    /// <summary>Helpers around winget.exe.</summary>
    public static class Winget
    {
        // Packages that update themselves -- upgrading them via winget risks breaking them.
        private static readonly Regex SelfUpdating = new Regex(
            @"^(Microsoft\.Edge|Microsoft\.Office|Microsoft\.Teams|Microsoft\.OneDrive|Microsoft\.WindowsTerminal$|Microsoft\.AppInstaller$|Microsoft\.VCLibs|Microsoft\.UI\.Xaml|Microsoft\.DotNet)",
            RegexOptions.IgnoreCase);

        // Business software -- never upgrade behind the user's back.
        private static readonly Regex Hold = new Regex(
            @"(^|[^a-z])(tally|busy(win)?\b|marg\b|marg ?erp|quickbooks|sap\b|oracle|sqlserver|sql server|mysql|postgres|bank|zoho\.books|zoho books|winman)",
            RegexOptions.IgnoreCase);

        // Safe, low-disruption software that is upgraded automatically.
        private static readonly Regex Auto = new Regex(
            @"google\.chrome|\bgoogle chrome\b|mozilla\.firefox|\bfirefox\b|\bzoom\b|acrobat ?reader|adobe\.acrobat\.reader|7-?zip|notepad\+\+|\bvlc\b|winrar|foxit ?(pdf )?reader|foxit\.foxitreader|webex|whatsapp|\bslack\b|dropbox|google ?drive|google\.googledrive|powertoys|irfanview|greenshot|pdfsam|sumatra ?pdf|teamviewer|anydesk",
            RegexOptions.IgnoreCase);

        public static UpdatePolicy PolicyFor(string id, string name)
        {
            // Joining id and name lets the Hold and Auto patterns match either field, while the
            // SelfUpdating table is tested against the id alone.
            var n = id + " " + name;
            // The order of the checks sets precedence: SelfUpdating beats Hold, and Hold beats
            // Auto. For example, a name that contains both "oracle" and "firefox" gets Hold.
            if (SelfUpdating.IsMatch(id ?? "") || Regex.IsMatch(n, "elvelix", RegexOptions.IgnoreCase)) return UpdatePolicy.SelfUpdating;
            if (Hold.IsMatch(n)) return UpdatePolicy.Hold;
            if (Auto.IsMatch(n)) return UpdatePolicy.Auto;
            return UpdatePolicy.Ask;
        }

        /// <summary>Running instances that would need closing before the update can replace their files.</summary>
        public static Process[] RunningProcesses(AppUpdate app)
        {
            var hay = app.Id + " " + app.Name;
            // Patterns are unanchored and every matching row adds its names, so an id of
            // "Mozilla.Firefox" yields "firefox".
            var names = ProcessMap
                .Where(m => Regex.IsMatch(hay, m.Pattern, RegexOptions.IgnoreCase))
                .SelectMany(m => m.Processes);
            // Fallback uses the leading word of the name when it starts with a letter and has at
            // least three letters, digits or plus signs. "Paint.NET" gives "Paint", while a
            // two-letter name gives no names and an empty result.
            if (!names.Any())
            {
                var m = Regex.Match(app.Name ?? "", @"^[A-Za-z][A-Za-z0-9+]{2,}");
                if (m.Success) names = new[] { m.Value };
            }
            var found = new List<Process>();
            foreach (var n in names.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // GetProcessesByName takes names without ".exe". A failure for one name is ignored
                // so the other names are still searched.
                try { found.AddRange(Process.GetProcessesByName(n)); }
                catch { }
            }
            // Leaves out this program's own process in case a fallback name matches it.
            var me = Process.GetCurrentProcess().Id;
            return found.Where(p => p.Id != me).ToArray();
        }

        /// <summary>
        /// Search order is each PATH entry with environment variables expanded, then the per-user
        /// WindowsApps alias, then the App Installer package folders. It returns null when none of
        /// them has winget.exe, and an exception in one step just moves on to the next.
        /// </summary>
        public static string Find()
        {
            var path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (var dir in path.Split(';'))
            {
                try
                {
                    if (dir.Trim().Length == 0) continue;
                    var p = Path.Combine(Environment.ExpandEnvironmentVariables(dir.Trim()), "winget.exe");
                    if (File.Exists(p)) return p;
                }
                catch { }
            }
            // the common per-user alias
            try
            {
                var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\WindowsApps\winget.exe");
                if (File.Exists(local)) return local;
            }
            catch { }
            // App Installer installs winget under WindowsApps; find the newest copy
            try
            {
                var dirs = Directory.GetDirectories(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps"),
                    "Microsoft.DesktopAppInstaller_*_x64__8wekyb3d8bbwe");
                // The version is the second underscore-separated part of the folder name. For
                // example, "Microsoft.DesktopAppInstaller_1.22.10582.0_x64__8wekyb3d8bbwe" gives
                // 1.22.10582.0, and an unparsable part sorts last as 0.0. The predicate picks the
                // highest-versioned folder that actually contains winget.exe.
                var best = dirs.Select(d => new { Dir = d, Ver = ParseVersion(Path.GetFileName(d).Split('_')[1]) })
                               .OrderByDescending(x => x.Ver).FirstOrDefault(x => File.Exists(Path.Combine(x.Dir, "winget.exe")));
                if (best != null) return Path.Combine(best.Dir, "winget.exe");
            }
            catch { }
            return null;
        }

        private static Version ParseVersion(string s) { Version v; return Version.TryParse(s, out v) ? v : new Version(0, 0); }

        /// <summary>
        /// Stdout and stderr are merged into one string in arrival order. A timeout kills the
        /// process and reports code -1 with whatever output arrived.
        /// </summary>
        public static (int code, string output) Run(string winget, string args, int timeoutMs, ProcessPriorityClass priority = ProcessPriorityClass.Normal)
        {
            var psi = new ProcessStartInfo(winget, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            var sb = new StringBuilder();
            using (var p = new Process { StartInfo = psi })
            {
                // The data handlers run on other threads, so every access to sb is locked.
                p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (sb) sb.AppendLine(e.Data); };
                p.Start();
                // Priority can only be set once the process exists. It throws if the process has
                // already exited, and that failure is ignored.
                try { p.PriorityClass = priority; } catch { }
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    return (-1, sb.ToString());
                }
                p.WaitForExit(); // ensure async streams are flushed
                lock (sb) return (p.ExitCode, sb.ToString());
            }
        }

        public static List<AppUpdate> ListUpgrades(string winget, out string error)
        {
            error = null;
            // 120000 ms is two minutes, and --disable-interactivity keeps winget from waiting on
            // prompts.
            var r = Run(winget, "upgrade --accept-source-agreements --disable-interactivity", 120000);
            if (r.code == -1) { error = "winget did not answer in time."; return new List<AppUpdate>(); }
            var list = Parse(r.output);
            // An error is only set when no rows were parsed, the exit code is non-zero and the
            // output lacks the known "nothing to upgrade" phrases. Rows parsed from a failing run
            // are still returned with error left null.
            if (list.Count == 0 && r.code != 0 && !Regex.IsMatch(r.output, "No installed package|No applicable|0 upgrades", RegexOptions.IgnoreCase))
                error = $"winget could not list updates (exit code 0x{r.code:X8}).";
            return list;
        }

        // winget writes the table with padded columns; locate them from the dash rule.
        public static List<AppUpdate> Parse(string output)
        {
            var list = new List<AppUpdate>();
            // progress lines overwrite themselves with \r; keep the text after the last one
            var lines = output.Replace("\r\n", "\n").Split('\n')
                .Select(l => { var i = l.LastIndexOf('\r'); return i < 0 ? l : l.Substring(i + 1); })
                .Select(l => l.TrimEnd()).ToList();
            int rule = -1;
            // The header is the first line that has at least four whitespace-separated words and
            // is followed by a line of ten or more dashes only.
            for (int i = 0; i + 1 < lines.Count; i++)
                if (Regex.IsMatch(lines[i + 1], @"^-{10,}$") && Regex.Matches(lines[i], @"\S+").Count >= 4) { rule = i; break; }
            if (rule < 0) return list;
            // Column starts are the offsets of the header words, which assumes no header word
            // contains a space.
            var cols = Regex.Matches(lines[rule], @"\S+").Cast<Match>().Select(m => m.Index).ToList();
            for (int i = rule + 2; i < lines.Count; i++)
            {
                var l = lines[i];
                // Reading stops at a blank line, at a summary such as "3 upgrades available", or
                // at a line shorter than the start of the fourth column (or the last column when
                // there are fewer).
                if (l.Trim().Length == 0 || Regex.IsMatch(l, @"^\d+ (upgrades?|package)", RegexOptions.IgnoreCase) || l.Length < cols[Math.Min(3, cols.Count - 1)]) break;
                // Slices from this column's start to the next column's start and trims it. With
                // starts [0,30,55,70,85] and an 80-character line, F(3) is characters 70 to 80 and
                // F(4) is "".
                string F(int c)
                {
                    if (c >= cols.Count) return "";
                    var s = cols[c];
                    if (s >= l.Length) return "";
                    var e = c + 1 < cols.Count ? Math.Min(cols[c + 1], l.Length) : l.Length;
                    return l.Substring(s, Math.Max(0, e - s)).Trim();
                }
                var app = new AppUpdate { Name = F(0), Id = F(1), Version = F(2), Available = F(3), Source = F(4) };
                // Rows whose Id is empty or contains a space are skipped rather than ending the
                // loop, since later rows may still line up.
                if (app.Id.Length == 0 || app.Id.Contains(" ")) continue;
                app.Policy = PolicyFor(app.Id, app.Name);
                list.Add(app);
            }
            return list;
        }

        // id/name pattern -> process names; every matching row contributes
        private static readonly (string Pattern, string[] Processes)[] ProcessMap =
        {
            ("chrome", new[] { "chrome" }),
            ("firefox", new[] { "firefox" }),
            ("zoom", new[] { "Zoom" }),
            ("acrobat", new[] { "AcroRd32", "Acrobat" }),
            ("7-?zip", new[] { "7zFM", "7zG" }),
            ("notepad\\+\\+", new[] { "notepad++" }),
            ("vlc", new[] { "vlc" }),
            ("winrar", new[] { "WinRAR" }),
            ("foxit", new[] { "FoxitPDFReader", "FoxitReader", "FoxitPDFEditor" }),
            ("webex", new[] { "CiscoCollabHost", "webexmta", "atmgr", "webex" }),
            ("whatsapp", new[] { "WhatsApp" }),
            ("slack", new[] { "slack" }),
            ("dropbox", new[] { "Dropbox" }),
            ("google ?drive|googledrive", new[] { "GoogleDriveFS" }),
            ("powertoys", new[] { "PowerToys" }),
            ("irfanview", new[] { "i_view64", "i_view32" }),
            ("greenshot", new[] { "Greenshot" }),
            ("pdfsam", new[] { "pdfsam", "pdfsam-basic" }),
            ("sumatra", new[] { "SumatraPDF" }),
            ("teamviewer", new[] { "TeamViewer" }),
            ("anydesk", new[] { "AnyDesk" }),
        };

        // Readable reasons for the common winget exit codes.
        public static string Describe(int code)
        {
            // The uint cast lets the hex constants above int.MaxValue be compared. The default
            // case formats the original int, so -1 shows as "exit 0xFFFFFFFF".
            switch (unchecked((uint)code))
            {
                case 0: return "Done";
                case 0x8A15002B: return "no newer version applies";
                case 0x8A150056: return "blocked by a pin";
                case 0x8A150011: return "installer hash mismatch";
                case 0x8A15010C: return "needs a restart first";
                case 0x8A150101: return "the app is in use";
                default: return $"exit 0x{code:X8}";
            }
        }
    }
}
