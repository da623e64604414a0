/*
 * Installation tools find this installer through RunInstaller(true), and its constructor builds
 * the process and service installers in InitializeComponent.
 */
using System.Configuration.Install;
using System.ComponentModel;
using System.ServiceProcess;
using System.Security.Permissions;


namespace PelveNor
{
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }
    }
}
