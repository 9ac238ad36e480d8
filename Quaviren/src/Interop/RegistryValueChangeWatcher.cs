/*
 * Calls a callback each time a value under a current-user registry key changes. The constructor
 * opens the key, registers a repeating thread-pool wait on an auto-reset event, and arms a native
 * change notification that signals that event. Each signal runs OnValueWritten, which arms the
 * next notification and then calls the callback. Dispose unregisters the wait before closing the
 * key and the event.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace Quaviren.Interop;

internal sealed partial class RegistryValueChangeWatcher : IDisposable
{
    private const int KeyValueChanged = 4;
    private const int ThreadAgnostic = 0x10000000;

    private readonly RegistryKey _key;
    private readonly RegisteredWaitHandle _wait;
    private readonly AutoResetEvent _valueWritten = new(initialState: false);
    private readonly Action _onChanged;

    public RegistryValueChangeWatcher(string currentUserKeyPath, Action onChanged)
    {
        _onChanged = onChanged;
        _key = Registry.CurrentUser.OpenSubKey(currentUserKeyPath)
               ?? throw new InvalidOperationException($"Registry key HKEY_CURRENT_USER\\{currentUserKeyPath} does not exist.");

        _wait = ThreadPool.RegisterWaitForSingleObject(_valueWritten, OnValueWritten, null, Timeout.Infinite, false);
        ArmNextNotification();
    }

    [LibraryImport("advapi32.dll", SetLastError = true)]
    private static partial int RegNotifyChangeKeyValue(
        Microsoft.Win32.SafeHandles.SafeRegistryHandle hKey,
        [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
        int notifyFilter,
        Microsoft.Win32.SafeHandles.SafeWaitHandle hEvent,
        [MarshalAs(UnmanagedType.Bool)] bool asynchronous);

    private void ArmNextNotification()
    {
        var status = RegNotifyChangeKeyValue(_key.Handle, false, KeyValueChanged | ThreadAgnostic, _valueWritten.SafeWaitHandle, true);
        if (status != 0)
        {
            throw new Win32Exception(status);
        }
    }

    private void OnValueWritten(object? state, bool timedOut)
    {
        // A registry notification fires once per arming, so it is re-armed before the callback
        // runs; writes made while the callback runs still signal the event.
        ArmNextNotification();
        _onChanged();
    }

    public void Dispose()
    {
        // Passing an event to Unregister and waiting on it means no OnValueWritten call is still
        // running when the key and event are disposed below.
        using var unregistered = new ManualResetEvent(false);
        _wait.Unregister(unregistered);
        unregistered.WaitOne();
        _key.Dispose();
        _valueWritten.Dispose();
    }
}
