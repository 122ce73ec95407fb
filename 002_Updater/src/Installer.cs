/*
 * Updates the application in place: Install kills the running processes named after
 * Program.ExeFullPath, then runs the given MSI silently through msiexec into that executable's
 * folder, and Exit restarts the executable. Main calls Install then Exit, and any error in either
 * step appears in a message box.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;

namespace Updater
{
    public class Installer : IContainer
    {
        public void Install(string installator_fullPath)
        {
            try
            {
                // Run installation application
                var dir = Path.GetDirectoryName(installator_fullPath);
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = "msiexec";
                process.StartInfo.WorkingDirectory = dir;
                // TARGETDIR is the running executable's folder, and /q suppresses the installer
                // UI.
                process.StartInfo.Arguments = $"/i \"{installator_fullPath}\" TARGETDIR=\"{current_path}\" /q";
                process.StartInfo.Verb = "runas";
                // Reduces the path to a bare process name, e.g. C:\App\app.exe becomes app, the
                // form GetProcessesByName expects.
                Process[] ps = Process.GetProcessesByName(Path.GetFileName(Program.ExeFullPath.Replace(".exe", "")));
                if (ps.Length > 0)
                {
                    foreach (Process p in ps)
                        using (p)
                        {
                            p.Kill();
                            // Kill only asks; the files are free once the application has exited.
                            p.WaitForExit();
                        }
                }
                process.Start();
                // Waits at most 30 seconds, after which Install returns even if msiexec is still
                // running.
                process.WaitForExit(30000);
                process.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка установки \r\n" + ex.ToString() + Program.ExeFullPath);
            }
        }

        public void Exit()
        {
            try
            {
                // Start can return null, so Dispose is called through the null-conditional
                // operator.
                System.Diagnostics.Process.Start(Program.ExeFullPath)?.Dispose();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Ошибка запуска приложения \r\n" + ex.ToString() + Program.ExeFullPath);
            }
            Application.Exit();
        }

        /// <summary>
        /// Set when the Installer is constructed, so Program.ExeFullPath must be assigned before
        /// new Installer() runs.
        /// </summary>
        string current_path = Path.GetDirectoryName(Program.ExeFullPath);
    }
}
