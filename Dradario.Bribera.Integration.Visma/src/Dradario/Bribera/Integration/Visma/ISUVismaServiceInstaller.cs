/*
 * Installer run through ManagedInstallerClass.InstallHelper that registers the program as a
 * LocalSystem Windows service. Install takes the service name and display name from the
 * instancename parameter. It rewrites assemblypath so that the service control manager launches
 * the exe with --service and, if one was given, the config file. Uninstall rebuilds the same
 * service name so that the matching instance is removed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using System.Text;

namespace Dradario.Bribera.Integration.Visma
{
    [RunInstaller(true)]
    public class ISUVismaServiceInstaller : Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;

        private System.ComponentModel.IContainer components;

        public ISUVismaServiceInstaller()
        {
            InitializeComponent();
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            var instanceName = this.Context.Parameters["instancename"];
            var configFile = this.Context.Parameters["configfile"];

            if (!string.IsNullOrEmpty(instanceName))
            {
                serviceInstaller1.DisplayName = string.Format("BRIBERA Integration for Visma [{0}]", instanceName);
            }
            else
            {
                serviceInstaller1.DisplayName = "BRIBERA Integration for Visma";
            }

            // An empty or missing instance gives plain ISUInVisma, while instance A gives
            // ISUInVismaA, so several instances can be installed side by side.
            serviceInstaller1.ServiceName = string.Format("ISUInVisma{0}", instanceName);

            // Example: assemblypath app.exe with config c.xml becomes "app.exe" --service
            // "--config=c.xml". The quotes keep a path with spaces as one argument, and Main
            // splits --config on its first '='.
            var sb = new StringBuilder(Context.Parameters["assemblypath"]);
            if (sb[0] != '"')
            {
                sb.Insert(0, '"');
                sb.Append('"');
            }

            sb.Append(" --service");

            if(!string.IsNullOrEmpty(configFile))
            {
                sb.Append(" \"--config="+configFile+"\"");
            }

            this.Context.Parameters["assemblypath"] = sb.ToString();

            base.Install(stateSaver);
        }

        public override void Uninstall(IDictionary savedState)
        {
            var instanceName = this.Context.Parameters["instancename"];

            // Keeps the service name identical to the one Install produced for the same instance
            // name, so uninstall targets that service and not another one.
            if (instanceName == null) instanceName = "";

            serviceInstaller1.ServiceName = String.Format("ISUInVisma{0}", instanceName);

            StringBuilder sb = new StringBuilder(Context.Parameters["assemblypath"]);
            if (sb[0] != '"')
            {
                sb.Insert(0, '"');
                sb.Append('"');
            }

            this.Context.Parameters["assemblypath"] = sb.ToString();

            base.Uninstall(savedState);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            // serviceInstaller1
            // 
            this.serviceInstaller1.ServiceName = "Service1";
            // 
            // ISUVismaServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion
    }
}
