/*
 * Runs a two-way file exchange between local folders and a WebDAV server, plus an optional local
 * HTTP API. Init reads configuration and the licence key, creates the local Exports, Orders and
 * PDF_Bilan folders and their remote counterparts under a folder named after the key, then builds
 * timers, file watchers and the self-hosted server. Start arms these and runs one receive and one
 * send at once. Outgoing exports and orders are uploaded and deleted locally on success. Incoming
 * PDFs are downloaded, deleted remotely and copied into per-client folders whose paths are
 * appended to an INI value. Communication failures are counted in an error manager, and when file
 * watching is on, a watchdog timer polls the server until it answers again.
 */
using ObroVia.Tools;
using ObroVia.Tools.Configuration;
using ObroVia.Tools.Error;
using ObroVia.Tools.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Http;
using System.Web.Http.SelfHost;
using Timer = System.Timers.Timer;
using WebDAVClient;
using WebDAVClient.Helpers;
using WebDAVClient.Model;

namespace ObroVia
{
    /// <summary>
    /// Holds all exchange state for one process. Init must complete before Start, and Stop undoes
    /// what Init and Start enabled, guarded by the same configuration flags.
    /// </summary>
    public class CalravanManager
    {
        #region Private Fields

        /// <summary>
        /// Static, so every instance shares it. With a count of one, it lets only one SendOrders
        /// run at a time, whether the order watcher or the send timer started it.
        /// </summary>
        private static SemaphoreSlim _semaphoreSOrders = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Licence key read by GetIdVega. Every remote path is built under a folder named after it,
        /// so it must be read before InitWebDavCommunication.
        /// </summary>
        private string _licence;
        private NLogManager _logManager = new NLogManager(typeof(CalravanManager));
        private ErrorManager _errorManager = new ErrorManager();
        /// <summary>
        /// WebDAV client created in InitWebDavCommunication with either the production or the test
        /// server and credentials, chosen by the Prod setting.
        /// </summary>
        private Client _client;
        /// <summary>
        /// Watches the local Orders folder; its Changed handler uploads orders at once instead of
        /// waiting for the send timer.
        /// </summary>
        private FileSystemWatcher _Orderwatcher = new FileSystemWatcher();
        /// <summary>
        /// Watches the local Exports folder; a send failure raised from its handler ends the
        /// process.
        /// </summary>
        private FileSystemWatcher _Exportwatcher = new FileSystemWatcher();
        /// <summary>
        /// Send and receive timers built in InitTimer. Their handlers stop the timer on entry and
        /// restart it on exit, so passes of the same timer never overlap.
        /// </summary>
        private Timer _timerSend;
        private Timer _timerReceive;
        /// <summary>
        /// Local folder paths set by InitWebDavCommunication under Path_SharedLocalDirectory;
        /// InitFileWatcher and the send and receive methods read them.
        /// </summary>
        private string _PathExportDirectory;
        private string _PathOrderDirectory;
        private string _PathPDFBilanDirectory;
        /// <summary>
        /// Self-hosted HTTP server built by InitWS, opened by Start, and closed and disposed by
        /// Stop when the WsLocal flag is set.
        /// </summary>
        private HttpSelfHostServer _WSLocalServer;
        /// <summary>
        /// Reconnection poll created only by InitFileWatcher, so it exists only when
        /// ActivationFileWatcher is set.
        /// </summary>
        private Timer _watchDog;

        #endregion Private Fields

        #region Public Constructors

