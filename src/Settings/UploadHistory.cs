/*
 * Keeps a newest-first list of uploads, capped at 25, in memory and mirrors it to history.json in
 * the settings folder. Load starts from whatever the file holds. Add, Remove and Clear each
 * rewrite the whole file right after changing the list. Save errors are caught, so the list in
 * memory can differ from the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Shotbox.Settings;

/// <summary>Ein bereits hochgeladenes Bild, wie es im Verlauf gezeigt wird.</summary>
public sealed record HistoryEntry(
    string Id,
    string Filename,
    string Url,
    string DirectUrl,
    DateTime UploadedAt);

/// <summary>Die letzten Uploads, persistiert in %APPDATA%\shotbox\history.json.</summary>
public sealed class UploadHistory
{
    private const int MaxEntries = 25;

    /// <summary>
    /// Index 0 is the newest entry.
    /// </summary>
    private readonly List<HistoryEntry> _entries = new();

    public IReadOnlyList<HistoryEntry> Entries => _entries;

    private static string FilePath => Path.Combine(AppSettings.ConfigDirectory, "history.json");

    public static UploadHistory Load()
    {
        var history = new UploadHistory();
        try
        {
            if (File.Exists(FilePath))
            {
                var loaded = JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath, Encoding.UTF8));
                // Loaded entries are not trimmed to MaxEntries; the cap applies at the next Add.
                if (loaded != null) history._entries.AddRange(loaded);
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Verlauf konnte nicht gelesen werden: " + ex.Message);
        }
        return history;
    }

    public void Add(HistoryEntry entry)
    {
        _entries.Insert(0, entry);
        // Example: with 25 entries, inserting a 26th at index 0 gives Count 26, so RemoveRange(25,
        // 1) drops the oldest.
        if (_entries.Count > MaxEntries) _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
        Save();
    }

    public void Remove(string id)
    {
        // Removes every entry with that Id, duplicates included. An unknown id still triggers a
        // save.
        _entries.RemoveAll(entry => entry.Id == id);
        Save();
    }

    public void Clear()
    {
        _entries.Clear();
        Save();
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(AppSettings.ConfigDirectory);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Log.Warn("Verlauf konnte nicht gespeichert werden: " + ex.Message);
        }
    }
}
