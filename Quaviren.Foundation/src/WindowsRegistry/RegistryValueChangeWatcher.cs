using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Quaviren.Foundation.WindowsRegistry;

/// <summary>
/// Subscribes to changes of single values inside an existing per-user registry key and raises a callback on any thread pool
/// thread after each change. Built on RegNotifyChangeKeyValue with an asynchronous event: the callback arrives once per
/// notification, with no blocking thread.
/// </summary>
public sealed partial class RegistryValueChangeWatcher : IDisposable
{
    /// <summary>
    /// REG_NOTIFY_CHANGE_LAST_SET: notify on value writes, not on subkey or attribute changes.
    /// </summary>
    private const int KeyValueChanged = 0x04;
    /// <summary>
    /// REG_NOTIFY_THREAD_AGNOSTIC: the registration outlives the arming thread, which here is a
    /// thread pool thread that may exit.
    /// </summary>
    private const int ThreadAgnostic = 0x10000000;

    private readonly RegistryKey _key;
    private readonly AutoResetEvent _valueWritten = new(false);
    private readonly RegisteredWaitHandle _wait;
    private readonly Action _onChanged;

    /// <param name="currentUserKeyPath">Path relative to HKEY_CURRENT_USER, e.g. "Software\Microsoft\Windows\CurrentVersion\Themes\Personalize".</param>
    /// <param name="onChanged">Invoked on a thread pool thread after each change to the key's values.</param>
    public RegistryValueChangeWatcher(string currentUserKeyPath, Action onChanged)
    {
        _onChanged = onChanged;
        _key = Registry.CurrentUser.OpenSubKey(currentUserKeyPath)
               ?? throw new InvalidOperationException($@"Registry key HKEY_CURRENT_USER\{currentUserKeyPath} does not exist.");
        // Registered before the first arm, with executeOnlyOnce false, so every signal of the
        // auto-reset event runs OnValueWritten.
        _wait = ThreadPool.RegisterWaitForSingleObject(_valueWritten, OnValueWritten, null, Timeout.Infinite, false);
        ArmNextNotification();
    }

    private void ArmNextNotification()
    {
        var error = RegNotifyChangeKeyValue(_key.Handle, /* watchSubtree */ false,
            KeyValueChanged | ThreadAgnostic, _valueWritten.SafeWaitHandle, /* asynchronous */ true);
        // Throwing from OnValueWritten lands on a thread pool thread, where an unhandled exception
        // ends the process.
        if (error != 0)
        {
            throw new Win32Exception(error);
        }
    }

    private void OnValueWritten(object? state, bool timedOut)
    {
        // Re-arm before invoking the callback, so a value written while _onChanged runs still
        // signals the event and is not lost.
        ArmNextNotification();
        _onChanged();
    }

    public void Dispose()
    {
        using var unregistered = new ManualResetEvent(false);
        // Fires once any in-flight OnValueWritten has returned; _key/_valueWritten stay valid until then—nothing touches them
        // after the unregister completes
        _wait.Unregister(unregistered);
        unregistered.WaitOne();
        _key.Dispose();
        _valueWritten.Dispose();
    }

    [LibraryImport("advapi32.dll", SetLastError = true)]
    private static partial int RegNotifyChangeKeyValue(
        SafeRegistryHandle hKey,
        [MarshalAs(UnmanagedType.Bool)] bool watchSubtree,
        int notifyFilter,
        SafeWaitHandle hEvent,
        [MarshalAs(UnmanagedType.Bool)] bool asynchronous);
}