        public CalravanManager()
        {            
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Runs setup in a fixed order: configuration, then the licence key, then local and remote
        /// folders (which need the key), then timers, watchers and web service (the watchers need
        /// the folder paths). An exception escaping any step is logged as fatal and skips the steps
        /// after it.
        /// </summary>
        public async Task Init()
        {
            try
            {
                _logManager.Debug("Initialisation du logiciel");
                CalravanConfigurationManager.Read();
                // On a Dorsatix machine a production setting is forced to test and saved back,
                // unless ModeUP is set.
                if (SystemTools.DorsatixHome() && CalravanConfigurationManager.Prod && !CalravanConfigurationManager.ModeUP)
                {
                    _logManager.Info("La synchro BDKapp était configuré en Prod mais on est chez Dorsatix donc on passe en Test.");
                    CalravanConfigurationManager.Prod = false;
                    CalravanConfigurationManager.SaveValue("Production", "false");
                }
                _logManager.Info("Synchro BDKapp Prod : " + CalravanConfigurationManager.Prod.ToString() +
                    ", Flag ModeUP " + CalravanConfigurationManager.ModeUP.ToString());
                GetIdVega();
                // Awaited before the watchers are set up because it assigns the folder paths they
                // watch.
                await InitWebDavCommunication();
                InitTimer();
                // Without ActivationFileWatcher neither the watchers nor the watchdog timer are
                // created.
                if (CalravanConfigurationManager.ActivationFileWatcher)
                {
                    InitFileWatcher();
                }
                if (CalravanConfigurationManager.WsLocal)
                {
                    InitWS();
                }
                NLogManager.CleanLog();
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception lors de l'initialisation du logiciel", e);
            }
        }

        /// <summary>
        /// Expects Init to have run, because the timers and server it uses are created there. The
        /// receive timer always starts and the send timer only with ActivationTimer, yet the direct
        /// calls below run one receive and one send in every case.
        /// </summary>
        public void Start()
        {
            try
            {
                _logManager.Debug("On démarre l'application.");
                if (CalravanConfigurationManager.ActivationTimer)
                {
                    _logManager.Debug("On demarre les timers d'envoi");
                    _timerSend.Enabled = true;
                    _timerSend.Start();
                }
                _logManager.Debug("On demarre les timers de reception");
                _timerReceive.Enabled = true;
                _timerReceive.Start();
                //On lance une réception et un envoi tout de suite après l'init
                _logManager.Debug("On fait un premier appel.");
                // Null sender and arguments are accepted because neither handler reads them.
                ReceiveBDKappFiles(null, null);
                SendVegaFiles(null, null);

                _logManager.Debug("On demarre le WS local");
                if (CalravanConfigurationManager.WsLocal)
                {
                    // Blocks until the server is listening; an error while opening it is caught
                    // and logged below.
                    _WSLocalServer.OpenAsync().Wait();
                }
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans le demarrage de l'application.", e);
            }
        }

        /// <summary>
        /// Shuts down what Start and Init enabled, using the same flags. The watchers are disposed,
        /// not just paused, so Start alone does not re-enable them.
        /// </summary>
        public void Stop()
        {
            try
            {
                _logManager.Debug("On stoppe les timers");
                if (CalravanConfigurationManager.ActivationTimer)
                {
                    _timerSend.Stop();
                }
                // Stopped unconditionally because Start always starts it.
                _timerReceive.Stop();
                if (CalravanConfigurationManager.ActivationFileWatcher)
                {
                    _Exportwatcher.Dispose();
                    _Orderwatcher.Dispose();
                    _watchDog.Enabled = false;
                }
                if (CalravanConfigurationManager.WsLocal)
                {
                    _WSLocalServer.CloseAsync().Wait();
                    _WSLocalServer.Dispose();
                }
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans le stop du programme.", e);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Reads key CLE1 from section LICENCE of the licence INI file into _licence. A missing
        /// file is logged as an error and leaves _licence unassigned, and Init still carries on.
        /// </summary>
        private void GetIdVega()
        {
            try
            {
                _logManager.Debug("On va lire la licence Vega.");
                if (!File.Exists(Const.Path_LicenceFile))
                {
                    _logManager.Error("Impossible de lire le fichier de licence Vega.");
                    return;
                }
                var iniFile = new IniFile(Const.Path_LicenceFile);
                _licence = iniFile.IniReadValue("LICENCE", "CLE1");
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans la lecture des identifiants Vega.", e);
            }
        }

        /// <summary>
        /// Prepares both sides of the exchange. Locally it creates the shared root and its three
        /// subfolders when absent and records their paths. Remotely it picks the server from the
        /// Prod setting and makes sure the licence folder exists. An exception outside the inner
        /// WebDAV check is logged as fatal, and Init continues with whatever was set.
        /// </summary>
        private async Task InitWebDavCommunication()
        {
            try
            {
                _logManager.Debug("Vérification de la création du dossier local.");

                if (!Directory.Exists(Const.Path_SharedLocalDirectory))
                {
                    _logManager.Info("Création du dossier local :" + Const.Path_SharedLocalDirectory);
                    Directory.CreateDirectory(Const.Path_SharedLocalDirectory);
                    // Applied only when the root is first created. It grants the world SID full
                    // control with InheritOnly propagation, so the rule reaches the files and
                    // subfolders created inside rather than the root itself.
                    DirectorySecurity dirSecurity = new DirectorySecurity();
                    dirSecurity.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                      FileSystemRights.FullControl, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow));
                    Directory.SetAccessControl(Const.Path_SharedLocalDirectory, dirSecurity);
                }

                _PathExportDirectory = Path.Combine(Const.Path_SharedLocalDirectory, Const.NameExportDirectory);
                if (!Directory.Exists(_PathExportDirectory))
                {
                    _logManager.Info("Création du dossier local :" + _PathExportDirectory);
                    Directory.CreateDirectory(_PathExportDirectory);                    
                }

                _PathOrderDirectory = Path.Combine(Const.Path_SharedLocalDirectory, Const.NameOrdersDirectory);
                if (!Directory.Exists(_PathOrderDirectory))
                {
                    _logManager.Info("Création du dossier local :" + _PathOrderDirectory);
                    Directory.CreateDirectory(_PathOrderDirectory);
                }

                _PathPDFBilanDirectory = Path.Combine(Const.Path_SharedLocalDirectory, Const.NamePDFBilanDirectory);
                if (!Directory.Exists(_PathPDFBilanDirectory))
                {
                    _logManager.Info("Création du dossier local :" + _PathPDFBilanDirectory);
                    Directory.CreateDirectory(_PathPDFBilanDirectory);
                }

                if (CalravanConfigurationManager.Prod)
                {
                    _client = new Client(new System.Net.NetworkCredential()
                    {
                        UserName = Const.LoginWEBDVAProd,
                        Password = Const.PasswordWEBDVAProd
                    });
                    _client.Server = Const.URLBDKappServerProd;
                }
                else
                {
                    _client = new Client(new System.Net.NetworkCredential()
                    {
                        UserName = Const.LoginWEBDVA,
                        Password = Const.PasswordWEBDVA
                    });
                    _client.Server = Const.URLBDKappServer;
                }

                _logManager.Info("Vérification du dossier distant pour  :" + _licence);
                try
                {
                    // The remote folder is probed by fetching it. A missing folder shows up as a
                    // WebDAVException whose message contains NotFound, not as a return value.
                    await _client.GetFolder("/" + _licence);
                    _errorManager.ReinitNbCommunicationerror();
                }
                catch (WebDAVException wex)
                {
                    // Counted before the cause is known, so even a first run that only has to
                    // create the folders adds one communication error.
                    _errorManager.AddCommunicationError();
                    if (wex.Message.Contains("NotFound"))
                    {
                        _logManager.Info("Le dossier distant pour  :" + _licence + " n'existe pas.");
                        // The three subfolders are attempted only after the licence folder itself
                        // was created. A failure on one of them is logged, and the others are
                        // still tried.
                        if (await _client.CreateDir("/", _licence))
                        {
                            _logManager.Debug("Création des différents dossiers de partage sur le serveur.");
                            if (!await _client.CreateDir("/" + _licence, Const.NameExportDirectory))
                            {
                                _logManager.Error("Erreur dans la création du dossier distant /" + _licence + "/" + Const.NameExportDirectory);
                            }
                            if (!await _client.CreateDir("/" + _licence, Const.NameOrdersDirectory))
                            {
                                _logManager.Error("Erreur dans la création du dossier distant /" + _licence + "/" + Const.NameOrdersDirectory);
                            }
                            if (!await _client.CreateDir("/" + _licence, Const.NamePDFBilanDirectory))
                            {
                                _logManager.Error("Erreur dans la création du dossier distant /" + _licence + "/" + Const.NamePDFBilanDirectory);
                            }
                        }
                        else
                        {
                            _logManager.Error("Erreur dans la création du dossier distant sur le serveur pour la licence " + _licence);
                            return;
                        }
                    }
                    else
                    {
                        // Any other WebDAV error is logged without creating anything, leaving the
                        // remote layout as it was.
                        _logManager.Fatal("Exception dans la demande de dossier pour la licence " + _licence + ".", wex);                        
                    }
                }
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans l'initialisation de la communication WebDav.", e);
                return;
            }
        }

        /// <summary>
        /// Intervals come straight from configuration in milliseconds, as System.Timers.Timer
        /// expects. The timers start disabled and run only once Start enables them.
        /// </summary>
        private void InitTimer()
        {
            _logManager.Debug("On initialise les timers");
            _timerSend = new Timer(CalravanConfigurationManager.IntervalSend);  //Puis a la fréquence indiqué
            _timerSend.Elapsed += SendVegaFiles;

            _timerReceive = new Timer(CalravanConfigurationManager.IntervalReceive);
            _timerReceive.Elapsed += ReceiveBDKappFiles;
        }

        /// <summary>
        /// Builds the local API without opening it: attribute routes first, then the Basic
        /// authentication handler, then a conventional route. For example, api/Orders/List/5 maps
        /// to controller Orders, action List and id 5, and the id may be left off.
        /// </summary>
        private void InitWS()
        {
            _logManager.Debug("On initialise le WS");
            try
            {
                HttpSelfHostConfiguration config = new HttpSelfHostConfiguration("http://localhost:" + CalravanConfigurationManager.PortLocal);

                config.MapHttpAttributeRoutes();
                // [Authorize] needs a principal, which the self-host gives to nobody: callers
                // authenticate in HTTP Basic with the web-service pair.
                config.MessageHandlers.Add(new BasicAuthenticationHandler());

                config.Routes.MapHttpRoute(
                    name: "API BDKapp Local",
                    routeTemplate: "api/{controller}/{action}/{id}",
                    defaults: new { id = RouteParameter.Optional }
                );
                _WSLocalServer = new HttpSelfHostServer(config);
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans l'initialisation du Webservice Local", e);
                return;
            }
        }

        /// <summary>
        /// Both watchers react only to LastWrite changes on any file in their folder. A single
        /// write can raise several Changed events, each starting its own send. The watchdog is
        /// created here but left stopped; the failure handlers start it.
        /// </summary>
        private void InitFileWatcher()
        {
            try
            {
                _logManager.Debug("On initialise les FileWatchers");
                _Orderwatcher.Path = _PathOrderDirectory;
                _Orderwatcher.NotifyFilter = NotifyFilters.LastWrite;
                _Orderwatcher.Filter = "*.*";
                _Orderwatcher.Changed += _OrderWatcher_Changed;
                _Orderwatcher.EnableRaisingEvents = true;

                _Exportwatcher.Path = _PathExportDirectory;
                _Exportwatcher.NotifyFilter = NotifyFilters.LastWrite;
                _Exportwatcher.Filter = "*.*";
                _Exportwatcher.Changed += _ExportWatcher_Changed;
                _Exportwatcher.EnableRaisingEvents = true;

                _watchDog = new Timer(CalravanConfigurationManager.IntervalWatchdog);
                _watchDog.Elapsed += _watchDog_Elapsed;
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans l'initialisation des fileWatchers", e);
                return;
            }
        }

        /// <summary>
        /// Polls the server while a communication error is pending. The timer is disabled on entry
        /// so ticks do not pile up during the await. When listing the licence folder succeeds and
        /// the error manager still reports an error, the count is reset, one receive and one send
        /// are run, and the watchdog stays off. Otherwise it is re-enabled for another tick.
        /// </summary>
        private async void _watchDog_Elapsed(object sender, ElapsedEventArgs e)
        {
            _watchDog.Enabled = false;
            try
            {
                _logManager.Debug("On va tester la connexion");
                var testfolder = await _client.List("\\" + _licence, 1);
                // A null listing counts as a failed test, just as an exception does.
                if (testfolder == null)
                {
                    _logManager.Error("Le test de connection est echoué");
                    _errorManager.AddCommunicationError();
                }
                else
                {
                    if (_errorManager.IsErrorCommunication)
                    {
                        _logManager.Info("La connexion est revenu on envoit les fichiers dans les dossiers.");
                        _errorManager.ReinitNbCommunicationerror();
                        ReceiveBDKappFiles(null, null);
                        SendVegaFiles(null, null);
                        _watchDog.Stop();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                _logManager.Fatal("Le test de connection est echoué", ex);
                _errorManager.AddCommunicationError();
            }
            _watchDog.Enabled = true;
        }

        /// <summary>
        /// Uploads orders as soon as the local Orders folder changes. Reaching the end resets the
        /// communication error count. An exception starts the watchdog and adds an error, so the
        /// watchdog later resends what is left.
        /// </summary>
        private async void _OrderWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            try
            {
                _logManager.Debug("Un changement vient d'arriver dans le dossier d'ordres");
                await SendOrders();
                _errorManager.ReinitNbCommunicationerror();
            }
            catch (Exception ex)
            {
                //On démarre un watchDog pour retenter les envois dés que possible.
                _logManager.Info("On démarre le watchdog de surveillance de reprise de connexion.");
                _watchDog.Enabled = true;
                _watchDog.Start();
                _errorManager.AddCommunicationError();
                _logManager.Fatal("Exception dans la fonction de surveillance des ordres.", ex);
            }
        }

        /// <summary>
        /// Uploads exports when the local Exports folder changes. Unlike the order handler, any
        /// exception stops every component and exits the process with code 1.
        /// </summary>
        private async void _ExportWatcher_Changed(object sender, FileSystemEventArgs e)
        {

            try
            {
                _logManager.Debug("Un changement vient d'arriver dans le dossier d'export");
                await SendExports();
                _errorManager.ReinitNbCommunicationerror();
            }
            catch (Exception)
            {
                //On arrète tout.
                Stop();
                _logManager.Error("On quitte l'application suite à une erreur de communication.");
                Environment.Exit(1);
            }
        }

        /// <summary>
        /// Pulls result PDFs from the licence's remote PDF_Bilan folder. Each plain file must
        /// resolve inside the local PDF folder; it is downloaded over any local file of the same
        /// name and deleted remotely only after the copy has finished. The batch is then handed to
        /// IntegratePDFInVega. A null listing only logs a warning. An exception adds an error,
        /// sends a mail and, with file watching on, starts the watchdog. The receive timer restarts
        /// in every case.
        /// </summary>
        private async void ReceiveBDKappFiles(object sender, ElapsedEventArgs e)
        {
            _timerReceive.Stop();
            try
            {
                _logManager.Debug("On récupére les pdf bilan depuis le serveur");
                var resultPDF = await _client.List("\\" + _licence + "\\" + Const.NamePDFBilanDirectory, 1);
                if (resultPDF != null)
                {
                    _errorManager.ReinitNbCommunicationerror();
                    foreach (var file in resultPDF)
                    {
                        // Entries flagged as collections are subfolders and are not downloaded.
                        if (!file.IsCollection)
                        {
                            // Remote names that would leave the folder are rejected. A DisplayName
                            // of ..\x.pdf resolves to the parent of the PDF folder and is skipped,
                            // while report.pdf stays inside and is downloaded.
                            if (!IsPathInside(_PathPDFBilanDirectory, Path.Combine(_PathPDFBilanDirectory, file.DisplayName)))
                            {
                                _logManager.Warn("Le nom de fichier " + file.DisplayName + " ne désigne pas un fichier du dossier " + _PathPDFBilanDirectory + ", il est ignoré.");
                                continue;
                            }
                            _logManager.Debug("Telechargement en cours de " + file.DisplayName);
                            using (var fileStream = File.Create(Path.Combine(_PathPDFBilanDirectory, file.DisplayName)))
                            using (var download = await _client.Download("\\" + _licence + "\\" + Const.NamePDFBilanDirectory + "\\" + file.DisplayName))
                            {
                                await download.CopyToAsync(fileStream);
                                fileStream.Flush();
                                fileStream.Close();
                            }
                            _logManager.Debug("Telechargement fini de " + file.DisplayName + " enregistré dans " + Path.Combine(_PathPDFBilanDirectory, file.DisplayName));
                            // Because the remote file is deleted only after the local copy is
                            // written, a failed download leaves it on the server for the next
                            // pass.
                            await _client.DeleteFile("\\" + _licence + "\\" + Const.NamePDFBilanDirectory + "\\" + file.DisplayName);
                            _logManager.Debug("Suppression de " + "\\" + _licence + "\\" + Const.NamePDFBilanDirectory + "\\" + file.DisplayName + " fini.");
                        }
                    }
                    // Runs after every successful listing, even an empty one, so PDFs left by an
                    // earlier failed integration are retried.
                    IntegratePDFInVega();
                }
                else
                {
                    _logManager.Warn("Le retour du listing de " + "\\" + _licence + "\\" + Const.NamePDFBilanDirectory + " renvoit null");

                }
            }
            catch (Exception ex)
            {
                // The watchdog exists only when file watching is enabled, hence the same guard.
                if (CalravanConfigurationManager.ActivationFileWatcher)
                {
                    //On démarre un watchDog pour retenter les envois dés que possible.
                    _logManager.Info("On démarre le watchdog de surveillance de reprise de connexion.");
                    _watchDog.Enabled = true;
                    _watchDog.Start();
                }
                _errorManager.AddCommunicationError();
                _logManager.Fatal("Exception dans la boucle de telechargement des pdf Bilans", ex);
                SendMailError("Exception dans la boucle de telechargement des pdf Bilans", ex);
            }
            _timerReceive.Start();
        }

        /// <summary>
        /// Periodic and initial send pass: exports first, then orders. The order matters because a
        /// new export clears the remote Orders folder, so orders uploaded first would be deleted
        /// right after. Exceptions escaping SendExports are counted, logged and mailed. The send
        /// timer is restarted either way when ActivationTimer is set.
        /// </summary>
        private async void SendVegaFiles(object sender, ElapsedEventArgs e)
        {

            if (CalravanConfigurationManager.ActivationTimer)
            {
                _timerSend.Stop();
            }

            try
            {
                _logManager.Debug("On envoit les fichiers d'export sur le serveur");
                await SendExports();
                _logManager.Debug("On envoit les fichiers d'ordres sur le serveur");
                await SendOrders();
            }
            catch (Exception ex)
            {
                _errorManager.AddCommunicationError();
                _logManager.Fatal("Exception lors de la procédure d'envoi sur le serveur WEBDVA.", ex);
                SendMailError("Exception lors de la procédure d'envoi sur le serveur WEBDVA.", ex);
            }

            if (CalravanConfigurationManager.ActivationTimer)
            {
                _timerSend.Start();
            }
        }

        /// <summary>
        /// Uploads every file in the local Orders folder to the licence's remote Orders folder and
        /// deletes each local file only after its upload reports success. The remote folder is
        /// created first if the probe says NotFound. Locked files are left for a later pass, and
        /// failed uploads are logged and mailed. Any other exception is logged and mailed without
        /// being rethrown, and the semaphore is released in every case.
        /// </summary>
        private async Task SendOrders()
        {
            try
            {
                await _semaphoreSOrders.WaitAsync();

                //On check si le dossier ORders existe.
                try
                {
                    await _client.GetFolder("/" + _licence + "/" + Const.NameOrdersDirectory);
                    _errorManager.ReinitNbCommunicationerror();
                }
                catch (WebDAVException wex)
                {
                    if (wex.Message.Contains("NotFound"))
                    {
                        await _client.CreateDir("/" + _licence, Const.NameOrdersDirectory);
                    }
                }

                var orders = Directory.GetFiles(_PathOrderDirectory);
                foreach (var file in orders)
                {
                    // Reads the whole file to detect content that is empty or only whitespace;
                    // such a file is deleted rather than uploaded.
                    if (string.IsNullOrWhiteSpace(File.ReadAllText(file)))
                    {
                        _logManager.Warn(string.Format("Le fichier {0} est vide ou plein d'espace on le supprime.", file));
                        File.Delete(file);
                    }

                    // A file still held open by its writer is skipped and retried on the next
                    // change or timer tick.
                    if (IOTools.IsFileLocked(new FileInfo(file)))
                    {
                        _logManager.Warn(string.Format("Le fichier {0} est ouvert on l'envoi pas.", file));
                        continue;
                    }

                    // Only a true result deletes the local file. A false result keeps it for
                    // another attempt and sends an alert mail.
                    if (await _client.Upload("\\" + _licence + "\\" + Const.NameOrdersDirectory, File.Open(file, FileMode.Open), Path.GetFileName(file)))
                    {
                        _logManager.Debug("Le fichier " + file + " a bien été envoyé dans " + "\\" + _licence + "\\" + Const.NameOrdersDirectory);
                        File.Delete(file);
                    }
                    else
                    {
                        string message = "Probléme lors de l'envoi du fichier " + file + " à l'emplacement " + "\\" + _licence + "\\" + Const.NameOrdersDirectory;
                        _logManager.Error(message);
                        SendMailError(message, null);
                    }
                }
            }
            catch (Exception ex)
            {
                _logManager.Fatal("Erreur dans l'envoi d'ordres.", ex);
                SendMailError("Probléme lors de l'envoi d'un ordre pour " + _licence, ex);
            }
            finally
            {
                _semaphoreSOrders.Release();
            }
        }

        /// <summary>
        /// Sends the local export files that are not locked. When at least one is ready, the remote
        /// Exports folder is emptied and the remote Orders folder is deleted and recreated, so the
        /// server keeps only the new export and the orders sent after it. Each export is then
        /// uploaded and deleted locally. A failed upload adds an error, mails, stops everything and
        /// exits with code 1. Exceptions are not caught here but passed to the caller.
        /// </summary>
        private async Task SendExports()
        {
            // Files still open are left for the next pass, before anything is deleted on the server.
            var exports = Directory.GetFiles(_PathExportDirectory).Where(file => !IOTools.IsFileLocked(new FileInfo(file))).ToArray();
            if (exports.Length > 0)
            {
                //Quand on est la, on a un fichier d'export, 
                //il faut effacer tous les fichiers d'exports précédents sur le serveur
                //ainsi que tous les fichiers d'ordres.
                _logManager.Debug("On a un fichier d'export, on va effacer les exports précédents et les ordres.");
                // A null listing skips deleting the old exports, but the Orders reset below still
                // happens.
                var list = await _client.List("\\" + _licence + "\\" + Const.NameExportDirectory, 1);
                if (list != null)
                {
                    _errorManager.ReinitNbCommunicationerror();
                    foreach (var file in list)
                    {
                        if (!file.IsCollection)
                        {
                            await _client.DeleteFile("\\" + _licence + "\\" + Const.NameExportDirectory + "\\" + file.DisplayName);
                        }
                    }
                }

                _logManager.Debug("on a supprimer les fichiers d'exports, on va supprimer les ordres");
                try
                {
                    // Deleting and recreating the folder removes every remote order in one request
                    // instead of one per file.
                    await _client.DeleteFolder("\\" + _licence + "\\" + Const.NameOrdersDirectory);
                    await _client.CreateDir("/" + _licence, Const.NameOrdersDirectory);
                }
                catch (WebDAVException wex)
                {
                    _logManager.Fatal("Erreur lors de la tentative de suppression de la suppression du dossier Orders pour ." + _licence, wex);
                    // If the delete or recreate failed, the folder is probed and recreated when
                    // missing, so SendOrders still finds a target.
                    try
                    {
                        await _client.GetFolder("/" + _licence + "/" + Const.NameOrdersDirectory);
                        _errorManager.ReinitNbCommunicationerror();
                    }
                    catch (WebDAVException wex2)
                    {
                        if (wex2.Message.Contains("NotFound"))
                        {
                            await _client.CreateDir("/" + _licence, Const.NameOrdersDirectory);
                        }
                    }
                }
                _logManager.Debug("on a supprimer les fichiers d'ordres.");
            }

            foreach (var file in exports)
            {
                if (await _client.Upload("\\" + _licence + "\\" + Const.NameExportDirectory, File.Open(file, FileMode.Open), Path.GetFileName(file)))
            {
                _logManager.Debug("Le fichier " + file + " a bien été envoyé dans " + "\\" + _licence + "\\" + Const.NameExportDirectory);
                File.Delete(file);
            }
            else
                {
                    _errorManager.AddCommunicationError();
                    string message = "Probléme lors de l'envoi du fichier " + file + " à l'emplacement " + "\\" + _licence + "\\" + Const.NameExportDirectory;
                    _logManager.Error(message);
                    SendMailError(message, null);
                    // Stop runs before exiting so the timers, watchers and web service are shut
                    // down first.
                    Stop();
                    _logManager.Error("On quitte l'application.");
                    Environment.Exit(1);
                }
            }
        }

        /// <summary>
        /// Moves each downloaded PDF into the client folder tree under PathClientDirectoryVega. The
        /// file name is split on underscores: part 0 is the client reference, part 1 the treatment
        /// folder and part 3 the target file name, so a name needs at least four parts. For
        /// example, ABCD12345_77_x_report.pdf gives client ABCD12345, folder 77 and file
        /// report.pdf. A successful copy deletes the source and records the new path through
        /// WritePDFPathToVega. An error on one file is logged and the loop goes on.
        /// </summary>
        private void IntegratePDFInVega()
        {
            string strClient = "";
            string strDossier = "";
            string strFichier = "";
            Guid guidCode = Guid.Empty;
            string completePath = CalravanConfigurationManager.PathClientDirectoryVega;
            _logManager.Debug("On va intégrer les fichiers des pdfs bilans dans le dossier patient");
            foreach (var file in Directory.GetFiles(_PathPDFBilanDirectory))
            {
                try
                {
                    _logManager.Debug("Fichier : " + file);
                    strClient = Path.GetFileName(file).Split('_')[0];
                    strDossier = Path.GetFileName(file).Split('_')[1];
                    strFichier = Path.GetFileName(file).Split('_')[3];
                    completePath = CalravanConfigurationManager.PathClientDirectoryVega;
                    _logManager.Debug("refClient : " + strClient);
                    _logManager.Debug("refTraitement : " + strDossier);
                    // A GUID reference is used whole: the folder becomes dos followed by the GUID
                    // text.
                    if (Guid.TryParse(strClient, out guidCode))
                    {
                        _logManager.Debug("C'est une reference guid ");
                        completePath = Path.Combine(completePath, "dos" + strClient);
                    }
                    else
                    {
                        _logManager.Debug("C'est une reference numérique ");
                        //On regarde si on a une lettre qui saute en premier
                        var code = strClient.Substring(4, 5);
                        if (Char.IsLetter(strClient[0]))
                        {
                            code = strClient[0].ToString() + code.Substring(1, 4);
                        }
                        completePath = Path.Combine(completePath, "dos" + code);
                    }

                    // An empty treatment part, as in ABCD12345__x_report.pdf, leaves the PDF
                    // directly in the client folder.
                    if (!string.IsNullOrWhiteSpace(strDossier))
                    {
                        _logManager.Debug("On a une référence pour un traitement");
                        completePath = Path.Combine(completePath, "Ordonnances\\" + strDossier);
                    }

                    // Checked before the folder is created, so parts containing .. cannot make
                    // CreateDirectory act outside the client root.
                    if (!IsPathInside(CalravanConfigurationManager.PathClientDirectoryVega, completePath))
                    {
                        _logManager.Warn("Le dossier " + completePath + " n'est pas dans le dossier client Vega, le fichier " + file + " est ignoré.");
                        continue;
                    }

                    if (!Directory.Exists(completePath))
                    {
                        _logManager.Debug("Le dossier " + completePath + " n'existe pas, création de ce dossier.");
                        Directory.CreateDirectory(completePath);
                    }

                    // An empty fourth part keeps the downloaded file's full name instead.
                    if (string.IsNullOrWhiteSpace(strFichier))
                    {
                        completePath = Path.Combine(completePath, Path.GetFileName(file));
                    }
                    else
                    {
                        completePath = Path.Combine(completePath, strFichier);
                    }

                    // Checked again because the file-name part can also contain path segments.
                    if (!IsPathInside(CalravanConfigurationManager.PathClientDirectoryVega, completePath))
                    {
                        _logManager.Warn("Le chemin " + completePath + " n'est pas dans le dossier client Vega, le fichier " + file + " est ignoré.");
                        continue;
                    }

                    _logManager.Debug("On va copier " + file + " dans " + completePath);
                    // Overwrites an existing PDF of the same name. The Exists check decides
                    // whether the source is deleted and the path recorded.
                    File.Copy(file, completePath, true);
                    if (File.Exists(completePath))
                    {
                        _logManager.Debug("La copie s'est bien passé on supprime " + file);
                        File.Delete(file);
                        WritePDFPathToVega(completePath);
                    }
                    else
                    {
                        _logManager.Warn("La copie pour " + file + " ne s'est pas bien passé");
                    }

                }
                catch (Exception ex)
                {
                    _logManager.Fatal("Exception dans une copie de pdf : " + file + ".", ex);
                }
            }
        }

        /// <summary>
        /// Appends a path to the semicolon-separated list stored under the section and key given by
        /// Const in the INI file at PathVg5Ini. For example, a stored value a.pdf; plus path b.pdf
        /// is written back as a.pdf;b.pdf;, and with nothing stored the result is b.pdf;. A blank
        /// path is ignored, and any exception is logged without reaching the caller.
        /// </summary>
        private void WritePDFPathToVega(string path)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(path))
                {
                    _logManager.Warn("Le chemin du pdf passé pour écrire dans le vg5.ini pour prévenir Vega est vide");
                    return;
                }
                _logManager.Debug("On va écrire dans le VG5Ini le chemin des pdfs pour prévenir Vega.");
                var vg5Ini = new IniFile(Const.PathVg5Ini);
                string PDFValue = vg5Ini.IniReadValue(Const.SectionVg5IniBDkapp, Const.KeyVg5IniBDKappPDF);
                string val = string.Empty;
                if (String.IsNullOrEmpty(PDFValue))
                {
                    val = path + ";";
                }
                else
                {
                    val = PDFValue + path + ";";
                }
                _logManager.Debug("Valeur lu dans le .ini : " + PDFValue + " chaine à écrire :" + val);
                vg5Ini.IniWriteValue(Const.SectionVg5IniBDkapp, Const.KeyVg5IniBDKappPDF, val);
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans la copie du VG5 ini du chemin : " + path + ".", e);
                return;
            }
        }

