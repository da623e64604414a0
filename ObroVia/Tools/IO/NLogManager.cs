using System;
using System.IO;
using System.Linq;
using NLog;
using ObroVia.Tools.Configuration;

namespace ObroVia.Tools.IO
{
    /// <summary>
    /// Class outillant la gestion des logs avec le framework NLog.
    /// </summary>
    public class NLogManager
    {
        /// <summary>
        /// Logger NLog
        /// </summary>
        private Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Constructeur de NLogManager.
        /// </summary>
        /// <param name="loggerType"> Type de la CLASS MÈRE utilisant le NLogManager. </param>
        public NLogManager(Type loggerType)
        {
            // Each logger is named after the full type name of the owning class, so NLog rules can
            // filter output per class.
            _logger = LogManager.GetLogger(loggerType.FullName);
        }

        /// <summary>
        /// Log en level 'Trace'.
        /// </summary>
        /// <param name="message">Message à logger.</param>
        public void Trace(string message)
        {
            _logger.Trace(message);
        }

        /// <summary>
        /// Log en level 'Debug'.
        /// </summary>
        /// <param name="message">Message à logger.</param>
        public void Debug(string message)
        {
            _logger.Debug(message);
        }

        /// <summary>
        /// Log en level 'Info'.
        /// </summary>
        /// <param name="message">Message à logger.</param>
        public void Info(string message)
        {
            _logger.Info(message);
        }

        /// <summary>
        /// Log en level 'Warn'.
        /// </summary>
        /// <param name="message">Message à logger.</param>
        public void Warn(string message)
        {
            _logger.Warn(message);
        }

        /// <summary>
        /// Log en level 'Error'.
        /// </summary>
        /// <param name="message">Message à logger.</param>
        public void Error(string message)
        {
            _logger.Error(message);
        }

        /// <summary>
        /// Log en level 'Fatal'.
        /// </summary>
        /// <param name="message">Message à logger.</param>
        public void Fatal(string message)
        {
            _logger.Fatal(message);
        }

        /// <summary>
        /// Log en level 'Fatal'.
        /// </summary>
        /// <param name="message">Message à logger.</param>
        public void Fatal(string message, Exception ex)
        {
            // Message, exception text and stack trace are written as one Fatal entry so they stay
            // together in the log.
            _logger.Fatal(
                message + " : "
              + ex.Message
              + Environment.NewLine +
                "Stack Trace : "
              + ex.StackTrace
            );

            // Only one level of inner exception is logged; deeper nested exceptions are not
            // written.
            if (ex.InnerException != null)
            {
                _logger.Fatal(
                    "Inner Exception : "
                    + ex.InnerException.Message
                    + Environment.NewLine +
                    "ST Inner : "
                    + ex.InnerException.StackTrace
                    );
            }
        }

        /// <summary>
        /// Deletes files in the log folder whose name begins with a yyyyMMdd date older than
        /// NbDayKeepLog days, for example 20240101_app.log once that date is past the limit.
        /// </summary>
        public static void CleanLog()
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Const.DirectoryLog);
                // Names are compared as integers, so any file whose prefix before '_' is not a
                // number makes int.Parse throw; that ends the whole cleanup in the catch below.
                var files = Directory.GetFiles(dir).Where(f => int.Parse(Path.GetFileName(f).ToString().Split('_')[0]) < int.Parse(DateTime.Now.AddDays(-CalravanConfigurationManager.NbDayKeepLog).ToString("yyyyMMdd")));
                foreach (string f in files)
                {
                    File.Delete(f);
                }
            }
            catch (Exception ex)
            {
                // A failed cleanup is logged and swallowed so it never stops the application.
                NLog.LogManager.GetCurrentClassLogger().Fatal(
                    "Exception dans le nettoyage des logs de l'application. : "
                    + ex.Message
                    + Environment.NewLine
                    + ex.StackTrace
                );
            }
        }
    }
}
