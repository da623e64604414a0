/*
 * Holds the application's settings as static fields, each with a built-in default, and exposes
 * them through plain get/set properties. Read overlays those defaults with whatever appSettings
 * provides, key by key, leaving a field untouched when its key is absent or empty. SaveValue
 * writes one existing appSettings entry to the web or executable configuration file, forces the
 * cached section to reload, and then calls Read so the static fields pick up the new value. Values
 * assigned through the property setters live only in memory and are overwritten by the next Read
 * if the file supplies that key.
 */
using ObroVia.Tools.IO;
using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Web.Configuration;

namespace ObroVia.Tools.Configuration
{
    /// <summary>
    /// All members are static, so every caller in the process shares one set of values; nothing
    /// here loads them automatically, so the defaults below stay in effect until Read is called.
    /// </summary>
    public static class CalravanConfigurationManager
    {
        private static bool _display = false;
        /// <summary>
        /// The defaults for these fields are repeated as literal fallbacks inside Read, so changing
        /// a default means changing both places.
        /// </summary>
        private static int _intervalReceive = 60000;
        private static int _intervalSend = 60000;
        private static bool _wsLocal = false;
        private static string _pathClientDirectoryVega = "C:\\Vega5\\Fichiers\\Dossiers\\";
        private static string _pathServeurDirectoryWebDav = "C:\\WebDAV";
        private static uint _nbMaxCommunicationError = 10;
        private static bool _ActivationTimer = false;
        private static bool _ActivationFileWatcher = true;
        private static int _intervalWatchdog = 60000;
        private static int _portLocal = 9999;
        private static bool _prod = true;
        /// <summary>
        /// Being a byte, this count is limited to 0–255; a configured value outside that range
        /// fails to parse and falls back to 3.
        /// </summary>
        private static byte _nbTentativeVersionBdKapp = 3;
        private static string _versionBdKapp = "1";
        private static string _versionBdKappHelp = "1";
        private static string _versionBdKappCGU = "1";
        private static string _versionBdKappData = "1";
        /// <summary>
        /// Only used by SaveValue to log a failed write.
        /// </summary>
        private static readonly NLogManager _nlogManager = new NLogManager(typeof(CalravanConfigurationManager));
        private static bool _modeUP = false;
        private static int _nbDayKeepLog = 31;

        /// <summary>
        /// Setting a property changes only the in-memory value; it is not persisted, and Read will
        /// replace it whenever the configuration file has a non-empty value for the matching key.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public static bool Display
        {
            get => _display;
            set => _display = value;
        }

        [ExcludeFromCodeCoverage]
        public static int IntervalReceive
        {
            get => _intervalReceive;
            set => _intervalReceive = value;
        }

        [ExcludeFromCodeCoverage]
        public static int IntervalSend
        {
            get => _intervalSend;
            set => _intervalSend = value;
        }

        [ExcludeFromCodeCoverage]
        public static bool WsLocal
        {
            get => _wsLocal;
            set => _wsLocal = value;
        }

        [ExcludeFromCodeCoverage]
        public static string PathClientDirectoryVega
        {
            get => _pathClientDirectoryVega;
            set => _pathClientDirectoryVega = value;
        }

        [ExcludeFromCodeCoverage]
        public static string PathServeurDirectoryWebDav
        {
            get => _pathServeurDirectoryWebDav;
            set => _pathServeurDirectoryWebDav = value;
        }

        [ExcludeFromCodeCoverage]
        public static uint NbMaxCommunicationError
        {
            get => _nbMaxCommunicationError;
            set => _nbMaxCommunicationError = value;
        }

        [ExcludeFromCodeCoverage]
        public static bool ActivationTimer
        {
            get => _ActivationTimer;
            set => _ActivationTimer = value;
        }

        [ExcludeFromCodeCoverage]
        public static bool ActivationFileWatcher
        {
            get => _ActivationFileWatcher;
            set => _ActivationFileWatcher = value;
        }

        [ExcludeFromCodeCoverage]
        public static int IntervalWatchdog
        {
            get => _intervalWatchdog;
            set => _intervalWatchdog = value;
        }

        [ExcludeFromCodeCoverage]
        public static int PortLocal
        {
            get => _portLocal;
            set => _portLocal = value;
        }

        [ExcludeFromCodeCoverage]
        public static bool Prod
        {
            get => _prod;
            set => _prod = value;
        }

        [ExcludeFromCodeCoverage]
        public static byte NbTentativeVersionBdKapp
        {
            get => _nbTentativeVersionBdKapp;
            set => _nbTentativeVersionBdKapp = value;
        }

        [ExcludeFromCodeCoverage]
        public static string VersionBdKapp
        {
            get => _versionBdKapp;
            set => _versionBdKapp = value;
        }

        [ExcludeFromCodeCoverage]
        public static string VersionBdKappHelp
        {
            get => _versionBdKappHelp;
            set => _versionBdKappHelp = value;
        }

