// Stand-in for the Vanara.PInvoke.Security (AdvApi32) members the tree calls (advapi32.dll, not
// served): opening this process's access token and reading its UI-access right, which the host
// decides (see DesktopHost.UiAccess).
using Vanara.Windows.Host;

namespace Vanara.PInvoke;

public static partial class AdvApi32
{
    [Flags]
    public enum TokenAccess : uint
    {
        TOKEN_QUERY = 0x0008,
    }

    public enum TOKEN_INFORMATION_CLASS
    {
        TokenUIAccess = 26,
    }

    /// <summary>Only this process's own token can be opened: the handle must be GetCurrentProcess's.</summary>
    public static bool OpenProcessToken(HPROCESS ProcessHandle, TokenAccess DesiredAccess, out SafeHTOKEN TokenHandle)
    {
        TokenHandle = ProcessHandle.DangerousGetHandle() == Kernel32.CurrentProcessPseudoHandle
            ? new SafeHTOKEN(DesiredAccess)
            : new SafeHTOKEN(0);
        return !TokenHandle.IsInvalid;
    }

    public sealed class SafeHTOKEN : SafeHANDLE
    {
        private readonly TokenAccess _access;

        internal SafeHTOKEN(TokenAccess access) : base((IntPtr)0x7011, ownsHandle: true) => _access = access;

        internal SafeHTOKEN(int invalid) : base(IntPtr.Zero, ownsHandle: true) { }

        /// <summary>Reads one piece of the token's information; querying needs TOKEN_QUERY.</summary>
        public T GetInfo<T>(TOKEN_INFORMATION_CLASS tokenInfoClass) where T : struct
        {
            if (IsInvalid || !_access.HasFlag(TokenAccess.TOKEN_QUERY))
                throw new UnauthorizedAccessException("The token was not opened for TOKEN_QUERY.");
            object value = tokenInfoClass switch
            {
                TOKEN_INFORMATION_CLASS.TokenUIAccess => DesktopHost.Current.UiAccess ? 1u : 0u,
                _ => throw new ArgumentOutOfRangeException(nameof(tokenInfoClass)),
            };
            return (T)Convert.ChangeType(value, typeof(T));
        }

        protected override bool InternalReleaseHandle() => true;
    }
}
