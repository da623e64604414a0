/*
 * Controls the Windows service named by _serviceName and gathers facts about the machine: its
 * domain, its local addresses and its OS version. Start and stop first go through
 * ServiceController, and if that throws they launch a batch file from Const with the "runas" verb.
 * AuthorizeLocalLoopBackBDKapp checks OSStore before touching the registry, then launches
 * CheckNetIsolation through StartCommandWithoutWindow without waiting for it. Most errors are
 * logged and swallowed. The exceptions are StopCalravan's final wait and IPLocal, which can throw
 * to the caller.
 */
using ObroVia.Tools.IO;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.ServiceProcess;

namespace ObroVia.Tools
{
    /// <summary>
    /// Tools pour gérer des opérations concernant le système.
    /// </summary>
    public static class SystemTools
    {
        /// <summary>
        /// Our log manager.
        /// </summary>
        private static NLogManager _logManager = new NLogManager(typeof(SystemTools));

        /// <summary>
        /// Name of our service.
        /// </summary>
        private static string _serviceName = "VegaSynchroBDKappService";

        /// <summary>
        /// Démarrer Calravan.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public static void StartCalravan()
        {
            // The fallback runs inside the using block, so the controller is disposed only after
            // both attempts.
            using (var service = new ServiceController(_serviceName))
            {
                try
                {
                    _logManager.Debug("On va démarrer le service de VegaSynchroBDKapp.");
                    // Start returns without waiting for the Running state. Any exception here,
                    // such as one from a missing service or from lacking rights, switches to the
                    // batch-file fallback.
                    service.Start();
                }
                catch (Exception e)
                {
                    _logManager.Fatal("Erreur dans la tentative de demarrage du service VegaSynchroBDKapp", e);
                    try
                    {
                        // UseShellExecute with the "runas" verb asks Windows to run the file
                        // elevated. The process is not awaited, so this method returns without
                        // knowing whether the batch file worked.
                        Process.Start(new ProcessStartInfo(Const.PathBatStartService) { UseShellExecute = true, CreateNoWindow = true, Verb = "runas" });
                    }
                    catch (Exception e1)
                    {
                        _logManager.Fatal("Erreur dans la deuxiéme de tentative de demarrage du service VegaSynchroBDKapp", e1);
                    }

                }
            }
        }

