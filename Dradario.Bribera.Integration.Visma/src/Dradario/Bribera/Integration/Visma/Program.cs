/*
 * Entry point that parses name=value command line arguments and then does one of three things:
 * writes a template configuration, installs or uninstalls the Windows service, or loads the
 * configuration and runs the ServiceEmployer in console or service mode. The configuration is
 * loaded once and published through DataJunction.ServiceConfig. Its log file name is handed to
 * log4net before logging is configured. The working directory is moved to the config file's
 * folder, so relative paths used later, such as FileStatusManager's processedFiles.txt, resolve
 * there. Install and uninstall go through InstallHelper to ISUVismaServiceInstaller, which
 * registers this program to be launched with --service.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.IO;
using System.Configuration.Install;
using System.Reflection;

using Dradario.Bribera.Integration.Visma.Service;
using Dradario.Bribera.Integration.Visma.Service.Data;
using Dradario.Bribera.Integration.Visma.Models;

using AdkNet4Wrapper;


namespace Dradario.Bribera.Integration.Visma
{
    static class MainProgram
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Command line argument containing the name and value of the parsed argument.
        /// </summary>
        public class CommandLineArgument
        {
            public string Name { get; set; }

            public string Value { get; set; }

            public override string ToString()
            {
                return Value;
            }

            /// <summary>
            /// Only Parse creates instances. Starting both properties as empty means a flag without
            /// '=' has Value "" and ToString never returns null.
            /// </summary>
            private CommandLineArgument()
            {
                Name = "";
                Value = "";
            }

            /// <summary>
            /// Splits on the first '=' only: "--config=a=b.xml" gives Name "--config" and Value
            /// "a=b.xml", while "-d" gives Name "-d" and an empty Value. Names keep their dashes,
            /// so callers look them up as "--config" or "-c".
            /// </summary>
            public static CommandLineArgument Parse(string data)
            {
                var pair = data.Split("=".ToCharArray(), 2);

                CommandLineArgument arg = new CommandLineArgument();
                arg.Name = pair[0];

                if (pair.Length > 1)
                {
                    arg.Value = pair[1];
                }

                return arg;
            }
        }

        /// <summary>
        /// A collection of parsed command line arguments.
        /// </summary>
        public class CommandLineArgumentCollection
        {
            /// <summary>
            /// Keyed by argument name with the dictionary's default case-sensitive comparer, so
            /// "--Config" and "--config" are different arguments.
            /// </summary>
            protected Dictionary<string, CommandLineArgument> args;

            public CommandLineArgumentCollection()
            {
                args = new Dictionary<string, CommandLineArgument>();
            }

            /// <summary>
            /// This index returns the value of the argument whose name matches the parameter name.
            /// Correct values for this are, for example, "--instanceid" and "/u".
            /// </summary>
            /// <param name="name">The parameter name to retrieve, never null.</param>
            /// <returns>String value of the argument given with the parameter name.</returns>
            public string this[string name]
            {
                // A missing name yields "" rather than null, which InstallService relies on when
                // it builds "/configfile=" from an absent --config.
                get
                {
                    if (args.ContainsKey(name))
                    {
                        return args[name].Value;
                    }
                    return "";
                }
            }

            /// <summary>
            /// Dictionary.Add throws ArgumentException on a duplicate name, so repeating an
            /// argument on the command line makes Parse fail.
            /// </summary>
            public void Add(CommandLineArgument arg)
            {
                args.Add(arg.Name, arg);
            }

            public bool HasArg(string name)
            {
                if (args.ContainsKey(name))
                {
                    return true;
                }
                return false;
            }

            public static CommandLineArgumentCollection Parse(string[] args)
            {
                CommandLineArgumentCollection c = new CommandLineArgumentCollection();
                foreach (var arg in args)
                {
                    c.Add(CommandLineArgument.Parse(arg));
                }

                return c;
            }

            /// <summary>
            /// Produces a line such as "[--config]=[a.xml] [-d]=[] " for the debug log, printing
            /// each value through CommandLineArgument.ToString.
            /// </summary>
            public override string ToString()
            {
                string s = "";
                foreach (var key in args.Keys)
                {
                    s += String.Format("[{0}]=[{1}] ", key, args[key]);
                }
                return s;
            }
        }

        /// <summary>
        /// Command line options:
        /// 
        /// --config=filename               Load alternative configuration file. 
        /// --service                       Start as a service. 
        /// --install                       Install service. 
        /// --install --uninstall           Uninstall service
        /// --uninstall                     alt. uninstall service. 
        /// --instance=name                 Instance name for multi installation environments using the same log folder.
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            //Get command line options. 
            CommandLineArgumentCollection argsCol = CommandLineArgumentCollection.Parse(args);

            // Checked first, so it wins over every other flag. The template is written without
            // reading any configuration or setting up logging.
            if (argsCol.HasArg("--newconfigfile"))
            {
                GenerateNewConfigFile(argsCol["--newconfigfile"]);
                return;
            }

            // install or uinstall service
            if (argsCol.HasArg("--uninstall"))
            {
                // Uninstall is tested before install, so "--install --uninstall" uninstalls, as
                // the usage notes describe.
                UninstallService(argsCol);
                return;
            }

            if (argsCol.HasArg("--install"))
            {
                InstallService(argsCol);
                return;
            }

            // Precedence is --config, then -c, then ServiceConfig.xml next to the executable.
            string configFile = "";

            //Get the path of the configfile.
            if (argsCol.HasArg("--config"))
            {
                configFile = argsCol["--config"];
            }
            else if (argsCol.HasArg("-c"))
            {
                configFile = argsCol["-c"];
            }
            else
            {
                //If no configuration file is given as an argument. Look for ServiceConfig.xml in the same dir as the exe. 
                var exeFileInfo = new FileInfo(Assembly.GetEntryAssembly().Location);
                configFile = string.Format(@"{0}\ServiceConfig.xml", exeFileInfo.DirectoryName);

            }

            var cfInfo = new FileInfo(configFile);

            //Check config file, and in addition print some info. 
            if (!cfInfo.Exists)
            {
                // A missing file, including the default ServiceConfig.xml, only prints usage and
                // exits. Nothing is logged because log4net is not configured yet.
                PrintUsage();
                return;
            }

            //Set current directory to where we find the config file.
            Directory.SetCurrentDirectory(cfInfo.DirectoryName);
            // FileInfo fixed its full path when it was built, before the directory change, so this
            // keeps the absolute path even if the argument was relative to the old working
            // directory.
            configFile = cfInfo.FullName;


            //Load the configuration file.
            ServiceConfiguration sc = ServiceConfiguration.Load(configFile);
            sc.CreateDirectories();

            //Transport the data to a static random acccess object.
            Dradario.Bribera.Integration.Visma.Service.DataJunction.ServiceConfig = sc;

            //Set the logfile that we should log to. 
            log4net.GlobalContext.Properties["LogFileName"] = sc.LogFile;

            //Configure log. Used .config file.
            log4net.Config.XmlConfigurator.Configure();

            // This is the first log call in Main. It comes after LogFileName has been set and
            // log4net has been configured from the .config file.
            log.Info("Starting ISUInVisma " + GetVersionNumber() + ".");
            log.Debug("Program started with these params: " + argsCol);

            // Registered after logging is configured, so an unhandled exception on any thread is
            // written as fatal entries with its message and stack trace. After that, a Connector
            // is connected and then disconnected.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    var ex = (Exception)e.ExceptionObject;

                    log.Fatal(Environment.NewLine +
                    "=============================" +
                    Environment.NewLine +
                    " UNHANDLED PROGRAM EXCEPTION" +
                    Environment.NewLine +
                    "=============================");

                    log.Fatal(ex.Message + "\n" + ex.StackTrace);

                    var c = Connector.Connect();
                    c.Disconnect();
                };

            // -d wins over --service when both are given. If neither is present, Main returns
            // after loading the configuration without starting anything.
            if (argsCol.HasArg("-d"))
            {
                StartAsConsole(configFile);
                return;
            }

            if (argsCol.HasArg("--service"))
            {
                StartAsService(configFile);
                return;
            }
        }

        /// <summary>
        /// Builds a template configuration in which "val" marks each value to fill in, adds three
        /// account codes with their Vat set, and uses fixed defaults for frequencies, ports and
        /// feature flags. It is stored at the given path, and Main returns right after, so nothing
        /// is started.
        /// </summary>
        private static void GenerateNewConfigFile(string filename)
        {
            var ac1 = new AccountCode
            {
                Vat = 25,
                Code = "M1"
            };

            var ac2 = new AccountCode
            {
                Vat = 12,
                Code = "M2"
            };

            var ac3 = new AccountCode
            {
                Vat = 6,
                Code = "M3"
            };

            var accList = new List<AccountCode>();
            accList.Add(ac1);
            accList.Add(ac2);
            accList.Add(ac3);

            // Writes a template in which "val" marks values to fill in.
            var config = new ServiceConfiguration()
            {
                AccountTranslation = new List<AccountMapping>(),
                FilterAccountId = "val",
                FilterArticleName = "val",
                FilterArticleNumber = "val",
                FilterBarcode = "val",
                FilterBlackListFile = "val",
                FilterGroupId = "val",
                FilterGroupName = "val",
                FilterSalesAccount = "val",
                FilterVat = "val",
                FtpBriberaPath = "val",
                FtpPassword = "val",
                FtpServer = "val",
                FtpUsername = "val",
                FtpVismaPath = "val",
                LocalDataPath = "val",
                LogFile = "val",
                ImportErrorFile = "val",
                PaymentAccount = new PaymentMethodAccounts()
                {
                    Card = "val",
                    Cash = "val",
                    Check = "val",
                    Coupon = "val",
                    Default = "val",
                    OtherGiftcard = "val",
                    OwnGiftcard = "val"
                },
                VismaCompanyPath = "val",
                VismaDefaultCustomer = "val",
                VismaPriceList = "val",
                VismaRoundingArticleNumber = "val",
                VismaSystemPath = "val",
                VismaArticleCacheTimeout = 15,
                VismaExportFrequency = 3600,
                VismaImportFrequency = 300,
                VismaAccountingCodes = accList,
                EnableArticleExport = true,
                EnableDataService = true,
                EnableReceiptImport = true,
                DataServiceHost = "127.0.0.1",
                DataServicePort = "2202",
                CentralMaxBufferSize = int.MaxValue,
                CentralMaxReceivedMessageSize = int.MaxValue,
                CentralPassword = "val",
                CentralServerName = "central.posvendor.example",
                CentralServicePort = 80,
                CentralSyncInitialTime = new System.DateTime(1970, 1, 1),
                CentralUseHttps = false,
                CentralUsername = "val",
                EnableCentralIntegration = false
            };

            ServiceConfiguration.Store(config, filename);
        }

        /// <summary>
        /// Called only when the resolved config file does not exist. It writes to the console
        /// because logging is not set up at that point.
        /// </summary>
        private static void PrintUsage()
        {
            Console.WriteLine("Config file is missing.");
            Console.WriteLine("Usage: {0} [-d] --config=Config_file_name",
                System.Reflection.Assembly.GetExecutingAssembly().GetName().Name);
        }

        /// <summary>
        /// InstallHelper runs ISUVismaServiceInstaller from this assembly, which reads instancename
        /// and configfile from these switches. An absent --instance or --config becomes an empty
        /// value, which the installer treats as not given.
        /// </summary>
        private static void InstallService(CommandLineArgumentCollection args)
        {
            // The installer reads the instance name and the configuration file from these parameters.
            ManagedInstallerClass.InstallHelper(new string[] { "/instancename=" + args["--instance"], "/configfile=" + args["--config"], System.Reflection.Assembly.GetExecutingAssembly().Location });
        }

        /// <summary>
        /// "/u" switches InstallHelper to uninstall. Only the instance name is passed because
        /// Uninstall needs nothing else to rebuild the service name.
        /// </summary>
        private static void UninstallService(CommandLineArgumentCollection args)
        {
            ManagedInstallerClass.InstallHelper(new string[] { "/u", "/instancename=" + args["--instance"], System.Reflection.Assembly.GetExecutingAssembly().Location });
        }

        /// <summary>
        /// Runs the employer in the foreground on the main thread: Start, then wait for a key press
        /// that is not echoed, then Stop.
        /// </summary>
        private static void StartAsConsole(string configFile)
        {
            var employer = new ServiceEmployer(configFile);
            log.Info("Starting in Console mode.");
            log.Info("Using configuration file: " + configFile);

            log.Info(Environment.NewLine + Environment.NewLine +
                "***************************************" + Environment.NewLine +
                "* Press any key to terminate program. *" + Environment.NewLine +
                "***************************************" + Environment.NewLine);

            employer.Start();

            System.Console.ReadKey(true);

            employer.Stop();

            log.Info("Program stop");
        }

        /// <summary>
        /// ServiceBase.Run blocks until the service stops. The config path reaches ISUVismaService
        /// through its constructor, since service start arguments are not used.
        /// </summary>
        private static void StartAsService(string configFile)
        {
            log.Info("Starting ISUInVisma in Service mode.");
            log.Info("Using configuration file: " + configFile);
            ServiceBase[] ServicesToRun = new ServiceBase[] { new ISUVismaService(configFile) };
            ServiceBase.Run(ServicesToRun);
        }

        private static string GetVersionNumber()
        {
            var assy = Assembly.GetExecutingAssembly();
            var version = assy.GetName().Version;
            var versionNumber = string.Format("{0}.{1}.{2} revision {3} ({0}.{1}.{2}.{3})",
                version.Major, version.Minor, version.Build, version.Revision);
            return versionNumber;
        }
    }
}
