namespace Quaviren.Tests.Supervisor;

/// <summary>A test of code that needs a Windows kernel object .NET offers on Windows only (a named event); it
/// is skipped elsewhere.</summary>
internal sealed class WindowsFactAttribute : FactAttribute
{
    public WindowsFactAttribute()
    {
        if (!OperatingSystem.IsWindows())
        {
            Skip = "Needs a named Windows event, which .NET offers on Windows only.";
        }
    }
}
