/*
 * Registers the service with Windows at install time to run as LocalSystem, start automatically
 * and depend on the Netman, PlugPlay and RpcSs services. The AfterInstall handler then starts it
 * at once, so no reboot or manual start is needed.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using MIScanClient;


namespace MIScanClientWinSvc
{
    [RunInstaller(true)]
    public class MIScanSvcInstaller : Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        private System.ComponentModel.IContainer components = null;

        public MIScanSvcInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Starts the just-installed service by the name set in InitializeComponent; an exception
        /// from Start is not caught here and reaches the installer.
        /// </summary>
        private void MIScanSvcInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            using (var sc = new ServiceController(serviceInstaller1.ServiceName)) 
            {
                sc.Start();
            }
            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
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
            this.serviceInstaller1.Description = "MIScan Client Service";
            this.serviceInstaller1.DisplayName = "MIScan Client Service";
            this.serviceInstaller1.ServiceName = "MIScanClientSvc";
            this.serviceInstaller1.ServicesDependedOn = new string[] {
                "Netman",
                "PlugPlay",
                "RpcSs"};
            this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // MIScanSvcInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                this.serviceProcessInstaller1,
                this.serviceInstaller1});
            this.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.MIScanSvcInstaller_AfterInstall);
        }

        #endregion
    }
}
