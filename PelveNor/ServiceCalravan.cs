/*
 * A Windows service that logs each lifecycle event and drives a CalravanManager: OnStart
 * initialises the manager asynchronously and then starts it, and OnStop stops it.
 */
using System;
using System.ServiceProcess;

using ObroVia;

using ObroVia.Tools.IO;

namespace PelveNor
{
    public partial class ServiceCalravan : ServiceBase
    {
        #region Attribut

        private NLogManager _logManager = new NLogManager(typeof(Program));
        private CalravanManager _manager = new CalravanManager();

        #endregion
        #region Constructeur

        public ServiceCalravan()
        {
            InitializeComponent();
        }

        #endregion
        #region Méthodes

        /// <summary>
        /// Because OnStart is async void, it returns to the service control manager at the first
        /// await that does not complete synchronously, so the service can be reported as running
        /// before Init finishes.
        /// </summary>
        protected override async void OnStart(string[] args)
        {
            _logManager.Info("Le service de la synchro bdKapp démarre.");

         
            // The await keeps the order: Init completes before Start is called.
            await _manager.Init();
            _manager.Start();
        }

        protected override void OnStop()
        {
            _logManager.Info("Le service de la synchro bdKapp stoppe.");
            _manager.Stop();
        }

        protected override void OnShutdown()
        {
            _logManager.Info("Le service de la synchro bdKapp s'éteint.");
            // Shutdown and pause only log and defer to the base class, so the manager is not
            // stopped here.
            base.OnShutdown();
        }

        protected override void OnPause()
        {
            _logManager.Info("Le service de la synchro bdKapp se met en pause.");
            base.OnPause();
        }

        #endregion


    }
}
