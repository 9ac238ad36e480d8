using System;
using System.Collections.Concurrent;
using System.Threading;
using JetBrains.Annotations;

namespace Quaviren.Foundation.Infrastructure;

/// <summary>
/// Type-erased window onto an AmbientInstance so the process can enroll every one program-agnostically
/// (AllInProcess below)—see AmbientInstance&lt;TInstance&gt; for what a door does.
/// </summary>
public abstract class AmbientInstance
{
    internal abstract void ForgetProcessInstall();

    /// <summary>
    /// Instances are never removed, so every door created stays reachable for
    /// ForgetAllProcessInstalls.
    /// </summary>
    private static readonly ConcurrentBag<AmbientInstance> AllInProcess = [];

    /// <summary>Clears the process-wide instance of every door created in this process.</summary>
    public static void ForgetAllProcessInstalls()
    {
        foreach (var ambient in AllInProcess)
        {
            ambient.ForgetProcessInstall();
        }
    }

    /// <summary>
    /// Every constructed door enrolls itself; private protected keeps subclasses within this
    /// assembly.
    /// </summary>
    private protected AmbientInstance() => AllInProcess.Add(this);
}

/// <summary>
/// A reconciled door for ambiently threaded per-process state: exactly one composition root installs the
/// process-wide instance at bootstrap, and a Specification stands in for the composition root by installing its
/// own instance for its async context. The
/// process-wide instance is the fallback and the current-test-context instance takes precedence — reads prefer
/// the latter — and reaching the door with neither installed is loud, since it names exactly which installation
/// step was missed.
/// </summary>
public class AmbientInstance<TInstance> : AmbientInstance
    where TInstance : class
{
    /// <summary>
    /// AsyncLocal values flow to child tasks and continuations, so a test's instance follows its
    /// async work but not threads started outside it.
    /// </summary>
    private readonly AsyncLocal<TInstance?> _currentTestContextInstance = new();
    private readonly string _doorName;

    private TInstance? _processInstance;

    public AmbientInstance(string doorName) => _doorName = doorName;

    /// <summary>
    /// The active context's instance: the current Specification's own when one is installed, else the process's.
    /// </summary>
    public TInstance Current
    {
        get
        {
            var current = _currentTestContextInstance.Value;
            // The test-context instance wins; the process instance is used only when none is
            // installed for this context.
            current ??= _processInstance;
            if (current is null)
            {
                throw new InvalidOperationException(
                    $"No {_doorName} is installed for this context. The composition root installs the process instance at bootstrap; " +
                    "a specification installs its own for its async context. Reaching this door before either has happened — or from " +
                    "a thread that did not inherit the specification's context — is a wiring bug.");
            }

            return current;
        }
    }

    /// <summary>A host's composition root installs the process-wide instance at bootstrap.</summary>
    public IDisposable InstallForProcess(TInstance instance)
    {
        // A second install throws rather than replacing, until the returned installation is
        // disposed or ForgetProcessInstall runs.
        if (_processInstance is not null)
        {
            throw new InvalidOperationException(
                $"A process-wide {_doorName} is already installed. Exactly one composition root may install it, once.");
        }

        // Plain field without synchronization: install at bootstrap before other threads read
        // Current.
        _processInstance = instance;

        // Disposing clears the field unconditionally, whichever instance it holds by then.
        return new Installation(() => _processInstance = null);
    }

    /// <summary>
    /// A Specification provides its own for its async test context — the context flows to the tasks, provider
    /// callbacks, and dispatcher-posted continuations its scope causes — until disposed, restoring the
    /// process-wide fallback.
    /// </summary>
    public IDisposable InstallForCurrentTestContext(TInstance instance)
    {
        // Checks only this flow's value; a parent context's installation is inherited here and
        // also triggers the throw.
        if (_currentTestContextInstance.Value is not null)
        {
            throw new InvalidOperationException(
                $"This async context already has a {_doorName} installed. A previous specification failed to uninstall — its " +
                "dispose never ran, or it leaked its context.");
        }

        _currentTestContextInstance.Value = instance;

        // Setting the AsyncLocal in a child async context does not clear it in the caller, so
        // dispose in the same flow that installed.
        return new Installation(() => _currentTestContextInstance.Value = null);
    }

    internal override void ForgetProcessInstall() => _processInstance = null;

    private sealed class Installation(Action clear) : IDisposable
    {
        public void Dispose() => clear();
    }
}

/// <summary>
/// Tags a warranted anti-corruption layer class — one granted the bridging imports it calls for (COM interop,
/// p/invokes Vanara doesn't cover) — never callers of the class, never a nested class (declare each one).
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
public sealed class AntiCorruptionLayerAttribute : Attribute;
