using System.Windows.Forms;

namespace Shotbox.Capture;

/// <summary>
/// Globale Tastenkürzel über Win32 <c>RegisterHotKey</c>. Gemeldet wird über ein
/// unsichtbares Nachrichtenfenster — die Nachrichten landen in der
/// Nachrichtenschleife des UI-Threads, ein eigener Thread ist nicht nötig.
/// </summary>
public sealed class HotkeyManager : NativeWindow, IDisposable
{
    // Fenster mit Parent HWND_MESSAGE: existiert nur als Nachrichtensenke,
    // ist nie sichtbar und taucht in keiner Taskleiste auf.
    private const int HWND_MESSAGE = -3;

    private readonly Dictionary<int, Action> _actions = new();
    private int _nextId = 1;

    public HotkeyManager()
    {
        // Parent HWND_MESSAGE makes this a message-only window; it must be created on the UI
        // thread so WM_HOTKEY arrives in its loop.
        CreateHandle(new CreateParams { Parent = (IntPtr)HWND_MESSAGE });
    }

    /// <summary>Tastenkürzel wie <c>ctrl+shift+D5</c> eintragen. Liefert false, wenn die Kombination im System belegt oder nicht lesbar ist.</summary>
    public bool Register(string gesture, Action action)
    {
        // Empty gesture means "no hotkey" and is not reported through RegistrationFailed.
        if (string.IsNullOrWhiteSpace(gesture)) return false;
        if (!TryParse(gesture, out var modifiers, out var key))
        {
            Log.Warn("Tastenkürzel nicht lesbar: " + gesture);
            RegistrationFailed?.Invoke(gesture);
            return false;
        }

        // The id is consumed even when registration fails, so ids are never reused.
        var id = _nextId++;
        // MOD_NOREPEAT stops a held key from firing the action over and over.
        if (!NativeMethods.RegisterHotKey(Handle, id, modifiers | NativeMethods.MOD_NOREPEAT, (uint)key))
        {
            Log.Warn("Tastenkürzel " + gesture + " ist belegt");
            RegistrationFailed?.Invoke(gesture);
            return false;
        }

        _actions[id] = action;
        Log.Info("Tastenkürzel registriert: " + gesture);
        return true;
    }

    public void UnregisterAll()
    {
        // Ids that failed to register are not in _actions, so only real registrations are
        // released.
        foreach (var id in _actions.Keys)
        {
            NativeMethods.UnregisterHotKey(Handle, id);
        }
        _actions.Clear();
    }

    protected override void WndProc(ref Message message)
    {
        if (message.Msg == NativeMethods.WM_HOTKEY && _actions.TryGetValue(message.WParam.ToInt32(), out var action))
        {
            try
            {
                Log.Info($"Tastenkürzel ausgelöst (#{message.WParam.ToInt32()})");
                // Exceptions are caught here because letting them leave WndProc would end up in
                // the message loop.
                action();
            }
            catch (Exception exception)
            {
                Log.Error("Aktion zum Tastenkürzel fehlgeschlagen", exception);
            }
            // A handled hotkey is not passed on to the default procedure.
            return;
        }
        base.WndProc(ref message);
    }

    /// <summary>Zerlegt z.B. <c>ctrl+shift+D5</c> in Modifier und virtuelle Taste.</summary>
    public static bool TryParse(string gesture, out uint modifiers, out Keys key)
    {
        modifiers = 0;
        key = Keys.None;

        var parts = gesture.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return false;

        // All parts except the last must be modifiers; an unknown word makes the whole gesture
        // invalid.
        foreach (var part in parts[..^1])
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": modifiers |= NativeMethods.MOD_CONTROL; break;
                case "shift": modifiers |= NativeMethods.MOD_SHIFT; break;
                case "alt": modifiers |= NativeMethods.MOD_ALT; break;
                case "win": modifiers |= NativeMethods.MOD_WIN; break;
                default: return false;
            }
        }

        // The last part must be a Keys name; "5" alone parses as a number, so digit keys are
        // written D0 to D9.
        return Enum.TryParse(parts[^1], ignoreCase: true, out key) && key != Keys.None;
    }

    /// <summary>Schreibweise für die Anzeige: <c>ctrl+shift+D1</c> → <c>Strg + Umschalt + 1</c>.</summary>
    public static string Describe(string gesture)
    {
        // Display only; an unreadable gesture is shown as it stands and not checked.
        var parts = gesture.Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.ToLowerInvariant() switch
            {
                "ctrl" or "control" => "Strg",
                "shift" => "Umschalt",
                "alt" => "Alt",
                "win" => "Windows",
                _ when part.StartsWith('D') && part.Length == 2 => part[1..],
                _ => part,
            });
        return string.Join(" + ", parts);
    }

    public event Action<string>? RegistrationFailed;

    public void Dispose()
    {
        UnregisterAll();
        DestroyHandle();
    }
}
