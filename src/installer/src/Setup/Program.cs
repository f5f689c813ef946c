/*
 * A Windows Forms setup window lets the user pick an install folder, downloads one executable into
 * it, adds desktop and Start menu shortcuts, and then launches the program. The install click
 * handler drives the whole flow in order: it locks the inputs, stops a running copy from the same
 * path, downloads the bytes, writes them with retries, creates both shortcuts through the
 * WScript.Shell COM object, starts the program and closes. Any exception in that sequence is shown
 * in the status label, and the inputs are re-enabled so the user can try again.
 */
using System.Diagnostics;
using System.Net.Http;

namespace DoomyVoiceSetup;

internal static class Program
{
    /// <summary>
    /// Windows Forms dialogs and the COM shell object need a single-threaded apartment on the UI
    /// thread.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new SetupForm());
    }
}

public class SetupForm : Form
{
    /// <summary>
    /// Read once per process from an environment variable, with a built-in fallback address when
    /// the variable is unset.
    /// </summary>
    private static readonly string DownloadUrl = Environment.GetEnvironmentVariable("DOOMYVOICE_DOWNLOAD_URL") ?? "https://downloads.example/DoomyVoice.exe";

    private readonly TextBox _installPathBox;
    private readonly Button _browseButton;
    private readonly Button _installButton;
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;

    public SetupForm()
    {
        Text = "Installation de Doomy Voice";
        Width = 560;
        Height = 340;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;

        var logoLabel = new Label
        {
            Text = "Doomy Voice",
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            AutoSize = true,
            Left = 24,
            Top = 20
        };
        var taglineLabel = new Label
        {
            Text = "Chat vocal et texte, gestion des serveurs de jeu.",
            AutoSize = true,
            Left = 24,
            Top = 55
        };

        var folderLabel = new Label
        {
            Text = "Emplacement d'installation :",
            AutoSize = true,
            Left = 24,
            Top = 95
        };

        // The default location is a per-user folder under local application data.
        var defaultPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DoomyVoice");

        _installPathBox = new TextBox
        {
            Text = defaultPath,
            Left = 24,
            Top = 118,
            Width = 400
        };
        // Puts the caret at the start with nothing selected, so the full default path is not
        // highlighted.
        _installPathBox.Select(0, 0);

        _browseButton = new Button
        {
            Text = "Parcourir...",
            Left = 432,
            Top = 116,
            Width = 96,
            Height = 26
        };
        _browseButton.Click += OnBrowseClick;

        _statusLabel = new Label
        {
            Text = "Prêt à installer.",
            AutoSize = false,
            Left = 24,
            Top = 158,
            Width = 504,
            Height = 60
        };

        // A marquee with speed 0 does not animate, so the bar stays still until the install
        // handler sets the speed to 30.
        _progressBar = new ProgressBar
        {
            Left = 24,
            Top = 222,
            Width = 504,
            Height = 20,
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 0,
            Visible = false
        };

        _installButton = new Button
        {
            Text = "Installer",
            Left = 24,
            Top = 255,
            Width = 120,
            Height = 32
        };
        _installButton.Click += OnInstallClick;

        Controls.Add(logoLabel);
        Controls.Add(taglineLabel);
        Controls.Add(folderLabel);
        Controls.Add(_installPathBox);
        Controls.Add(_browseButton);
        Controls.Add(_statusLabel);
        Controls.Add(_progressBar);
        Controls.Add(_installButton);
    }

    private void OnBrowseClick(object? sender, EventArgs e)
    {
        // If the typed folder does not exist yet, the dialog opens at local application data
        // instead.
        using var dialog = new FolderBrowserDialog
        {
            Description = "Choisis le dossier où installer Doomy Voice",
            SelectedPath = Directory.Exists(_installPathBox.Text)
                ? _installPathBox.Text
                : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _installPathBox.Text = dialog.SelectedPath;
        }
    }

