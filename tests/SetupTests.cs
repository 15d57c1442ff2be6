/*
 * Exercises the setup end to end through its window, its progress-reporting call and its
 * executable, checking status texts, the saved language, the launcher and the desktop shortcut.
 * Each test first lays payload archives beside the test binaries with Payload and makes a fresh
 * temp folder with Folder. It then drives a SetupWindow on one shared STA thread through OnWindow,
 * reading the window's private controls by reflection through Field. Install fills in the folder
 * and language, clicks Install and pumps messages until the window's busy flag clears. The payload
 * files and XDG_DESKTOP_DIR are process-wide, so each test sets them again before use.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using MostWantedWindowsSetup;
using Xunit;

public class SetupTests {
    /// <summary>
    /// Payload archives are copied into this output directory, and the setup executable is looked
    /// up here too.
    /// </summary>
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    // Lays the stand-ins from stubs/ beside the setup as its payload: client.zip alone for the
    // client-only setup, game.zip too for the full-game setup.
    private static void Payload(bool fullGame) {
        // Each file is deleted first so that a leftover from an earlier test, such as game.zip or
        // a damaged client.zip, never carries over; File.Delete does not throw when the file is
        // absent.
        foreach (string file in new[] { "client.zip", "client.zip.sha256", "game.zip", "game.zip.sha256" }) {
            File.Delete(Path.Combine(Bin, file));
            // With fullGame false only names starting with "client" are copied, so game.zip and
            // its checksum stay absent.
            if (fullGame || file.StartsWith("client")) File.Copy(Path.Combine(Bin, "stubs", file), Path.Combine(Bin, file));
        }
    }

    private static string Folder(bool withGame) {
        string folder = Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // A folder counts as holding an installed game when it has speed.exe; the refusal test
        // shows that a folder without it is rejected.
        if (withGame) File.WriteAllText(Path.Combine(folder, "speed.exe"), "installed game");
        return folder;
    }

    private static string SavedLanguage(string game) {
        string settings = Path.Combine(game, Setup.Settings);
        // Returns null when no settings file exists, which the window-less test expects after a
        // failed install; otherwise it returns the trimmed text, such as "language=en".
        return File.Exists(settings) ? File.ReadAllText(settings).Trim() : null;
    }

    private static T Field<T>(SetupWindow window, string name) {
        // If a private field is renamed, GetField returns null and this line throws
        // NullReferenceException.
        return (T)typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window);
    }

    // Every window opens on one STA thread, as in the program: Mono's forms stay bound to the
    // thread that opened the first window.
    private static readonly BlockingCollection<Action> WindowThread = StartWindowThread();

    /// <summary>
    /// The loop never ends because the collection is never completed, so IsBackground lets the test
    /// process exit while the thread waits for work.
    /// </summary>
    private static BlockingCollection<Action> StartWindowThread() {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() => {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (Action action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>
    /// Blocks the test thread until the body has run on the window thread, then raises any failure,
    /// assertion failures included, on the caller so xUnit reports it.
    /// </summary>
    private static void OnWindow(string folder, Action<SetupWindow> body) {
        Exception failure = null;
        using (var done = new ManualResetEventSlim()) {
            WindowThread.Add(() => {
                try {
                    // The window is disposed when the body returns, even if the body has already
                    // closed it by clicking Done.
                    using (var window = new SetupWindow(folder)) {
                        window.Show();
                        body(window);
                    }
                } catch (Exception problem) {
                    failure = problem;
                } finally {
                    done.Set();
                }
            });
            done.Wait();
        }
        // ExceptionDispatchInfo keeps the stack trace from the window thread instead of starting a
        // new one here.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    // Clicks Install, in the given language, and pumps messages until the install has ended.
    private static void Install(SetupWindow window, string folder, bool english) {
        Field<TextBox>(window, "folder").Text = folder;
        // Index 1 selects English and 0 Russian.
        Field<ComboBox>(window, "language").SelectedIndex = english ? 1 : 0;
        Field<Button>(window, "install").PerformClick();
        var stopwatch = Stopwatch.StartNew();
        // DoEvents lets the window handle its queued progress and completion updates while the
        // test polls. With 10 ms sleeps, the 60-second limit allows roughly 6000 passes before the
        // test fails with the current status text.
        while (Field<bool>(window, "busy")) {
            Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(60), "the install did not end: " + Status(window));
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    private static string Status(SetupWindow window) { return Field<Label>(window, "status").Text; }

    /// <summary>
    /// Walks the control tree depth first, yielding every Text and every non-null AccessibleName,
    /// so no translated string is missed.
    /// </summary>
    private static IEnumerable<string> Texts(Control control) {
        yield return control.Text;
        if (control.AccessibleName != null) yield return control.AccessibleName;
        foreach (Control child in control.Controls) foreach (string text in Texts(child)) yield return text;
    }

    [Fact]
    public void LanguageSwitchesEveryText() {
        Payload(fullGame: true);
        OnWindow(Folder(false), window => {
            var russian = Texts(window).ToList();
            Assert.Contains("Установка игры", russian);
            Field<ComboBox>(window, "language").SelectedIndex = 1;
            var english = Texts(window).ToList();
            foreach (string text in new[] { "Install game", "A fresh installation needs at least 4 GB of free space.", "Browse", "Install" }) Assert.Contains(text, english);
            // Only the bilingual label and list name keep Russian words.
            Assert.All(english, text => Assert.True(!text.Any(c => c >= 'А' && c <= 'я') || text.Contains(" / "), text));
            Field<ComboBox>(window, "language").SelectedIndex = 0;
            // Switching back must restore exactly the original texts, in the same order.
            Assert.Equal(russian, Texts(window).ToList());
            // Painting the whole window into a bitmap must finish without throwing.
            window.DrawToBitmap(new System.Drawing.Bitmap(window.Width, window.Height), window.ClientRectangle);
        });
    }

    [Fact]
    public void InstallsClientIntoGameFolderAndWritesShortcut() {
        Payload(fullGame: false);
        string game = Folder(true), desktop = Folder(false);
        // The shortcut goes to this temp desktop, where a .url file must hold the launcher's file
        // URI.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desktop);
        OnWindow(game, window => {
            Install(window, game, english: true);
            Assert.Equal("Installation complete. Open the Most Wanted - Online desktop shortcut.", Status(window));
            Assert.Equal("100%", Field<Label>(window, "progressLabel").Text);
            Assert.True(File.Exists(Path.Combine(game, Setup.Launcher)));
            Assert.Equal("language=en", SavedLanguage(game));
            Assert.Contains("URL=" + new Uri(Path.Combine(game, Setup.Launcher)).AbsoluteUri, File.ReadAllLines(Path.Combine(desktop, "Most Wanted - Online.url")));
            Assert.Equal("Done", Field<Button>(window, "install").Text);
            // While the button reads Done, clicking it closes the window.
            Field<Button>(window, "install").PerformClick();
            Assert.True(window.IsDisposed);
        });
    }

    [Fact]
    public void FolderWithoutGameIsRefusedAndRetrySucceeds() {
        Payload(fullGame: false);
        string empty = Folder(false), game = Folder(true);
        // This desktop folder does not exist, so the shortcut cannot be written even though the
        // install itself succeeds.
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(empty, "no desktop"));
        OnWindow(empty, window => {
            Install(window, empty, english: false);
            Assert.Equal("В этой папке нет speed.exe. Выбери папку установленной игры.", Status(window));
            Assert.Equal("Повторить", Field<Button>(window, "install").Text);
            Assert.True(Field<TextBox>(window, "folder").Enabled);
            // The same window is reused after the refusal, and the re-enabled folder box accepts
            // the real game folder.
            Install(window, game, english: false);
            // No desktop folder: the game is installed, and the window says so without a shortcut.
            Assert.Equal("Игра установлена. Ярлык создать не удалось. Открой Most Wanted - Online.exe в папке игры.", Status(window));
            Assert.Equal("language=ru", SavedLanguage(game));
        });
    }

    [Fact]
    public void DamagedArchiveIsRefused() {
        Payload(fullGame: false);
        // Appending one character makes client.zip no longer match its .sha256, so the install is
        // refused and no launcher appears.
        File.AppendAllText(Path.Combine(Bin, "client.zip"), "!");
        string game = Folder(true);
        OnWindow(game, window => {
            Install(window, game, english: true);
            Assert.Equal("The installer is damaged. Download it again.", Status(window));
            Assert.False(File.Exists(Path.Combine(game, Setup.Launcher)));
        });
        File.Delete(Path.Combine(Bin, "client.zip"));
        // With client.zip gone, calling Setup.Install directly must throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Setup.Install(game, "en", delegate { }));
    }

    [Fact]
    public void FullGameInstallsFreshThenUpdatesClientOnly() {
        Payload(fullGame: true);
        // "new folder" does not exist yet, so the full-game install has to create it and unpack
        // game.zip into it.
        string game = Path.Combine(Folder(false), "new folder");
        OnWindow(game, window => Install(window, game, english: false));
        foreach (string file in new[] { "speed.exe", "data/game.dat", Setup.Launcher }) Assert.True(File.Exists(Path.Combine(game, file)), file);
        // On the second run speed.exe exists, so only the client is installed: the patched
        // speed.exe surviving shows that game.zip was not unpacked again, and the returning
        // launcher shows that the client was.
        File.WriteAllText(Path.Combine(game, "speed.exe"), "patched game");
        File.Delete(Path.Combine(game, Setup.Launcher));
        OnWindow(game, window => Install(window, game, english: true));
        Assert.Equal("patched game", File.ReadAllText(Path.Combine(game, "speed.exe")));
        Assert.True(File.Exists(Path.Combine(game, Setup.Launcher)));
        Assert.Equal("language=en", SavedLanguage(game));
    }

    [Fact]
    public void ProgressGrowsThroughTheReportsThatTheWindowTranslates() {
        Payload(fullGame: true);
        var reports = new List<KeyValuePair<string, int>>();
        // Called on the test thread with no window, recording each message and percent in the
        // order they arrive.
        Setup.InstallFromWindow(Path.Combine(Folder(false), "game"), "ru", (message, percent) => reports.Add(new KeyValuePair<string, int>(message, percent)));
        Assert.Equal("Проверяем целостность установщика", reports.First().Key);
        var percents = reports.Select(report => report.Value).ToList();
        // The list equals its sorted copy only when the percents never decrease.
        Assert.Equal(percents.OrderBy(percent => percent), percents);
        Assert.Equal(new[] { 95, 96, 100 }, percents.Skip(percents.Count - 3));
        // For example, the sequence 0,30,60,95,96,100 passes: it has two values between 0 and 95
        // and ends with 95, 96, 100.
        Assert.True(percents.Count(percent => percent > 0 && percent < 95) >= 2, string.Join(",", percents));
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void ExeWithFolderAndLanguageInstallsWithoutWindow(bool withGame, int exitCode) {
        Payload(fullGame: false);
        string game = Folder(withGame), exe = Path.Combine(Bin, "MostWantedWindowsSetup.exe");
        // Under the Mono runtime the exe runs through the mono command with its path as the first
        // argument; the quoted game folder and "en" follow in both cases.
        bool mono = Type.GetType("Mono.Runtime") != null;
        var start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + "\"" + game + "\" en") { UseShellExecute = false };
        using (var copy = Process.Start(start)) {
            // The process must exit within 60000 ms, with code 0 when the game is present and 1
            // when it is not; the settings file is written only on success.
            Assert.True(copy.WaitForExit(60000));
            Assert.Equal(exitCode, copy.ExitCode);
        }
        Assert.Equal(withGame ? "language=en" : null, SavedLanguage(game));
    }
}
