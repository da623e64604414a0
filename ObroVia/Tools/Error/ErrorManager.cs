using System;
using ObroVia.Tools.Configuration;
using ObroVia.Tools.IO;
namespace ObroVia.Tools.Error
{
    /// <summary>
    /// Class outillant la gestion des erreurs en generic.
    /// </summary>
    public class ErrorManager
    {

        /// <summary>
        /// Nombre d'erreur de communication dans la vie de L'application.
        /// </summary>
        private uint _nbCommunicationError = 0;

        /// <summary>
        /// Test si j'ai des erreurs de communication.
        /// </summary>
        public bool IsErrorCommunication { get { return _nbCommunicationError != 0; } }

        /// <summary>
        /// Nb d'erreur maximum
        /// </summary>
        private uint _nbMaxCommunicationError = 10;

        /// <summary>
        /// LogManager pour cette class
        /// </summary>
        private NLogManager _nlogmanager = new NLogManager(typeof(ErrorManager));

        /// <summary>
        /// Constructeur de ErrorManager.
        /// </summary>
        public ErrorManager()
        {
            // The limit starts at 10 and is replaced by the configured value in Init.
            _nlogmanager.Debug("Construction du gestionnaire d'erreur.");

            Init();
        }

        /// <summary>
        /// Ajout une erreur de communication à la liste.
        /// </summary>
        public void AddCommunicationError()
        {
            _nlogmanager.Info("On a une erreur de communication.");
            // The counter is only reset by ReinitNbCommunicationerror or when the limit is passed,
            // so errors accumulate across separate failures.
            _nbCommunicationError++;

            // Test du nombre maxi d'erreur.            
            if (_nbCommunicationError > _nbMaxCommunicationError)
            {
                // The process exits once the count goes over the limit, so the limit value itself
                // is still tolerated; with 10, the 11th error exits. Exit code 1 lets a supervisor
                // see the exit and restart the process.
                _nbCommunicationError = 0;
                _nlogmanager.Info("Depassement du nombre d'erreur maximale à la suite on redemarre le service.");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Remet a 0 le nb d'erreur Comsmunication.
        /// </summary>
        public void ReinitNbCommunicationerror()
        {
            // Callers reset the counter after a successful exchange so that only consecutive
            // errors lead to a restart.
            _nlogmanager.Debug("On reinitialise le nombre d'erreur de communication.");

            _nbCommunicationError = 0;
        }

        /// <summary>
        /// Méthode outillant l'initialisation de la configuration du ErrorManager
        /// </summary>
        private void Init()
        {
            _nlogmanager.Debug("Initialisation de ErrorManager.");

            // Recup de la conf
            CalravanConfigurationManager.Read();

            // Read must run before this copy, otherwise the limit would come from configuration
            // that has not been loaded yet.
            _nbMaxCommunicationError = CalravanConfigurationManager.NbMaxCommunicationError;
        }
    }
}
