using ObroVia.Tools.IO;
using Microsoft.Win32;
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using WindowsInstaller;
using Installer = WindowsInstaller.Installer;

namespace ObroVia.Tools
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public static class InstallTools
    {
        /// <summary>
        /// Static helpers that drive the update of the synchronisation service from its MSI
        /// package. The public methods catch and log their exceptions instead of throwing them.
        /// </summary>
        private static NLogManager _logManager = new NLogManager(typeof(InstallTools));

        /// <summary>
        /// Chemin du msi de l'installeur.
        /// </summary>
        private static string _msiBDKappChemin = @"C:\Welsavio\outils\BDKapp\VegaSynchroBDKapp.msi";

        /// <summary>
        /// Récupérer la version du msi.
        /// </summary>
        /// <returns>La version.</returns>
        private static string GetMsiInfo()
        {
            // Reads ProductVersion from the Property table of the fixed package. Returns an empty
            // string when the row is missing or when anything fails, and TestBDKappVersion then
            // declines to update.
            try
            {
                _logManager.Debug("On récupére la version msi");

                var version = string.Empty;
                // The installer is created late-bound through its ProgID, so the Windows Installer
                // automation object must be registered on the machine.
                Type installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                var installer = Activator.CreateInstance(installerType) as Installer;

                // Open mode 0 opens the database read-only.
                Database db = installer.OpenDatabase(_msiBDKappChemin, 0);
                string sql = "SELECT Value FROM Property WHERE Property='ProductVersion'";
                View view = db.OpenView(sql);
                view.Execute(null);

                // Fetch returns null when no row matches, and the version then stays empty.
                Record record = view.Fetch();
                if (record != null)
                {
                    // Record fields are 1-based. Field 1 is the single Value column selected.
                    version = record[1];
                }

                // Close and dispose of the COM objects

                if (view != null)
                {
                    // The view and then the database are released before returning, so the package
                    // is not kept open by this process.
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(view);
                    view = null;
                }

                if (db != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(db);
                    db = null;
                }

                // The only way to release a Windows Installer object is
                // apparently to use the garabage collector. By definition
                // this COM object is destroyed when there are no managed
                // objects (the native pointer is released) e.g. just after
                // the Marshal.FinalReleaseComObject method is called.

                GC.Collect();

                return version;
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans la récupération de la version msi.", e);
                return "";
            }
        }

        /// <summary>
        /// Lecture du product code pour BDKapp.
        /// </summary>
        /// <returns></returns>
        private static string GetMsiProductCode()
        {
            // Same query as GetMsiInfo, but it reads ProductCode. Returns an empty string on a
            // missing row or on any failure.
            try
            {
                _logManager.Debug("On récupére la version msi");

                string productcode = string.Empty;
                Type installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                Installer installer = Activator.CreateInstance(installerType) as Installer;

                Database db = installer.OpenDatabase(_msiBDKappChemin, 0);
                string sql = "SELECT Value FROM Property WHERE Property='ProductCode'";
                View view = db.OpenView(sql);
                view.Execute(null);

                Record record = view.Fetch();
                if (record != null)
                {
                    productcode = record[1];
                }

                // Close and dispose of the COM objects

                if (view != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(view);
                    view = null;
                }

                if (db != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(db);
                    db = null;
                }

                // The only way to release a Windows Installer object is
                // apparently to use the garabage collector. By definition
                // this COM object is destroyed when there are no managed
                // objects (the native pointer is released) e.g. just after
                // the Marshal.FinalReleaseComObject method is called.

                GC.Collect();
                return productcode;
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans la récupération de la version msi.", e);
                return "";
            }
        }

        /// <summary>
        /// Récupérer la version du msi.
        /// </summary>
        /// <returns>La version.</returns>
        public static string GetVersionMSI(string path)
        {
            // Same as GetMsiInfo for a package chosen by the caller. A missing file or a failed
            // read returns an empty string.
            try
            {
                _logManager.Debug("On récupére la version msi pour " + path);

                var version = string.Empty;
                Type installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                var installer = Activator.CreateInstance(installerType) as Installer;

                Database db = installer.OpenDatabase(path, 0);
                string sql = "SELECT Value FROM Property WHERE Property='ProductVersion'";
                View view = db.OpenView(sql);
                view.Execute(null);

                Record record = view.Fetch();
                if (record != null)
                {
                    version = record[1];
                }

                // Close and dispose of the COM objects

                if (view != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(view);
                    view = null;
                }

                if (db != null)
                {
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(db);
                    db = null;
                }

                // The only way to release a Windows Installer object is
                // apparently to use the garabage collector. By definition
                // this COM object is destroyed when there are no managed
                // objects (the native pointer is released) e.g. just after
                // the Marshal.FinalReleaseComObject method is called.

                GC.Collect();

                return version;
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans la récupération de la version msi pour " + path + ".", e);
                return "";
            }
        }

        /// <summary>
        /// Récupérer la version du setup.
        /// </summary>
        /// <returns>La version.</returns>
        public static string GetVersionSetup(string path)
        {
            // Reads the version resource of a file, not an MSI property. A blank path, a missing
            // file or a file without a product version returns the Const placeholder instead.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return Const.VersionSaveBDKappUnknow;
            }
            else
            {
                // ProductVersion is the product version string of the resource, which can differ
                // from the file version.
                return FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim() ?? Const.VersionSaveBDKappUnknow;
            }
        }

        /// <summary>
        /// Récupérer la version installé.
        /// </summary>
        /// <returns>La version.</returns>
        private static string GetVersionInstalled(string c_name)
        {
            _logManager.Debug("On récupére la version installé");

            // Searches the native Uninstall keys first and then the Wow6432Node ones. The first
            // DisplayName containing c_name wins, so any product whose name includes it can match.
            // Returns "0" when nothing matches and "" on an exception.
            try
            {
                string registryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
                RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey);
                if (key != null)
                {
                    foreach (string subKey_name in key.GetSubKeyNames())
                    {
                        RegistryKey subKey = key.OpenSubKey(subKey_name);
                        string displayName = subKey.GetValue("DisplayName") as string;
                        // The native search matches without regard to case.
                        if (displayName != null && displayName.ToUpper().Contains(c_name.ToUpper()))
                        {
                            string value = subKey.GetValue("DisplayVersion") as string;
                            subKey.Close();
                            key.Close();
                            return value;
                        }
                        subKey.Close();
                    }
                    key.Close();
                }

                registryKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                key = Registry.LocalMachine.OpenSubKey(registryKey);
                if (key != null)
                {
                    foreach (string subKey_name in key.GetSubKeyNames())
                    {
                        RegistryKey subKey = key.OpenSubKey(subKey_name);
                        string displayName = subKey.GetValue("DisplayName") as string;
                        // This second search is case-sensitive.
                        if (displayName != null && displayName.Contains(c_name))
                        {
                            string value = subKey.GetValue("DisplayVersion") as string;
                            subKey.Close();
                            key.Close();
                            return value;
                        }
                        subKey.Close();
                    }
                    key.Close();
                }
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans la récupération de la version installée.", e);
                return "";
            }
            // "0" means not installed. TestBDKappVersion pads it to "000", so any package version
            // ranks above it.
            return "0";
        }

        /// <summary>
        /// Trouver le chemin d'installation de calravan dans le manager.
        /// </summary>
        /// <returns>Le chemin.</returns>
        private static string GetInstallationPathCalravan()
        {
            // Asks WMI for the service's executable and returns its folder. Returns an empty
            // string when the service or path is unavailable, and UpdateCalravan then skips the
            // backup and the uninstall.
            try
            {
                _logManager.Debug("On cherche à récupérer le chemin d'installation de Calravan.");
                var path = string.Empty;
                var servicename = "VegaSynchroBDKappService";

                // Get throws ManagementException when no such service exists, and the catch below
                // returns an empty string.
                using (var obj = new ManagementObject(@"Win32_Service.Name='" + servicename + "'"))
                {
                    if (obj != null)
                    {
                        // Obtains the latest version.
                        obj.Get();
                        var s = obj["PathName"].ToString();
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            _logManager.Debug("On a trouvé :" + s + " .");
                            // Quotes are trimmed from the ends first, so "\"C:\\A\\svc.exe\""
                            // gives C:\A.
                            return Path.GetDirectoryName(s.Trim(new char[] { '\"' }));
                        }
                        else
                        {
                            _logManager.Warn("On a pas de chemin en recherchant le dossier d'installation de Calravan dans le managmentObject de windows");
                        }
                    }
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans GetInstallationPathCalravan.", e);
                return string.Empty;
            }
        }

        /// <summary>
        /// Test si on a une version plus grande que celle installé.
        /// </summary>
        /// <returns>True si une version plus grande.</returns>
        public static bool TestBDKappVersion()
        {
            // True only when the package version is strictly greater than the installed one.
            // Equal, lower or empty versions and errors all give false.
            try
            {
                _logManager.Debug("On va tester les version de BDKapp");
                string msiVersion = GetMsiInfo();
                string installedVersion = GetVersionInstalled("VegaSynchroBDKapp");

                _logManager.Debug("Version msi :" + msiVersion);
                _logManager.Debug("Version installée :" + installedVersion);

                // An installed "0" (not found) passes this check, but an empty value (registry
                // error) does not.
                if (string.IsNullOrEmpty(msiVersion) || string.IsNullOrWhiteSpace(installedVersion))
                {
                    _logManager.Error("La version msi ou installé est vide.");
                    return false;
                }

                //On ajoute des 0 pour que ce soit plus facile à comparer.
                var newmsiVersion = "";
                // Padding each part to three digits makes the string comparison numeric per part.
                // For example, 1.10.2 becomes 001.010.002 and ranks above 1.9.0, which becomes
                // 001.009.000. Parts are assumed to have at most three digits. When the part
                // counts differ, a shared prefix ranks the longer one higher, so 1.2.0 ranks above
                // 1.2.
                foreach (var sub in msiVersion.Split('.'))
                {
                    newmsiVersion += sub.PadLeft(3, '0') + ".";
                }
                msiVersion = newmsiVersion.TrimEnd('.');

                var newInstalledVersion = "";
                foreach (var sub in installedVersion.Split('.'))
                {
                    newInstalledVersion += sub.PadLeft(3, '0') + ".";
                }
                installedVersion = newInstalledVersion.TrimEnd('.');

                var compareTo = msiVersion.CompareTo(installedVersion);

                if (compareTo > 0)
                {
                    _logManager.Info("Nouvelle version de calravan a installé.");
                    return true;
                }
                else
                {
                    _logManager.Info("La version installé est plus grande que la version MSI.");
                    return false;
                }
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans le test de la version installé BDKapp", e);
                return false;
            }
        }

        /// <summary>
        /// Ce fonction va mettre à jour Calravan avec le dls fourni dans le répertoire.
        /// </summary>
        public static void UpdateCalravan()
        {
            // Order: back up the installed files, stop the service, uninstall, run the package,
            // set the recovery actions, then drop the backup only if the new executable exists.
            // When no installed service is found, only the install steps run.
            try
            {
                _logManager.Debug("On va mettre à jour Calravan.");
                string installationPath = GetInstallationPathCalravan();
                string sauvegardePath = "";
                if (!string.IsNullOrWhiteSpace(installationPath))
                {
                    // The backup root is under the roaming AppData of the account running this
                    // code.
                    sauvegardePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dorsatix", "VegaSynchroBDKapp", "Old");
                    if (!Directory.Exists(sauvegardePath))
                    {
                        _logManager.Info("On crée le dossier de sauvegarde des anciens dlls et exe : " + sauvegardePath + ".");
                        Directory.CreateDirectory(sauvegardePath);
                    }

                    // Each run gets a per-minute subfolder. Two runs in the same minute share it,
                    // and the overwrite flag below lets the second run replace the files.
                    sauvegardePath = Path.Combine(sauvegardePath, DateTime.Now.ToString("yyyyMMddHHmm"));
                    Directory.CreateDirectory(sauvegardePath);
                    _logManager.Debug("On copie les fichiers de " + installationPath + " à " + sauvegardePath + ".");
                    // Only top-level files are backed up, not subfolders.
                    foreach (var file in Directory.GetFiles(installationPath))
                    {
                        File.Copy(file, Path.Combine(sauvegardePath, Path.GetFileName(file)), true);
                    }

                    _logManager.Debug("On stoppe le service calravan.");

                    // The service is stopped before uninstalling. StopCalravan waits up to 10 s and
                    // throws on timeout, which aborts the whole update in the catch below.
                    SystemTools.StopCalravan();
                    UninstallCalravan();
                }

                _logManager.Debug("On lance l'installation.");
                // /passive shows progress without prompts and /norestart prevents a reboot. The
                // call waits for msiexec so that the service exists before sc configures it.
                var procStart = new Process { StartInfo = new ProcessStartInfo(_msiBDKappChemin, " /passive /norestart ") };
                procStart.Start();
                procStart.WaitForExit();

                var procFailure = new Process();
                // Sets recovery so that a failing service is restarted after 1000 ms, with reset=
                // 0 for the failure counter.
                procFailure.StartInfo = new ProcessStartInfo("sc", string.Format("failure \"{0}\" reset= 0 actions= restart/1000", Const.ServiceName));

                using (Process process = procFailure)
                {
                    process.Start();
                    process.WaitForExit();
                }

                // The backup is deleted only when the new executable is found. Otherwise it is
                // kept and an error is logged.
                if (!string.IsNullOrWhiteSpace(sauvegardePath))
                {
                    if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Dorsatix", "VegaSynchroBDKapp", "VegaSynchroBDKappService.exe")))
                    {
                        Directory.Delete(sauvegardePath, true);
                    }
                    else
                    {
                        _logManager.Error("Erreur lors de l'installation de VegaSynchroBDKappService, l'executable n'existe pas dans le repertoire.");
                    }
                }
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans la mise à jour de Calravan.", e);
            }
        }

        /// <summary>
        /// Fonction pour Désinstaller calravan.
        /// </summary>
        private static void UninstallCalravan()
        {
            // Runs the product's uninstall command, then forces removal of any service entry that
            // is left. Failures are only logged, so UpdateCalravan goes on to install regardless.
            try
            {
                _logManager.Debug("On desinstalle calravan");
                UninstallProduct(GetProduct("VegaSynchroBDKapp"));
                VerifyAndUninstallService(Const.ServiceName);
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exeption dans la desisntallation de Calravan", e);
            }
        }

        /// <summary>
        /// Fonction pour désintaller le produits identifié par path.
        /// </summary>
        /// <param name="path">la clé de registre pour la désinstallation.</param>
        /// <returns>ok si ok sinon le message.</returns>
        private static string UninstallProduct(string path)
        {
            // path is an UninstallString or a WMI object path. Returns an empty string on success
            // or on the msiexec route, and otherwise the non-zero WMI result code.
            var returnvalue = "";

            var proc = new Process();

            //The sub key used for the uninstaller
            //Example : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{123-456-7890}";
            //Example : @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{123-456-7890}";

            try
            {
                _logManager.Debug("Desinstallation du produit ayant pour chemin : " + path);
                // The match is case-sensitive. For example, "MsiExec.exe /I{GUID}" becomes msiexec
                // with "/X{GUID}", turning install into remove.
                if (path.StartsWith("MsiExec.exe"))
                {
                    // This assumes a single space between the executable and its switch.
                    var parameter = path.Split(' ')[1];

                    proc.StartInfo.FileName = Environment.SystemDirectory.ToString() + "\\msiexec.exe";
                    proc.StartInfo.Arguments = " /passive /norestart " + parameter.Replace("/I", "/X");
                    proc.StartInfo.UseShellExecute = false;
                    proc.Start();
                    proc.WaitForExit();
                }
                else
                {
                    // Any other string is taken as a WMI path, and only Win32_Product instances
                    // are uninstalled.
                    ManagementObject mo = new ManagementObject(path);
                    if (mo != null && mo.Path.ClassName == "Win32_Product")
                    {
                        object result = mo.InvokeMethod("Uninstall", null);
                        //1603 is the error code for if the user does not have permission to uninstall the product
                        //1630 is the error code for if a x64 product is attempted to be uninstalled from a x86 OS.
                        Console.WriteLine("The Uninstall method result is {0}", result.ToString());
                        if (result.ToString() != "0")
                        {
                            returnvalue = result.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logManager.Fatal("Probléme lors de la désinstallation de " + path, e);
            }
            return returnvalue;
        }

        /// <summary>
        /// Désinstaller un service font appure.
        /// </summary>
        /// <param name="serviceName">le nom a verifier.</param>
        private static void VerifyAndUninstallService(string serviceName)
        {
            // Escalates only while the service is still listed: first ServiceInstaller, then sc
            // delete, then the registry key. Only failures outside these steps are rethrown.
            try
            {
                if (!string.IsNullOrWhiteSpace(serviceName) && ServiceExists(serviceName) != null)
                {
                    _logManager.Error(string.Format("Erreur le service {0} est encore présent", serviceName));
                    try
                    {
                        var proc = new ServiceInstaller();
                        // No log file and no command-line parameters are used.
                        var context = new InstallContext(null, null);
                        proc.Context = context;
                        proc.ServiceName = serviceName;
                        proc.Uninstall(null);
                    }
                    catch (Exception e1)
                    {
                        _logManager.Fatal("Erreur dans la tentative de desinstallation du service " + serviceName, e1);
                    }

                    if (ServiceExists(serviceName) != null)
                    {
                        _logManager.Error(string.Format("Erreur le service {0} est encore présent aprés la premiére tentative", serviceName));
                        // StartCommandWithoutWindow does not wait, so the next check may run
                        // before sc has finished.
                        SystemTools.StartCommandWithoutWindow("sc", "delete VegaSynchroBDKappService");
                    }

                    if ((ServiceExists(serviceName) != null))
                    {
                        _logManager.Error(string.Format("Erreur le service {0} est encore présent aprés la deuxiéme tentative", serviceName));
                        // ServiceInstaller ne fonctionne plus surement du à Windows defender
                        // modif directe dans la base de registre
                        try
                        {
                            RegistryKey key = Registry.LocalMachine;
                            // The key is opened writable, which needs administrator rights.
                            key = key.OpenSubKey(@"SYSTEM\CurrentControlSet\Services", true);
                            if (!string.IsNullOrWhiteSpace(key?.GetSubKeyNames().FirstOrDefault(s => s == serviceName)))
                            {
                                // DeleteSubKey only removes a key that has no subkeys. Otherwise
                                // it throws, and the catch below logs it.
                                key.DeleteSubKey(serviceName);
                            }
                        }
                        catch (Exception e2)
                        {
                            _logManager.Fatal("Erreur dans la tentative de desinstallation du service par clé de registre " + serviceName, e2);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logManager.Fatal("Erreur lors de la vérification et desinstallation du service : " + serviceName, e);
                throw;
            }
        }

        /// <summary>
        /// Tester l'existance du service de calravan.
        /// </summary>
        /// <param name="serviceName">le nopm du service.</param>
        /// <returns>oui ou non.</returns>
        private static ServiceController ServiceExists(string serviceName)
        {
            // Returns the controller or null. The match is exact and case-sensitive on the key
            // name, not the display name.
            return ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);
        }

        /// <summary>
        /// le chemin avec la clé de registre pour pouvoir désinstaller.
        /// </summary>
        /// <param name="name">le nom du produit.</param>
        /// <returns>path.</returns>
        private static string GetProduct(string name)
        {
            return GetProductRegisteryKey(name);
        }

        /// <summary>
        /// le chemin avec la clé de registre pour pouvoir désinstaller.
        /// </summary>
        /// <param name="c_name">le nom du produit.</param>
        /// <returns>path.</returns>
        private static string GetProductRegisteryKey(string c_name)
        {
            // Same search as GetVersionInstalled, but it returns the UninstallString. Returns an
            // empty string for a blank name or when nothing matches.
            if (string.IsNullOrWhiteSpace(c_name))
            {
                return "";
            }

            string registryKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(registryKey);
            if (key != null)
            {
                foreach (string subKey_name in key.GetSubKeyNames())
                {
                    RegistryKey subKey = key.OpenSubKey(subKey_name);
                    string displayName = subKey.GetValue("DisplayName") as string;
                    if (displayName != null && displayName.ToUpper().Contains(c_name.ToUpper()))
                    {
                        string value = subKey.GetValue("UninstallString") as string;
                        subKey.Close();
                        key.Close();
                        return value;
                    }
                    subKey.Close();
                }
                key.Close();
            }

            registryKey = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
            key = Registry.LocalMachine.OpenSubKey(registryKey);
            if (key != null)
            {
                foreach (string subKey_name in key.GetSubKeyNames())
                {
                    RegistryKey subKey = key.OpenSubKey(subKey_name);
                    string displayName = subKey.GetValue("DisplayName") as string;
                    if (displayName != null && displayName.Contains(c_name))
                    {
                        string value = subKey.GetValue("UninstallString") as string;
                        subKey.Close();
                        key.Close();
                        return value;
                    }
                    subKey.Close();
                }
                key.Close();
            }

            return "";
        }
    }
}
