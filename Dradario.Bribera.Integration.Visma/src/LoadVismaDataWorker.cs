/*
 * Repeatedly exports Visma data. Each pass applies the account translation through a new
 * VismaExport and refreshes the cache. It then writes Cache.Articles to the FTP Bribera path with
 * up to five attempts and sleeps for VismaExportFrequency seconds. The state is checked again
 * between steps, so a stop skips the cache refresh and the save.
 */
using Dradario.Bribera.Integration.Visma.Service.Data;
using log4net;
using System;
using System.Reflection;
using System.Threading;

namespace Dradario.Bribera.Integration.Visma.Service
{
    public class LoadVismaDataWorker : Worker
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private DataJunction sharedData;

        public LoadVismaDataWorker(DataJunction sharedData)
        {
            this.sharedData = sharedData;
        }

        public override void RequestStop()
        {
            log.Debug("Requesting to stop worker.");

            Connector connector = Connector.Connect();
            connector.Disconnect();

            base.RequestStop();
        }

        public override void DoWork()
        {
            while (ServiceEmployer.DesiredServiceState == ServiceState.Run)
            {
                // Built fresh from the config on every pass.
                VismaExport vismaExport = new VismaExport(this.sharedData.Config);

                vismaExport.ApplyAccountTranslation();

                if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
                {
                    Cache.ValidateCache(false);
                }

                Thread.Sleep(1000);

                if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
                {
                    bool savedOk = false;
                    int saveTried = 0;
                    // Allows at most five attempts. If every attempt throws, saveTried reaches 5
                    // and the pass moves on to sleeping with nothing saved.
                    while (!savedOk && saveTried < 5)
                    {
                        try
                        {
                            log.Info("Saving data, may take a few minutes.");

                            ExportFile.Save(Cache.Articles, sharedData.Config.FtpServer, sharedData.Config.FtpUsername, sharedData.Config.FtpPassword, sharedData.Config.FtpBriberaPath);
                            savedOk = true;
                        }
                        catch (Exception e)
                        {
                            log.Error("Data saving was interupted. " + e.Message);
                            saveTried++;
                            savedOk = false;
                            // Adds one second between failed attempts on top of the attempt
                            // itself.
                            Thread.Sleep(1000); // Add one extra second delay after error
                        }
                    }
                }

                log.Info("Sleeping for " + sharedData.Config.VismaExportFrequency.ToString() + " seconds.");

                // Sleeps in one-second steps and exits early once mayWork is cleared.
                for (int i = 0; i < sharedData.Config.VismaExportFrequency; i++)
                {
                    Thread.Sleep(1000);
                    if (!this.mayWork)
                    {
                        break;
                    }

                }
            }
        }
    }
}