        [ExcludeFromCodeCoverage]
        public static string VersionBdKappCGU
        {
            get => _versionBdKappCGU;
            set => _versionBdKappCGU = value;
        }

        [ExcludeFromCodeCoverage]
        public static string VersionBdKappData
        {
            get => _versionBdKappData;
            set => _versionBdKappData = value;
        }

        [ExcludeFromCodeCoverage]
        public static bool ModeUP
        {
            get => _modeUP;
            set => _modeUP = value;
        }

        public static int NbDayKeepLog
        {
            get => _nbDayKeepLog;
            set => _nbDayKeepLog = value;
        }

        // CLEF de config -------------------------------------------------
        public const string KeyVersionBDKapp = "VersionBDKapp";
        public const string KeyVersionBDKappHelp = "VersionBDKappHelp";
        public const string KeyVersionBDKappCGU = "VersionBDKappCGU";
        public const string KeyVersionBDKappData = "VersionBDKappData";
        public const string KeyNbTentativeVersionBDKapp = "NbTentativeVersionBDKapp";
        public const string KeyProduction = "Production";
        public const string KeyModeUP = "ModeUP";
        public const string KeyNbDayKeepLog = "NbDayKeepLog";
        /// <summary>
        /// This key has no backing field here; Read copies its value straight into
        /// Const.URLBDKappServer.
        /// </summary>
        public const string KeyURLBDKappServer = "URLBDKappServer";

        /// <summary>
        /// Each setting is applied only when its key exists and is non-empty, so a missing key
        /// keeps the field's current value, which is not necessarily its default if a setter or an
        /// earlier Read changed it.
        /// </summary>
        public static void Read()
        {
            // TryParse always assigns its out field, writing the type's zero value on failure, so
            // the fallback assignment is needed to restore the default; for example "yes" makes
            // TryParse store false and return false, and the field is then set back to false
            // explicitly.
            if (ConfigurationManager.AppSettings["Display"] != null && ConfigurationManager.AppSettings["Display"] != "" && !bool.TryParse(ConfigurationManager.AppSettings["Display"], out _display))
                _display = false;
            // For "abc", int.TryParse sets _intervalReceive to 0 and returns false, so the field
            // becomes 60000 rather than staying at 0.
            if (ConfigurationManager.AppSettings["IntervalReceive"] != null && ConfigurationManager.AppSettings["IntervalReceive"] != "" && !int.TryParse(ConfigurationManager.AppSettings["IntervalReceive"], out _intervalReceive))
                _intervalReceive = 60000;
            if (ConfigurationManager.AppSettings["IntervalSend"] != null && ConfigurationManager.AppSettings["IntervalSend"] != "" && !int.TryParse(ConfigurationManager.AppSettings["IntervalSend"], out _intervalSend))
                _intervalSend = 60000;
            if (ConfigurationManager.AppSettings["WsLocal"] != null && ConfigurationManager.AppSettings["WsLocal"] != "" && !bool.TryParse(ConfigurationManager.AppSettings["WsLocal"], out _wsLocal))
                _wsLocal = false;
            // Path strings are taken verbatim with no trimming or existence check.
            if (ConfigurationManager.AppSettings["PathClientDirectoryVega"] != null && ConfigurationManager.AppSettings["PathClientDirectoryVega"] != "")
                _pathClientDirectoryVega = ConfigurationManager.AppSettings["PathClientDirectoryVega"].ToString();
            // The appSettings key "PathWebDav" differs from the property name
            // PathServeurDirectoryWebDav, so searching by property name will not find it in the
            // config file.
            if (ConfigurationManager.AppSettings["PathWebDav"] != null && ConfigurationManager.AppSettings["PathWebDav"] != "")
                _pathServeurDirectoryWebDav = ConfigurationManager.AppSettings["PathWebDav"].ToString();
            // Parsed as uint, so a negative entry such as "-5" fails and the limit becomes 10; the
            // key is "NbMaxCommunication", without the "Error" suffix.
            if (ConfigurationManager.AppSettings["NbMaxCommunication"] != null && ConfigurationManager.AppSettings["NbMaxCommunication"] != "" && !uint.TryParse(ConfigurationManager.AppSettings["NbMaxCommunication"], out _nbMaxCommunicationError))
                _nbMaxCommunicationError = 10;
            // These two switches are read from the keys "TimerActif" and "FileWatcherActif"; the
            // file-watcher one defaults to and falls back to true, unlike the other booleans.
            if (ConfigurationManager.AppSettings["TimerActif"] != null && ConfigurationManager.AppSettings["TimerActif"] != "" && !bool.TryParse(ConfigurationManager.AppSettings["TimerActif"], out _ActivationTimer))
                _ActivationTimer = false;
            if (ConfigurationManager.AppSettings["FileWatcherActif"] != null && ConfigurationManager.AppSettings["FileWatcherActif"] != "" && !bool.TryParse(ConfigurationManager.AppSettings["FileWatcherActif"], out _ActivationFileWatcher))
                _ActivationFileWatcher = true;
            if (ConfigurationManager.AppSettings["IntervalWatchDog"] != null && ConfigurationManager.AppSettings["IntervalWatchDog"] != "" && !int.TryParse(ConfigurationManager.AppSettings["IntervalWatchDog"], out _intervalWatchdog))
                _intervalWatchdog = 60000;
            if (ConfigurationManager.AppSettings["PortLocal"] != null && ConfigurationManager.AppSettings["PortLocal"] != "" && !int.TryParse(ConfigurationManager.AppSettings["PortLocal"], out _portLocal))
                _portLocal = 9999;
            // An unparsable Production value restores true, so a typo leaves the application in
            // production mode.
            if (ConfigurationManager.AppSettings[KeyProduction] != null && ConfigurationManager.AppSettings[KeyProduction] != "" && !bool.TryParse(ConfigurationManager.AppSettings[KeyProduction], out _prod))
                _prod = true;
            if (ConfigurationManager.AppSettings[KeyModeUP] != null && ConfigurationManager.AppSettings[KeyModeUP] != "" && !bool.TryParse(ConfigurationManager.AppSettings[KeyModeUP], out _modeUP))
                _modeUP = false;
            if (ConfigurationManager.AppSettings[KeyVersionBDKapp] != null && ConfigurationManager.AppSettings[KeyVersionBDKapp] != "")
                _versionBdKapp = ConfigurationManager.AppSettings[KeyVersionBDKapp].ToString();
            // A value like "300" overflows byte, TryParse stores 0 and returns false, and the
            // count is reset to 3.
            if (ConfigurationManager.AppSettings[KeyNbTentativeVersionBDKapp] != null && ConfigurationManager.AppSettings[KeyNbTentativeVersionBDKapp] != "" && !byte.TryParse(ConfigurationManager.AppSettings[KeyNbTentativeVersionBDKapp], out _nbTentativeVersionBdKapp))
                _nbTentativeVersionBdKapp = 3;
            if (ConfigurationManager.AppSettings[KeyVersionBDKappHelp] != null && ConfigurationManager.AppSettings[KeyVersionBDKappHelp] != "")
                _versionBdKappHelp = ConfigurationManager.AppSettings[KeyVersionBDKappHelp].ToString();
            if (ConfigurationManager.AppSettings[KeyVersionBDKappCGU] != null && ConfigurationManager.AppSettings[KeyVersionBDKappCGU] != "")
                _versionBdKappCGU = ConfigurationManager.AppSettings[KeyVersionBDKappCGU].ToString();
            if (ConfigurationManager.AppSettings[KeyVersionBDKappData] != null && ConfigurationManager.AppSettings[KeyVersionBDKappData] != "")
                _versionBdKappData = ConfigurationManager.AppSettings[KeyVersionBDKappData].ToString();
            // The test server (used when Production is false) can be pointed at another host.
            if (ConfigurationManager.AppSettings[KeyURLBDKappServer] != null && ConfigurationManager.AppSettings[KeyURLBDKappServer] != "")
                Const.URLBDKappServer = ConfigurationManager.AppSettings[KeyURLBDKappServer];
            // Same pattern as above: "abc" or an out-of-range number ends up as 31.
            if (ConfigurationManager.AppSettings[KeyNbDayKeepLog] != null && ConfigurationManager.AppSettings[KeyNbDayKeepLog] != "" && !int.TryParse(ConfigurationManager.AppSettings[KeyNbDayKeepLog], out _nbDayKeepLog))
                _nbDayKeepLog = 31;
        }

