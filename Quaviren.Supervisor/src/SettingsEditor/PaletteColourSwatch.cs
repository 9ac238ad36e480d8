/*
 * A palette entry that holds one colour, an Avalonia brush built once to draw it, and a generated
 * PickCommand that passes the colour to the owner's callback.
 */
using System;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using Quaviren.AvaloniaEX.AppearanceEX;
using Quaviren.Foundation.Appearance;

namespace Quaviren.Supervisor.SettingsEditor;

internal sealed partial class PaletteColourSwatch
{
    private readonly Action<Colour> _pick;

    public PaletteColourSwatch(Colour colour, Action<Colour> pick)
    {
        _pick = pick;
        Colour = colour;
        Fill = new ImmutableSolidColorBrush(colour.ToAvaloniaColour());
    }

    public Colour Colour { get; }
    public IBrush Fill { get; }

    [RelayCommand] private void Pick() => _pick(Colour);
}
