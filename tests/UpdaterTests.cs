/*
 * Tests the launcher stub and updater end to end by running the built exes under mono. Each test
 * gets a fresh temporary install folder holding copies of both exes. The original launcher bytes
 * are saved so the tests can check whether the file was replaced and whether a .previous backup
 * exists. A successful update is driven through the launcher's --update path, while refused
 * updates call the updater directly and dismiss its error window with xdotool. Dispose kills
 * leftover processes and removes the files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

namespace VeldeRo.Launcher.Updater.Tests
{
    // Runs the built exes under mono, as users do; needs root (the updates folder) and a display.
    public class UpdaterTests : IDisposable
    {
        private const string Updates = "/usr/share/VeldeRo/Launcher/updates";
        private readonly string install = Directory.CreateTempSubdirectory("veldero-").FullName;
        /// <summary>
        /// A fresh GUID per test instance keeps this update file from colliding with other files in
        /// the shared updates folder.
        /// </summary>
        private readonly string name = "update-" + Guid.NewGuid().ToString("N") + ".exe";
        private readonly string launcher;
        private readonly string updater;
        private readonly byte[] old;

        public UpdaterTests()
        {
            // Goes four levels up from the test output to the stub build folder, where both exes
            // are expected side by side.
            string built = Path.Combine(AppContext.BaseDirectory, "../../../../stubs/launcher/bin/Debug/net48");
            launcher = Path.Combine(install, "VeldeRo Launcher.exe");
            updater = Path.Combine(install, "VeldeRo Launcher Updater.exe");
            File.Copy(Path.Combine(built, "VeldeRo Launcher.exe"), launcher);
            File.Copy(Path.Combine(built, "VeldeRo Launcher Updater.exe"), updater);
            old = File.ReadAllBytes(launcher);
            Directory.CreateDirectory(Updates);
        }

        public void Dispose()
        {
            // pkill -f matches the full command line, so any mono process still running an exe
            // from this install folder is killed before the folder is deleted.
            Run("pkill", "-f", install).WaitForExit();
            File.Delete(Path.Combine(Updates, name));
            Directory.Delete(install, true);
        }

        private static Process Run(string file, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(file);
            foreach (string arg in args)
            {
                // ArgumentList passes each argument as is, so paths containing spaces need no
                // quoting.
                info.ArgumentList.Add(arg);
            }

            return Process.Start(info);
        }

        [Fact]
        public void UpdateReplacesLauncherAfterItExitsAndStartsTheNewOne()
        {
            string update = Path.Combine(install, name);
            byte[] bytes = old.Concat(new byte[] { 1, 2, 3 }).ToArray();
            File.WriteAllBytes(update, bytes);

            Assert.True(Run("mono", launcher, "--update", update).WaitForExit(30000));
            string log = Path.Combine(install, "launcher.log");
            // The stub writes launcher.log only when it starts without arguments, so its
            // appearance shows that the updater relaunched it; polling stops after 300 × 100 ms =
            // 30 s.
            for (int wait = 0; wait < 300 && !File.Exists(log); wait++)
            {
                Thread.Sleep(100);
            }

            Assert.True(File.Exists(log), "the new launcher did not start");
            Assert.Equal(bytes, File.ReadAllBytes(launcher));
            Assert.Equal(old, File.ReadAllBytes(launcher + ".previous"));
            Assert.False(File.Exists(Path.Combine(Updates, name)));
        }

        [Fact]
        public void RefusedUpdateShowsErrorAndLeavesLauncherAsItWas()
        {
            byte[] bytes = { 1, 2, 3 };
            string inside = Path.Combine(Updates, name);
            string outside = Path.Combine(install, name);
            File.WriteAllBytes(inside, bytes);
            File.WriteAllBytes(outside, bytes);
            string hash = Convert.ToHexString(SHA256.HashData(bytes));
            string pid = Environment.ProcessId.ToString();

            // The first case has no --sha256, the second has a source outside the updates folder,
            // and the third has a hash different from the file's.
            foreach (string[] args in new[]
            {
                new[] { "--wait-pid", pid, "--source", inside },
                new[] { "--wait-pid", pid, "--source", outside, "--sha256", hash },
                new[] { "--wait-pid", pid, "--source", inside, "--sha256", new string('0', 64) },
            })
            {
                Process process = Run("mono", new[] { updater }.Concat(args).ToArray());
                // --sync blocks until a window titled exactly VeldeRo exists, and timeout stops it
                // after 30 s with a nonzero exit code.
                Process search = Run("timeout", "30", "xdotool", "search", "--sync", "--name", "^VeldeRo$");
                search.WaitForExit();
                Assert.Equal(0, search.ExitCode);
                Run("xdotool", "key", "Return").WaitForExit();
                Assert.True(process.WaitForExit(10000), "the updater did not exit");
                Assert.Equal(old, File.ReadAllBytes(launcher));
                Assert.False(File.Exists(launcher + ".previous"));
                Assert.True(File.Exists(inside) && File.Exists(outside));
            }
        }
    }
}
