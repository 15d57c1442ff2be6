/*
 * Builds the installer's window: a fixed-width painted art column on the left and, on the right, a
 * form for the folder and language, a status line, a progress bar and the install button. Choosing
 * a language rewrites every visible text through T. Clicking install reads the inputs on the UI
 * thread and runs Setup.InstallFromWindow on a thread-pool task. That task reports progress
 * through a callback that BeginInvoke sends back to the UI thread. The busy and installed flags
 * decide whether the window may close, whether late progress updates are ignored, and whether the
 * button retries or closes.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using MostWantedWindowsSetup;

internal sealed class SetupWindow : Form {
    /// <summary>
    /// Shared palette; the nested RockportArt panel also paints with Background and Orange.
    /// </summary>
    private static readonly Color Background = Color.FromArgb(19, 20, 24);
    private static readonly Color Surface = Color.FromArgb(39, 40, 46);
    private static readonly Color Caption = Color.FromArgb(246, 242, 233);
    private static readonly Color Muted = Color.FromArgb(172, 173, 181);
    private static readonly Color Orange = Color.FromArgb(255, 157, 63);
    private readonly TextBox folder = new TextBox();
    private readonly ComboBox language = new ComboBox();
    private readonly Label status = new Label(), progressLabel = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button browse, install;
    /// <summary>
    /// busy is true only while an install runs and blocks closing; installed stays true after
    /// success, so the install button then closes the form.
    /// </summary>
    private bool busy, installed;

    internal SetupWindow(string directory) {
        Text = "Установка Most Wanted - Online";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(916, 598);
        // Set after ClientSize, so the minimum is the window's full starting size and it can never
        // shrink below it.
        MinimumSize = Size;
        MaximizeBox = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Background;
        ForeColor = Caption;
        Font = new Font("Segoe UI", 10);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        // The art column keeps a fixed 326 px and the second column takes all remaining width.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 326));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(new RockportArt { Dock = DockStyle.Fill, Margin = Padding.Empty }, 0, 0);
        var right = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        layout.Controls.Add(right, 1, 0);
        Controls.Add(layout);

        var title = LabelAt("Установка игры", 34, 33, 512, 49, 25, FontStyle.Bold, Caption);
        // Setup.FullGame picks between wording for a full game install and a client-only install
        // here and in several texts below.
        var subtitle = LabelAt(Setup.FullGame ? "Most Wanted 2005 и сетевой клиент" : "Сетевой клиент для Most Wanted 2005 v1.3", 36, 90, 510, 26, 11, FontStyle.Regular, Muted);
        var folderLabel = LabelAt("Папка установки", 36, 147, 510, 23, 11, FontStyle.Bold, Caption);
        right.Controls.Add(title);
        right.Controls.Add(subtitle);
        right.Controls.Add(folderLabel);
        folder.SetBounds(36, 178, 379, 33);
        folder.Font = new Font("Segoe UI", 12);
        folder.BackColor = Surface;
        folder.ForeColor = Caption;
        folder.BorderStyle = BorderStyle.FixedSingle;
        folder.Text = directory;
        folder.AccessibleName = "Папка установки";
        right.Controls.Add(folder);
        browse = ButtonAt("Выбрать", 426, 176, 113, 34, Surface, Caption);
        browse.Click += Browse;
        right.Controls.Add(browse);
        var folderHint = LabelAt(Setup.FullGame ? "Для новой установки выбери пустую папку. Для обновления выбери папку с speed.exe." : "Выбери папку установленной игры, где находится speed.exe.", 36, 216, 503, 39, 9.5F, FontStyle.Regular, Muted);
        right.Controls.Add(folderHint);
        right.Controls.Add(LabelAt("Язык интерфейса / Interface language", 36, 263, 503, 24, 10, FontStyle.Bold, Caption));
        language.AccessibleName = "Язык интерфейса игры и лаунчера / Game and launcher interface language";
        language.SetBounds(36, 290, 503, 31);
        language.DropDownStyle = ComboBoxStyle.DropDownList;
        language.BackColor = Surface;
        language.ForeColor = Caption;
        language.Items.AddRange(new object[] { "Русский", "English" });
        // Selecting index 0 happens before SelectedIndexChanged is subscribed, so the handler does
        // not run at startup and the Russian texts set above stay as written.
        language.SelectedIndex = 0;
        right.Controls.Add(language);
        var languageHint = LabelAt("Выбранный язык используется в игре и лаунчере. Язык озвучки зависит от файлов игры.", 36, 332, 503, 42, 9.5F, FontStyle.Regular, Muted);
        right.Controls.Add(languageHint);
        var space = LabelAt(Setup.FullGame ? "Для новой установки нужно не менее 4 ГБ на диске." : "racing-portal.example", 36, 375, 504, 27, 10, FontStyle.Bold, Orange);
        right.Controls.Add(space);
        status.SetBounds(36, 424, 434, 45);
        status.ForeColor = Muted;
        status.Font = new Font("Segoe UI", 9.5F);
        status.AccessibleName = "Состояние установки";
        right.Controls.Add(status);
        progressLabel.SetBounds(470, 420, 69, 28);
        progressLabel.TextAlign = ContentAlignment.MiddleRight;
        progressLabel.ForeColor = Orange;
        progressLabel.Font = new Font("Segoe UI", 12, FontStyle.Bold);
        progressLabel.Visible = false;
        right.Controls.Add(progressLabel);
        progress.SetBounds(36, 472, 503, 14);
        progress.AccessibleName = "Ход установки";
        progress.Visible = false;
        right.Controls.Add(progress);
        install = ButtonAt("Установить", 36, 508, 244, 50, Orange, Background);
        install.Click += InstallClicked;
        right.Controls.Add(install);
        AcceptButton = install;
        // Cancels every close request while an install is running, including the title-bar close
        // button.
        FormClosing += (sender, e) => { if (busy) e.Cancel = true; };
        language.SelectedIndexChanged += delegate {
            Text = T("Установка Most Wanted - Online", "Install Most Wanted - Online");
            title.Text = T("Установка игры", "Install game");
            subtitle.Text = Setup.FullGame ? T("Most Wanted 2005 и сетевой клиент", "Most Wanted 2005 and its online client") : T("Сетевой клиент для Most Wanted 2005 v1.3", "Online client for Most Wanted 2005 v1.3");
            // The chained assignment keeps the label text and the text box's accessible name the
            // same.
            folderLabel.Text = folder.AccessibleName = T("Папка установки", "Installation folder");
            folderHint.Text = Setup.FullGame ? T("Для новой установки выбери пустую папку. Для обновления выбери папку с speed.exe.", "Choose an empty folder for a fresh install. To update an existing game, choose the folder containing speed.exe.") : T("Выбери папку установленной игры, где находится speed.exe.", "Choose the installed game folder containing speed.exe.");
            languageHint.Text = T("Выбранный язык используется в игре и лаунчере. Язык озвучки зависит от файлов игры.", "For the game interface and launcher. Audio depends on the game files.");
            // Outside a full install this label keeps its untranslated text, because only the
            // full-install line has a translation.
            if (Setup.FullGame) space.Text = T("Для новой установки нужно не менее 4 ГБ на диске.", "A fresh installation needs at least 4 GB of free space.");
            status.AccessibleName = T("Состояние установки", "Installation status");
            progress.AccessibleName = T("Ход установки", "Installation progress");
            browse.Text = T("Выбрать", "Browse");
            install.Text = T("Установить", "Install");
        };
    }
    /// <summary>
    /// Index 1 ("English") is the only choice that selects the English string; any other index
    /// gives Russian.
    /// </summary>
    private string T(string russian, string english) { return ClientLanguage.Text(language.SelectedIndex == 1, russian, english); }

    private sealed class RockportArt : Panel {
        private readonly Bitmap art;
        internal RockportArt() {
            DoubleBuffered = true;
            // The image is copied into a new Bitmap so that both the resource stream and the
            // decoded image can be disposed, which GDI+ would not allow while an image still read
            // from its stream.
            using (Stream input = Setup.Resource("rockport.jpg"))
            using (Image loaded = Image.FromStream(input)) art = new Bitmap(loaded);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // Cover scaling uses the larger ratio so the image fills both width and height. For
            // example, a 326×598 panel and a 1000×1000 image give scale 0.598 and a 598 px width.
            // The x offset of (326−598)×0.6 = −163.2 crops 60% of the overflow on the left and 40%
            // on the right.
            float scale = Math.Max((float)Width / art.Width, (float)Height / art.Height);
            var area = new RectangleF((Width - art.Width * scale) * 0.60F, 0, art.Width * scale, art.Height * scale);
            g.DrawImage(art, area);
            // At a 90° angle the gradient runs top to bottom, from nearly clear (alpha 16) to
            // almost opaque (alpha 241). This darkens the lower part, where the wordmark is drawn.
            using (var overlay = new LinearGradientBrush(ClientRectangle, Color.FromArgb(16, Background), Color.FromArgb(241, Background), 90)) g.FillRectangle(overlay, ClientRectangle);
            using (var brush = new SolidBrush(Orange))
            using (var wordmark = new Font("Segoe UI", 25, FontStyle.Bold)) {
                // A 4 px orange strip runs along the left edge. The two wordmark lines sit at
                // fixed offsets from the bottom, so they follow the panel's height.
                g.FillRectangle(brush, 0, 0, 4, Height);
                g.DrawString("MOST WANTED", wordmark, Brushes.White, 20, Height - 120);
                g.DrawString("ONLINE", wordmark, brush, 20, Height - 78);
            }
        }
        /// <summary>
        /// Frees the copied bitmap, which the panel owns, only when disposing through managed code.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) art.Dispose(); base.Dispose(disposing); }
    }

    /// <summary>
    /// Creates an absolutely positioned label with its own Segoe UI font in the given size and
    /// style.
    /// </summary>
    private static Label LabelAt(string text, int x, int y, int w, int h, float size, FontStyle style, Color color) {
        var label = new Label { Text = text, ForeColor = color, Font = new Font("Segoe UI", size, style) };
        label.SetBounds(x, y, w, h);
        return label;
    }
    /// <summary>
    /// Creates a flat, borderless button with a bold font and a hand cursor, in the given colors
    /// and bounds.
    /// </summary>
    private static Button ButtonAt(string text, int x, int y, int w, int h, Color background, Color foreground) {
        var button = new Button { Text = text, BackColor = background, ForeColor = foreground, FlatStyle = FlatStyle.Flat, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        button.SetBounds(x, y, w, h);
        return button;
    }
    private void Browse(object sender, EventArgs e) {
        // The new-folder button is offered only for a full install; a client-only install must
        // point at an existing game folder.
        using (var dialog = new FolderBrowserDialog { Description = T("Папка для Most Wanted 2005", "Most Wanted 2005 game folder"), ShowNewFolderButton = Setup.FullGame }) {
            // Starts the dialog at the typed folder only if it exists.
            if (Directory.Exists(folder.Text)) dialog.SelectedPath = folder.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
        }
    }

    private async void InstallClicked(object sender, EventArgs e) {
        // After a successful install the same button reads "Done" and closes the window.
        if (installed) { Close(); return; }
        busy = true;
        folder.Enabled = browse.Enabled = language.Enabled = false;
        install.Visible = false;
        AcceptButton = null;
        status.ForeColor = Caption;
        status.Text = T("Подготавливаем установку…", "Preparing installation…");
        progress.Visible = true;
        progress.Style = ProgressBarStyle.Continuous;
        progress.Value = 0;
        progressLabel.Text = "0%";
        progressLabel.Visible = true;
        // The folder and language are read here on the UI thread, because the worker delegate
        // below must not touch controls.
        string directory = folder.Text;
        string selectedLanguage = language.SelectedIndex == 1 ? "en" : "ru";
        Func<string> work = delegate { return Setup.InstallFromWindow(directory, selectedLanguage, delegate(string message, int percent) {
            BeginInvoke((Action)delegate {
                // Progress messages are queued with BeginInvoke and can arrive after the task has
                // finished; this check drops them so they cannot overwrite the final state.
                if (!busy || installed) return;
                status.Text = selectedLanguage == "en" ? EnglishProgress(message, percent) : message;
                // A negative percent means no measurable progress, so the bar switches to marquee
                // and the percentage label is hidden.
                if (percent < 0) {
                    progress.Style = ProgressBarStyle.Marquee;
                    progressLabel.Visible = false;
                } else {
                    progress.Style = ProgressBarStyle.Continuous;
                    // Progress only moves forward and stops at 99 until the task completes. For
                    // example, reports of 40 then 30 keep 40, and a report of 100 shows 99.
                    progress.Value = Math.Max(progress.Value, Math.Min(99, percent));
                    progressLabel.Text = progress.Value + "%";
                    progressLabel.Visible = true;
                }
            });
        }); };
        try {
            // The await resumes on the UI thread with the path that InstallFromWindow returns,
            // which is then passed to the shortcut step.
            string game = await System.Threading.Tasks.Task.Run(work);
            installed = true;
            install.Text = T("Готово", "Done");
            status.ForeColor = Caption;
            try {
                // DoNotVerify returns the desktop path even if that folder does not exist; any
                // failure then falls into the catch below.
                string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolderOption.DoNotVerify), "Most Wanted - Online.url");
                Setup.Shortcut(game, shortcut);
                status.Text = T("Установка завершена. Открой «Most Wanted - Online» с рабочего стола.", "Installation complete. Open the Most Wanted - Online desktop shortcut.");
            } catch (Exception) {
                status.Text = T("Игра установлена. Ярлык создать не удалось. Открой Most Wanted - Online.exe в папке игры.", "The game is installed. Open Most Wanted - Online.exe in the game folder.");
            }
            progress.Style = ProgressBarStyle.Continuous;
            progress.Value = progress.Maximum;
            progressLabel.Text = progress.Maximum + "%";
            progressLabel.Visible = true;
            // Repaints the bar at once, so it shows full before the finally block changes more
            // controls.
            progress.Refresh();
        } catch (UnauthorizedAccessException) {
            status.ForeColor = Orange;
            status.Text = T("Windows закрыла доступ к папке. Запусти установщик от имени администратора или выбери доступную папку игры.", "Windows blocked access to this folder. Run setup as administrator or choose a writable game folder.");
        } catch (Exception problem) {
            status.ForeColor = Orange;
            status.Text = problem.Message;
        } finally {
            // Runs on every path. After success the inputs stay disabled and the bar stays
            // visible; after failure the bar is hidden and the button becomes a retry.
            busy = false;
            folder.Enabled = browse.Enabled = language.Enabled = !installed;
            if (!installed) {
                progress.Visible = false;
                progressLabel.Visible = false;
                install.Text = T("Повторить", "Retry");
            }
            install.Visible = true;
            AcceptButton = install;
        }
    }


    /// <summary>
    /// Translates the installer's known Russian progress messages and percentages into English. The
    /// order of checks matters: the permission prompt is recognised by its text before a negative
    /// percent is read as "administrator install". For example, ("other", −1) gives the
    /// administrator line, ("other", 96) gives "Configuring…", and ("other", 50) falls to the
    /// default.
    /// </summary>
    private static string EnglishProgress(string message, int percent) {
        if (message == "Подтверди установку в окне Windows") return "Approve installation in the Windows prompt.";
        if (percent < 0) return "Installing with administrator permissions…";
        if (message == "Проверяем целостность установщика") return "Verifying the installer…";
        switch (percent) {
            case 96: return "Configuring the online client…";
            case 100: return "Ready to play.";
            default: return "Installing game files…";
        }
    }
}
