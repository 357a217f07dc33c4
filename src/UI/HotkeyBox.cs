/*
 * A read-only text box that records the key combination pressed while it has focus. The
 * combination is stored as a gesture string in the two-way Gesture property, for example
 * "Ctrl+Shift+D1". Every change of Gesture sets the visible text to HotkeyManager.Describe of the
 * new string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Shotbox.Capture;

namespace Shotbox.UI;

/// Ein Textfeld, das die gedrückte Tastenkombination aufnimmt statt zu tippen.
public sealed class HotkeyBox : TextBox
{
    /// <summary>
    /// Binds two-way by default, so a binding in markup writes captured gestures back without
    /// naming a Mode.
    /// </summary>
    public static readonly DependencyProperty GestureProperty =
        DependencyProperty.Register(nameof(Gesture), typeof(string), typeof(HotkeyBox),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnGestureChanged));

    static HotkeyBox()
    {
        // Points the default style key at TextBox, so the control takes the TextBox theme style.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(HotkeyBox),
            new FrameworkPropertyMetadata(typeof(TextBox)));
    }

    public HotkeyBox()
    {
        IsReadOnly = true;
        IsReadOnlyCaretVisible = false;
        Cursor = Cursors.Hand;
        ToolTip = "Anklicken und die gewünschte Tastenkombination drücken";
    }

    public string Gesture
    {
        get => (string)GetValue(GestureProperty);
        set => SetValue(GestureProperty, value);
    }

    private static void OnGestureChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is HotkeyBox box) box.Text = HotkeyManager.Describe((string)e.NewValue);
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Every key press is consumed, so none reaches the text box's normal handling.
        e.Handled = true;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        // Reine Modifikatoren nicht auswerten.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift
            or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin)
        {
            return;
        }

        if (key == Key.Escape)
        {
            // Text is also cleared directly, because OnGestureChanged does not fire when Gesture
            // was already empty.
            Gesture = "";
            Text = "";
            return;
        }

        var modifiers = Keyboard.Modifiers;
        // A key pressed alone is rejected with a hint in Text, and Gesture keeps its previous
        // value.
        if (modifiers == ModifierKeys.None)
        {
            Text = "Bitte mit Strg, Alt oder Umschalt";
            return;
        }

        var parts = new System.Collections.Generic.List<string>();
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        // Key names come from the Key enum, so the parts are always ordered Ctrl, Shift, Alt, Win,
        // then the key. Example: Ctrl+Shift+1 becomes "Ctrl+Shift+D1".
        parts.Add(key.ToString());

        Gesture = string.Join('+', parts);
    }
}
