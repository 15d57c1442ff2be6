using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace MostWantedWindowsSetup {
    /// <summary>
    /// Installs the payload that lies beside the setup's exe: client.zip, the online client, and
    /// for the full-game setup game.zip, each checked against the SHA-256 in its .sha256 file.
    /// </summary>
    internal static class Setup {
        private static readonly string Payload = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>The launcher's plain settings file in the game folder, one key=value a line.</summary>
        internal const string Settings = "launcher.ini";
        internal const string Launcher = "Most Wanted - Online.exe";

        internal static bool FullGame { get { return File.Exists(Path.Combine(Payload, "game.zip")); } }

        internal static Stream Resource(string name) { return typeof(Setup).Assembly.GetManifestResourceStream(name); }

        /// <summary>
        /// Installs into directory and returns the game folder. Where the folder needs rights that
        /// this user lacks, the setup runs again as administrator, and this waits for it.
        /// </summary>
        internal static string InstallFromWindow(string directory, string language, Action<string, int> report) {
            try {
                return Install(directory, language, report);
            } catch (UnauthorizedAccessException) when (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) {
                report("Подтверди установку в окне Windows", 0);
                Process copy;
                try {
                    copy = Process.Start(new ProcessStartInfo(typeof(Setup).Assembly.Location, "\"" + directory + "\" " + language) { Verb = "runas", UseShellExecute = true });
                } catch (Win32Exception) {
                    throw new UnauthorizedAccessException();
                }
                report("Устанавливаем с правами администратора…", -1);
                using (copy) {
                    copy.WaitForExit();
                    if (copy.ExitCode != 0) throw new InvalidOperationException(ClientLanguage.Text(language == "en", "Установка с правами администратора не удалась.", "The installation with administrator rights failed."));
                }
                return directory;
            }
        }

        /// <summary>
        /// The install steps, reported as (Russian message, percent) with the messages and
        /// percents that SetupWindow.EnglishProgress translates.
        /// </summary>
        internal static string Install(string directory, string language, Action<string, int> report) {
            bool english = language == "en", update = File.Exists(Path.Combine(directory, "speed.exe"));
            if (!FullGame && !update) throw new DirectoryNotFoundException(ClientLanguage.Text(english, "В этой папке нет speed.exe. Выбери папку установленной игры.", "This folder has no speed.exe. Choose the installed game folder."));
            string[] archives = update ? new[] { "client.zip" } : new[] { "game.zip", "client.zip" };
            report("Проверяем целостность установщика", 0);
            foreach (string archive in archives) {
                if (!Intact(Path.Combine(Payload, archive))) throw new InvalidDataException(ClientLanguage.Text(english, "Установщик повреждён. Скачай его заново.", "The installer is damaged. Download it again."));
            }
            Directory.CreateDirectory(directory);
            var zips = archives.Select(archive => ZipFile.OpenRead(Path.Combine(Payload, archive))).ToList();
            try {
                long total = Math.Max(1, zips.Sum(zip => zip.Entries.Sum(entry => entry.Length))), done = 0;
                foreach (ZipArchiveEntry entry in zips.SelectMany(zip => zip.Entries)) {
                    report("Устанавливаем файлы игры", (int)(done * 95 / total));
                    string target = Path.Combine(directory, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // An entry without a name is a folder, which the line above has made.
                    if (entry.Name.Length > 0) entry.ExtractToFile(target, true);
                    done += entry.Length;
                }
            } finally {
                zips.ForEach(zip => zip.Dispose());
            }
            report("Устанавливаем файлы игры", 95);
            report("Настраиваем сетевой клиент", 96);
            File.WriteAllText(Path.Combine(directory, Settings), "language=" + language + Environment.NewLine);
            report("Всё готово, можно играть", 100);
            return directory;
        }

        private static bool Intact(string archive) {
            if (!File.Exists(archive) || !File.Exists(archive + ".sha256")) return false;
            // sha256sum writes the hash, then the file name.
            string expected = File.ReadAllText(archive + ".sha256").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            using (var sha = SHA256.Create())
            using (Stream input = File.OpenRead(archive)) {
                return string.Equals(BitConverter.ToString(sha.ComputeHash(input)).Replace("-", ""), expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Writes an internet shortcut to the launcher, which Windows shows as a shortcut with
        /// the launcher's icon. Windows reads the file in the system's code page.
        /// </summary>
        internal static void Shortcut(string game, string shortcut) {
            string folder = Path.GetFullPath(game), launcher = Path.Combine(folder, Launcher);
            File.WriteAllLines(shortcut, new[] { "[InternetShortcut]", "URL=" + new Uri(launcher).AbsoluteUri, "WorkingDirectory=" + folder, "IconFile=" + launcher, "IconIndex=0" }, Encoding.Default);
        }
    }
}
