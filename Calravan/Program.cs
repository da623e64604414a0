/*
 * Runs either as a one-shot command dispatcher or as a long-running host. With arguments, each one
 * is matched against STOP, START or UPDATE and handed to SystemTools or InstallTools, and the
 * process ends after the loop. Without arguments, it waits for the manager's asynchronous
 * initialisation, optionally shows the console window, starts the manager, then keeps the process
 * alive.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using ObroVia;
using ObroVia.Tools;
using ObroVia.Tools.Configuration;
using ObroVia.Tools.IO;

namespace Calravan
{
    /// <summary>
    /// Programme principal
    /// </summary>
    class Program

    {
        private static NLogManager _logManager = new NLogManager(typeof(Program));
        private static CalravanManager _manager = new CalravanManager();

        /// <summary>
        /// Win32 ShowWindow command codes passed as nCmdShow.
        /// </summary>
        private const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        // Named without ".dll": Mono maps "kernel32.dll" to a few internal functions only.
        [DllImport("kernel32")]
        private static extern nint GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(nint hWnd, int nCmdShow);

        /// <summary>
        /// Point d'entré du programme principal
        /// </summary>
        /// <param name="args"> Tableau contenant la gestion du paramètre du programme </param>

        static void Main(string[] args)
        {
          
            if (args.Length != 0)
            {
                // Arguments run in the given order and matching is case-sensitive, so "STOP START"
                // stops then starts, a repeated argument runs twice, and unknown ones are ignored.
                foreach (var arg in args)
                {
                    switch (arg)
                    {
                        case "STOP":
                            _logManager.Debug("On stoppe le service de Calravan.");
                            SystemTools.StopCalravan();
                            break;
                        case "START":
                            _logManager.Debug("On démarre le service de Calravan.");
                            SystemTools.StartCalravan();
                            break;
                        case "UPDATE":
                            _logManager.Debug("On veut lancer un update de Calravan.");
                            // The update runs only when this version check returns true; otherwise
                            // UPDATE does nothing.
                            if (InstallTools.TestBDKappVersion())
                            {
                               InstallTools.UpdateCalravan();
                            }
                            break;
                    }
                }
            }
            else
            {
                // Blocking on the task makes Start run only after Init has completed; an exception
                // from Init surfaces from Wait as an AggregateException.
                Task.Run(async () =>
                {
                    await _manager.Init();
                }).Wait();
                // The configuration is read after Init has finished.
                if (CalravanConfigurationManager.Display)
                {
                    ShowConsole();
                }
                _manager.Start();

                // Main never returns in this mode.
                while (true)
                {
                    Thread.Sleep(1000);
                }
            }


        }
        private static void HideConsole()
        {
            _logManager.Debug("On cache la console.");
            ShowWindow(GetConsoleWindow(), SW_HIDE);
            _logManager.Debug("La console est caché.");
        }
        private static void ShowConsole()
        {
            _logManager.Debug("On montre la console.");
            ShowWindow(GetConsoleWindow(), SW_SHOW);
            _logManager.Debug("La console est show.");
        }
    }
}
