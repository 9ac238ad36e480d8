using Quaviren.WindowsSubstrate.Abstractions.MachineBackgrounds;

namespace Quaviren.Supervisor.SettingsEditor;

/// <summary>
/// One entry of the background-mode dropdown: a machine background mode, its label, and whether Quaviren can
/// impose it. A mode that cannot be imposed is still listed, so that choosing it can explain why not.
/// </summary>
internal sealed class BackgroundModeChoice(BackgroundMode mode, string label, bool canBeImposed)
{
    public BackgroundMode Mode { get; } = mode;

    /// <summary>The text shown in the dropdown.</summary>
    public string Label { get; } = label;

    public bool CanBeImposed { get; } = canBeImposed;
}
