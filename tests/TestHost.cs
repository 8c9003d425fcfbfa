using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Dradario.Bribera.Integration.Visma.Service;
using Dradario.Bribera.Integration.Visma.Service.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One scratch folder a run: the Visma stand-in's seed company and samples/ServiceConfig.xml,
    /// pointed at the test ports, set up the way Main sets them up. The FTP server (vsftpd on
    /// 127.0.0.1:2121) is started by scripts/test.sh.
    /// </summary>
    public static class TestHost
    {
        public const string Ftp = "127.0.0.1:2121";
        public const int DataServicePort = 12202, CentralPort = 18090;
        public static readonly string Repo, Dir, ConfigFile;
        public static readonly ServiceConfiguration Config;

        static TestHost()
        {
            Repo = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(Repo, "stubs"))) Repo = Path.GetDirectoryName(Repo);
            Dir = NewScratch("inproc");
            ConfigFile = Path.Combine(Dir, "ServiceConfig.xml");
            WriteConfig(ConfigFile, DataServicePort, c => { });
            Directory.SetCurrentDirectory(Dir);
            Config = ServiceConfiguration.Load(ConfigFile);
            Config.CreateDirectories();
            DataJunction.ServiceConfig = Config;
        }

        /// <summary>A new folder with a copy of the seed company and the black list.</summary>
        public static string NewScratch(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "isuinvisma-tests-" + Process.GetCurrentProcess().Id, name);
            Directory.CreateDirectory(Path.Combine(dir, "company"));
            foreach (var f in Directory.GetFiles(Path.Combine(Repo, "stubs/AdkNet4Wrapper/company")))
                File.Copy(f, Path.Combine(dir, "company", Path.GetFileName(f)), true);
            File.Copy(Path.Combine(Repo, "samples/blacklist.txt"), Path.Combine(dir, "blacklist.txt"), true);
            return dir;
        }

        /// <summary>The sample configuration with the test ports, one-second passes and no cache time.</summary>
        public static void WriteConfig(string file, int dataServicePort, Action<ServiceConfiguration> change)
        {
            var c = ServiceConfiguration.Load(Path.Combine(Repo, "samples/ServiceConfig.xml"));
            c.DataServicePort = dataServicePort.ToString();
            c.CentralServicePort = CentralPort;
            c.FtpServer = Ftp;
            c.VismaImportFrequency = 1;
            c.VismaExportFrequency = 1;
            c.VismaArticleCacheTimeout = 0;
            c.EnableArticleExport = c.EnableReceiptImport = c.EnableDataService = c.EnableCentralIntegration = false;
            change(c);
            ServiceConfiguration.Store(c, file);
        }

        /// <summary>
        /// Runs the program's ServiceEmployer with the workers that change enables until ready holds,
        /// then runs then, and stops the workers.
        /// </summary>
        public static void RunWorkers(Action<ServiceConfiguration> change, Func<bool> ready, Action then = null)
        {
            string file = Path.Combine(Dir, "job.xml");
            WriteConfig(file, DataServicePort, change);
            var employer = new ServiceEmployer(file);
            employer.Start();
            try
            {
                Assert.True(WaitFor(ready, 60), "The workers did not get there within a minute.");
                if (then != null) then();
            }
            finally
            {
                employer.Stop();
            }
        }

        /// <summary>The program's connection to the Visma stand-in, opened as while the service runs.</summary>
        public static Connector Visma()
        {
            ServiceEmployer.DesiredServiceState = ServiceState.Run;
            return Connector.Connect();
        }

        public static bool WaitFor(Func<bool> done, int seconds)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                try
                {
                    if (done()) return true;
                }
                catch (Exception)
                {
                }
                Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>The records of a stand-in table as the company folder holds them after AdkClose.</summary>
        public static string[] Table(string name)
        {
            return File.ReadAllLines(Path.Combine(Dir, "company", name + ".txt")).Where(l => !l.StartsWith("#")).ToArray();
        }

        static FtpWebRequest FtpRequest(string path, string method)
        {
            var request = (FtpWebRequest)WebRequest.Create("ftp://" + Ftp + "/" + path);
            request.Method = method;
            request.Credentials = new NetworkCredential("anonymous", "tests@");
            return request;
        }

        public static void FtpUpload(string path, string text)
        {
            var request = FtpRequest(path, WebRequestMethods.Ftp.UploadFile);
            using (var w = new StreamWriter(request.GetRequestStream())) w.Write(text);
            request.GetResponse().Close();
        }

        public static List<string> FtpList(string folder)
        {
            var list = new List<string>();
            using (var r = new StreamReader(FtpRequest(folder, WebRequestMethods.Ftp.ListDirectory).GetResponse().GetResponseStream()))
                for (string line; (line = r.ReadLine()) != null;) list.Add(line);
            return list;
        }

        public static void FtpDeleteAll(string folder)
        {
            foreach (var f in FtpList(folder)) FtpRequest(f.Contains("/") ? f : folder + "/" + f, WebRequestMethods.Ftp.DeleteFile).GetResponse().Close();
        }
    }
}
