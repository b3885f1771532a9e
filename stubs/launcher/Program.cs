// Stand-in for the VeldeRo Launcher, a separate program that is not in this repository.
// "--update FILE" hands FILE to the updater the way the launcher does; without arguments it logs its start.
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace VeldeRo.Launcher.Stub
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            if (args.Length < 2 || args[0] != "--update")
            {
                File.AppendAllText(Path.Combine(folder, "launcher.log"), "started " + DateTime.Now.ToString("o") + Environment.NewLine);
                return;
            }

            string updates = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VeldeRo", "Launcher", "updates");
            Directory.CreateDirectory(updates);
            string source = Path.Combine(updates, Path.GetFileName(args[1]));
            File.Copy(args[1], source, true);
            string hash;
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(source))
            {
                hash = BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }

            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(folder, "VeldeRo Launcher Updater.exe"));
            info.Arguments = "--wait-pid " + Process.GetCurrentProcess().Id + " --source \"" + source + "\" --sha256 " + hash;
            info.UseShellExecute = false;
            Process.Start(info);
            Thread.Sleep(1000);
        }
    }
}
