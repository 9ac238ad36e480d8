using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Quaviren.UndocumentedDependencies.SettingsHandlers;

/// <summary>
/// An opened settings item under the Windows Settings app (<c>ISystemSettingItem</c>), the
/// seam Settings exposes per setting: its settings handler (found through the
/// <c>SettingId</c> registration's <c>DllPath</c>, run in-process) exports the
/// undocumented <c>GetSetting</c> accessor, which this class calls to open an item and
/// then writes property values into.
/// </summary>
public sealed class SystemSetting
{
    private readonly nint _settingItem;
    private readonly SettingSetValue _setValue;

    /// <summary>
    /// Index into the item's vtable, counted from the start of the table including the IUnknown and
    /// IInspectable entries; a wrong slot calls an unrelated method with these arguments.
    /// </summary>
    private const int SetValueVtableSlot = 14;

    // ABI::Windows::Foundation::IPropertyValueStatics's methods after the six IInspectable ones:
    // CreateEmpty, CreateUInt8, CreateInt16, CreateUInt16, CreateInt32, CreateUInt32, CreateInt64,
    // CreateUInt64, CreateSingle, CreateDouble, CreateChar16, CreateBoolean, CreateString, ...
    private const int CreateBooleanVtableSlot = 17;

    private SystemSetting(nint settingItem)
    {
        _settingItem = settingItem;
        // The delegate is bound once per item, so later SetBoolean calls only marshal arguments
        // and invoke it.
        _setValue = VtableFunction<SettingSetValue>(settingItem, SetValueVtableSlot);
    }

    /// <summary>Opens the settings item behind a published SystemSettings identifier.</summary>
    public static SystemSetting Open(string settingId)
    {
        GetSettingExport getSetting = LoadGetSetting(HandlerDllPathFor(settingId));
        // The HSTRING is deleted in the finally block whether GetSetting succeeds or throws, so it
        // never outlives this call.
        nint id = CreateHString(settingId);
        try
        {
            // The item pointer is kept without a Release anywhere in this class, so the reference
            // it holds lasts for the process.
            Marshal.ThrowExceptionForHR(getSetting(id, out nint item, IntPtr.Zero));
            return new SystemSetting(item);
        }
        finally
        {
            WindowsDeleteString(id);
        }
    }

    /// <summary>Sets a named BooleanProperty on the item (applied in memory; persisting it is the caller's next step).</summary>
    public void SetBoolean(string propertyName, bool value)
    {
        nint name = CreateHString(propertyName);
        // The boxed value is made before the try, so if boxing throws only the name string escapes
        // the finally block.
        nint boxed = BooleanInspectable(value);
        try
        {
            Marshal.ThrowExceptionForHR(_setValue(_settingItem, name, boxed));
        }
        finally
        {
            // SetValue does not take over our reference to the boxed value; ours is dropped here,
            // and the item holds its own if it keeps the value.
            Marshal.Release(boxed);
            WindowsDeleteString(name);
        }
    }

    private static nint BooleanInspectable(bool value)
    {
        // WinRT boolean is one byte, so the flag is passed as 0 or 1 rather than as a marshalled
        // bool.
        Marshal.ThrowExceptionForHR(CreateBooleanValue.Value(PropertyValueStatics.Value, (byte)(value ? 1 : 0), out nint inspectable));
        return inspectable;
    }

    /// <summary>
    /// The factory is fetched once and reused by every call; it is never released.
    /// </summary>
    private static readonly Lazy<nint> PropertyValueStatics = new(FetchPropertyValueStatics);
    private static readonly Lazy<CreatePropertyValueBoolean> CreateBooleanValue = new(() => VtableFunction<CreatePropertyValueBoolean>(PropertyValueStatics.Value, CreateBooleanVtableSlot));

    private static nint FetchPropertyValueStatics()
    {
        nint className = CreateHString("Windows.Foundation.PropertyValue");
        try
        {
            Guid iid = new("629BDBC8-D932-4FF4-96B9-8D96C5C1E858"); // IPropertyValueStatics
            Marshal.ThrowExceptionForHR(RoGetActivationFactory(className, ref iid, out nint factory));
            return factory;
        }
        finally
        {
            WindowsDeleteString(className);
        }
    }

    // ISystemSettingItem::SetValue(HSTRING name, IInspectable* value): HRESULT.
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int SettingSetValue(nint self, nint name, nint value);

    // IPropertyValueStatics::CreateBoolean(boolean value, IInspectable** result).
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int CreatePropertyValueBoolean(nint self, byte value, out nint inspectable);

    // GetSetting(HSTRING settingId, ISystemSettingItem** setting, void* reserved).
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate int GetSettingExport(nint settingId, out nint setting, nint reserved);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint LoadLibrary(string path);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi)]
    private static extern nint GetProcAddress(nint module, string procName);

    // HSTRING creation/teardown.
    [DllImport("combase", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString([MarshalAs(UnmanagedType.LPWStr)] string source, uint length, out nint hstring);

    [DllImport("combase")]
    private static extern void WindowsDeleteString(nint hstring);

    [DllImport("combase")]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    private static GetSettingExport LoadGetSetting(string dllPath)
    {
        // A failed load or lookup is reported with the Win32 error captured through SetLastError.
        nint module = LoadLibrary(dllPath);
        if (module == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Loading the setting handler DLL '" + dllPath + "' failed.");

        nint proc = GetProcAddress(module, "GetSetting");
        if (proc == IntPtr.Zero)
            throw new Win32Exception(Marshal.GetLastWin32Error(), "'" + dllPath + "' has no GetSetting export.");

        // The module is never freed, which keeps the returned function pointer valid for the
        // process.
        return Marshal.GetDelegateForFunctionPointer<GetSettingExport>(proc);
    }

    private static string HandlerDllPathFor(string settingId) =>
        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\SystemSettings\SettingId\" + settingId)?.GetValue("DllPath") as string
        ?? throw new InvalidOperationException("The SystemSettings handler registration (its DllPath) for '" + settingId + "' is missing.");

    /// <summary>
    /// Reads the vtable pointer stored first in the object, then the function pointer at slot *
    /// pointer size, e.g. slot 14 on 64-bit is offset 112.
    /// </summary>
    private static T VtableFunction<T>(nint comObject, int slot) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(comObject), slot * IntPtr.Size));

    private static nint CreateHString(string value)
    {
        // The length is in UTF-16 code units, matching string.Length; an empty string yields a
        // valid empty HSTRING.
        Marshal.ThrowExceptionForHR(WindowsCreateString(value, (uint)value.Length, out nint hstring));
        return hstring;
    }
}
