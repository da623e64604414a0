using ObroVia.Tools;
using ObroVia.Tools.Configuration;
using ObroVia.Tools.IO;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;

namespace ObroVia.Services
{
    public class ConfigurationService
    {
        #region Properties

        /// <summary>Instance statique de la classe</summary>
        private static readonly ConfigurationService instance = new ConfigurationService();

        /// <summary>Client to connect to webservice</summary>
        private HttpClient _client;

        /// <summary>NLogManager to manage logs</summary>
        private NLogManager _logManager = new NLogManager(typeof(ConfigurationService));

        #endregion

        #region Constructor

        public ConfigurationService()
        {
            Init();
        }

        #endregion

        #region Singleton

        public static ConfigurationService Instance
        {
            get { return instance; }
        }

        #endregion

        #region Methodes privatess

        #region Init

        /// <summary>
        /// Do Init
        /// </summary>
        private void Init()
        {
            // Initialisation du client HTTP qui communiquera avec le webservice
            _client = new HttpClient();
            // Définition du header pour l'authentification par mot de passe sur le webservice
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes($"{Const.LoginWS}:{Const.PasswordWS}")));
        }

        #endregion

        #region GetConfigurationForce

        /// <summary>
        /// Manage the configuration retrieved by calling the webservice to force configurations.
        /// </summary>
        public void GetConfigurationForce()
        {
            try
            {
                _logManager.Debug("On va récupérer les configurations forcées pour SauvegardeBDKapp.");
                // On tente d'appeler le webservice avec la requête pour récupérer les configurations forcées
                string url = $"{Const.URLWSConfigurator}api/AppConfigurator/GetByApplication/{Const.NameAppSauvegardeConfigurator}";
                // Blocking on Result means this call waits for the HTTP round trip; a network
                // failure or timeout surfaces here and is caught below.
                HttpResponseMessage response = _client.GetAsync(url).Result;
                // On traite la réponse récupérée que si le webservice ne retourne pas d'erreur HTTP
                if (response.IsSuccessStatusCode)
                {
                    string result = response.Content.ReadAsStringAsync().Result;
                    ParseConfiguration(result);
                    // Reload runs only after a successful response, so entries saved above are
                    // taken into the local configuration.
                    SauvegardeConfigurationManager.Instance.Read();
                }
                else
                {
                    _logManager.Error($"Erreur lors de la requete pour la version du setup sur le serveur : Erreur HTTP {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                // Any failure, including malformed JSON or a missing property on an entry, is
                // logged here and leaves the local configuration unchanged from that point on.
                _logManager.Fatal($"Exception dans la récupération des configurations forcées pour SauvegardeBDKapp.", ex);
            }
        }

        #endregion

        private void ParseConfiguration(string jsonConf)
        {
            dynamic j = JsonConvert.DeserializeObject(jsonConf);
            // An empty JSON array or object stops here before any entry is read.
            if (!j.HasValues) return;

            // The response is read as an array; each element is handled alone.
            for (int i = 0; i < j.Count; i++)
            {
                ManageConfiguration(j[i]);
            }
        }

        private void ManageConfiguration(dynamic conf)
        {
            // Only entries whose ConfigFileName is "app.config" are applied; any other entry is
            // skipped without logging.
            if (conf.ConfigFileName == "app.config")
            {
                var vName = (string)SauvegardeConfigurationManager.Instance.GetValue(conf.Key.ToString());
                string vDefaut = GetDefaultValue(conf.Key.ToString());

                // A forced value is written only when the local value is null, empty or
                // whitespace, so a value already set locally is never overwritten by the
                // webservice.
                if (String.IsNullOrWhiteSpace(vName) && vName != conf.Value.ToString())
                {
                    // The forced value is also skipped when it equals the default read through the
                    // matching property.
                    if (vDefaut != conf.Value.ToString())
                    {
                        SauvegardeConfigurationManager.Instance.SaveValue(conf.Key.ToString(), conf.Value.ToString());
                    }
                }
            }
        }

        private string GetDefaultValue(string nameProperty)
        {
            var property = typeof(SauvegardeConfigurationManager).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                .Where(p => p.GetCustomAttributes(typeof(CustomAttributName)).Count() == 1 && p.GetCustomAttributes(typeof(CustomAttributName)).Any(ca => ((CustomAttributName)ca).Name == nameProperty))
                .FirstOrDefault();

            // When no public property carries exactly one CustomAttributName with this name, or
            // when its value is null, the default comes back null, so any non-null forced value
            // differs from it.
            return property?.GetValue(SauvegardeConfigurationManager.Instance)?.ToString();
        }

        #endregion

    }
}
