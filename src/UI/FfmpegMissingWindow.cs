/*
 * Shows a yes/no message explaining how to get ffmpeg for screen videos, and on yes copies the
 * install command to the clipboard. A second helper opens the application's base directory through
 * the shell.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace Shotbox.UI;

public static class FfmpegMissingWindow
{
    public static void Show()
    {
        var result = MessageBox.Show(
            "Für Bildschirmvideos wird ffmpeg gebraucht, es ist auf diesem Rechner aber nicht zu finden.\n\n" +
            "Am einfachsten über die Eingabeaufforderung:\n\n" +
            "    winget install Gyan.FFmpeg\n\n" +
            "Danach einmal ab- und wieder anmelden, damit Windows den neuen Suchpfad kennt.\n" +
            "Alternativ ffmpeg.exe neben shotbox.exe legen oder den Pfad in den Einstellungen eintragen.\n\n" +
            "Soll der Befehl in die Zwischenablage kopiert werden?",
            "ffmpeg fehlt", MessageBoxButton.YesNo, MessageBoxImage.Information);

        if (result == MessageBoxResult.Yes)
        {
            try
            {
                // Clipboard access can fail while another process holds the clipboard, so the
                // error is caught and the dialog still ends normally.
                Clipboard.SetText("winget install Gyan.FFmpeg");
            }
            catch (Exception ex)
            {
                Log.Warn("Befehl konnte nicht kopiert werden: " + ex.Message);
            }
        }
    }

    public static void OpenProgramFolder()
    {
        try
        {
            // UseShellExecute lets the shell open a folder path, which cannot be started as a
            // process directly.
            Process.Start(new ProcessStartInfo(AppContext.BaseDirectory) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warn("Ordner konnte nicht geöffnet werden: " + ex.Message);
        }
    }
}
