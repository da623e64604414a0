using ObroVia.Tools.IO;
using System;
using System.Configuration;
using System.Web;
using System.Web.Configuration;

namespace ObroVia.Tools.Configuration
{

    /// <summary>
    /// Manager de configuration pouvant être hérité pour outiller une class singleton de Configuration et 
    /// outiller les méthodes associé à la gestion de la configuration.
    /// </summary>
    public class BasicConfigurationManager
    {
        /// <summary>
        /// NLogManager
        /// </summary>
        protected NLogManager _nlogManager = new NLogManager(typeof(BasicConfigurationManager));

        /// <summary>
        /// Enregistrer une information dans la configuration.
        /// </summary>
        /// <param name="key">La clé à modifier ou ajouter dans la config.</param>
        /// <param name="value">La valeur pour la clé.</param>
        public bool SaveValue(string key, string value)
        {

            // Any failure is logged and reported as false instead of being thrown to the caller.
            try
            {
                System.Configuration.Configuration configuration = null;

                // Inside a web request the site's web.config is used; otherwise the executable's
                // .config file is used.
                if (HttpContext.Current != null && !HttpContext.Current.Request.PhysicalPath.Equals(string.Empty))
                {
                    configuration = WebConfigurationManager.OpenWebConfiguration("~");
                }
                else
                {
                    configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                }

                // An existing key is updated in place, and a new key is added; adding an existing
                // key would duplicate it.
                if (configuration.AppSettings.Settings[key] != null)
                {
                    configuration.AppSettings.Settings[key].Value = value;
                }
                else
                {
                    configuration.AppSettings.Settings.Add(key, value);
                }

                // Only modified elements are written back to the file.
                configuration.Save(ConfigurationSaveMode.Modified);

                // ConfigurationManager caches appSettings, so without this refresh Read would
                // still see the old values.
                ConfigurationManager.RefreshSection("appSettings");

                // Read is virtual, so saving also reloads the derived class's fields from the new
                // settings.
                Read();

                return true;
            }
            catch (Exception ex)
            {
                _nlogManager.Fatal("Exception dans la sauvegarde de " + key + " avec pour valeur " + value, ex);
                return false;
            }
        }

        /// <summary>
        /// Recupérer une valeur dans la configuration
        /// </summary>
        /// <param name="key">Clé à recuperer</param>
        /// <returns>valeur récupérée</returns>
        public string GetValue(string key)
        {

            try
            {
                System.Configuration.Configuration configuration = null;

                // Same file choice as SaveValue, so reads and writes go to the same configuration.
                if (HttpContext.Current != null && !HttpContext.Current.Request.PhysicalPath.Equals(string.Empty))
                {
                    configuration = WebConfigurationManager.OpenWebConfiguration("~");
                }
                else
                {
                    configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                }

                // An empty appSettings section returns the empty string.
                if (configuration.AppSettings.Settings.Count == 0)
                {
                    return string.Empty;
                }
                else
                {
                    // A key that is absent while other keys exist gives a null entry;
                    // dereferencing it throws, and the catch logs that and returns the empty
                    // string.
                    return configuration.AppSettings.Settings[key].Value;
                }
            }
            catch (Exception ex)
            {
                // Every failure returns the empty string, so callers cannot tell a failure apart
                // from an empty value.
                _nlogManager.Fatal("Exception dans la récupération de " + key, ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Récupération des valeurs de configuration.
        /// </summary>
        public virtual void Read() { }

    }
}
