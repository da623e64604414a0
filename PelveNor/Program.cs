/*
 * Entry point that hands one ServiceCalravan instance to the Windows service control manager.
 */
using System.ServiceProcess;

using ObroVia.Tools.IO;

namespace PelveNor
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new ServiceCalravan() });
        }
    }
}