        /// <summary>
        /// Tells whether path, once made absolute, lies below baseDirectory. The base is normalised
        /// and given exactly one trailing separator, so sibling folders do not match. With base
        /// C:\Data, C:\Data\a.pdf is inside, C:\Data2\a.pdf is not, and C:\Data\..\x.pdf normalises
        /// to C:\x.pdf and is not; C:\Data itself is not either. The comparison ignores case, and a
        /// null or empty base means the current directory.
        /// </summary>
        private static bool IsPathInside(string baseDirectory, string path)
        {
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private void SendMailError(string message, Exception ex)
        {
            // The exception's details are added when one is given; the mail goes out in every case.
            if (ex != null)
            {
                // The inner exception is formatted through its ToString, so its own message and
                // stack trace appear too; a missing one leaves that line empty.
                message += Environment.NewLine + string.Format(" Exception : {0}", ex.Message) + Environment.NewLine +
                    string.Format(" Stack Trace : {0}", ex.StackTrace) + Environment.NewLine +
                    string.Format(" Inner Exception : {0}", ex.InnerException);
            }
            MailTools.SendMailframework("alerts@support.example", "sync-notifier@mailer.example",
                string.Format("[BDKapp]Probléme synchro Vega-Serveur ({0})", _licence), message, "", "");
        }
        #endregion Private Methods

        #region Private Classes

        /// <summary>
        /// Authentifie en HTTP Basic les appels du WS local avec le couple LoginWS / PasswordWS;
        /// sans ce couple la requête reste anonyme et [Authorize] répond 401.
        /// </summary>
        private class BasicAuthenticationHandler : DelegatingHandler
        {
            /// <summary>
            /// Compares the header parameter with the Base64 of the UTF-8 bytes of login:password;
            /// for login u and password p that is dTpw. On a match the request gets a principal
            /// named after the login. A missing or mismatched header passes the request on
            /// unchanged, leaving the authorization check to reject it.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var authorization = request.Headers.Authorization;
                if (authorization != null && authorization.Scheme == "Basic"
                    && authorization.Parameter == Convert.ToBase64String(Encoding.UTF8.GetBytes(Const.LoginWS + ":" + Const.PasswordWS)))
                {
                    request.GetRequestContext().Principal = new GenericPrincipal(new GenericIdentity(Const.LoginWS, "Basic"), null);
                }
                return base.SendAsync(request, cancellationToken);
            }
        }

        #endregion Private Classes
    }
}
