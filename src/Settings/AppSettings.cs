/*
 * Holds the user's settings as one object that is read from and written to settings.json in the
 * per-user application data folder. Load falls back to defaults when the file is missing,
 * unreadable or deserializes to null, and Save writes the whole object back after creating the
 * folder. The API key is stored only as ProtectedApiKey, which is Base64 text of DPAPI ciphertext
 * tied to the current Windows user. The ApiKey property is skipped by JSON and encrypts on set and
 * decrypts on get, so the plain key is never serialized.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shotbox.Settings;

/// <summary>
/// Persistierte Einstellungen in %APPDATA%\shotbox\settings.json.
/// Der API-Schlüssel liegt nur DPAPI-verschlüsselt auf der Festplatte.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Empty by default, which keeps IsConfigured false until a server URL is entered.
    /// </summary>
    public string ServerUrl { get; set; } = "";

    /// <summary>API-Schlüssel, per Windows DPAPI für den aktuellen Benutzer verschlüsselt.</summary>
    public string ProtectedApiKey { get; set; } = "";

    /// <summary>Sichtbarkeit für Uploads: PUBLIC, UNLISTED oder PRIVATE.</summary>
    public string Visibility { get; set; } = "UNLISTED";

    public bool CopyDirectLink { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
    public bool StartWithWindows { get; set; }

    /// <summary>Bildrate der Bildschirmvideos.</summary>
    public int VideoFrameRate { get; set; } = 30;

    /// <summary>Optionaler fester Pfad zu ffmpeg.exe; leer = automatisch suchen.</summary>
    public string FfmpegPath { get; set; } = "";

    public HotkeySettings Hotkeys { get; set; } = new();

    /// <summary>
    /// Each get runs a new DPAPI decryption and each set a new encryption, so repeated reads repeat
    /// that work.
    /// </summary>
    [JsonIgnore]
    public string ApiKey
    {
        get => Unprotect(ProtectedApiKey);
        set => ProtectedApiKey = Protect(value);
    }

    /// <summary>
    /// Checks only that ciphertext is stored, not that it decrypts. A key saved under another
    /// Windows user still counts as configured, while ApiKey returns empty.
    /// </summary>
    [JsonIgnore]
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ServerUrl)
                                && !string.IsNullOrWhiteSpace(ProtectedApiKey);

    /// <summary>
    /// Shared by Load and Save so both sides use the same serializer settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static string ConfigDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "shotbox");

    public static string ConfigPath => Path.Combine(ConfigDirectory, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath, Encoding.UTF8);
                // A JSON literal null deserializes to null, hence the fallback. Properties absent
                // from the file keep their initializer defaults.
                return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            Log.Warn("Einstellungen konnten nicht gelesen werden: " + ex.Message);
        }
        // Reached both when no file exists and after a read or parse error, so a corrupt file
        // yields defaults and the next Save overwrites it.
        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(ConfigDirectory);
        // Unlike Load, nothing is caught here, so I/O errors reach the caller.
        File.WriteAllText(ConfigPath, JsonSerializer.Serialize(this, JsonOptions), Encoding.UTF8);
    }

    private static string Protect(string value)
    {
        // Empty input maps to an empty string instead of ciphertext, so clearing the key also
        // makes IsConfigured false.
        if (string.IsNullOrEmpty(value)) return "";
        // No extra entropy is passed, so the Windows user account alone scopes decryption.
        var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    private static string Unprotect(string value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        try
        {
            // Invalid Base64 or ciphertext from another user throws here and turns into an empty
            // key below.
            var data = ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex)
        {
            Log.Warn("API-Schlüssel konnte nicht entschlüsselt werden: " + ex.Message);
            return "";
        }
    }
}

public sealed class HotkeySettings
{
    public string CaptureRegion { get; set; } = "Ctrl+Shift+D1";
    public string CaptureFullScreen { get; set; } = "Ctrl+Shift+D2";
    public string CaptureWindow { get; set; } = "Ctrl+Shift+D3";
    public string RecordRegion { get; set; } = "Ctrl+Shift+D4";
    public string RecordGif { get; set; } = "Ctrl+Shift+D5";
    public string UploadClipboard { get; set; } = "Ctrl+Shift+D6";
}
