using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using Shotbox.Capture;
using Shotbox.Net;
using Shotbox.Settings;
using Shotbox.UI;
using Forms = System.Windows.Forms;

namespace Shotbox;

/// <summary>
/// Der Start: ein Tray-Symbol mit Menü und globalen Tastenkürzeln, ohne Hauptfenster.
/// Jede Aufnahme läuft über denselben Upload-Weg in den Verlauf.
/// </summary>
public sealed class App : Application
{
    private const string Title = "shotbox";

    private readonly bool _minimized;
    private readonly UploadHistory _history = UploadHistory.Load();
    private readonly Forms.NotifyIcon _trayIcon;
    private readonly Forms.ToolStripMenuItem _recentMenu = new("Letzte Uploads");
    private readonly HotkeyManager _hotkeys = new();
    private AppSettings _settings = AppSettings.Load();
    private SettingsWindow? _settingsWindow;
    private (VideoRecorder Recorder, bool Gif)? _recording;

    private App(string[] args)
    {
        _minimized = args.Contains("--minimiert");
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        _trayIcon = new Forms.NotifyIcon { Icon = TrayIcons.Idle, Text = Title, ContextMenuStrip = CreateMenu(), Visible = true };
        _hotkeys.RegistrationFailed += gesture => ShowBalloon(
            $"Das Tastenkürzel {HotkeyManager.Describe(gesture)} ist belegt oder nicht lesbar.", Forms.ToolTipIcon.Warning);
        RegisterHotkeys();
    }

