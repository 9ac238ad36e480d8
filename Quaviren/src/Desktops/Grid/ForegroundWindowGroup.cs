using Quaviren.Core.Windows.Registry.Managed;

namespace Quaviren.Desktops.Grid;

/// <summary>
/// The foreground window's owner group: its root owner and every window it owns, which move between
/// desktops together.
/// </summary>
public sealed record ForegroundWindowGroup(ManagedWindow RootOwner, IReadOnlyList<ManagedWindow> Windows);
