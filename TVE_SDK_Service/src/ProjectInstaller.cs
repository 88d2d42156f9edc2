/*
 * Registers the service with Windows when run as an installer. InitializeComponent builds a
 * process installer that runs the service under the LocalSystem account and a service installer
 * that takes its name from Conf.LocalServiceName, sets its display text and automatic start, then
 * adds both to Installers. Main in TVE_SDK_Service builds one of these for /install and
 * /uninstall.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace WindowsService
{
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private ServiceInstaller serviceInstaller;
        private ServiceProcessInstaller serviceProcessInstaller;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            this.serviceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller
            // 
            this.serviceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.serviceProcessInstaller.Password = null;
            this.serviceProcessInstaller.Username = null;
            this.serviceProcessInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceProcessInstaller_AfterInstall);
            // 
            // serviceInstaller
            // 
            this.serviceInstaller.Description = "Web Video Machine is a powerful, easy to use batch converter to web video. When installed in a site, it converts virtually any video format to FLV and F4V. It is a complete solution to build a successful web video community with little or no effort.";
            this.serviceInstaller.DisplayName = "Web Video Machine Service";
            this.serviceInstaller.ServiceName = Conf.LocalServiceName;
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            this.serviceInstaller.AfterInstall += new System.Configuration.Install.InstallEventHandler(this.serviceInstaller_AfterInstall);
            // 
            // ProjectInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller,
            this.serviceInstaller});
        }

        #endregion

        /// <summary>
        /// Both AfterInstall handlers are wired up in InitializeComponent but do nothing.
        /// </summary>
        private void serviceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }

        private void serviceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
        }
    }
}
