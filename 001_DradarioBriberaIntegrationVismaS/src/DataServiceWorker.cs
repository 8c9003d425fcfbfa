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
        private DataJunction sharedData;

        public DataServiceWorker(DataJunction shD)
        {
            this.sharedData = shD;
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

            ServiceHost sh = null;

            try
            {
                log.Debug("Using url: " + host);

                Uri u = new Uri(host);
                NetTcpBinding tcpB = new NetTcpBinding();                

                log.Debug("Setting MaxReceivedMessageSize to " + ConfigurationManager.AppSettings["DataServiceMaxReceivedMessageSize"]);
                tcpB.MaxReceivedMessageSize = long.Parse(ConfigurationManager.AppSettings["DataServiceMaxReceivedMessageSize"]);
                log.Debug("Setting MaxBufferSize to " + ConfigurationManager.AppSettings["DataServiceMaxBufferSize"]);
                tcpB.MaxBufferSize = int.Parse(ConfigurationManager.AppSettings["DataServiceMaxBufferSize"]);
                log.Debug("Setting SendTimeout to " + ConfigurationManager.AppSettings["DataServiceSendTimeout"]);
                tcpB.SendTimeout = TimeSpan.FromSeconds(int.Parse(ConfigurationManager.AppSettings["DataServiceSendTimeout"]));
                log.Debug("Setting ReceiveTimeout to " + ConfigurationManager.AppSettings["DataServiceReceiveTimeout"]);
                tcpB.ReceiveTimeout = TimeSpan.FromSeconds(int.Parse(ConfigurationManager.AppSettings["DataServiceReceiveTimeout"]));

                tcpB.Security.Mode = SecurityMode.None;

                sh = new ServiceHost(typeof(VismaIntegrationService), u);
                sh.AddServiceEndpoint(typeof(IVismaIntegrationService), tcpB, u);
                sh.Open();

                log.Debug("DataService is open and available for messages.");
            }
            catch (Exception ex)
            {
                throw new Exception("Cannot bind service to " + host + ". Application will terminate. Error: " + ex.Message);
            }

            Dradario.Bribera.Integration.Visma.Service.Visma.VismaObj = new Dradario.Bribera.Integration.Visma.Service.Visma(this.sharedData);

            try
            {
                Dradario.Bribera.Integration.Visma.Service.Visma.VismaObj.Connect();
            }
            catch (Exception ex)
            {
                log.Error("Cannot connect to Visma. DataService is closed. Error: " + ex.Message);
                sh.Close();
            }

            while (ServiceEmployer.DesiredServiceState == ServiceState.Run)
            {
                Thread.Sleep(1000);
            }

            sh.Close();

            Dradario.Bribera.Integration.Visma.Service.Visma.VismaObj.Disconnect();

            Connector connector = Connector.Connect();
            connector.Disconnect();
        }
    }
}