        /// <summary>
        /// Stopper Calravan.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public static void StopCalravan()
        {
            // 10,000 ms, which gives a 10 s limit on reaching the Stopped state.
            var timeout = TimeSpan.FromMilliseconds(10000);

            using (var service = new ServiceController(_serviceName))
            {
                try
                {
                    _logManager.Debug("On va stopper le service de Calravan.");
                    service.Stop();
                }
                catch (Exception e)
                {
                    _logManager.Fatal("Erreur dans la tentative d'arret du service Calravan", e);
                    try
                    {
                        Process.Start(new ProcessStartInfo(Const.PathBatStopService) { UseShellExecute = true, CreateNoWindow = true, Verb = "runas" });
                    }
                    catch (Exception e1)
                    {
                        _logManager.Fatal("Erreur dans la deuxiéme de tentative d'arret du service Calravan", e1);
                    }
                }
                // Runs whether Stop succeeded or the batch fallback was used. If the service is
                // not Stopped within 10 s, this throws a TimeoutException, which is not caught
                // here and reaches the caller.
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }

        /// <summary>
        /// Tester si on est à la maison.
        /// </summary>
        /// <returns></returns>
        public static bool DorsatixHome()
        {
            // True for the Const.DomainNameDorsatix domain or when the file check succeeds. Any
            // failure gives false.
            try
            {
                // The == comparison is ordinal and case-sensitive, so a domain name reported in
                // different letter case does not match.
                if (File.Exists("\r\n") || Environment.UserDomainName == Const.DomainNameDorsatix)
                {
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                _logManager.Fatal("Erreur dans le test pour savoir si on est chez dorsatix.", ex);
                return false;
            }

        }

        /// <summary>
        /// Méthodse qui permet de récupérer les Ip du poste
        /// </summary>
        /// <returns></returns>
        public static string IPLocal()
        {
            string ip = "";
            // The machine resolves its own host name through DNS. Nothing here catches a failure,
            // so a resolution error propagates to the caller.
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            for (int i = 0; i < host.AddressList.Length; i++)
            {
                // Removes IPv6 link-local, site-local, multicast, Teredo and IPv4-mapped
                // addresses, as well as the IPv6 loopback text "::1". IPv4 addresses and global
                // IPv6 addresses are kept.
                if (!host.AddressList[i].IsIPv6LinkLocal && host.AddressList[i].ToString() != "::1" && !host.AddressList[i].IsIPv6Multicast && !host.AddressList[i].IsIPv6SiteLocal && !host.AddressList[i].IsIPv6Teredo && !host.AddressList[i].IsIPv4MappedToIPv6)
                {
                    // Each address is followed by a newline and a run of spaces, so the next
                    // address lines up in a column. For addresses A and B this gives "A", a
                    // newline, the spaces, then "B" and more padding.
                    ip += host.AddressList[i].ToString() + Environment.NewLine + "                                     ";
                }
            }
            // TrimEnd removes the newline and spaces after the last address. If no address passes
            // the filter, the result is "".
            return ip.TrimEnd();
        }

        /// <summary>
        /// Exécute une commande mais ne fais pas apparaitre de console.
        /// </summary>
        /// <param name="file">la commande a lancé.</param>
        /// <param name="param">les paramétres de cette commande.</param>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public static void StartCommandWithoutWindow(string file, string param)
        {
            // The process is started and the method returns at once. The exit code is never read,
            // so callers cannot tell whether the command succeeded.
            var proc = new Process();
            proc.StartInfo = new ProcessStartInfo(file, param);
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Start();
        }

        /// <summary>
        /// Fonction permettant d'autoriser le loopback pour BDKapp.
        /// Ce n'est pas idéal mais on le fais que lors de l'installation.
        /// Le loopback est obligatoire pour que BDKapp puisse parler en local à nos services.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public static void AuthorizeLocalLoopBackBDKapp()
        {
            try
            {
                // On systems where OSStore is false, the method returns before any registry
                // access.
                if (!OSStore())
                {
                    _logManager.Info("Il ne sert à rien de chercher un BDKapp car c'est un OS qui n'a pas de store.");
                    return;
                }

                _logManager.Debug("On va tester s'il y a un BDKapp d'installer en local et authoriser l'accés au loopback.");

                RegistryKey currentUser = Registry.CurrentUser;
                // This is the per-user AppContainer mapping list, where each subkey name
                // identifies one container. If the key is missing, OpenSubKey gives null,
                // GetSubKeyNames then throws, and the outer catch only logs it.
                currentUser = currentUser.OpenSubKey("Software\\Classes\\Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppContainer\\Mappings", true);
                string file = @"c:\windows\system32\CheckNetIsolation.exe";

                foreach (string subKey_name in currentUser.GetSubKeyNames())
                {
                    // Each subkey has its own try block, so one unreadable entry is logged and the
                    // scan moves on to the next.
                    try
                    {
                        using (var subKey = currentUser.OpenSubKey(subKey_name))
                        {
                            if (subKey.GetValue("DisplayName") != null && subKey.GetValue("DisplayName").ToString() == "BDKapp")
                            {
                                _logManager.Debug("On a trouvé un BDKapp d'installer.");
                                // The matching subkey name is passed as -p so CheckNetIsolation
                                // adds a loopback exemption for that container.
                                StartCommandWithoutWindow(file, "LoopbackExempt -a -p=" + subKey_name);
                                Console.WriteLine(subKey.GetValue("DisplayName").ToString());
                                // Only the first container whose DisplayName matches exactly is
                                // exempted.
                                break;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        _logManager.Fatal("Exception dans la boucle de la clé de registre pour le test pour le loopback de bdkapp.", e);
                    }
                }
                currentUser.Close();
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans le test pour le loopback de bdkapp.", e);
            }
        }

        /// <summary>
        /// Fonction qui permet de dire si l'OS à un store ou pas.
        /// API Store non disponible sous Windows Vista, Windows XP et Windows Server 2003
        /// Comme vista et xp ne sont plus supporté depuis trés longtemps, on utilise Environment.OSVersion.Version.Minor > 3 pour être sécure
        /// avec les prochaines version de windows;
        /// </summary>
        /// <returns></returns>
        [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
        public static bool OSStore()
        {
            try
            {
                _logManager.Debug("Environment.OSVersion.Platform :" + Environment.OSVersion.Platform);

                // Only the Win32NT platform can lead to true. Every other platform returns false.
                switch (Environment.OSVersion.Platform)
                {
                    case PlatformID.Win32NT:
                        _logManager.Debug("Environment.OSVersion.Version.Major :" + Environment.OSVersion.Version.Major);
                        _logManager.Debug("Environment.OSVersion.Version.Minor :" + Environment.OSVersion.Version.Minor);

                        // Major versions 3, 4 and 5, and any value not listed, return false. For
                        // example, 10.0 falls to the default case and returns false.
                        switch (Environment.OSVersion.Version.Major)
                        {
                            case 3:
                                return false;
                            case 4:
                                return false;
                            case 5:
                                return false;
                            case 6:
                                // Under major version 6, minors 0 and 1 return false and minor 2
                                // or higher returns true. For example, 6.3 returns true.
                                if (Environment.OSVersion.Version.Minor == 0)
                                {
                                    return false;
                                }
                                else if (Environment.OSVersion.Version.Minor == 1)
                                {
                                    return false;
                                }
                                else if (Environment.OSVersion.Version.Minor == 2)
                                {
                                    return true;
                                }
                                else if (Environment.OSVersion.Version.Minor == 3)
                                {
                                    return true;
                                }
                                else if (Environment.OSVersion.Version.Minor > 3)
                                {
                                    return true;
                                }
                                break;
                            default:
                                return false;
                        }
                        break;
                    case PlatformID.Win32Windows:
                        return false;
                    case PlatformID.WinCE:
                        return false;
                    case PlatformID.Unix:
                        return false;
                    case PlatformID.MacOSX:
                        return false;
                    default:
                        return false;
                }
                // Reached only through the breaks above, and it also returns false.
                return false;
            }
            catch (Exception e)
            {
                // Any exception while reading the OS version is treated as no store.
                _logManager.Fatal("Erreur dans le test de l'OS.", e);
                return false;
            }
        }
    }
}