    private async void OnInstallClick(object? sender, EventArgs e)
    {
        // Because this async void handler returns at each await, disabling the inputs stops a
        // second click from starting an overlapping install.
        _installButton.Enabled = false;
        _browseButton.Enabled = false;
        _installPathBox.Enabled = false;
        _progressBar.Visible = true;
        _progressBar.MarqueeAnimationSpeed = 30;

        try
        {
            // A path of only whitespace trims to empty and throws, which the catch below turns
            // into a status message.
            var installDir = _installPathBox.Text.Trim();
            if (installDir.Length == 0)
                throw new InvalidOperationException("Choisis un emplacement d'installation.");

            Directory.CreateDirectory(installDir);
            var exePath = Path.Combine(installDir, "DoomyVoice.exe");

            // A running executable is locked on disk, so any copy started from this exact path
            // must be stopped before it is overwritten.
            StopRunningInstance(exePath);

            _statusLabel.Text = "Téléchargement...";
            using (var http = new HttpClient())
            {
                // The whole file is held in memory, and a failed request throws into the catch
                // below.
                var bytes = await http.GetByteArrayAsync(DownloadUrl);
                await WriteExeWithRetryAsync(exePath, bytes);
            }

            _statusLabel.Text = "Création des raccourcis...";

            var desktopShortcut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Doomy Voice.lnk");
            var startMenuShortcut = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                "Programs",
                "Doomy Voice.lnk");

            CreateShortcut(desktopShortcut, exePath);
            CreateShortcut(startMenuShortcut, exePath);

            _statusLabel.Text = "Installation terminée !";
            _progressBar.MarqueeAnimationSpeed = 0;
            // Switching to Continuous makes Value 100 show a full bar instead of the marquee.
            _progressBar.Style = ProgressBarStyle.Continuous;
            _progressBar.Value = 100;

            Process.Start(new ProcessStartInfo
            {
                FileName = exePath,
                UseShellExecute = true,
                WorkingDirectory = installDir
            });

            // A short pause keeps the completion message visible before the window closes.
            await Task.Delay(1200);
            Close();
        }
        catch (Exception ex)
        {
            // Restores the controls that were locked at the start, so the user can fix the path
            // and retry.
            _progressBar.Visible = false;
            _statusLabel.Text = $"Erreur : {ex.Message}";
            _installButton.Enabled = true;
            _browseButton.Enabled = true;
            _installPathBox.Enabled = true;
        }
    }

    private static void StopRunningInstance(string exePath)
    {
        foreach (var process in Process.GetProcessesByName("DoomyVoice"))
        {
            try
            {
                // Only processes whose main module path matches the target, ignoring case, are
                // killed. If reading the module throws, for example on access denied, the empty
                // catch skips that process.
                if (!string.Equals(process.MainModule?.FileName, exePath, StringComparison.OrdinalIgnoreCase))
                    continue;
                process.Kill();
                // Waits at most five seconds for the process to end, then moves on either way.
                process.WaitForExit(5000);
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    private static async Task WriteExeWithRetryAsync(string exePath, byte[] bytes)
    {
        // Up to five writes, 500 ms apart. The filter lets the fifth IOException reach the caller,
        // and other exceptions pass through at once. For example, if the file stays locked through
        // every attempt, about two seconds of waiting pass before the error reaches the install
        // handler.
        const int maxAttempts = 5;
        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                File.WriteAllBytes(exePath, bytes);
                return;
            }
            catch (IOException) when (attempt < maxAttempts)
            {
                await Task.Delay(500);
            }
        }
    }

    private static void CreateShortcut(string shortcutPath, string targetPath)
    {
        // Makes sure the parent folder, such as the Start menu Programs folder, exists before the
        // shortcut is saved there.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);

        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("WScript.Shell unavailable.");
        // Calls on the shell object are late-bound, so a wrong member name fails only at run time.
        dynamic shell = Activator.CreateInstance(shellType)!;

        try
        {
            dynamic link = shell.CreateShortcut(shortcutPath);
            link.TargetPath = targetPath;
            link.WorkingDirectory = Path.GetDirectoryName(targetPath);
            // The shortcut takes its icon from the installed executable itself.
            link.IconLocation = targetPath;
            link.Save();
        }
        finally
        {
            // Releases the shell COM object even when creating or saving the shortcut throws.
            System.Runtime.InteropServices.Marshal.ReleaseComObject(shell);
        }
    }
}
