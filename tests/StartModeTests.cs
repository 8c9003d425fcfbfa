/*
 * Runs the built ISUInVisma.exe as a separate mono process in each of its start modes and checks
 * what it prints or logs. Run reads all of standard output and waits up to two minutes for the
 * process to exit. The console and service tests write their own config, with receipt import and
 * the data service enabled on a port of their own. They read the log from the scratch folder's log
 * directory while the process may still hold it open.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dradario.Bribera.Integration.Visma.Service.Data;
using Xunit;

namespace Tests
{
    /// <summary>The start modes of ISUInVisma.exe, each run as its own process under mono.</summary>
    public class StartModeTests
    {
        static string Exe
        {
            get { return Path.Combine(TestHost.Repo, "Dradario.Bribera.Integration.Visma/bin/Debug/net48/ISUInVisma.exe"); }
        }

        static Process Start(string program, string args, string dir)
        {
            // Output is redirected so that Run can capture it, and MONO_IOMAP=all lets mono
            // resolve paths regardless of case and separator.
            var info = new ProcessStartInfo(program, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(info);
        }

        static string Run(string args, string dir)
        {
            using (var p = Start("mono", "\"" + Exe + "\" " + args, dir))
            {
                // Reading to the end before WaitForExit keeps the child from blocking on a full
                // output pipe.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(120000), "ISUInVisma did not exit.");
                return output;
            }
        }

        static string ConfigWithImportAndDataService(string dir, int port)
        {
            string file = Path.Combine(dir, "ServiceConfig.xml");
            // The callers pass ports 12203 and 12204, which keep each process off the in-process
            // host's 12202.
            TestHost.WriteConfig(file, port, c => c.EnableReceiptImport = c.EnableDataService = true);
            return file;
        }

        static string Log(string dir)
        {
            // FileShare.ReadWrite lets the log be read while the program still writes it.
            using (var r = new StreamReader(new FileStream(Path.Combine(dir, "log/ISUInVisma.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return r.ReadToEnd();
        }

        [Fact]
        public void NewConfigFileWritesATemplateThatLoadsBack()
        {
            string dir = TestHost.NewScratch("newconfig"), file = Path.Combine(dir, "template.xml");
            Run("--newconfigfile=" + file, dir);
            var template = ServiceConfiguration.Load(file);
            // The template is filled with placeholders such as "val" and the three accounting
            // codes M1 to M3, and it must load back.
            Assert.Equal("val", template.FtpServer);
            Assert.Equal(new[] { "M1", "M2", "M3" }, template.VismaAccountingCodes.Select(a => a.Code));
            Assert.Equal("val", template.PaymentAccount.Card);
        }

        [Fact]
        public void AMissingConfigFilePrintsTheUsage()
        {
            // -d with a config file that does not exist prints the usage text.
            string output = Run("-d --config=missing.xml", TestHost.NewScratch("usage"));
            Assert.Contains("Config file is missing.", output);
            Assert.Contains("Usage: ISUInVisma [-d] --config=Config_file_name", output);
        }

        [Fact]
        public void ConsoleModeStartsAndStopsTheEnabledWorkers()
        {
            string dir = TestHost.NewScratch("console");
            // The program runs from the parent folder with a relative config path, and the log
            // lands under the config's folder.
            ConfigWithImportAndDataService(dir, 12203);
            // With stdout redirected, Console.ReadKey returns at once, so the program stops again.
            string output = Run("-d --config=console/ServiceConfig.xml", Path.GetDirectoryName(dir));
            Assert.Contains("Starting in Console mode.", output);
            string log = Log(dir);
            Assert.Contains("Threads are up and running.", log);
            Assert.Contains("ImportSlipWorker - Requesting to stop worker", log);
            Assert.Contains("DataServiceWorker - Requesting to stop worker", log);
            // Only enabled workers start, so LoadVismaDataWorker never appears in the log.
            Assert.DoesNotContain("LoadVismaDataWorker", log);
            Assert.Contains("All clear, everything has been stopped now.", log);
        }

        [Fact]
        public void ServiceModeRunsUnderMonoServiceUntilItIsTerminated()
        {
            string dir = TestHost.NewScratch("service"), lockFile = Path.Combine(dir, "service.lock");
            // mono-service writes the process id to the lock file, and the launcher itself is
            // given up to 30 seconds.
            using (var p = Start("mono-service", "-l:" + lockFile + " \"" + Exe + "\" --service --config=" + ConfigWithImportAndDataService(dir, 12204), dir))
                p.WaitForExit(30000);
            Assert.True(TestHost.WaitFor(() => Log(dir).Contains("DataService is open and available for messages."), 60));
            Assert.Contains("ISUVismaService - Starting service.", Log(dir));
            // SIGTERM to the recorded process id stops the service, which must then log a clean
            // stop.
            Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim(), dir).WaitForExit();
            Assert.True(TestHost.WaitFor(() => Log(dir).Contains("All clear, everything has been stopped now."), 60));
            Assert.Contains("ISUVismaService - Stopping service.", Log(dir));
        }
    }
}
