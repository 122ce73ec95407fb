/*
 * Builds an application with gcc and an installer package with wixl, then starts the application.
 * It then runs Updater.exe under mono and checks that the old process exited, the package's file
 * was installed and a new process started. Progress is observed through the started.txt file in
 * the application folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    public class UpdaterTests
    {
        static Process Run(string file, string arguments, string directory = null)
        {
            var info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, WorkingDirectory = directory ?? "" };
            // The stubs/msiexec folder, four levels above the build output, goes first in PATH
            // with a Unix separator, so a command named msiexec resolves there first.
            var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/msiexec"));
            info.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            return Process.Start(info);
        }

        static string[] Started(string dir, int count)
        {
            var file = Path.Combine(dir, "started.txt");
            // Polls every 100 ms, up to 10 seconds, until the file has count lines; if the file
            // never appears, ReadAllLines throws.
            for (int i = 0; i < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < count); i++) Thread.Sleep(100);
            return File.ReadAllLines(file);
        }

        [Fact]
        public void UpdaterStopsInstallsAndRestartsTheApplication()
        {
            var dir = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
            var appDir = Path.Combine(dir, "app");
            Directory.CreateDirectory(appDir);
            var app = Path.Combine(appDir, "app.exe");
            var msi = Path.Combine(dir, "update.msi");
            Assert.True(Run("gcc", $"-o {app} {Stands.Data("app.c")}").WaitForExit(30000));
            Assert.True(Run("wixl", $"-o {msi} update.wxs", Path.GetDirectoryName(Stands.Data("update.wxs"))).WaitForExit(30000));
            var running = Run(app, "");
            Assert.Single(Started(appDir, 1));

            var updater = Run("mono", $"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe")} {app} {msi}");
            Assert.True(updater.WaitForExit(60000));
            Assert.True(running.WaitForExit(5000));
            Assert.Equal("version 2", File.ReadAllText(Path.Combine(appDir, "update.txt")).Trim());
            // The second line is parsed as the restarted process id; that process must still be
            // running, and it is killed before the folder is deleted.
            var started = Started(appDir, 2);
            Assert.Equal(2, started.Length);
            var restarted = Process.GetProcessById(int.Parse(started[1]));
            Assert.False(restarted.HasExited);
            restarted.Kill();
            Directory.Delete(dir, true);
        }
    }
}
