namespace PelveNor
{
    partial class ProjectInstaller
    {
        private System.ComponentModel.IContainer components = null;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller PelveNorInstaller;

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController("VegaSynchroBDKappService");
            try
            {
                var eventSourceName = "VegaSynchroBDKapp Installer";
                var eventLogName = "Application";

                if (!System.Diagnostics.EventLog.SourceExists(eventSourceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(eventSourceName, eventLogName);
                }

                var eventLog = new System.Diagnostics.EventLog();
                eventLog.Source = eventSourceName;
                eventLog.WriteEntry("Je suis dans Uninstall",System.Diagnostics.EventLogEntryType.Error);

                if (serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running ||
                serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Paused)
                {
                    serviceController.Stop();
                    System.TimeSpan timeout = new System.TimeSpan(0, 0, 0, 30);
                    serviceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                    serviceController.Close();
                }
            }
            catch (System.Exception Ex)
            {
                var eventSourceName = "VegaSynchroBDKapp Installer";
                var eventLogName = "Application";

                if (!System.Diagnostics.EventLog.SourceExists(eventSourceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(eventSourceName, eventLogName);
                }

                var eventLog = new System.Diagnostics.EventLog();
                eventLog.Source = eventSourceName;
                eventLog.WriteEntry("The service could not be stopped. Please stop the service manually. Error: " + Ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
            finally
            {
                serviceController.Close();
                base.Uninstall(savedState);
            }
        }
     
        private void PelveNorInstaller_BeforeUninstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {

            System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController("VegaSynchroBDKappService");

            try
            {
                var eventSourceName = "Calravan Installer";
                var eventLogName = "Application";

                if (!System.Diagnostics.EventLog.SourceExists(eventSourceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(eventSourceName, eventLogName);
                }

                var eventLog = new System.Diagnostics.EventLog();
                eventLog.Source = eventSourceName;
                eventLog.WriteEntry("Je suis dans PelveNorInstaller_BeforeUninstall", System.Diagnostics.EventLogEntryType.Error);

                if (serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Running ||
                serviceController.Status == System.ServiceProcess.ServiceControllerStatus.Paused)
                {
                    serviceController.Stop();
                    System.TimeSpan timeout = new System.TimeSpan(0, 0, 0, 30);
                    serviceController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped, timeout);
                    serviceController.Close();
                }
                
            }
            catch (System.Exception Ex)
            {
                var eventSourceName = "Calravan Installer";
                var eventLogName = "Application";

                if (!System.Diagnostics.EventLog.SourceExists(eventSourceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(eventSourceName, eventLogName);
                }

                var eventLog = new System.Diagnostics.EventLog();
                eventLog.Source = eventSourceName;
                eventLog.WriteEntry("The service could not be stopped. Please stop the service manually. Error: " + Ex.Message, System.Diagnostics.EventLogEntryType.Error);
                
            }
            finally
            {
                serviceController.Close();
            }
            
        }

        private void PelveNorInstaller_AfterInstall(object sender, System.Configuration.Install.InstallEventArgs e)
        {

            System.ServiceProcess.ServiceController serviceController = new System.ServiceProcess.ServiceController("VegaSynchroBDKappService");

            try
            {
                var eventSourceName = "VegaSynchroBDKapp Installer";
                var eventLogName = "Application";

                if (!System.Diagnostics.EventLog.SourceExists(eventSourceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(eventSourceName, eventLogName);
                }

                var eventLog = new System.Diagnostics.EventLog();
                eventLog.Source = eventSourceName;
                eventLog.WriteEntry("Je suis dans PelveNorInstaller_AfterInstall", System.Diagnostics.EventLogEntryType.Error);

                serviceController.Start();
            }
            catch (System.Exception Ex)
            {
                var eventSourceName = "Calravan Installer";
                var eventLogName = "Application";

                if (!System.Diagnostics.EventLog.SourceExists(eventSourceName))
                {
                    System.Diagnostics.EventLog.CreateEventSource(eventSourceName, eventLogName);
                }

                var eventLog = new System.Diagnostics.EventLog();
                eventLog.Source = eventSourceName;
                eventLog.WriteEntry("The service could not be started. Please start the service manually. Error: " + Ex.Message, System.Diagnostics.EventLogEntryType.Error);
            }
            finally
            {
                serviceController.Close();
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

        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            PelveNorInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            // 
            // PelveNorInstaller
            // 
            PelveNorInstaller.DelayedAutoStart = true;
            PelveNorInstaller.Description = "Service liaison Vega BDKapp";
            PelveNorInstaller.DisplayName = "VegaSynchroBDKappService";
            PelveNorInstaller.ServiceName = "VegaSynchroBDKappService";
            PelveNorInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            PelveNorInstaller.AfterInstall += PelveNorInstaller_AfterInstall;
            PelveNorInstaller.BeforeUninstall += PelveNorInstaller_BeforeUninstall;
            // 
            // ProjectInstaller
            // 
            Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.PelveNorInstaller});
        }
    }
}
