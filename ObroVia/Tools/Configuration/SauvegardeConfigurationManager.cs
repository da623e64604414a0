using System;
using System.Configuration;

namespace ObroVia.Tools.Configuration
{
    /// <summary>
    /// Class outillant la récupération des configuration en dur du serveur.
    /// </summary>
    public class SauvegardeConfigurationManager : BasicConfigurationManager
    {
        /// <summary>
        /// Port du webService
        /// </summary>
        public const string KEY_PORTWSSAUVEGARDE = "PortWsSauvegarde";

        /// <summary>
        /// Messsage par défaut de la popup
        /// </summary>
        public const string KEY_DEFAULTMESSAGE = "DefaultMessage";

        /// <summary>
        /// Message par défaut si on a une erreur
        /// </summary>
        public const string KEY_ERRORMESSAGE = "ErrorMessage";

        /// <summary>
        /// Message par défaut si on a une erreur lié à la copie sur support amovible
        /// </summary>
        public const string KEY_ERRORMESSAGECOPYKEY = "ErrorMessageCopyKey";

        /// <summary>
        /// Message par défaut si tout est parti
        /// </summary>
        public const string KEY_OKMESSAGE = "OkMessage";

        /// <summary>
        /// Message par défaut si tout est parti sur une récupération
        /// </summary>
        public const string KEY_OKRECUPMESSAGE = "OkRecupMessage";

        /// <summary>
        /// Message par défaut si tout est parti
        /// </summary>
        public const string KEY_OKENDMESSAGE = "OkEndMessage";

        /// <summary>
        /// Message par défaut si on a une erreur lié au fait que le logiciel doit être mis à jour
        /// </summary>
        public const string KEY_UPDATEMESSAGE = "UpdateMessage";

        /// <summary>
        /// Dernière date de récupération des fichiers lors d'une sauvegarde
        /// </summary>
        public const string KEY_LASTEDATE = "DateLastSave_";

        /// <summary>
        /// Message par défaut si on a une erreur lié au fait que BDKapp tourne déjà
        /// </summary>
        public const string KEY_RUNNINGCOMBDKAPP = "RunningComBDKapp";

        /// <summary>
        /// Message d'ouverture de popup
        /// </summary>
        public const string KEY_CONFIRMATIONMESSAGE = "ConfirmationMessage";

        /// <summary>
        /// Key name used by Read for the copy-in-progress message.
        /// </summary>
        public const string KEY_COPYKEYRUNNING = "RunningCopyKeyMessage";

        /// <summary>
        /// Port du webService
        /// </summary>
        private string _portWsSauvegarde = "8652";

        /// <summary>
        /// Messsage par défaut de la popup
        /// </summary>
        private string _messageDefaultInformation = "Message d'information BDKapp.";

        /// <summary>
        /// Message par défaut si tout est parti
        /// </summary>
        private string _messageInformationOK = "La sauvegarde de BDKapp est terminée";

        /// <summary>
        /// Message d'ouverture de popup
        /// </summary>
        private string _messageConfirmation = "Souhaitez-vous copier cette sauvegarde sur un support amovible?";
        
        /// <summary>
        /// Message de fin de popup (OK)
        /// </summary>
        private string _messageEndOK = "La copie de la sauvegarde est terminée.";

        /// <summary>
        /// Message par défaut si tout est parti
        /// </summary>
        private string _messageInformationGetOK = "La récupération de la sauvegarde de BDKapp est terminée";

        /// <summary>
        /// Message par défaut si on a une erreur
        /// </summary>
        private string _messageError = "Erreur durant la sauvegarde de BDKapp";

        /// <summary>
        /// Message par défaut si on a une erreur lié à la copie sur support amovible
        /// </summary>
        private string _messageErrorCopyKey = "Erreur lors de la copie sur le support amovible";

        /// <summary>
        /// Message par défaut si on a une erreur lié au fait que le logiciel doit être mis à jour
        /// </summary>
        private string _messageUpdate = "Une version plus récente de SauvegardeBDKapp existe veuillez la télécharger avant de continuer.";

        /// <summary>
        /// Message par défaut si on a une erreur lié au fait que BDKapp tourne déjà
        /// </summary>
        private string _messageRunning = "Communication bdkapp établie";

        /// <summary>
        /// Message par défaut d'ouverture de la popup de copie sur support amovible
        /// </summary>
        private string _messageCopyKeyRunning = "Copie sur support amovible en cours";

        /// <summary>
        /// Constructeur de SauvegardeConfigurationManager
        /// </summary>
        private SauvegardeConfigurationManager() { }

        /// <summary>
        /// Instance du singleton.
        /// </summary>
        private static readonly SauvegardeConfigurationManager instance = new SauvegardeConfigurationManager();

        /// <summary>
        /// Instance of singleton SauvegardeConfigurationManager.
        /// </summary>
        public static SauvegardeConfigurationManager Instance { get => instance; }

        /// <summary>
        /// Port du webService de sauvegarde.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("PortWsSauvegarde")]
        public string PortWsSauvegarde { get => _portWsSauvegarde; set => _portWsSauvegarde = value; }

        /// <summary>
        /// Message par défaut.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("DefaultMessage")]
        public string MessageDefaultInformation { get => _messageDefaultInformation; set => _messageDefaultInformation = value; }

        /// <summary>
        /// Message par défaut si tout est parti.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("OkMessage")]
        public string MessageInformationOK { get => _messageInformationOK; set => _messageInformationOK = value; }
        
        /// <summary>
        /// Message par défaut si on a une erreur.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("ErrorMessage")]
        public string MessageError { get => _messageError; set => _messageError = value; }

