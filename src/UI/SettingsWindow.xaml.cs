/*
 * Edits settings in a dialog. LoadValues fills the controls from the AppSettings passed in, and
 * Collect builds a new AppSettings from the controls, which is used both for the connection test
 * and for saving. OnSave checks the server URL and duplicate hotkeys, then raises Saved with the
 * new object and closes. The object passed in is only read here, and nothing in this window writes
 * settings to disk.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Shotbox.Capture;
using Shotbox.Net;
using Shotbox.Settings;

namespace Shotbox.UI;

public partial class SettingsWindow : Window
{
    private readonly AppSettings _settings;

    public SettingsWindow(AppSettings settings)
    {
        _settings = settings;
        InitializeComponent();
        LoadValues();
    }

    /// <summary>
    /// Raised only from OnSave after all checks pass. It carries a new object, not the one given to
    /// the constructor.
    /// </summary>
    public event Action<AppSettings>? Saved;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        DarkTitleBar.Apply(this);
    }

    private void LoadValues()
    {
        ServerUrlBox.Text = _settings.ServerUrl;
        // Decrypts the stored key into the password box; a key that cannot be decrypted shows as
        // empty.
        ApiKeyBox.Password = _settings.ApiKey;

        SelectByTag(VisibilityBox, _settings.Visibility);
        // The frame rate is matched as text, so a stored rate with no matching item tag falls back
        // to the first item.
        SelectByTag(FrameRateBox, _settings.VideoFrameRate.ToString());

        DirectLinkBox.IsChecked = _settings.CopyDirectLink;
        NotificationsBox.IsChecked = _settings.ShowNotifications;
        // Reads the registry, not the saved StartWithWindows flag.
        AutostartBox.IsChecked = Autostart.IsEnabled;

        FfmpegBox.Text = _settings.FfmpegPath;
        UpdateFfmpegStatus();

        RegionKey.Gesture = _settings.Hotkeys.CaptureRegion;
        FullScreenKey.Gesture = _settings.Hotkeys.CaptureFullScreen;
        WindowKey.Gesture = _settings.Hotkeys.CaptureWindow;
        RecordKey.Gesture = _settings.Hotkeys.RecordRegion;
        GifKey.Gesture = _settings.Hotkeys.RecordGif;
        ClipboardKey.Gesture = _settings.Hotkeys.UploadClipboard;
    }

    private void UpdateFfmpegStatus()
    {
        // Checks against the path box's current text, which at load time is the stored path.
        var found = VideoRecorder.FindFfmpeg(FfmpegBox.Text);
        FfmpegStatus.Text = found is null
            ? "ffmpeg wurde nicht gefunden — Videoaufnahme ist deaktiviert."
            : "Gefunden: " + found;
    }

    private static void SelectByTag(Selector box, string tag)
    {
        foreach (var item in box.Items.Cast<ComboBoxItem>())
        {
            // Tags are compared as strings, so an item whose tag is not a string never matches.
            if (item.Tag as string == tag)
            {
                box.SelectedItem = item;
                return;
            }
        }
        // Unmatched values select the first item, so a later Collect returns that item's tag
        // instead of the stored value.
        box.SelectedIndex = 0;
    }

    private static string SelectedTag(Selector box)
        => (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    /// <summary>
    /// The initializer runs ApiKey's setter, so the password is encrypted with DPAPI again on every
    /// call. A frame rate tag such as "60" parses to 60, and an unparsable tag becomes 30.
    /// </summary>
    private AppSettings Collect() => new()
    {
        ServerUrl = ServerUrlBox.Text.Trim(),
        Visibility = SelectedTag(VisibilityBox),
        CopyDirectLink = DirectLinkBox.IsChecked == true,
        ShowNotifications = NotificationsBox.IsChecked == true,
        StartWithWindows = AutostartBox.IsChecked == true,
        VideoFrameRate = int.TryParse(SelectedTag(FrameRateBox), out var fps) ? fps : 30,
        FfmpegPath = FfmpegBox.Text.Trim(),
        Hotkeys = new HotkeySettings
        {
            CaptureRegion = RegionKey.Gesture,
            CaptureFullScreen = FullScreenKey.Gesture,
            CaptureWindow = WindowKey.Gesture,
            RecordRegion = RecordKey.Gesture,
            RecordGif = GifKey.Gesture,
            UploadClipboard = ClipboardKey.Gesture
        },
        ApiKey = ApiKeyBox.Password
    };

    private async void OnTestConnection(object sender, RoutedEventArgs e)
    {
        // Disabled during the request so repeated clicks cannot start parallel tests. The finally
        // block re-enables it on success and on failure.
        TestButton.IsEnabled = false;
        TestResult.Text = "Wird geprüft …";
        try
        {
            // Uses the unsaved form values, so a URL and key can be tried before saving.
            var account = await new ShotboxClient(Collect()).GetAccountAsync();
            TestResult.Text = $"Verbunden als {account.Username} mit {account.SiteName}.";
        }
        catch (Exception ex)
        {
            TestResult.Text = ex.Message;
            Log.Warn("Verbindungstest fehlgeschlagen: " + ex.Message);
        }
        finally
        {
            TestButton.IsEnabled = true;
        }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var updated = Collect();
        if (string.IsNullOrWhiteSpace(updated.ServerUrl))
        {
            MessageBox.Show(this, "Bitte die Serveradresse eintragen.", "shotbox",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Example: "example.com" fails TryCreate as an absolute URI, and an ftp URL passes
        // TryCreate but fails the scheme check.
        if (!Uri.TryCreate(updated.ServerUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            MessageBox.Show(this, "Die Serveradresse muss mit http:// oder https:// beginnen.", "shotbox",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Empty gestures are dropped first, so several unassigned actions do not count as
        // duplicates.
        var gestures = new[]
        {
            updated.Hotkeys.CaptureRegion, updated.Hotkeys.CaptureFullScreen, updated.Hotkeys.CaptureWindow,
            updated.Hotkeys.RecordRegion, updated.Hotkeys.RecordGif, updated.Hotkeys.UploadClipboard
        }.Where(gesture => !string.IsNullOrWhiteSpace(gesture)).ToList();

        // Example: "Ctrl+Shift+D1" and "ctrl+shift+d1" give two entries but one distinct value, so
        // saving is refused.
        if (gestures.Count != gestures.Distinct(StringComparer.OrdinalIgnoreCase).Count())
        {
            MessageBox.Show(this, "Zwei Aktionen haben dasselbe Tastenkürzel.", "shotbox",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Saved?.Invoke(updated);
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e) => Close();

    private void OnOpenLog(object sender, RoutedEventArgs e)
    {
        try
        {
            // Opens the log file with its associated program. If that fails, the path is shown
            // instead so the user can find the file.
            Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Das Protokoll liegt unter:\n" + Log.FilePath + "\n\n" + ex.Message, "shotbox");
        }
    }
}
