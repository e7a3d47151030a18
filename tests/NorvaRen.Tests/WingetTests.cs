/*
 * Tests the Winget class in two ways. WingetRuleTests covers its pure functions on fixed inputs:
 * update policy by id and name, table parsing and exit-code text. WingetJobTests runs the winget
 * program built from stubs/winget, reached through a changed PATH and a temporary catalogue file,
 * to check finding it, listing upgrades, updating one app and the error paths. Test
 * parallelisation is turned off for the whole assembly because these process-wide variables are
 * changed.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// The winget job tests set PATH and WINGET_CATALOG for the whole process, which the other
// tests' child processes inherit.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvaRen.Tests
{
    /// <summary>
    /// These call only Winget's static functions, with no process or file involved.
    /// </summary>
    public class WingetRuleTests
    {
        /// <summary>
        /// The cases expect self-updating to win over hold, hold over auto, and Ask when nothing
        /// matches, even with a null id and name.
        /// </summary>
        [Theory]
        [InlineData("Microsoft.Teams", "Teams for Tally", UpdatePolicy.SelfUpdating)]
        [InlineData("Elvelix.TrueTest", "TrueTest", UpdatePolicy.SelfUpdating)]
        [InlineData("Zoom.Zoom", "Zoom for Tally", UpdatePolicy.Hold)]
        [InlineData("Google.Chrome", "Google Chrome", UpdatePolicy.Auto)]
        [InlineData("Audacity.Audacity", "Audacity", UpdatePolicy.Ask)]
        [InlineData(null, null, UpdatePolicy.Ask)]
        public void PolicyForTakesSelfUpdatingThenHoldThenAutoElseAsk(string id, string name, UpdatePolicy expected)
        {
            Assert.Equal(expected, Winget.PolicyFor(id, name));
        }

        [Fact]
        public void ParseReadsTheTableUnderTheDashRuleUpToTheFooter()
        {
            // The text starts with progress characters separated by carriage returns, mixes CRLF
            // and LF line ends, has a row whose id column holds spaces and ends with a row after
            // the footer.
            var output = "   - \r   \\ \rName          Id               Version  Available Source\r\n"
                       + "--------------------------------------------------------------\n"
                       + "Google Chrome Google.Chrome    124.0    125.0     winget\n"
                       + "Broken row    Broken id here   1.0      2.0       winget\n"
                       + "TallyPrime    Tally.TallyPrime 4.0      4.1       winget\n"
                       + "3 upgrades available.\n"
                       + "Pinned App    Pinned.App       1.0      2.0       winget\n";
            var list = Winget.Parse(output);
            // Only the two well-formed rows above the footer come back: the row with spaces in its
            // id and the row after the footer are both dropped.
            Assert.Equal(new[] { "Google.Chrome", "Tally.TallyPrime" }, list.Select(a => a.Id));
            var chrome = list[0];
            Assert.Equal(("Google Chrome", "124.0", "125.0", "winget", UpdatePolicy.Auto),
                         (chrome.Name, chrome.Version, chrome.Available, chrome.Source, chrome.Policy));
            Assert.Equal(UpdatePolicy.Hold, list[1].Policy);

            // Output with no dash rule yields no apps.
            Assert.Empty(Winget.Parse("No installed package found matching input criteria.\n"));
        }

        /// <summary>
        /// Two codes have fixed text, and any other code is printed as "exit 0x" with eight
        /// upper-case hex digits.
        /// </summary>
        [Theory]
        [InlineData(unchecked((int)0x8A15002B), "no newer version applies")]
        [InlineData(unchecked((int)0x8A150101), "the app is in use")]
        [InlineData(unchecked((int)0x8A150014), "exit 0x8A150014")]
        public void DescribeNamesKnownCodesAndPrintsOthersAsHex(int code, string expected)
        {
            Assert.Equal(expected, Winget.Describe(code));
        }
    }

    // Runs the winget stand-in (stubs/winget), which the build puts beside the tests.
    public class WingetJobTests : IDisposable
    {
        /// <summary>
        /// The build places the winget program's winget.exe in this same folder.
        /// </summary>
        readonly string dir = AppDomain.CurrentDomain.BaseDirectory;
        readonly string catalog = Path.Combine(Path.GetTempPath(), "winget-catalog-" + Guid.NewGuid().ToString("N") + ".txt");
        /// <summary>
        /// The original PATH is saved so Dispose can restore it for the tests that follow.
        /// </summary>
        readonly string path = Environment.GetEnvironmentVariable("PATH");

        public WingetJobTests()
        {
            File.WriteAllLines(catalog, new[]
            {
                "Google Chrome\tGoogle.Chrome\t124.0.6367.61\t125.0.6422.60\twinget",
                "TallyPrime\tTally.TallyPrime\t4.0\t4.1\twinget",
                "Microsoft Teams\tMicrosoft.Teams\t24004.1\t24060.2\twinget",
                "VLC media player\tVideoLAN.VLC\t3.0.20\t3.0.20\twinget",
            });
            Environment.SetEnvironmentVariable("WINGET_CATALOG", catalog);
            // Windows' PATH: entries split on ';'.
            Environment.SetEnvironmentVariable("PATH", "%SystemRoot%\\nowhere;" + dir + ";" + path);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("WINGET_CATALOG", null);
            File.Delete(catalog);
        }

        [Fact]
        public void ListThenUpdateAnApp()
        {
            var winget = Winget.Find();
            Assert.Equal(Path.Combine(dir, "winget.exe"), winget);

            // The entry whose installed and available versions are equal is left out, and the rest
            // come back in catalogue order.
            var list = Winget.ListUpgrades(winget, out var error);
            Assert.Null(error);
            Assert.Equal(new[] { ("Google.Chrome", "Google Chrome", "124.0.6367.61", "125.0.6422.60", UpdatePolicy.Auto),
                                 ("Tally.TallyPrime", "TallyPrime", "4.0", "4.1", UpdatePolicy.Hold),
                                 ("Microsoft.Teams", "Microsoft Teams", "24004.1", "24060.2", UpdatePolicy.SelfUpdating) },
                         list.Select(a => (a.Id, a.Name, a.Version, a.Available, a.Policy)));

            // The arguments StartUpdates passes.
            var done = Winget.Run(winget, "upgrade --id \"Google.Chrome\" --exact --silent --accept-package-agreements "
                + "--accept-source-agreements --disable-interactivity", 60000, System.Diagnostics.ProcessPriorityClass.BelowNormal);
            Assert.Equal(0, done.code);
            Assert.DoesNotContain("Google.Chrome", Winget.ListUpgrades(winget, out error).Select(a => a.Id));

            var unknown = Winget.Run(winget, "upgrade --id \"No.Such\" --exact --silent --accept-package-agreements "
                + "--accept-source-agreements --disable-interactivity", 60000);
            // An id missing from the catalogue gives a nonzero exit code that has no fixed text.
            Assert.NotEqual(0, unknown.code);
            Assert.StartsWith("exit 0x", Winget.Describe(unknown.code));
        }

        [Fact]
        public void ListUpgradesErrorPaths()
        {
            // With no upgrade in the catalogue, the program prints "No applicable upgrade found."
            // and exits with a nonzero code, which ListUpgrades must treat as an empty list, not
            // an error.
            File.WriteAllLines(catalog, new[] { "VLC media player\tVideoLAN.VLC\t3.0.20\t3.0.20\twinget" });
            Assert.Empty(Winget.ListUpgrades(Winget.Find(), out var error));
            Assert.Null(error);

            // A winget that fails with no table and no "nothing to upgrade" text.
            Assert.Empty(Winget.ListUpgrades("/bin/false", out error));
            Assert.Equal("winget could not list updates (exit code 0x00000001).", error);
        }
    }
}
