using System;
using System.Windows.Forms;

namespace Updater
{
    static class Program
    {
        /// <summary>
        /// Must be set before an Installer is created, because its install folder is computed from
        /// this path.
        /// </summary>
        public static string ExeFullPath;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            ExeFullPath = args[0];
            IContainer container = new Installer();
            container.Install(args[1]);
            container.Exit();
        }
    }
}
