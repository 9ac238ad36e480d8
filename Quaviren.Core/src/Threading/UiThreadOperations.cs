using System;

namespace Quaviren.Core.Threading
{
    /// <summary>
    /// Extension operations on <see cref="IUiThread"/>.
    /// </summary>
    public static class UiThreadOperations
    {
        /// <summary>
        /// Runs the action synchronously when already on the UI thread; otherwise posts it
        /// and returns. See <see cref="IUiThread.Post"/> for dropping conditions.
        /// </summary>
        public static void Run(this IUiThread @this, Action work)
        {
            if (@this.IsCurrent)
            {
                work();
                return;
            }
            @this.Post(work);
        }

        /// <summary>
        /// Rethrows a cross-thread failure on the UI thread as a loud fault, with
        /// <paramref name="whatFailed"/> as the message and the failure as the inner exception.
        /// </summary>
        public static void RethrowLoudly(this IUiThread @this, Exception failure, string whatFailed)
        {
            @this.Post(() =>
                throw new InvalidOperationException(whatFailed, failure));
        }
    }
}
