using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Quaviren.Settings;

namespace Quaviren.Supervisor.SettingsEditor;

/// <summary>
/// A box that takes a shortcut by being pressed rather than typed: with the box focused, pressing a key together
/// with Ctrl, Win, Alt and/or Shift makes that the <see cref="Chord"/>; Backspace or Delete on its own unbinds it.
/// A key pressed without a modifier is not a shortcut and is left alone, so Tab, Enter and Escape keep their
/// usual meaning in the dialog. The settings window suspends the worker's hotkey interception while a box of
/// this kind has focus, so a chord that is already a hotkey still reaches it.
/// </summary>
public sealed class ChordCaptureBox : TextBox
{
    public static readonly StyledProperty<KeyChord> ChordProperty =
        AvaloniaProperty.Register<ChordCaptureBox, KeyChord>(nameof(Chord), defaultBindingMode: BindingMode.TwoWay);

    public ChordCaptureBox()
    {
        IsReadOnly = true;
        ShowChord();
    }

    /// <summary>The captured shortcut; an unbound chord when none is set.</summary>
    public KeyChord Chord
    {
        get => GetValue(ChordProperty);
        set => SetValue(ChordProperty, value);
    }

    /// <summary>Looks like any other text box.</summary>
    protected override Type StyleKeyOverride => typeof(TextBox);

    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);
        if (change.Property == ChordProperty)
        {
            ShowChord();
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (ChordPressed(e) is { } chord)
        {
            Chord = chord;
            e.Handled = true;
            return;
        }
        // Pressing the modifiers alone, before the key, is the start of a chord: it must not move the caret or
        // select text in the box.
        if (IsModifierKey(e.Key))
        {
            e.Handled = true;
            return;
        }
        base.OnKeyDown(e);
    }

    /// <summary>The chord a key press makes, or null when it makes none (a modifier on its own, or a key
    /// without modifiers other than the unbinding keys).</summary>
    private static KeyChord? ChordPressed(KeyEventArgs e)
    {
        if (IsModifierKey(e.Key))
        {
            return null;
        }
        var modifiers = e.KeyModifiers;
        var ctrl = modifiers.HasFlag(KeyModifiers.Control);
        var win = modifiers.HasFlag(KeyModifiers.Meta);
        var alt = modifiers.HasFlag(KeyModifiers.Alt);
        var shift = modifiers.HasFlag(KeyModifiers.Shift);
        if (!ctrl && !win && !alt && !shift)
        {
            return e.Key is Key.Back or Key.Delete ? default(KeyChord) : null;
        }
        return new KeyChord(ctrl, win, alt, shift, e.Key);
    }

    private static bool IsModifierKey(Key key) =>
        key is Key.LeftCtrl or Key.RightCtrl or Key.LWin or Key.RWin or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift;

    private void ShowChord() => Text = Chord.ToString();
}
