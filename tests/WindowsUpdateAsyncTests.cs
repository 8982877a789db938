/*
 * Runs the program's entry point against a temporary catalogue file and checks what it writes to
 * the console and back to that file. RunMain writes the catalogue, points WUA_CATALOG at it and
 * redirects Console output before the run, so the stub session reads that file when it is created.
 * The environment variable and console writer are process-wide, and every test shares one path
 * field per test instance.
 */
namespace WindowsUpdateAsync.Tests
{
    using System;
    using System.IO;
    using Xunit;

    public class WindowsUpdateAsyncTests
    {
        // A and B match a clause of the criteria; C misses one condition.
        private const string Catalog =
            "Title=A;Description=a;IsInstalled=0;IsPresent=0;DeploymentAction=Installation\n" +
            "Title=B;Description=b;IsInstalled=1;IsPresent=1;DeploymentAction=Uninstallation\n" +
            "Title=C;Description=c;IsInstalled=1;IsPresent=1;DeploymentAction=Installation;RebootRequired=0\n";

        private readonly string path = Path.GetTempFileName();

        private string RunMain(string catalog)
        {
            File.WriteAllText(path, catalog);
            Environment.SetEnvironmentVariable("WUA_CATALOG", path);
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            // The entry point is taken from the assembly that holds the stub session classes and
            // is given an empty argument array.
            typeof(WUApiLib.UpdateSessionClass).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
            return output.ToString();
        }

        [Fact]
        public void SearchListsExactlyTheMatchingUpdates()
        {
            string output = RunMain(Catalog);
            Assert.Contains("Found 2 Relavant Patches\nTitle ===== A \n\n  Description ==== a\n\n\nTitle ===== B ", output);
            Assert.DoesNotContain("Title ===== C", output);
        }

        [Fact]
        public void DownloadPrintsEachFoundUpdate()
        {
            Assert.Contains("Downloaded A\nDownloaded B\n", RunMain(Catalog));
        }

        [Fact]
        public void InstallCarriesOutEachDeploymentActionAndSavesTheCatalog()
        {
            string output = RunMain(Catalog);
            Assert.Contains("A Status : Installed", output);
            Assert.DoesNotContain("B Status", output);
            // Installing sets A's flags to 1 and B's to 0, since B's action is Uninstallation, and
            // the stub saves the result to the catalogue file.
            Assert.StartsWith("Title=A;Description=a;IsInstalled=1;IsPresent=1;DeploymentAction=Installation\nTitle=B;Description=b;IsInstalled=0;IsPresent=0;", File.ReadAllText(path));
        }

        [Fact]
        public void NothingFoundStopsAfterTheCount()
        {
            // Only C's line is kept, so no update matches and the count is 0.
            string output = RunMain(Catalog.Substring(Catalog.IndexOf("Title=C")));
            Assert.Contains("Found 0 Relavant Patches", output);
            Assert.DoesNotContain("Downloading", output);
        }
    }
}
