/*
 * Pins a managed array of unmanaged elements so native code can use its address, and releases the
 * pin on Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace Quaviren.Interop;

internal readonly struct PinnedArray<T> : IDisposable where T : unmanaged
{
    private readonly GCHandle _handle;

    public nint Pointer { get; }
    public int Count { get; }

    public PinnedArray(T[] array)
    {
        Count = array.Length;
        // An empty array is never pinned: Pointer stays zero, and Dispose does nothing because the
        // default handle is not allocated.
        if (array.Length == 0)
        {
            _handle = default;
            Pointer = nint.Zero;
            return;
        }

        _handle = GCHandle.Alloc(array, GCHandleType.Pinned);
        Pointer = _handle.AddrOfPinnedObject();
    }

    public void Dispose()
    {
        if (_handle.IsAllocated)
        {
            _handle.Free();
        }
    }
}
