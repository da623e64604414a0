/*
 * Serves per-licence file exchange over a WebDAV root folder. Clients list export and order files,
 * fetch the concatenated text of recent orders, acknowledge files by deleting them, push PDF or
 * maintenance files as multipart uploads, and read version settings. Each licence owns a folder
 * under DirectoryWebDav holding export, order and PDF subfolders, which are created on first
 * contact; when WsLocal is set, the lists and acknowledgements work on the WebDAV root itself. The
 * list, acknowledge and PDF upload actions check the licence with IsLicenceFolder, built on
 * IsInsideFolder, before touching licence folders. Uploads are first written by StreamProvider
 * into the upload directory, then copied to their target, and the temporary files are deleted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using ObroVia.Business.Configuration;
using ObroVia.Data;
using ObroVia.Tools.Configuration;
using ObroVia.Tools.IO;

namespace ObroVia.Controllers
{
    /// <summary>
    /// Applies to every action of the controller, including Help and Version, so each call needs an
    /// authenticated caller.
    /// </summary>
    [Authorize]
    public class BDKappController : ApiController
    {
        /// <summary>
        /// One logger per controller instance; every action reports its progress and any caught
        /// exception through it.
        /// </summary>
        private NLogManager _logManager = new NLogManager(typeof(BDKappController));
        /// <summary>
        /// In this controller the context is only used to record a licence's last connection date.
        /// </summary>
        private BDKappBDDContext _ctx = new BDKappBDDContext("ConBDKappBDD");
        public BDKappController()
        {
            // Field initializers have already run at this point, so the logger is usable. A failed
            // configuration read is logged as fatal and swallowed, so the controller is still
            // built and its actions run with whatever configuration the singleton holds.
            try
            {
                _logManager.Debug("Constructeur du controlleur BDKappController.");
                WSBDKappConfigurationManager.Instance.Read();
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans le constructeur de BDKappController.", e);
            }
        }

        [Route("api/BDKapp/Help")]
        [HttpGet]
        public string Get()
        {
            return "Api de communication entre Vega et BDKapp";
        }

        /// <summary>
        /// Returns the bare file names in the licence's export folder. A licence that resolves
        /// outside the WebDAV root gets 400. A missing licence folder is created with its three
        /// subfolders, and an empty list is returned. Any other failure, such as a missing export
        /// subfolder under an existing licence folder, is logged and also yields an empty list.
        /// </summary>
        [Route("api/BDKapp/{licence}/exports")]
        [HttpGet]
        public List<string> ListExports(string licence)
        {
            _logManager.Debug("La licence " + licence + " demande la liste des export");
            List<string> lstFiles = new List<string>();
            // The check sits before the try, so the HttpResponseException reaches Web API as a 400
            // instead of being logged and swallowed by the catch below.
            if (!IsLicenceFolder(licence)) throw new HttpResponseException(HttpStatusCode.BadRequest);
            try
            {
                string strDir;
                // In local mode every licence shares the WebDAV root and no connection date is
                // written. Otherwise the licence's own folder is used, and its last connection
                // date is stamped with the server's local time.
                if (CalravanConfigurationManager.WsLocal)
                {
                    strDir = WSBDKappConfigurationManager.Instance.DirectoryWebDav;
                }
                else
                {
                    strDir = Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence);
                    _ctx.UpdateLastConnectionDate(licence, DateTime.Now); 
                }
                _logManager.Debug("Le chemin du dossier parent des fichiers :" + strDir);
                if (Directory.Exists(strDir))
                {
                    lstFiles = Directory.GetFiles(Path.Combine(strDir, Const.NameExportDirectory)).Select(path => Path.GetFileName(path)).ToList();
                }
                else
                {
                    _logManager.Info("Création des répertoire pour la licence " + licence + ".");
                    // Creation starts from DirectoryWebDav plus the licence in either mode.
                    // CreateDirectory creates any missing parents and does nothing for folders
                    // that already exist, so repeating these calls changes nothing.
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameExportDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameOrdersDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NamePDFBilanDirectory));
                }
                _logManager.Info("Il y a " + lstFiles.Count + " Exports pour la licence " + licence + ".");
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans ListExports pour la licence " + licence, e);
            }
            // The list is still empty when the folder had to be created or when an exception was
            // caught.
            return lstFiles;
        }

        /// <summary>
        /// Same flow as ListExports, but over the orders subfolder, with the same 400 for an
        /// escaping licence and the same folder creation.
        /// </summary>
        [Route("api/BDKapp/{licence}/orders")]
        [HttpGet]
        public List<string> ListOrders(string licence)
        {
            _logManager.Debug("La licence " + licence + " demande la liste des ordres");
            List<string> lstFiles = new List<string>();
            if (!IsLicenceFolder(licence)) throw new HttpResponseException(HttpStatusCode.BadRequest);
            try
            {
                string strDir;
                if (CalravanConfigurationManager.WsLocal)
                {
                    strDir = WSBDKappConfigurationManager.Instance.DirectoryWebDav;
                }
                else
                {
                    strDir = Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence);
                    _ctx.UpdateLastConnectionDate(licence, DateTime.Now); 
                }
                _logManager.Debug("Le chemin du dossier parent des fichiers :" + strDir);
                if (Directory.Exists(strDir))
                {
                    lstFiles = Directory.GetFiles(Path.Combine(strDir, Const.NameOrdersDirectory)).Select(path => Path.GetFileName(path)).ToList();
                }
                else
                {
                    _logManager.Info("Création des répertoire pour la licence " + licence + ".");
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameExportDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameOrdersDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NamePDFBilanDirectory));
                }
                _logManager.Info("Il y a " + lstFiles.Count + " ordres pour la licence " + licence + ".");
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans ListOrders pour la licence " + licence, e);
            }
            return lstFiles;
        }

        /// <summary>
        /// Works like ListExports, but keeps only the files whose name prefix before the first
        /// underscore sorts strictly after the date segment of the route.
        /// </summary>
        [Route("api/BDKapp/{licence}/exports/{date}")]
        [HttpGet]
        public List<string> ListExportsByDate(string licence, string date)
        {
            _logManager.Debug("La licence " + licence + " demande la liste des exports par date " + date);
            List<string> lstFiles = new List<string>();
            if (!IsLicenceFolder(licence)) throw new HttpResponseException(HttpStatusCode.BadRequest);
            try
            {
                string strDir;
                if (CalravanConfigurationManager.WsLocal)
                {
                    strDir = WSBDKappConfigurationManager.Instance.DirectoryWebDav;
                }
                else
                {
                    strDir = Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence);
                    _ctx.UpdateLastConnectionDate(licence, DateTime.Now); 
                }
                _logManager.Debug("Le chemin du dossier parent des fichiers :" + strDir);
                _logManager.Debug("On va comparer à " + date);
                // Path.Combine with a single argument returns it unchanged, so this is the same
                // existence test as in the plain lists.
                if (Directory.Exists(Path.Combine(strDir)))
                {
                    // Split('_')[0] takes the text before the first underscore, or the whole name
                    // when there is none, and CompareTo orders it as text rather than as a number.
                    // For example, with date 0101: 0105_a.xml is kept, 0101_b.xml is dropped
                    // because equal is not greater, and 99_c.xml is kept because '9' sorts after
                    // '0'.
                    lstFiles = Directory.GetFiles(Path.Combine(strDir, Const.NameExportDirectory)).Select(path => Path.GetFileName(path)).Where(file => file.Split('_')[0].CompareTo(date) > 0).ToList();
                }
                else
                {
                    _logManager.Info("Création des répertoire pour la licence " + licence + ".");
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameExportDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameOrdersDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NamePDFBilanDirectory));
                }
                _logManager.Info("Il y a " + lstFiles.Count + " export pour la licence " + licence + ".");
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans ListExportsByDate pour la licence " + licence, e);
            }
            return lstFiles;
        }
        
        /// <summary>
        /// Order counterpart of ListExportsByDate, applying the same prefix filter over the orders
        /// subfolder.
        /// </summary>
        [Route("api/BDKapp/{licence}/orders/{date}")]
        [HttpGet]
        public List<string> ListOrdersByDate(string licence, string date)
        {
            _logManager.Debug("La licence " + licence + " demande la liste des ordres par date " + date);
            List<string> lstFiles = new List<string>();
            if (!IsLicenceFolder(licence)) throw new HttpResponseException(HttpStatusCode.BadRequest);
            try
            {
                string strDir;
                if (CalravanConfigurationManager.WsLocal)
                {
                    strDir = WSBDKappConfigurationManager.Instance.DirectoryWebDav;
                }
                else
                {
                    strDir = Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence);
                    _ctx.UpdateLastConnectionDate(licence, DateTime.Now);
                    _logManager.Debug("Le chemin du dossier parent des fichiers :" + strDir);
                }
                _logManager.Debug("On va comparer à " + date);
                if (Directory.Exists(Path.Combine(strDir)))
                {
                    lstFiles = Directory.GetFiles(Path.Combine(strDir, Const.NameOrdersDirectory)).Select(path => Path.GetFileName(path)).Where(file => file.Split('_')[0].CompareTo(date) > 0).ToList();
                }
                else
                {
                    _logManager.Info("Création des répertoire pour la licence " + licence + ".");
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameExportDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameOrdersDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NamePDFBilanDirectory));
                }
                _logManager.Info("Il y a " + lstFiles.Count + " ordre pour la licence " + licence + ".");
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans ListOrdersByDate pour la licence " + licence, e);
            }
            return lstFiles;
        }

        /// <summary>
        /// Returns the text of every order file newer than date, joined into one string, instead of
        /// their names. An empty string comes back when no file matches, when the licence folder
        /// has just been created, or when an exception was logged.
        /// </summary>
        [Route("api/BDKapp/{licence}/allorders/{date}")]
        [HttpGet]
        /// <summary>
        /// Renvoi tous les ordres par date.
        /// </summary>
        public string GetAllOrdersByDate(string licence, string date)
        {
            _logManager.Debug($"La licence {licence} demande la concaténation de tous les ordres par date {date}");
            if (!IsLicenceFolder(licence)) throw new HttpResponseException(HttpStatusCode.BadRequest);
            try
            {
                string strDir;
                if (CalravanConfigurationManager.WsLocal)
                {
                    strDir = WSBDKappConfigurationManager.Instance.DirectoryWebDav;
                }
                else
                {
                    strDir = Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence);
                    _ctx.UpdateLastConnectionDate(licence, DateTime.Now);
                    _logManager.Debug("Le chemin du dossier parent des fichiers :" + strDir);
                }
                _logManager.Debug("On va comparer à " + date);
                if (Directory.Exists(Path.Combine(strDir)))
                {
                    var finalDir = Path.Combine(strDir, Const.NameOrdersDirectory);
                    // elements is a deferred query over the array that GetFiles returned. Count()
                    // and the concatenation below each rerun the filter over the same names,
                    // without listing the folder a second time.
                    var elements = Directory.GetFiles(finalDir).Select(Path.GetFileName).Where(file => file.Split('_')[0].CompareTo(date) > 0);
                    _logManager.Info($"Il y a {elements.Count()} ordre pour la licence {licence}.");
                    // Files are read in name order and their contents are joined with nothing
                    // inserted between them, so any boundary comes from the files' own content.
                    // For example, names 0103_b and 0102_a give the text of 0102_a followed by
                    // that of 0103_b.
                    return string.Concat(elements.OrderBy(f => f).Select(f => File.ReadAllText(Path.Combine(finalDir, f))));
                }
                _logManager.Info("Création des répertoire pour la licence " + licence + ".");
                Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence));
                Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameExportDirectory));
                Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NameOrdersDirectory));
                Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence, Const.NamePDFBilanDirectory));
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans ListOrdersByDate pour la licence " + licence, e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Deletes one order file to mark it as received. It answers 200 with true when the file is
        /// gone afterwards, which includes a file that never existed. Blank or escaping parameters
        /// give 400 with false, and exceptions give 500 with false.
        /// </summary>
        [Route("api/BDKapp/{licence}/AcknowledgeOrder/{namefile}")]
        [HttpGet]
        public HttpResponseMessage AcknowledgeOrder(string licence, string namefile)
        {
            try
            {
                // Blank parameters are refused before any path is built, since Path.Combine throws
                // on a null segment.
                if (string.IsNullOrWhiteSpace(licence) || string.IsNullOrWhiteSpace(namefile))
                {
                    _logManager.Error("Erreur dans AcknowledgeOrder l'un des paramétre est null ou vide");
                    return Request.CreateResponse(HttpStatusCode.BadRequest, false,
                        Configuration.Formatters.JsonFormatter);
                }
                // In local mode the files sit under the WebDAV path itself, as in the lists.
                var ordersDir = Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, CalravanConfigurationManager.WsLocal ? "" : licence,
                    Const.NameOrdersDirectory);
                // Path.Combine returns a rooted namefile as the whole path, and '..' segments are
                // resolved only inside IsInsideFolder. That is why containment is tested on the
                // combined path rather than on namefile alone.
                var path = Path.Combine(ordersDir, namefile);
                // Both tests must pass: the licence must stay inside the WebDAV root, and the file
                // must stay inside the orders folder. A namefile of '.' resolves to the orders
                // folder itself and is refused, since IsInsideFolder requires a strict child.
                if (!IsLicenceFolder(licence)
                    || !IsInsideFolder(ordersDir, path))
                {
                    _logManager.Error("Erreur dans AcknowledgeOrder l'un des paramétre est invalide");
                    return Request.CreateResponse(HttpStatusCode.BadRequest, false,
                        Configuration.Formatters.JsonFormatter);
                }
                _logManager.Debug($"On va vérifier si le fichier existe dans le chemin {path}");
                if (File.Exists(path))
                {
                    File.Delete(path);
                    _logManager.Debug($"Suppression du fichier demandé : {namefile}");
                }
                // The connection date is stamped in both modes here, unlike in the list calls.
                _ctx.UpdateLastConnectionDate(licence, DateTime.Now);
                // The body is computed after the delete, so a 200 with false means the file still
                // exists. True covers both a deleted file and one that was already absent.
                return Request.CreateResponse(HttpStatusCode.OK, !File.Exists(path), Configuration.Formatters.JsonFormatter);
            }
            catch (Exception e)
            {
                _logManager.Fatal($"Exception dans l'accusé de reception d'un ordre pour la licence {licence} : {namefile}.", e);
                return Request.CreateResponse(HttpStatusCode.InternalServerError, false, Configuration.Formatters.JsonFormatter);
            }
        }

        /// <summary>
        /// Export twin of AcknowledgeOrder, with the same checks, deletion and responses, but over
        /// the export subfolder.
        /// </summary>
        [Route("api/BDKapp/{licence}/AcknowledgeExport/{namefile}")]
        [HttpGet]
        public HttpResponseMessage AcknowledgeExport(string licence, string namefile)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(licence) || string.IsNullOrWhiteSpace(namefile))
                {
                    _logManager.Error("Erreur dans AcknowledgeExport l'un des paramétre est null ou vide");
                    return Request.CreateResponse(HttpStatusCode.BadRequest, false, Configuration.Formatters.JsonFormatter);
                }
                // In local mode the files sit under the WebDAV path itself, as in the lists.
                string exportDir = Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, CalravanConfigurationManager.WsLocal ? "" : licence,
                    Const.NameExportDirectory);
                string path = Path.Combine(exportDir, namefile);
                // Same two containment tests as in AcknowledgeOrder, applied to the export folder.
                if (!IsLicenceFolder(licence)
                    || !IsInsideFolder(exportDir, path))
                {
                    _logManager.Error("Erreur dans AcknowledgeExport l'un des paramétre est invalide");
                    return Request.CreateResponse(HttpStatusCode.BadRequest, false, Configuration.Formatters.JsonFormatter);
                }
                _logManager.Debug($"On va vérifier si le fichier existe dans le chemin {path}");
                if (File.Exists(path))
                {
                    File.Delete(path);
                    _logManager.Debug($"Suppression du fichier demandé : {namefile}");
                }
                _ctx.UpdateLastConnectionDate(licence, DateTime.Now);
                return Request.CreateResponse(HttpStatusCode.OK, !File.Exists(path),
                    Configuration.Formatters.JsonFormatter);
            }
            catch (Exception e)
            {
                _logManager.Fatal($"Exception dans l'accusé de reception d'un export pour la licence {licence} : {namefile}.", e);
                return Request.CreateResponse(HttpStatusCode.InternalServerError, false, Configuration.Formatters.JsonFormatter);
            }
        }

        /// <summary>
        /// Dossier de réception des envois : App_Data/uploads du site, ou du dossier de l'application
        /// hors IIS (HttpContext.Current est null sous le self-host), créé s'il manque.
        /// </summary>
        private static string GetUploadDirectory()
        {
            var root = HttpContext.Current != null
                ? HttpContext.Current.Server.MapPath("~/App_Data/uploads")
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "uploads");
            Directory.CreateDirectory(root);
            return root;
        }

        /// <summary>
        /// Returns true only when path resolves to something strictly below baseDir. Both are made
        /// absolute with GetFullPath, which resolves '.' and '..', and the base gets exactly one
        /// trailing separator so that sibling folders sharing a prefix fail. For example, base
        /// D:\dav\L1 becomes D:\dav\L1\, so D:\dav\L10\x and D:\dav\L1\..\L2 are rejected while
        /// D:\dav\L1\x is accepted.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path)
        {
            // An empty base or path stands for the current directory, which keeps GetFullPath from
            // throwing on empty input.
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            // Case is ignored, matching how Windows compares file names. A path equal to the base
            // lacks the trailing separator and returns false.
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Vrai si le dossier de la licence est dans le dossier WebDav; les appels refusent (400) une
        /// licence qui en sort, avant toute lecture ou création.
        /// </summary>
        private bool IsLicenceFolder(string licence)
        {
            // Combining the root with the licence and testing containment rejects values such as
            // '..' or a rooted path, which Path.Combine would return unchanged.
            if (IsInsideFolder(WSBDKappConfigurationManager.Instance.DirectoryWebDav, Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, licence)))
            {
                return true;
            }
            _logManager.Error($"La licence {licence} ne désigne pas un dossier du WebDav.");
            return false;
        }

        /// <summary>
        /// Read is called on every request before the five version values are taken from
        /// CalravanConfigurationManager and passed to BDkappVersion in this order.
        /// </summary>
        [Route("api/BDKapp/Version")]
        [HttpGet]
        public BDkappVersion GetVersion()
        {
            CalravanConfigurationManager.Read();
            return new BDkappVersion(CalravanConfigurationManager.VersionBdKapp, CalravanConfigurationManager.NbTentativeVersionBdKapp, CalravanConfigurationManager.VersionBdKappHelp, CalravanConfigurationManager.VersionBdKappCGU, CalravanConfigurationManager.VersionBdKappData);
        }

        /// <summary>
        /// Receives multipart form-data carrying files and a Licence field, and stores each file
        /// under the licence's PDF subfolder. It returns 200 once the files are handled, 400 for a
        /// licence outside the WebDAV root, and 500 when anything throws.
        /// </summary>
        [Route("api/BDKapp")]
		[HttpPost]
		public async Task<HttpResponseMessage> UploadFile()
		{
		    try
		    {
		        _logManager.Debug("Upload d'un fichier");

		        if (!Request.Content.IsMimeMultipartContent("form-data"))
		        {
		            _logManager.Error("Le média n'est pas supporté et n'est pas bon pour l'upload");
		            throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.UnsupportedMediaType));
		        }
                // The temporary folder is resolved, and created if needed, on each upload.
                var root = GetUploadDirectory();
		        _logManager.Debug("Récupération du dossier Root " + root);
                // StreamProvider is given root as its destination. Its FileData and
                // PersonnalParameter are read only after the await below has parsed the whole
                // body.
                var provider = new StreamProvider(root);

		        await Request.Content.ReadAsMultipartAsync(provider);
        		
                
                _logManager.Debug("On vient de parser le streamProvider ");
                // The licence comes from the form fields, not the route, so it can only be checked
                // after parsing. On refusal, the temporary files already written are deleted
                // before the 400 is returned.
                if (!IsLicenceFolder(provider.PersonnalParameter["Licence"]))
                {
                    provider.FileData.ToList().ForEach(file => File.Delete(file.LocalFileName));
                    return Request.CreateResponse(HttpStatusCode.BadRequest);
                }
                // Licence folders are created under the root plus the licence in either mode,
                // while the copy target chosen below depends on WsLocal.
                if (!Directory.Exists(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, provider.PersonnalParameter["Licence"])))
		        {
		            _logManager.Info($"Création des répertoire pour la licence {provider.PersonnalParameter["Licence"]}.");
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, provider.PersonnalParameter["Licence"]));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, provider.PersonnalParameter["Licence"], Const.NameExportDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, provider.PersonnalParameter["Licence"], Const.NameOrdersDirectory));
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, provider.PersonnalParameter["Licence"], Const.NamePDFBilanDirectory));
                }
                _logManager.Debug("On copie le fichier.");
		        string strDir;
		        if (CalravanConfigurationManager.WsLocal)
		        {
		            strDir = WSBDKappConfigurationManager.Instance.DirectoryWebDav;
		        }
		        else
		        {
		            strDir = Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, provider.PersonnalParameter["Licence"]);
                }
		        _logManager.Debug($"On va copier le fichier dans :{strDir}");
                foreach (var file in provider.FileData)
		        {
		            // The destination keeps the temporary file's own name, as StreamProvider
		            // produced it, inside the PDF subfolder of strDir.
		            var destFileName = Path.Combine(strDir, Const.NamePDFBilanDirectory, Path.GetFileName(file.LocalFileName));
		            // An existing destination is never overwritten: the clash is only logged as a
		            // warning, and the response stays 200.
		            if (File.Exists(destFileName))
		                _logManager.Warn($"On a essayé de copier un fichier qui existe déja {destFileName}");
		            else
		            {
		                File.Copy(file.LocalFileName, destFileName);
		                _logManager.Debug($"On copie {file.LocalFileName} dans {destFileName}");
		            }
                    // The temporary file is deleted whether or not it was copied, so the upload
                    // directory does not keep received files.
                    File.Delete(file.LocalFileName);
		        }
		        _logManager.Debug("On crée la réponse.");
		        // Stamped in both modes, once every file has been handled.
		        _ctx.UpdateLastConnectionDate(provider.PersonnalParameter["Licence"], DateTime.Now);
		        return Request.CreateResponse(HttpStatusCode.OK);
		    }
		    catch (Exception e)
		    {
		        _logManager.Fatal("Exception dans UploadFile", e);
		        return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
		}

        /// <summary>
        /// Receives multipart files into a per-licence folder under the server maintenance
        /// directory. The Licence field is optional here, and when it is absent the files go to a
        /// folder named unknow.
        /// </summary>
        [Route("api/BDKapp/UploadMaintenance")]
        [HttpPost]
        public async Task<HttpResponseMessage> UploadMaintenance()
        {
            try
            {
                _logManager.Debug("Upload d'un fichier de maintenance");
                string maintenanceDirectory = "";
                if (!Request.Content.IsMimeMultipartContent("form-data"))
                {
                    _logManager.Error("Le média n'est pas supporté et n'est pas bon pour l'upload");
                    throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.UnsupportedMediaType));
                }
                var root = GetUploadDirectory();
                _logManager.Debug("Récupération du dossier Root " + root);
                var provider = new StreamProvider(root);

                await Request.Content.ReadAsMultipartAsync(provider);


                _logManager.Debug("On vient de parser le streamProvider ");
                // The maintenance root is created before the licence value is checked.
                if (!Directory.Exists(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, Const.ServerMaintenanceDirectory)))
                {
                    Directory.CreateDirectory(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, Const.ServerMaintenanceDirectory));
                }
                string cpu = "";
                // Unlike UploadFile, a missing Licence field is tolerated here and replaced by the
                // fallback name.
                if (provider.PersonnalParameter.ContainsKey("Licence"))
                {
                    cpu = provider.PersonnalParameter["Licence"];
                }
                else
                {
                    cpu = "unknow";
                }
                maintenanceDirectory = Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, Const.ServerMaintenanceDirectory, cpu);
                // Containment against the maintenance root plays the part IsLicenceFolder plays
                // elsewhere. A value such as ..\x resolves outside the root, and an empty value
                // maps to the root itself; both are refused after the temporary files are deleted.
                if (!IsInsideFolder(Path.Combine(WSBDKappConfigurationManager.Instance.DirectoryWebDav, Const.ServerMaintenanceDirectory), maintenanceDirectory))
                {
                    _logManager.Error($"La licence {cpu} ne désigne pas un dossier de maintenance.");
                    provider.FileData.ToList().ForEach(file => File.Delete(file.LocalFileName));
                    return Request.CreateResponse(HttpStatusCode.BadRequest);
                }

                if (!Directory.Exists(maintenanceDirectory))
                {
                    _logManager.Info($"Création du répertoir de mainteance pour la licence {cpu}.");
                    Directory.CreateDirectory(maintenanceDirectory);
                }
                _logManager.Debug("On copie le fichier.");
                string strDir;
                // In local mode the files go to the WebDAV root itself, although the per-licence
                // maintenance folder has still been created above.
                if (CalravanConfigurationManager.WsLocal)
                {
                    strDir = WSBDKappConfigurationManager.Instance.DirectoryWebDav;
                }
                else
                {
                    strDir = maintenanceDirectory;
                }

                _logManager.Debug($"Le chemin du dossier parent des fichiers :{strDir}");
                foreach (var file in provider.FileData)
                {
                    // File.Copy is called without overwrite, so a name already present in the
                    // target makes it throw and the request ends with 500, whereas UploadFile
                    // skips existing files.
                    File.Copy(file.LocalFileName, Path.Combine(strDir, Path.GetFileName(file.LocalFileName)));
                    File.Delete(file.LocalFileName);
                }

                _logManager.Debug("On crée la réponse.");
                return Request.CreateResponse(HttpStatusCode.OK);
            }
            catch (Exception e)
            {
                _logManager.Fatal("Exception dans UploadBDD", e);
                return Request.CreateResponse(HttpStatusCode.InternalServerError);
            }
        }

    }
}
