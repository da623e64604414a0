/*
 * Holds the fixed locations, folder names, server addresses and credential pairs used across the
 * program as public static fields, which any code can reassign at run time. The folder names serve
 * both as subfolders of the local shared directory and of the licence folder on the WebDAV server,
 * so they must match on both sides. CalravanManager picks the test or production login and address
 * from the Prod setting, while LoginWS and PasswordWS guard the local web service.
 */
using ObroVia.Tools;
using System.IO;

namespace ObroVia
{
    public static class Const
    {
        #region Vega

        public static string Path_LicenceFile = Path.Combine(@"c:\Vega5", "fichiers", "Licence");
        /// <summary>
        /// Root of the exchanged folders. It is created with an inheritable full-control rule the
        /// first time InitWebDavCommunication runs.
        /// </summary>
        public static string Path_SharedLocalDirectory = Path.Combine(@"c:\Vega5", "BDKapp");
        /// <summary>
        /// These three names are combined with the shared root locally and with the licence folder
        /// on the server.
        /// </summary>
        public static string NameExportDirectory = "Exports";
        public static string NameOrdersDirectory = "Orders";
        public static string NamePDFBilanDirectory = "PDF_Bilan";
        /// <summary>
        /// Test server; the production address on the next line is used only when Prod is set.
        /// </summary>
        public static string URLBDKappServer = @"http://sync-test.example/";
        public static string URLBDKappServerProd = @"https://sync-prod.example:7342/";
        public static string URLWSBDKappServerProd = @"https://sync-prod.example/";        
        public static string LoginWEBDVA = "Dorsatix";
        public static string PasswordWEBDVA = "<WEBDAV_PASSWORD>";
        public static string LoginWEBDVAProd = "administrator";
        public static string PasswordWEBDVAProd = "<WEBDAV_PROD_PASSWORD>";
        /// <summary>
        /// Pair that BasicAuthenticationHandler encodes and compares with incoming Basic headers.
        /// </summary>
        public static string LoginWS = "Dorsatix";
        public static string PasswordWS = "<WS_PASSWORD>";
        
        // Pour l'Upadate.
        public static string PathBatStartService = @"C:\Vega5\outils\BDKapp\startVegaSynchroBDKapp.bat";
        public static string PathBatStopService = @"C:\Vega5\outils\BDKapp\stopVegaSynchroBDKapp.bat";        
        public static string PathExeUpdater = @"C:\Vega5\outils\BDKapp\VegaSynchroBDKappUpdater\InstallVegaSynchroBDKappUpdater.exe";

        // Pour le service.
        public static string ServiceName = "VegaSynchroBDKappService";
        // Pour écrire le lien du pdf dans le .ini pour prévenir Vega.
        public static string PathVg5Ini = @"C:\Vega5\Fichiers\VG5.ini";
        /// <summary>
        /// Section and key under which WritePDFPathToVega accumulates semicolon-separated PDF
        /// paths.
        /// </summary>
        public static string SectionVg5IniBDkapp = "BDKAPP";
        public static string KeyVg5IniBDKappPDF = "PDF";
        public static string DomainNameDorsatix = "DOMAINE-DORSATIX";

        #endregion
        #region Sauvegardebdkapp

        public static string URLWSConfigurator = @"http://settings-service.example/";
        public static string NameAppSauvegardeConfigurator = @"SauvegardeBDKapp";
        public static string DirectoryLog = "logs";
        public static string ServerInstallDirectory = "Installeur";
        public static string ServerInstallSauvegardBDKappDirectory = "SauvegardeBDKapp";
        public static string SetupSauvegardeBDKappName = "SauvegardeBDKappSetup.exe";
        public static string ServerMaintenanceDirectory = "_Maintenance";
        public static string NameChangeLogFile = "ChangeLog.txt";
        public static string ServerContentDirectory = "Contenu";
        public static string DirectorySaveBDKapp = "Sauvegardes";        
        public static string DirectoryTmpSaveBDKapp = "Tmp";
        /// <summary>
        /// Computed on each read and relative, giving Sauvegardes\Tmp under whatever base it is
        /// later combined with.
        /// </summary>
        public static string PathTmpSaveBDKapp { get { return Path.Combine(DirectorySaveBDKapp, DirectoryTmpSaveBDKapp); } }        
        public static string VersionSaveBDKappUnknow = "Unknown";
        public static string NameFileBlackList = "BlackListID.txt";

        #endregion
    }
}