    [STAThread]
    public static void Main(string[] args) => new App(args).Run();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Autostart passes --minimiert, so a start with Windows shows only the tray icon.
        if (!_minimized) ShowSettings();
    }

    private Forms.ContextMenuStrip CreateMenu()
    {
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Bereich aufnehmen", null, (_, _) => CaptureRegion());
        menu.Items.Add("Ganzer Bildschirm", null, (_, _) => CaptureFullScreen());
        menu.Items.Add("Fenster aufnehmen", null, (_, _) => CaptureWindow());
        menu.Items.Add("Bereich als Video", null, (_, _) => ToggleRecording(gif: false));
        menu.Items.Add("Bereich als GIF", null, (_, _) => ToggleRecording(gif: true));
        menu.Items.Add("Zwischenablage hochladen", null, (_, _) => UploadClipboard());
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add(_recentMenu);
        menu.Items.Add("Einstellungen …", null, (_, _) => ShowSettings());
        menu.Items.Add("Programmordner öffnen", null, (_, _) => FfmpegMissingWindow.OpenProgramFolder());
        menu.Items.Add("Beenden", null, (_, _) => Quit());
        menu.Opening += (_, _) => FillRecentMenu();
        return menu;
    }

    private void RegisterHotkeys()
    {
        var keys = _settings.Hotkeys;
        _hotkeys.Register(keys.CaptureRegion, CaptureRegion);
        _hotkeys.Register(keys.CaptureFullScreen, CaptureFullScreen);
        _hotkeys.Register(keys.CaptureWindow, CaptureWindow);
        _hotkeys.Register(keys.RecordRegion, () => ToggleRecording(gif: false));
        _hotkeys.Register(keys.RecordGif, () => ToggleRecording(gif: true));
        _hotkeys.Register(keys.UploadClipboard, UploadClipboard);
    }

    private void CaptureRegion()
    {
        var (region, frozen) = RegionSelector.SelectRegion();
        using (frozen)
        {
            if (region is not { } selection || frozen is null) return;
            // The selection is in virtual screen coordinates, the frozen image starts at its origin.
            var origin = ScreenCapture.VirtualScreenBounds.Location;
            selection.Offset(-origin.X, -origin.Y);
            UploadImage(frozen.Clone(selection, frozen.PixelFormat));
        }
    }

    private void CaptureFullScreen() => UploadImage(ScreenCapture.CaptureRegion(ScreenCapture.VirtualScreenBounds));

    private void CaptureWindow()
    {
        if (ScreenCapture.ForegroundWindowBounds() is { } bounds)
        {
            UploadImage(ScreenCapture.CaptureRegion(bounds));
        }
        else
        {
            ShowBalloon("Es ist kein Fenster im Vordergrund.", Forms.ToolTipIcon.Warning);
        }
    }

    /// <summary>Startet eine Aufnahme oder beendet die laufende und lädt sie hoch.</summary>
    private async void ToggleRecording(bool gif)
    {
        if (_recording is not null)
        {
            await StopRecordingAsync();
            return;
        }

        var ffmpeg = VideoRecorder.FindFfmpeg(_settings.FfmpegPath);
        if (ffmpeg is null)
        {
            FfmpegMissingWindow.Show();
            return;
        }

        var (region, frozen) = RegionSelector.SelectRegion();
        frozen?.Dispose();
        if (region is not { } selection) return;

        try
        {
            _recording = (VideoRecorder.Start(ffmpeg, selection, _settings.VideoFrameRate), gif);
        }
        catch (Exception ex)
        {
            ShowBalloon(ex.Message, Forms.ToolTipIcon.Error);
            return;
        }
        _trayIcon.Icon = TrayIcons.Recording;
        _trayIcon.Text = TrayText;
    }

    private async Task StopRecordingAsync()
    {
        var (recorder, gif) = _recording!.Value;
        _recording = null;
        _trayIcon.Icon = TrayIcons.Idle;
        _trayIcon.Text = TrayText;

        string video;
        try
        {
            video = await recorder.StopAsync();
        }
        catch (Exception ex)
        {
            ShowBalloon("Aufnahme fehlgeschlagen: " + ex.Message, Forms.ToolTipIcon.Error);
            return;
        }

        try
        {
            // Disposed here as well, since a failed upload may not have reached the stream.
            await using var file = File.OpenRead(video);
            await UploadAsync(file, FileName("mp4"), gif);
        }
        finally
        {
            File.Delete(video);
        }
    }

    private string TrayText => _recording is null
        ? Title
        : $"{Title} – Aufnahme läuft. Beenden mit dem Aufnahme-Tastenkürzel oder im Menü";

    private async void UploadClipboard()
    {
        if (Forms.Clipboard.GetImage() is { } image)
        {
            UploadImage(image);
        }
        else if (Forms.Clipboard.ContainsFileDropList())
        {
            foreach (var path in Forms.Clipboard.GetFileDropList().Cast<string>().ToList())
            {
                FileStream file;
                try
                {
                    file = File.OpenRead(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    ShowBalloon(Path.GetFileName(path) + " kann nicht gelesen werden: " + ex.Message, Forms.ToolTipIcon.Error);
                    continue;
                }
                await UploadAsync(file, Path.GetFileName(path));
            }
        }
        else
        {
            ShowBalloon("In der Zwischenablage ist weder ein Bild noch eine Datei.", Forms.ToolTipIcon.Info);
        }
    }

    private void UploadImage(Image image)
    {
        var png = new MemoryStream();
        using (image)
        {
            image.Save(png, ImageFormat.Png);
        }
        // ProgressStreamContent reads from the current position.
        png.Position = 0;
        _ = UploadAsync(png, FileName("png"));
    }

    private static string FileName(string extension) => $"shotbox-{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.{extension}";

    /// <summary>Lädt hoch, kopiert den Link und trägt ihn in den Verlauf ein; Fehler werden gemeldet, nicht geworfen.</summary>
    private async Task UploadAsync(Stream content, string filename, bool convertToGif = false)
    {
        if (!_settings.IsConfigured)
        {
            content.Dispose();
            ShowBalloon("Bitte zuerst Serveradresse und API-Schlüssel eintragen.", Forms.ToolTipIcon.Warning);
            ShowSettings();
            return;
        }

        var progress = new Progress<double>(done => _trayIcon.Text = $"{Title} – Upload {done:P0}");
        try
        {
            var result = await new ShotboxClient(_settings).UploadAsync(content, filename, convertToGif, progress);
            var link = convertToGif ? result.GifUrl ?? result.Url : LinkOf(result.Url, result.DirectUrl);
            CopyLink(link);
            _history.Add(new HistoryEntry(result.Id, filename, result.Url, result.DirectUrl, DateTime.Now));
            if (_settings.ShowNotifications)
            {
                ShowBalloon("Link kopiert: " + link, Forms.ToolTipIcon.Info);
            }
        }
        catch (Exception ex)
        {
            Log.Error("Upload von " + filename + " fehlgeschlagen", ex);
            ShowBalloon("Upload fehlgeschlagen: " + ex.Message, Forms.ToolTipIcon.Error);
        }
        finally
        {
            _trayIcon.Text = TrayText;
        }
    }

    private string LinkOf(string url, string directUrl) => _settings.CopyDirectLink ? directUrl : url;

    private static void CopyLink(string link)
    {
        // Another process may hold the clipboard open; the upload counts anyway.
        try
        {
            Clipboard.SetText(link);
        }
        catch (Exception ex)
        {
            Log.Warn("Link konnte nicht kopiert werden: " + ex.Message);
        }
    }

    private void FillRecentMenu()
    {
        _recentMenu.DropDownItems.Clear();
        if (_history.Entries.Count == 0)
        {
            _recentMenu.DropDownItems.Add(new Forms.ToolStripMenuItem("Noch keine Uploads") { Enabled = false });
            return;
        }

        foreach (var entry in _history.Entries)
        {
            var item = new Forms.ToolStripMenuItem($"{entry.Filename} ({entry.UploadedAt:g})");
            item.DropDownItems.Add("Öffnen", null, (_, _) => Open(entry.Url));
            item.DropDownItems.Add("Link kopieren", null, (_, _) => CopyLink(LinkOf(entry.Url, entry.DirectUrl)));
            item.DropDownItems.Add("Löschen", null, (_, _) => Delete(entry));
            _recentMenu.DropDownItems.Add(item);
        }
        _recentMenu.DropDownItems.Add(new Forms.ToolStripSeparator());
        _recentMenu.DropDownItems.Add("Verlauf leeren", null, (_, _) => _history.Clear());
    }

    private static void Open(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn("Link konnte nicht geöffnet werden: " + ex.Message);
        }
    }

    private async void Delete(HistoryEntry entry)
    {
        try
        {
            await new ShotboxClient(_settings).DeleteAsync(entry.Id);
            _history.Remove(entry.Id);
        }
        catch (Exception ex)
        {
            // The entry stays, so deleting can be tried again.
            Log.Error("Löschen von " + entry.Filename + " fehlgeschlagen", ex);
            ShowBalloon("Löschen fehlgeschlagen: " + ex.Message, Forms.ToolTipIcon.Error);
        }
    }

    private void ShowSettings()
    {
        if (_settingsWindow is not null)
        {
            _settingsWindow.Activate();
            return;
        }

        _settingsWindow = new SettingsWindow(_settings);
        _settingsWindow.Saved += ApplySettings;
        _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        _settingsWindow.Show();
    }

    private void ApplySettings(AppSettings updated)
    {
        _settings = updated;
        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            Log.Error("Einstellungen konnten nicht gespeichert werden", ex);
            MessageBox.Show("Die Einstellungen konnten nicht gespeichert werden:\n" + ex.Message, Title,
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
        Autostart.Set(_settings.StartWithWindows);
        _hotkeys.UnregisterAll();
        RegisterHotkeys();
    }

    private void ShowBalloon(string text, Forms.ToolTipIcon icon) => _trayIcon.ShowBalloonTip(5000, Title, text, icon);

    private void Quit()
    {
        // Sends ffmpeg its q at once, so no recording outlives the program.
        _ = _recording?.Recorder.StopAsync();
        _hotkeys.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        Shutdown();
    }
}