        /// <summary>
        /// Returns true only when the file was written and Read completed; any exception on the way
        /// is logged and turned into false, including one raised after the file was already saved.
        /// </summary>
        public static bool SaveValue(string key, string value)
        {
            try
            {
                System.Configuration.Configuration config = null;
                // Inside a web request with a physical path, the site's root web.config is opened;
                // otherwise, such as in a console or service host, the executable's own .config
                // file is used.
                if (HttpContext.Current != null && !HttpContext.Current.Request.PhysicalPath.Equals(string.Empty))
                {
                    config = WebConfigurationManager.OpenWebConfiguration("~");
                }
                else
                {
                    config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                }
                // The indexer returns null for a key that is not already in appSettings, so the
                // dereference throws and the method returns false; SaveValue can only update
                // existing entries, never add one.
                config.AppSettings.Settings[key].Value = value;
                // Modified mode writes only the properties that changed rather than rewriting
                // every section.
                config.Save(ConfigurationSaveMode.Modified);
                // ConfigurationManager caches appSettings, so without this refresh the following
                // Read would still see the old value.
                ConfigurationManager.RefreshSection("appSettings");
                // Rereads every key, not just the one saved, so any in-memory values changed
                // through setters are also overwritten by the file's contents.
                Read();
                return true;
            }
            catch (Exception e)
            {
                // The key and the new value are both included in the log message.
                _nlogManager.Fatal("Exception dans la sauvegarde de " + key + " avec pour valeur " + value, e);
                return false;
            }
        }
    }
}
