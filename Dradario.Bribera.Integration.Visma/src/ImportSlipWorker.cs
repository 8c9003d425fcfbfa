/*
 * Repeatedly imports files from FTP and tracks their progress in a file-status store under the
 * local data path. Each pass refreshes the cache, reloads the stored status, lists the server
 * files through NotationFiles and records them. It then loads each file in turn, saves the status
 * after each success, and works through deletions before sleeping. Deletion takes two passes: a
 * file marked ReadyToDelete only gets DeleteFile set at the end of a pass, and is deleted at the
 * start of the next pass's delete step if it is still in the mid tier.
 */
using Dradario.Bribera.Integration.Visma.BusinessLogic;
using Dradario.Bribera.Integration.Visma.Service.Data;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Dradario.Bribera.Integration.Visma.Service
{
    public class ImportSlipWorker : Worker
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private DataJunction sharedData;

        public ImportSlipWorker(DataJunction sharedData)
        {
            this.sharedData = sharedData;
        }

        public override void RequestStop()
        {
            log.Debug("Requesting to stop worker");

            Connector connector = Connector.Connect();
            connector.Disconnect();

            base.RequestStop();
        }

        public override void DoWork()
        {
            while (ServiceEmployer.DesiredServiceState == ServiceState.Run)
            {
                //Update cache.
                Cache.ValidateCache(false);

                FileStatusManager importStatus = new FileStatusManager() { DataPath = sharedData.Config.LocalDataPath };
                // The previous pass's stored status is the starting point, so files loaded earlier
                // keep their state.
                importStatus.Load(); // check status of the last load
                importStatus.Data.LastRun = DateTime.Now;

                NotationFiles f = new NotationFiles(sharedData.Config.FtpServer, sharedData.Config.FtpUsername, sharedData.Config.FtpPassword, sharedData.Config.FtpVismaPath, sharedData.Config.FtpBriberaPath, sharedData.Config.VismaDefaultCustomer);
                List<string> filesOnServer = f.StartImport();

                // Flags are reset before each name from this pass's listing is added.
                importStatus.ResetExistFlag();
                filesOnServer.ForEach(e => importStatus.AddMidTierFile(e));

                // The status is stored before any file is loaded, so the listing is kept even if a
                // load fails.
                importStatus.Store(); // persist file status data

                foreach (var file in importStatus.Data.Files)
                {
                    // Once the state leaves Run, the remaining files are passed over without
                    // loading.
                    if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
                    {
                        log.Info(string.Format("Starting to import file [{0}].", file.Filename));
                        try
                        {
                            f.LoadFile(file);
                            // Stored after each successful load; a file that throws skips this
                            // store.
                            importStatus.Store(); // persist file status data
                        }
                        catch (Exception ex)
                        {
                            // The error is logged and the loop moves on to the next file.
                            log.Error("Error occured during file import.");
                            log.Error(ex);
                        }
                    }
                }

                // Delete Visma files from mid tier
                importStatus.Data.Files
                    .Where(e => e.DeleteFile && e.ExistInMidTier)
                    .ToList()
                    .ForEach(e => f.DeleteFile(e));

                // Runs after the delete step, so files flagged here are deleted in the next pass.
                importStatus.Data.Files
                    .Where(e => e.ReadyToDelete)
                    .ToList()
                    .ForEach(e => e.DeleteFile = true); // set as ready to delete

                // Persists the DeleteFile flags for the next pass.
                importStatus.Store();

                log.Info("Sleeping for " + sharedData.Config.VismaImportFrequency.ToString() + " seconds.");

                // Sleeps in one-second steps, so a frequency of 300 means up to 300 sleeps. A
                // cleared mayWork ends the wait early, and a value of zero or less skips it.
                for (int i = 0; i < sharedData.Config.VismaImportFrequency; i++)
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
