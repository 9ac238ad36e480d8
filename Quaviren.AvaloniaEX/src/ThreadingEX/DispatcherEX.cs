using Avalonia.Threading;

namespace Quaviren.AvaloniaEX.ThreadingEX;

/// <summary>
/// Helpers for <see cref="Dispatcher"/>.
/// </summary>
internal static class DispatcherEX
{
    /// <summary>
    /// Arrange for <paramref name="failure"/> to be rethrown on the dispatcher thread, on a later turn of
    /// the loop. This is not the same thing as rethrowing on the caller: by the time the posted action
    /// runs, there is no caller left to answer to. The point is only that the failure cannot go
    /// unnoticed, so it is raised somewhere loud.
    /// </summary>
    public static void RethrowLoudly(this Dispatcher @this, Exception failure, string whatFailed) =>
        @this.Post(() => throw new InvalidOperationException(whatFailed, failure));
}
