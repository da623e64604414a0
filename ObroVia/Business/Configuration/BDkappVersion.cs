/*
 * Holds the version strings and a retry count returned for BDKapp. The constructor sets all of
 * them at once, and they stay public settable properties that the class never checks.
 */
namespace ObroVia.Business.Configuration
{
    /// <summary>
    /// Versions de BDKapp renvoyées par le webservice (api/BDKapp/Version).
    /// </summary>
    public class BDkappVersion
    {
        /// <summary>
        /// Constructeur de BDkappVersion.
        /// </summary>
        public BDkappVersion(string versionBdKapp, byte nbTentativeVersionBdKapp, string versionBdKappHelp, string versionBdKappCGU, string versionBdKappData)
        {
            VersionBdKapp = versionBdKapp;
            NbTentativeVersionBdKapp = nbTentativeVersionBdKapp;
            VersionBdKappHelp = versionBdKappHelp;
            VersionBdKappCGU = versionBdKappCGU;
            VersionBdKappData = versionBdKappData;
        }

        public string VersionBdKapp { get; set; }

        /// <summary>
        /// As a byte, the retry count is limited to 0 through 255.
        /// </summary>
        public byte NbTentativeVersionBdKapp { get; set; }

        public string VersionBdKappHelp { get; set; }

        public string VersionBdKappCGU { get; set; }

        public string VersionBdKappData { get; set; }
    }
}
