/*
 * Three outcomes are listed: unchanged, moved or resized.
 */
namespace Quaviren.Composition.Mirrors.Windows;

internal enum WindowMirrorRenderOutcome
{
    Unchanged,
    Moved,
    Resized,
}
