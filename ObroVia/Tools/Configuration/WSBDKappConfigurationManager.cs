using System.Configuration;
using System.Diagnostics.CodeAnalysis;

namespace ObroVia.Tools.Configuration
{
    /// <summary>
    /// Class outillant la récupération des configuration en dur du serveur.
    /// </summary>
    public class WSBDKappConfigurationManager : BasicConfigurationManager
    {
        /// <summary>
        /// Chemin vers le WebDAV
        /// </summary>
        public const string KEY_PATHWEBDAV = "PathWebDav";

        /// <summary>
        /// Block content d'envoie des ordres au serveurs
        /// </summary>
        public const string KEY_BLOCKCONTENT = "BlockContent";

        /// <summary>
        /// Chemin vers le WebDAV
        /// </summary>
        private string _directoryWebDav = "C:\\WebDAV";

        /// <summary>
        /// Envoie t'on les orders au serveur ?
        /// </summary>
        private bool _blockContent = false;

        /// <summary>
        /// Constructeur de WSBDKappConfigurationManager
        /// </summary>
        private WSBDKappConfigurationManager()
        {
            // Replaces the base logger so messages carry this class's name instead of
            // BasicConfigurationManager.
            _nlogManager = new IO.NLogManager(typeof(WSBDKappConfigurationManager));
        }

        /// <summary>
        /// Instance du singleton.
        /// </summary>
        private static readonly WSBDKappConfigurationManager instance = new WSBDKappConfigurationManager();

        /// <summary>
        /// Instance of singleton WSBDKappConfigurationManager.
        /// </summary>
        public static WSBDKappConfigurationManager Instance { get => instance; }

        /// <summary>
        /// Chemin vers WebDAV
        /// </summary>
        [ExcludeFromCodeCoverage]
        public string DirectoryWebDav { get => _directoryWebDav; set => _directoryWebDav = value; }

        /// <summary>
        /// Block content d'envoie des ordres au serveurs
        /// </summary>
        [ExcludeFromCodeCoverage]
        public bool BlockContent { get => _blockContent; set => _blockContent = value; }

        /// <summary>
        /// Méthode outillant la lecture de configuration
        /// </summary>
        public override void Read()
        {
            // Si la clé est présente dans la config
            if (ConfigurationManager.AppSettings[KEY_PATHWEBDAV] != null && ConfigurationManager.AppSettings[KEY_PATHWEBDAV] != "")
            {
                // The WebDAV path keeps its default unless a non-empty value is configured.
                _directoryWebDav = ConfigurationManager.AppSettings[KEY_PATHWEBDAV].ToString();
                // The chosen path is logged to help diagnose configuration problems.
                _nlogManager.Info("Configuration du _directoryWebDav : " + _directoryWebDav + ".");
            }

            // si le parse foire
            if (ConfigurationManager.AppSettings[KEY_BLOCKCONTENT] != null && ConfigurationManager.AppSettings[KEY_BLOCKCONTENT] != "" && !bool.TryParse(ConfigurationManager.AppSettings[KEY_BLOCKCONTENT].ToString(), out _blockContent))
            {
                // TryParse writes false into the field when it fails, so a value that does not
                // parse always ends as false, followed by a warning. Parsing accepts "true" or
                // "false" without regard to case.
                _blockContent = false;
                _nlogManager.Warn("Probléme lors du parse de block Content.");
            }

            // The base Read has an empty body, so this call changes nothing.
            base.Read();
        }
    }
}
