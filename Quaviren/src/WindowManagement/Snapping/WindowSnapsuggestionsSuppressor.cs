using Compze.Internals.Logging;
using Quaviren.Core.Threading;
using Quaviren.WindowsSubstrate.Abstractions.Settings;

namespace Quaviren.WindowManagement.Snapping;

/// <summary>
/// Keeps Windows' own snap suggestions (the layout picker the shell offers after a keyboard snap)
/// off while Quaviren performs snaps. The first hold turns the setting off if the user had it on;
/// once the last hold ends, the user's setting comes back after a short linger, so the shell's
/// reaction to the snap just injected still finds it off. A hold that begins during the linger keeps
/// it off.
/// </summary>
internal sealed class WindowSnapsuggestionsSuppressor : IDisposable
{
    private static readonly ILogger Log = CompzeLogger.For<WindowSnapsuggestionsSuppressor>();

    /// <summary>How long the setting stays off after the last snap ends.</summary>
    internal static readonly TimeSpan RestoreAfter = TimeSpan.FromSeconds(2);

    private readonly ISnapSuggestionsSetting _setting;
    private readonly IUiThread _uiThread;
    private readonly Lock _lock = new();
    private OneShotUiThreadTimer? _restore;
    private int _holds;

    /// <summary>Whether the setting was turned off here and is still owed back to the user.</summary>
    private bool _turnedOff;

    public WindowSnapsuggestionsSuppressor(ISnapSuggestionsSetting setting, IUiThread uiThread)
    {
        _setting = setting;
        _uiThread = uiThread;
    }

    /// <summary>
    /// Holds the suggestions off until the returned scope is disposed. May be called from any
    /// thread.
    /// </summary>
    public IDisposable Suppress()
    {
        using (_lock.EnterScope())
        {
            if (++_holds == 1)
            {
                // A restore still lingering from the previous snap is called off: the setting is
                // already off and stays so.
                _uiThread.Post(() => _restore?.Cancel());
                if (!_turnedOff && _setting.IsOn)
                {
                    _setting.SetIsOn(false);
                    _turnedOff = true;
                    Log.Debug("snap suggestions turned off while Quaviren snaps");
                }
            }
        }
        return new Hold(this);
    }

    private void Release()
    {
        using (_lock.EnterScope())
        {
            if (--_holds > 0 || !_turnedOff) return;
        }
        _uiThread.Post(() =>
        {
            _restore ??= new OneShotUiThreadTimer(_uiThread);
            _restore.Schedule(RestoreAfter, RestoreIfNoneHeld);
        });
    }

    private void RestoreIfNoneHeld()
    {
        using (_lock.EnterScope())
        {
            if (_holds > 0 || !_turnedOff) return;
            _setting.SetIsOn(true);
            _turnedOff = false;
            Log.Debug("snap suggestions given back to the user");
        }
    }

    /// <summary>Gives the user's setting back at once if it is still owed.</summary>
    public void Dispose()
    {
        using (_lock.EnterScope())
        {
            if (!_turnedOff) return;
            _setting.SetIsOn(true);
            _turnedOff = false;
        }
    }

    private sealed class Hold(WindowSnapsuggestionsSuppressor owner) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) owner.Release();
        }
    }
}
