/*
 * Runs the Tune-up PowerShell script in a child process, with every folder variable it reads
 * pointed into a temporary tree, and checks what it writes. One test reads the plan file, one the
 * status lines and report of a full run, and one the error line when the report folder cannot be
 * created. Each test gets its own root, created by the constructor and deleted with everything in
 * it by Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NorvaRen.Tests
{
    // Runs the Tune-up script with PowerShell 7 (the local dotnet tool) and the arguments
    // TuneupWindow builds, against a folder tree that stands in for the PC's folders.
    public class TuneupEngineTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own fresh folder.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "tuneup-" + Guid.NewGuid().ToString("N"));

        public TuneupEngineTests() { Directory.CreateDirectory(root); }

        public void Dispose() { Directory.Delete(root, true); }

        /// <summary>
        /// Creating an existing folder is harmless, and names with a slash, such as TEMP/sub,
        /// create the nested folders.
        /// </summary>
        string Folder(string name) { return Directory.CreateDirectory(Path.Combine(root, name)).FullName; }

        string Engine(string args)
        {
            var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elvelix-Tuneup.ps1");
            // Runs PowerShell through the dotnet tool, so the tests need that tool restored.
            var psi = new ProcessStartInfo("dotnet", "pwsh -NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"" + script + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(script)
            };
            // Points each variable the script reads at a folder under root, so the script only
            // sees and deletes files in this tree.
            foreach (var v in new[] { "TEMP", "LOCALAPPDATA", "USERPROFILE", "windir", "ProgramData", "SystemDrive" })
                psi.EnvironmentVariables[v] = Folder(v);
            using (var p = Process.Start(psi))
            {
                // Output and errors are returned together and used as assertion messages, so a
                // failure shows what the script printed.
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        List<Dictionary<string, object>> Status(string file)
        {
            // Every line must be valid JSON here, and a bad line fails the test.
            return File.ReadAllLines(file).Select(Json.Deserialize<Dictionary<string, object>>).ToList();
        }

        static string Touch(string dir, string name, int daysOld, long length)
        {
            var path = Path.Combine(dir, name);
            // Sets the file's length without writing data, and then backdates its last write by
            // daysOld days.
            using (var f = File.Create(path)) f.SetLength(length);
            File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        [Fact]
        public void PlanHoldsWhatShowChoicesReads()
        {
            var planFile = Path.Combine(root, "plan.json");
            var output = Engine("-Plan -ResultFile \"" + planFile + "\"");
            var plan = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(planFile));
            // The drive comes from SystemDrive, which Engine points at root's SystemDrive folder.
            Assert.True(Path.Combine(root, "SystemDrive") == (string)plan["drive"], output);
            Assert.True(Convert.ToDouble(plan["totalBytes"]) >= Convert.ToDouble(plan["freeBytes"]));
            Assert.True(Convert.ToDouble(plan["freeBytes"]) > 0);
            Assert.IsType<bool>(plan["ssd"]);
            // No registry here, so no start-up programs.
            Assert.Empty((IEnumerable)plan["startup"]);
        }

        [Fact]
        public void RunCleansListsAndReportsEachStep()
        {
            var temp = Folder("TEMP");
            // A three-day-old file in TEMP, expected to be deleted; fresh.tmp, written today in a
            // subfolder, is expected to stay.
            var old = Touch(temp, "old.tmp", 3, 4096);
            var fresh = Touch(Folder("TEMP/sub"), "fresh.tmp", 0, 4096);
            // 600 shifted left by 20 is 600 MiB (629,145,600 bytes), large enough to be listed
            // while the file itself is kept.
            var big = Touch(Folder("USERPROFILE/Downloads"), "big.iso", 100, 600L << 20);
            var ids = Path.Combine(root, "startup.txt");
            File.WriteAllLines(ids, new[] { "Spotify" });
            var statusFile = Path.Combine(root, "status.jsonl");
            File.WriteAllText(statusFile, "");
            var reports = Path.Combine(root, "reports");

            var output = Engine("-Run -Steps Temp,Browser,RecycleBin,WindowsUpdate,Startup,Ssd,BigDownloads -StatusFile \""
                + statusFile + "\" -OutputRoot \"" + reports + "\" -DisableStartupFile \"" + ids + "\"");
            var status = Status(statusFile);

            Assert.False(File.Exists(old), output);
            Assert.True(File.Exists(fresh));
            Assert.True(File.Exists(big));
            var steps = status.Where(m => (string)m["t"] == "stepdone").ToDictionary(m => (string)m["key"], m => (string)m["status"]);
            // Start-up needs the registry, which only Windows has: the step fails and the run goes on.
            Assert.Equal(new Dictionary<string, string>
            {
                ["Temp"] = "done", ["Browser"] = "skipped", ["RecycleBin"] = "done", ["WindowsUpdate"] = "done",
                ["Startup"] = "failed", ["Ssd"] = "skipped", ["BigDownloads"] = "listed",
            }, steps);
            // The first finished step is Temp, and the single 4096-byte file it removed is
            // reported as "4 KB".
            Assert.Equal("4 KB", status.First(m => (string)m["t"] == "stepdone")["size"]);
            // The final status line is "done", and it carries the paths of the HTML and JSON
            // reports.
            var done = status.Last();
            Assert.Equal("done", done["t"]);
            Assert.True(File.Exists((string)done["html"]));
            var report = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText((string)done["json"]));
            Assert.Equal(big, ((Dictionary<string, object>)((IList)report["bigDownloads"])[0])["path"]);
        }

        [Fact]
        public void RunThatCannotWriteItsReportEndsWithAnError()
        {
            var statusFile = Path.Combine(root, "status.jsonl");
            File.WriteAllText(statusFile, "");
            // The output folder is placed under a file, so it cannot be created, and the run has
            // to end with an error line.
            var output = Engine("-Run -Steps Temp -StatusFile \"" + statusFile + "\" -OutputRoot \"" + statusFile + "/reports\"");
            var last = Status(statusFile).Last();
            Assert.True("error" == (string)last["t"], output);
            Assert.StartsWith("The Tune-up stopped: ", (string)last["text"]);
        }
    }
}
