// Stand-in for winget.exe, Windows' package manager, which can't be had off Windows. It is not
// winget: it answers only the two calls the App updates window makes, from a plain catalogue
// of installed apps (one a line, tab-separated: name, id, installed version, available version,
// source). The catalogue's path comes from WINGET_CATALOG, else catalog.txt beside the .exe.
using System;
using System.IO;
using System.Linq;

namespace WingetStandIn
{
    static class Program
    {
        const int NoApplicableUpgrade = unchecked((int)0x8A15002B);
        const int NoPackageFound = unchecked((int)0x8A150014);

        static int Main(string[] args)
        {
            var catalog = Environment.GetEnvironmentVariable("WINGET_CATALOG");
            if (string.IsNullOrEmpty(catalog))
                catalog = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "catalog.txt");
            var lines = File.ReadAllLines(catalog);
            var apps = lines.Select(l => l.Split('\t')).Where(f => f.Length >= 5 && !f[0].StartsWith("#")).ToList();
            if (args.Length == 0 || args[0] != "upgrade") { Console.WriteLine("The stand-in answers only 'upgrade'."); return NoPackageFound; }

            int at = Array.IndexOf(args, "--id");
            if (at >= 0 && at + 1 < args.Length)
            {
                var app = apps.FirstOrDefault(f => f[1] == args[at + 1]);
                if (app == null) { Console.WriteLine("No installed package found matching input criteria."); return NoPackageFound; }
                if (CompareVersions(app[3], app[2]) <= 0) { Console.WriteLine("No applicable upgrade found."); return NoApplicableUpgrade; }
                Console.WriteLine("Successfully installed " + app[0] + " " + app[3]);
                // The line of that app gets its installed version set to the available one.
                File.WriteAllLines(catalog, lines.Select(l => l.Split('\t').ElementAtOrDefault(1) == app[1]
                    ? string.Join("\t", new[] { app[0], app[1], app[3], app[3] }.Concat(app.Skip(4))) : l));
                return 0;
            }

            var rows = apps.Where(f => CompareVersions(f[3], f[2]) > 0).Select(f => f.Take(5).ToArray()).ToList();
            if (rows.Count == 0) { Console.WriteLine("No applicable upgrade found."); return NoApplicableUpgrade; }
            var head = new[] { "Name", "Id", "Version", "Available", "Source" };
            var widths = Enumerable.Range(0, 5).Select(c => rows.Max(r => r[c].Length) + 1).Select((w, c) => Math.Max(w, head[c].Length + 1)).ToArray();
            string Line(string[] f) => string.Concat(f.Select((v, c) => v.PadRight(widths[c]))).TrimEnd();
            Console.WriteLine(Line(head));
            Console.WriteLine(new string('-', widths.Sum()));
            foreach (var r in rows) Console.WriteLine(Line(r));
            Console.WriteLine(rows.Count + (rows.Count == 1 ? " upgrade available." : " upgrades available."));
            return 0;
        }

        // Compares dotted versions part by part, numerically where both parts are numbers.
        static int CompareVersions(string a, string b)
        {
            var x = a.Split('.');
            var y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                var p = i < x.Length ? x[i] : "0";
                var q = i < y.Length ? y[i] : "0";
                int c = long.TryParse(p, out var m) && long.TryParse(q, out var n) ? m.CompareTo(n) : string.CompareOrdinal(p, q);
                if (c != 0) return c;
            }
            return 0;
        }
    }
}
