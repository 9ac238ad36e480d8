using Avalonia;
using Avalonia.Controls;

namespace Quaviren.Supervisor.SettingsEditor;

/// <summary>
/// One animation's duration and easing speeds, edited as text under a header; its data context is the
/// <see cref="AnimationStyleViewModel"/> of that animation.
/// </summary>
public partial class AnimationStyleEditor : UserControl
{
    public static readonly StyledProperty<string?> HeaderProperty =
        AvaloniaProperty.Register<AnimationStyleEditor, string?>(nameof(Header));

    public AnimationStyleEditor() => InitializeComponent();

    /// <summary>Names the animation, e.g. "Left / right".</summary>
    public string? Header
    {
        get => GetValue(HeaderProperty);
        set => SetValue(HeaderProperty, value);
    }
}
