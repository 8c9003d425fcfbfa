/*
 * Windows service shell that, when the service control manager starts it, builds a ServiceEmployer
 * from the configuration path given to its constructor and starts it, then stops that same
 * employer on service stop. The path comes through the constructor, and the arguments passed to
 * OnStart are not used.
 */
using System.Linq;
using System.ServiceProcess;

using Dradario.Bribera.Integration.Visma.Service;
using Dradario.Bribera.Integration.Visma.Service.Data;

namespace Dradario.Bribera.Integration.Visma
{
    public class ISUVismaService : ServiceBase
    {
        Dradario.Bribera.Integration.Visma.Service.ServiceEmployer emp;

        private System.ComponentModel.IContainer components;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(ISUVismaService));

        /// <summary>
        /// Set by the one-argument constructor. The parameterless constructor leaves it null, and
        /// that null is passed on to ServiceEmployer unchanged.
        /// </summary>
        public string ConfigFilename { get; set; }

        public ISUVismaService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Constructor to allow passing the configuration file from command line arguments. 
        /// </summary>
        /// <param name="configFile"></param>
        public ISUVismaService(string configFile)
        {
            InitializeComponent();
            ConfigFilename = configFile;
        }

        /// <summary>
        /// Stuff to handle when service start. 
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            log.Debug("Starting service.");
            log.Debug("Service name: " + this.ServiceName);

            // OnStop calls Stop on the employer created here, so it relies on OnStart having run
            // first.
            emp = new ServiceEmployer(ConfigFilename);
            emp.Start();

        }

        /// <summary>
        /// Stuff to handle when service stop. 
        /// </summary>
        protected override void OnStop()
        {
            log.Debug("Stopping service.");

            emp.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
