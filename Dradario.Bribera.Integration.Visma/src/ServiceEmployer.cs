/*
 * Runs a set of background workers that share one configuration. The constructor loads the
 * configuration and creates its directories. Start launches each worker enabled in the
 * configuration on its own thread. Stop asks those same workers to end and waits for each in turn.
 * Stop relies on Start having run first, because it uses the workers and threads that Start
 * creates under the same flags.
 */
using log4net;
using System.Threading;

namespace Dradario.Bribera.Integration.Visma.Service
{
    public class ServiceEmployer
    {
        private Worker loadDataWorker;
        private Worker slipImportWorker;
        private Worker dataServiceWorker;
        private Worker centralIntegrationWorker;

        private Thread loadDataWorkerThread;
        private Thread slipImportWorkerThread;
        private Thread dataServiceWorkerThread;
        private Thread centralIntegrationWorkerThread;

        /// <summary>
        /// Passed to three of the workers so they use one shared object, which holds the loaded
        /// configuration. The central integration worker is built without it.
        /// </summary>
        protected DataJunction sharedData;

        public ServiceEmployer(string configFileName)
            : base()
        {
            // Static, so every ServiceEmployer and any code that reads it share one flag; Stop
            // sets it back to Stop.
            ServiceEmployer.DesiredServiceState = ServiceState.Run;
            sharedData = new DataJunction();

            sharedData.Config = Service.Data.ServiceConfiguration.Load(configFileName);
            // Runs before any worker starts, so the directories already exist when the threads
            // begin.
            sharedData.Config.CreateDirectories();
        }

        public void Start()
        {
            log.Debug("Starting ServiceEmployer.");

            if (sharedData.Config.EnableArticleExport)
            {
                loadDataWorker = new LoadVismaDataWorker(sharedData);
                loadDataWorkerThread = new Thread(new ThreadStart(loadDataWorker.DoWork));
                loadDataWorkerThread.Start();
            }

            if (sharedData.Config.EnableReceiptImport)
            {
                slipImportWorker = new ImportSlipWorker(sharedData);
                slipImportWorkerThread = new Thread(new ThreadStart(slipImportWorker.DoWork));
                slipImportWorkerThread.Start();
            }

            if (sharedData.Config.EnableDataService)
            {
                dataServiceWorker = new DataServiceWorker(sharedData);
                dataServiceWorkerThread = new Thread(new ThreadStart(dataServiceWorker.DoWork));
                dataServiceWorkerThread.Start();
            }

            if (sharedData.Config.EnableCentralIntegration)
            {
                // Unlike the other three workers, this one receives no shared data.
                centralIntegrationWorker = new CentralIntegrationWorker();
                centralIntegrationWorkerThread = new Thread(new ThreadStart(centralIntegrationWorker.DoWork));
                centralIntegrationWorkerThread.Start();
            }

            log.Debug("Threads are up and running.");
        }

        public void Stop()
        {
            // The shared state is set to Stop before any worker is asked to stop, so code polling
            // DesiredServiceState sees the change before the joins begin.
            ServiceEmployer.DesiredServiceState = ServiceState.Stop;
            log.Debug("Stopping ServiceEmployer.");

            if (sharedData.Config.EnableArticleExport)
            {
                loadDataWorker.RequestStop();
                // Join blocks until the thread ends. Workers therefore shut down one at a time,
                // and a worker that never returns holds up the rest.
                loadDataWorkerThread.Join();
            }

            if (sharedData.Config.EnableReceiptImport)
            {
                slipImportWorker.RequestStop();
                slipImportWorkerThread.Join();
            }

            if (sharedData.Config.EnableDataService)
            {
                dataServiceWorker.RequestStop();
                dataServiceWorkerThread.Join();
            }

            if (sharedData.Config.EnableCentralIntegration)
            {
                centralIntegrationWorker.RequestStop();
                centralIntegrationWorkerThread.Join();
            }

            log.Debug("All clear, everything has been stopped now.");
        }

        /// <summary>
        /// Could be ServiceState.Run or ServiceState.Stop
        /// </summary>
        public static ServiceState DesiredServiceState { get; set; }

        #region private

        /// <summary>
        /// Static logger named after this class, used by Start and Stop.
        /// </summary>
        private static readonly ILog log =
            LogManager.GetLogger(typeof(ServiceEmployer));

        #endregion
    }
}
