/*
 * Drives the setup window through three paths: its initial state and browsing, installing with a
 * blank folder, and installing by download. The static constructor reserves a free loopback port
 * and publishes it as the download address before any form exists. The download test serves a few
 * bytes at that address with an HttpListener. Each test shows a form, finds controls by type and
 * caption, clicks buttons, then pumps the message loop until the outcome shows.
 */
using System.Net;
using System.Net.Sockets;
using DoomyVoiceSetup;
using Xunit;

namespace Setup.Tests;

public class SetupFormTests
{
    private static readonly string ServerPrefix;

    /// <summary>
    /// Port 0 lets the OS pick a free port. The probe is stopped at once so the HttpListener in the
    /// download test can bind that same port later.
    /// </summary>
    static SetupFormTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        ServerPrefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        // Set here so the address is in place before any SetupForm is created.
        Environment.SetEnvironmentVariable("DOOMYVOICE_DOWNLOAD_URL", ServerPrefix + "DoomyVoice.exe");
    }

    [Fact]
    public void StartsReadyAndBrowsePutsTheChosenFolderInTheBox()
    {
        using var form = ShowForm();
        var box = Find<TextBox>(form);
        Assert.Equal("Installation de Doomy Voice", form.Text);
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DoomyVoice"), box.Text);
        Assert.Equal("Prêt à installer.", StatusOf(form));

        var folder = NewTempFolder();
        Directory.CreateDirectory(folder);
        box.Text = folder;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        // Browse opens a modal dialog, so this tick runs inside that dialog's message loop.
        // Clearing the box first proves that the final text comes from the dialog's choice, not
        // from the value set above.
        timer.Tick += (_, _) =>
        {
            // The dialog is taken to be the first other open form that has an accept button.
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.AcceptButton != null);
            if (dialog == null)
                return;
            timer.Stop();
            box.Text = "";
            dialog.AcceptButton!.PerformClick();
        };
        timer.Start();

        Find<Button>(form, "Parcourir...").PerformClick();

        Assert.Equal(folder, box.Text);
    }

    [Fact]
    public void InstallWithBlankFolderShowsErrorAndGivesControlsBack()
    {
        using var form = ShowForm();
        // Whitespace only, so the check must trim and not just test for empty.
        Find<TextBox>(form).Text = "   ";

        Find<Button>(form, "Installer").PerformClick();
        PumpUntil(() => StatusOf(form).StartsWith("Erreur"));

        Assert.Equal("Erreur : Choisis un emplacement d'installation.", StatusOf(form));
        Assert.True(Find<Button>(form, "Installer").Enabled);
        Assert.True(Find<Button>(form, "Parcourir...").Enabled);
        Assert.True(Find<TextBox>(form).Enabled);
    }

    [Fact]
    public void InstallDownloadsTheClientIntoTheNewFolder()
    {
        var served = new byte[] { 0x4D, 0x5A, 0x90, 0x00, 0x03 };
        var listener = new HttpListener();
        listener.Prefixes.Add(ServerPrefix);
        listener.Start();
        // Answers exactly one request, then the background task ends.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.OutputStream.Write(served, 0, served.Length);
            context.Response.Close();
        }, TestContext.Current.CancellationToken);
        using var form = ShowForm();
        var folder = NewTempFolder();
        Find<TextBox>(form).Text = folder;

        Find<Button>(form, "Installer").PerformClick();
        // The form may close itself after a successful install, so a disposed form also counts as
        // done.
        PumpUntil(() => form.IsDisposed || Find<Button>(form, "Installer").Enabled);
        listener.Close();

        Assert.Equal(served, File.ReadAllBytes(Path.Combine(folder, "DoomyVoice.exe")));
    }

    private static SetupForm ShowForm()
    {
        var form = new SetupForm();
        form.Show();
        // Lets the form process its show and layout messages before its controls are inspected.
        Application.DoEvents();
        return form;
    }

    private static T Find<T>(Form form, string? text = null) where T : Control =>
        form.Controls.OfType<T>().First(c => text == null || c.Text == text);

    /// <summary>
    /// The status line is the one label with AutoSize off. Single throws unless exactly one such
    /// label exists.
    /// </summary>
    private static string StatusOf(Form form) =>
        form.Controls.OfType<Label>().Single(l => !l.AutoSize).Text;

    private static string NewTempFolder() => Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    private static void PumpUntil(Func<bool> done)
    {
        // On timeout the loop just returns, and the assertions that follow decide the result.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (!done() && DateTime.UtcNow < deadline)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }
}