        /// <summary>
        /// Message par défaut si on a une erreur lié à la copie sur support amovible.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("ErrorMessageCopyKey")]
        public string MessageErrorCopyKey { get => _messageErrorCopyKey; set => _messageErrorCopyKey = value; }

        /// <summary>
        /// Message par défaut si on a une erreur de version de sauvegarde et que l'on doit la mettre à jour.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("UpdateMessage")]
        public string MessageUpdate { get => _messageUpdate; set => _messageUpdate = value; }

        /// <summary>
        /// Message par défaut si on a une erreur de sauvegarde et que BDKapp est déjà en fonctionnement.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("RunningComBDKapp")]
        public string MessageRunning { get => _messageRunning; set => _messageRunning = value; }

        /// <summary>
        /// Message par défaut si tout est parti sur une récupération de sauvegarde.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("OkRecupMessage")]
        public string MessageInformationGetOK { get => _messageInformationGetOK; set => _messageInformationGetOK = value; }

        /// <summary>
        /// Message par défaut si tout est parti.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("OkEndMessage")]
        public string MessageEndOK { get => _messageEndOK; set => _messageEndOK = value; }
        
        /// <summary>
        /// Message d'ouverture de popup
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("ConfirmationMessage")]
        public string MessageConfirmation { get => _messageConfirmation; set => _messageConfirmation = value; }

        /// <summary>
        /// Message par défaut d'ouverture de la popup de copie sur support amovible.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        [CustomAttributName("RunningCopyKeyMessage")]
        public string MessageCopyKeyRunning { get => _messageCopyKeyRunning; set => _messageCopyKeyRunning = value; }

        /// <summary>
        /// Méthode outillant la lecture de configuration
        /// </summary>
        public override void Read()
        {
            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_PORTWSSAUVEGARDE] != null && ConfigurationManager.AppSettings[KEY_PORTWSSAUVEGARDE] != "")
            {
                // Each setting overrides its default only when present and non-empty; otherwise
                // the value already held is kept.
                _portWsSauvegarde = ConfigurationManager.AppSettings[KEY_PORTWSSAUVEGARDE].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_DEFAULTMESSAGE] != null && ConfigurationManager.AppSettings[KEY_DEFAULTMESSAGE] != "")
            {
                // Values are taken as written, with no trimming or validation.
                _messageDefaultInformation = ConfigurationManager.AppSettings[KEY_DEFAULTMESSAGE].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_ERRORMESSAGE] != null && ConfigurationManager.AppSettings[KEY_ERRORMESSAGE] != "")
            {
                // A key removed from the file does not bring back the default; the last value read
                // stays in place.
                _messageError = ConfigurationManager.AppSettings[KEY_ERRORMESSAGE].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_ERRORMESSAGECOPYKEY] != null && ConfigurationManager.AppSettings[KEY_ERRORMESSAGECOPYKEY] != "")
            {
                // The same present-and-non-empty rule applies to every message below.
                _messageErrorCopyKey = ConfigurationManager.AppSettings[KEY_ERRORMESSAGECOPYKEY].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_OKMESSAGE] != null && ConfigurationManager.AppSettings[KEY_OKMESSAGE] != "")
            {
                // Keys are read from the current process configuration only, through
                // ConfigurationManager.
                _messageInformationOK = ConfigurationManager.AppSettings[KEY_OKMESSAGE].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_OKRECUPMESSAGE] != null && ConfigurationManager.AppSettings[KEY_OKRECUPMESSAGE] != "")
            {
                // The value read here replaces the recovery message wholesale.
                _messageInformationGetOK = ConfigurationManager.AppSettings[KEY_OKRECUPMESSAGE].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_UPDATEMESSAGE] != null && ConfigurationManager.AppSettings[KEY_UPDATEMESSAGE] != "")
            {
                // The value read here replaces the update message wholesale.
                _messageUpdate = ConfigurationManager.AppSettings[KEY_UPDATEMESSAGE].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_RUNNINGCOMBDKAPP] != null && ConfigurationManager.AppSettings[KEY_RUNNINGCOMBDKAPP] != "")
            {
                // The value read here replaces the running message wholesale.
                _messageRunning = ConfigurationManager.AppSettings[KEY_RUNNINGCOMBDKAPP].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_OKENDMESSAGE] != null && ConfigurationManager.AppSettings[KEY_OKENDMESSAGE] != "")
            {
                // The value read here replaces the end-of-copy message wholesale.
                _messageEndOK = ConfigurationManager.AppSettings[KEY_OKENDMESSAGE].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_CONFIRMATIONMESSAGE] != null && ConfigurationManager.AppSettings[KEY_CONFIRMATIONMESSAGE] != "")
            {
                _messageConfirmation = ConfigurationManager.AppSettings[KEY_CONFIRMATIONMESSAGE].ToString();
            }

            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_COPYKEYRUNNING] != null && ConfigurationManager.AppSettings[KEY_COPYKEYRUNNING] != "")
            {
                _messageCopyKeyRunning = ConfigurationManager.AppSettings[KEY_COPYKEYRUNNING].ToString();
            }
        }

        /// <summary>
        /// Looks up the key "DateLastSave_" followed by the id, for example id "42" gives
        /// "DateLastSave_42".
        /// </summary>
        public DateTime GetLastDate(string id)
        {
            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_LASTEDATE + id] != null && ConfigurationManager.AppSettings[KEY_LASTEDATE + id] != "")
            {
                // DateTime.Parse uses the current culture and throws on a malformed value; nothing
                // here catches that.
                return DateTime.Parse(ConfigurationManager.AppSettings[KEY_LASTEDATE + id].ToString());
            }
            else
            {
                // DateTime.MinValue stands for a date that was never recorded, so any real date
                // compares as later.
                return DateTime.MinValue;
            }
        }

    }
}
