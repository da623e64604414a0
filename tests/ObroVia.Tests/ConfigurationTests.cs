using System.Configuration;
using System.IO;
using ObroVia.Services;
using ObroVia.Tools.Configuration;
using Xunit;

namespace ObroVia.Tests
{
    public class ConfigurationTests
    {
        private static readonly SauvegardeConfigurationManager Settings = SauvegardeConfigurationManager.Instance;

        /// <summary>
        /// Takes the keys out of the test assembly's configuration file, so that no run starts with
        /// another's values (Mono's RefreshSection does not reload appSettings within a process, so
        /// the values are read back from the file with GetValue).
        /// </summary>
        private static void Remove(params string[] keys)
        {
            var configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var key in keys) configuration.AppSettings.Settings.Remove(key);
            configuration.Save(ConfigurationSaveMode.Modified);
        }

        /// <summary>Asks the configurator served from folder by rclone for the forced configuration.</summary>
        private static void Force(string folder)
        {
            using (var rclone = new Rclone("http", folder, Const.LoginWS, Const.PasswordWS))
            {
                Const.URLWSConfigurator = rclone.Url;
                ConfigurationService.Instance.GetConfigurationForce();
            }
        }

        [Fact]
        public void GetConfigurationForce_WritesTheStandInsEntryIntoTheConfiguration()
        {
            var confirmation = Settings.MessageConfirmation;
            try
            {
                Settings.SaveValue("ConfirmationMessage", "");
                // A property left null gives no default, so the forced value is written.
                Settings.MessageConfirmation = null;

                Force(Path.Combine(Sandbox.RepositoryRoot(), "stubs", "configurator"));

                Assert.Equal("Copier la sauvegarde sur la clé USB ?", Settings.GetValue("ConfirmationMessage"));
                // An entry equal to the property's default, and one for another file, are not written.
                Assert.Equal("", Settings.GetValue("RunningCopyKeyMessage"));
                Assert.Equal("", Settings.GetValue("OkMessage"));
            }
            finally
            {
                Settings.MessageConfirmation = confirmation;
                Remove("ConfirmationMessage", "RunningCopyKeyMessage");
            }
        }

        [Fact]
        public void GetConfigurationForce_LeavesSetValuesOtherFilesAndEmptyAnswersAlone()
        {
            var folder = Sandbox.NewFolder();
            var answer = Path.Combine(folder, "api", "AppConfigurator", "GetByApplication", Const.NameAppSauvegardeConfigurator);
            Directory.CreateDirectory(Path.GetDirectoryName(answer));
            try
            {
                Settings.SaveValue("DefaultMessage", "Message local");
                Settings.SaveValue("OkRecupMessage", "");
                File.WriteAllText(answer, "[{\"ConfigFileName\":\"app.config\",\"Key\":\"DefaultMessage\",\"Value\":\"Message forcé\"},"
                    + "{\"ConfigFileName\":\"web.config\",\"Key\":\"OkRecupMessage\",\"Value\":\"Récupération forcée\"}]");

                Force(folder);

                Assert.Equal("Message local", Settings.GetValue("DefaultMessage"));
                Assert.Equal("", Settings.GetValue("OkRecupMessage"));

                Settings.SaveValue("DefaultMessage", "");
                File.WriteAllText(answer, "[]");
                Force(folder);
                Assert.Equal("", Settings.GetValue("DefaultMessage"));
            }
            finally
            {
                Remove("DefaultMessage", "OkRecupMessage");
            }
        }
    }
}
