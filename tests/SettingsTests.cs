/*
 * Checks that settings and upload history survive a save and a fresh Load from the shared config
 * folder; each test overwrites or clears that shared state first, because all of them use it.
 */
using Shotbox.Settings;

namespace Shotbox.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsRoundTripWithTheKeyOnlyEncrypted()
    {
        var settings = new AppSettings { ServerUrl = "http://localhost:5080", ApiKey = "geheimer-schluessel", Visibility = "PRIVATE" };
        // An empty hotkey must come back empty, not as its default.
        settings.Hotkeys.RecordGif = "";

        settings.Save();
        var loaded = AppSettings.Load();

        Assert.Equal(("http://localhost:5080", "geheimer-schluessel", "PRIVATE", ""),
            (loaded.ServerUrl, loaded.ApiKey, loaded.Visibility, loaded.Hotkeys.RecordGif));
        // The key round-trips, yet its plain text must not appear in the saved file.
        Assert.DoesNotContain("geheimer-schluessel", File.ReadAllText(AppSettings.ConfigPath));
    }

    [Fact]
    public void CorruptSettingsGiveDefaults()
    {
        Directory.CreateDirectory(AppSettings.ConfigDirectory);
        File.WriteAllText(AppSettings.ConfigPath, "{ kaputt");

        var loaded = AppSettings.Load();

        Assert.False(loaded.IsConfigured);
        Assert.Equal("Ctrl+Shift+D1", loaded.Hotkeys.CaptureRegion);
    }

    [Fact]
    public void HistoryKeepsTheNewest25AcrossRestarts()
    {
        var history = UploadHistory.Load();
        history.Clear();
        for (var i = 1; i <= 26; i++)
        {
            history.Add(new HistoryEntry("id" + i, $"bild{i}.png", "u" + i, "d" + i, DateTime.Now));
        }
        history.Remove("id26");

        var reloaded = UploadHistory.Load();

        // Of the 26 entries added, the cap drops id1, and removing id26 leaves 24, newest first,
        // from id25 down to id2.
        Assert.Equal(24, reloaded.Entries.Count);
        Assert.Equal(("id25", "id2"), (reloaded.Entries[0].Id, reloaded.Entries[^1].Id));
        reloaded.Clear();
        Assert.Empty(UploadHistory.Load().Entries);
    }
}
