// Stand-in for the Vanara.PInvoke.Kernel32 process members the tree calls (kernel32.dll):
// GetCurrentProcess, the pseudo handle meaning "this process".
namespace Vanara.PInvoke;

public static partial class Kernel32
{
    internal const nint CurrentProcessPseudoHandle = -1;

    public static HPROCESS GetCurrentProcess() => new(CurrentProcessPseudoHandle);
}
