/*
 * Installs a downloaded launcher update and restarts the launcher. Main parses "--name value"
 * arguments, then checks that the source file lies in the updates folder, has an allowed size and
 * matches the given SHA-256. It waits for the launcher process to exit, copies the update beside
 * the target and swaps it in with a backup, hashing again after each step. Finally it deletes the
 * source and starts the new launcher. Any exception on this path is shown in one error message box
 * instead of propagating.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace VeldeRo.Launcher.Updater
{
    internal static class Program
    {
        private const string LauncherFileName = "VeldeRo Launcher.exe";
        /// <summary>
        /// Upper size limit for the update file: 50 MiB, which is 52,428,800 bytes.
        /// </summary>
        private const long MaximumLauncherBytes = 50L * 1024L * 1024L;

        [STAThread]
        private static void Main(string[] args)
        {
            try
            {
                IDictionary<string, string> options = ParseArguments(args);
                int parentId;
                // wait-pid must parse as a positive int, so "--wait-pid 0" or "--wait-pid abc" is
                // rejected. source and sha256 must also be present.
                if (!options.ContainsKey("wait-pid") ||
                    !int.TryParse(options["wait-pid"], out parentId) ||
                    parentId <= 0 ||
                    !options.ContainsKey("source") ||
                    !options.ContainsKey("sha256"))
                {
                    throw new InvalidDataException("Параметры обновления лаунчера повреждены.");
                }

                // Resolves relative segments such as ".." before ValidateSource compares folder
                // prefixes.
                string source = Path.GetFullPath(options["source"]);
                string expectedHash = options["sha256"].Trim();
                // Arguments are validated before any waiting, so a bad request fails at once.
                // Waiting must come before replacement because the launcher has to have exited
                // before its file is swapped.
                ValidateSource(source, expectedHash);
                WaitForLauncher(parentId);
                ReplaceLauncher(source, expectedHash);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Не удалось обновить лаунчер VeldeRo.\n\n" + ex.Message,
                    "VeldeRo",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Accepts only strict "--name value" pairs. A token without "--", or a final name with no
        /// value, throws. Names ignore case and later pairs overwrite earlier ones, so "--source a
        /// --SOURCE b" gives source = b.
        /// </summary>
        private static IDictionary<string, string> ParseArguments(string[] args)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < args.Length; index++)
            {
                string key = args[index];
                if (!key.StartsWith("--", StringComparison.Ordinal) || index + 1 >= args.Length)
                {
                    throw new InvalidDataException("Параметры обновления лаунчера повреждены.");
                }

                values[key.Substring(2)] = args[++index];
            }

            return values;
        }

        private static void ValidateSource(string source, string expectedHash)
        {
            string safeFolder = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "VeldeRo",
                "Launcher",
                "updates"));
            // The separator is trimmed and then re-added so that a sibling folder such as
            // "updates2" does not pass the prefix test.
            if (!source.StartsWith(safeFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(Path.GetExtension(source), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Источник обновления находится вне безопасной папки.");
            }

            FileInfo file = new FileInfo(source);
            // Empty files and files larger than MaximumLauncherBytes are rejected before hashing.
            if (!file.Exists || file.Length <= 0 || file.Length > MaximumLauncherBytes)
            {
                throw new InvalidDataException("Файл обновления отсутствует или имеет недопустимый размер.");
            }

            // 64 hex characters is the SHA-256 length. The comparison ignores case because
            // ComputeSha256 returns uppercase.
            if (expectedHash.Length != 64 || !IsHex(expectedHash) ||
                !string.Equals(ComputeSha256(source), expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Контрольная сумма обновления не совпадает.");
            }
        }

        /// <summary>
        /// Polls every 100 ms and throws after 120 seconds. GetProcessById throws ArgumentException
        /// when no process has the id, and that case counts as already exited.
        /// </summary>
        private static void WaitForLauncher(int parentId)
        {
            try
            {
                using (Process parent = Process.GetProcessById(parentId))
                {
                    Stopwatch watch = Stopwatch.StartNew();
                    while (!parent.HasExited)
                    {
                        if (watch.ElapsedMilliseconds > 120000)
                        {
                            throw new TimeoutException("Лаунчер не завершился за отведённое время.");
                        }

                        Thread.Sleep(100);
                    }
                }
            }
            catch (ArgumentException)
            {
                // Родительский процесс уже завершился.
            }

            Thread.Sleep(300);
        }

        private static void ReplaceLauncher(string source, string expectedHash)
        {
            string appFolder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            string target = Path.Combine(appFolder, LauncherFileName);
            string next = target + ".updating";
            string backup = target + ".previous";

            // Removes a leftover ".updating" file from an earlier run.
            if (File.Exists(next))
            {
                File.Delete(next);
            }

            File.Copy(source, next, true);
            // Hashes the copy again to catch a change between validation and copy.
            if (!string.Equals(ComputeSha256(next), expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(next);
                throw new InvalidDataException("Файл был повреждён во время установки обновления.");
            }

            // Clears the old backup so File.Replace can save the current launcher as ".previous".
            if (File.Exists(backup))
            {
                File.Delete(backup);
            }

            // An existing launcher is swapped out and kept as the backup. On a first install a
            // plain move is used, and no backup exists.
            if (File.Exists(target))
            {
                File.Replace(next, target, backup, true);
            }
            else
            {
                File.Move(next, target);
            }

            if (!string.Equals(ComputeSha256(target), expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                // When the backup exists, it is restored over the target before the error is
                // raised.
                if (File.Exists(backup))
                {
                    File.Replace(backup, target, null, true);
                }
                throw new InvalidDataException("Проверка установленного обновления не пройдена.");
            }

            // A failure to delete the downloaded file is ignored because the install has already
            // passed verification.
            try
            {
                File.Delete(source);
            }
            catch
            {
            }

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = target;
            info.WorkingDirectory = appFolder;
            info.UseShellExecute = true;
            Process.Start(info);
        }

        /// <summary>
        /// BitConverter yields "AB-CD-…", so removing the dashes leaves 64 uppercase hex
        /// characters.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Only ASCII 0-9, a-f and A-F are accepted. An empty string returns true, which is why
        /// ValidateSource checks the length first.
        /// </summary>
        private static bool IsHex(string value)
        {
            foreach (char character in value)
            {
                bool digit = character >= '0' && character <= '9';
                bool lower = character >= 'a' && character <= 'f';
                bool upper = character >= 'A' && character <= 'F';
                if (!digit && !lower && !upper)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
