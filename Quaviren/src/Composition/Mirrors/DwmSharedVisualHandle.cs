namespace Quaviren.Composition.Mirrors;

/// <summary>
/// The thumbnail handle the DWM hands back with a shared visual. Its owner unregisters it (with
/// <c>DwmUnregisterThumbnail</c>) before releasing the visual that shows it.
/// </summary>
internal readonly record struct DwmSharedVisualHandle(nint Value);
