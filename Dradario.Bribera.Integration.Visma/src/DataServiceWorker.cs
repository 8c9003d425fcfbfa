/*
 * Hosts a WCF service over net.tcp at the host and port from the shared config, with message-size
 * and timeout limits read from app settings. Once the host is open, it builds and connects the
 * static Visma instance, then idles until the desired service state leaves Run. Shutdown closes
 * the host, disconnects Visma and then connects and disconnects a Connector. Any failure to open
 * the host is rethrown as a new exception, while a failed Visma connection only closes the host.
 */
using DradaRio.Bribera.ISUVisma.ServiceLibrary;
using log4net;
using System;
using System.Configuration;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;

namespace Dradario.Bribera.Integration.Visma.Service
{
    public class DataServiceWorker : Worker
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Supplies the config that gives the service host and port.
        /// </summary>
        private DataJunction sharedData;

        public DataServiceWorker(DataJunction sharedData)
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
            string host = String.Format("net.tcp://{0}:{1}/VismaIntegrationService", sharedData.Config.DataServiceHost, sharedData.Config.DataServicePort);

            ServiceHost serviceHost = null;

            try
            {
                log.Debug("Using url: " + host);

                Uri uri = new Uri(host);
                NetTcpBinding binding = new NetTcpBinding();                

                log.Debug("Setting MaxReceivedMessageSize to " + ConfigurationManager.AppSettings["DataServiceMaxReceivedMessageSize"]);
                // long.Parse throws if the setting is missing or not numeric, which ends up in the
                // catch below.
                binding.MaxReceivedMessageSize = long.Parse(ConfigurationManager.AppSettings["DataServiceMaxReceivedMessageSize"]);
                log.Debug("Setting MaxBufferSize to " + ConfigurationManager.AppSettings["DataServiceMaxBufferSize"]);
                binding.MaxBufferSize = int.Parse(ConfigurationManager.AppSettings["DataServiceMaxBufferSize"]);
                log.Debug("Setting SendTimeout to " + ConfigurationManager.AppSettings["DataServiceSendTimeout"]);
                // The setting is in whole seconds, so "60" gives a one-minute timeout.
                binding.SendTimeout = TimeSpan.FromSeconds(int.Parse(ConfigurationManager.AppSettings["DataServiceSendTimeout"]));
                log.Debug("Setting ReceiveTimeout to " + ConfigurationManager.AppSettings["DataServiceReceiveTimeout"]);
                binding.ReceiveTimeout = TimeSpan.FromSeconds(int.Parse(ConfigurationManager.AppSettings["DataServiceReceiveTimeout"]));

                // The binding uses no transport or message security.
                binding.Security.Mode = SecurityMode.None;

                // The host is created for the service type, so WCF builds the
                // VismaIntegrationService instances itself.
                serviceHost = new ServiceHost(typeof(VismaIntegrationService), uri);
                serviceHost.AddServiceEndpoint(typeof(IVismaIntegrationService), binding, uri);
                serviceHost.Open();

                log.Debug("DataService is open and available for messages.");
            }
            catch (Exception ex)
            {
                // Only the original message is carried into the new exception's text.
                throw new Exception("Cannot bind service to " + host + ". Application will terminate. Error: " + ex.Message);
            }

            // The Visma instance is kept in a static field built from the same shared data.
            Visma.VismaObj = new Visma(this.sharedData);

            try
            {
                Visma.VismaObj.Connect();
            }
            catch (Exception ex)
            {
                // After closing the host, execution still goes on to the wait loop below.
                log.Error("Cannot connect to Visma. DataService is closed. Error: " + ex.Message);
                serviceHost.Close();
            }

            // Polls once a second, so a state change is noticed within about a second.
            while (ServiceEmployer.DesiredServiceState == ServiceState.Run)
            {
                Thread.Sleep(1000);
            }

            serviceHost.Close();

            Visma.VismaObj.Disconnect();

            Connector connector = Connector.Connect();
            connector.Disconnect();
        }
    }
}
