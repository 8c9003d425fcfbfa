/*
 * Runs the integration loop for the service. While the desired state is Run, each round creates a
 * fresh Integrator, runs one Update pass, then waits in one-second steps so a state change takes
 * effect within a second. RequestStop opens and closes a Visma connection before clearing the
 * mayWork flag.
 */
using Dradario.Bribera.Integration.Visma.Service.CentralConnector;
using System.Threading;

namespace Dradario.Bribera.Integration.Visma.Service
{
	public class Worker
	{
		protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Cleared by RequestStop. CentralIntegrationWorker's loop checks
		/// ServiceEmployer.DesiredServiceState rather than this flag.
		/// </summary>
		protected bool mayWork = true;

		virtual public void RequestStop()
		{
            mayWork = false;
		}
		virtual public void DoWork()
		{
		}
	}

	public class CentralIntegrationWorker : Worker
	{
        /// <summary>
        /// Hides the base logger with one named after this class.
        /// </summary>
        protected static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		override public void RequestStop()
		{
            log.Debug("Requesting to stop worker");
            Connector con = Connector.Connect();
			con.Disconnect();
			base.RequestStop ();
		}

        override public void DoWork()
        {
			do {
                if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
                {
                    CentralConnector.Integrator integrator = new CentralConnector.Integrator();
                    integrator.Update();
                }
				// Wait a minute before we start all over again.
				if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
				{
					log.Info("Sleeping for 60 seconds (ish).");
					// 59 steps of 1000 ms is about 59 seconds. Once the state leaves Run, the
					// remaining steps skip sleeping, so the loop ends almost at once.
					for (int i = 0; i < 59; i += 1)
					{
						if (ServiceEmployer.DesiredServiceState == ServiceState.Run)
						{
							Thread.Sleep (1000);
						}
					}
				}
			} while (ServiceEmployer.DesiredServiceState == ServiceState.Run);
        }
	}
}
