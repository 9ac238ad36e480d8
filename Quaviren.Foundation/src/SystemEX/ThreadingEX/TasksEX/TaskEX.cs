/*
 * Runs a function on the thread pool and blocks the caller until it has the result, rethrowing any
 * failure unwrapped rather than as AggregateException.
 */
using System;
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Quaviren.Foundation.SystemEX.ThreadingEX.TasksEX;

[PublicAPI]
public static class TaskEX
{
    public static T RunSync<T>(Func<T> func)
    {
        return Task.Run(func).GetAwaiter().GetResult();
    }

    public static T RunSync<T>(Func<Task<T>> func)
    {
        return Task.Run(func).GetAwaiter().GetResult();
    }
}
