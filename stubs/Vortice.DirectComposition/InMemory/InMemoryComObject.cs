// Stand-in for SharpGen.Runtime.ComObject as the Vortice DirectComposition, Direct3D11 and DXGI wrappers use it
// (not a Vortice type): a wrapper is one counted reference ("interface pointer") to an in-memory object, which
// lives while any wrapper, parent visual, target or device still references it.
using SharpGen.Runtime;

namespace Vortice.InMemory;

/// <summary>
/// One reference to an in-memory COM-style object. Like a SharpGen wrapper, constructing one from a
/// <see cref="NativePointer"/> adopts a reference the pointer's producer already took, <see cref="QueryInterface{T}"/>
/// takes a new one, and <see cref="Dispose"/> releases this one; the object itself goes away with its last
/// reference.
/// </summary>
public abstract class InMemoryComObject : IDisposable
{
    private readonly InMemoryObject _object;
    private bool _released;

    /// <summary>Adopts one reference to the object behind <paramref name="nativePointer"/>.</summary>
    /// <exception cref="ArgumentException">No live object has that pointer.</exception>
    protected InMemoryComObject(nint nativePointer)
    {
        lock (NativeObjects.Gate) _object = NativeObjects.Resolve(nativePointer);
    }

    /// <summary>The object's pointer, or zero once this reference has been released.</summary>
    public nint NativePointer
    {
        get
        {
            lock (NativeObjects.Gate) return _released ? 0 : _object.Pointer;
        }
    }

    /// <summary>The object behind this reference; callers hold <see cref="NativeObjects.Gate"/>.</summary>
    internal InMemoryObject Object => _released ? throw new ObjectDisposedException(GetType().Name) : _object;

    /// <summary>Checks, from a wrapper's constructor, that the adopted object is of the kind the wrapper wraps.</summary>
    private protected void Require<TObject>() where TObject : InMemoryObject
    {
        if (_object is not TObject)
            throw new ArgumentException($"0x{_object.Pointer:X} is a {_object.GetType().Name}, not an object a {GetType().Name} can wrap.");
    }

    /// <summary>Takes a new reference to the same object as interface <typeparamref name="T"/>.</summary>
    /// <exception cref="SharpGenException">The object does not implement <typeparamref name="T"/> (E_NOINTERFACE).</exception>
    public T QueryInterface<T>() where T : InMemoryComObject
    {
        lock (NativeObjects.Gate)
        {
            var target = Object;
            if (!target.Implements(typeof(T))) Result.NoInterface.CheckError();
            target.AddRef();
            return (T)Activator.CreateInstance(typeof(T), target.Pointer)!;
        }
    }

    /// <summary>Releases this reference; later calls through it throw <see cref="ObjectDisposedException"/>.</summary>
    public void Dispose()
    {
        lock (NativeObjects.Gate)
        {
            if (_released) return;
            _released = true;
            _object.Release();
        }
    }
}

/// <summary>An in-memory object: its pointer, its reference count and the interfaces it implements.</summary>
internal abstract class InMemoryObject
{
    private int _references = 1;

    /// <summary>Registers the object with the one reference its creator hands out.</summary>
    protected InMemoryObject() => Pointer = NativeObjects.Register(this);

    public nint Pointer { get; }
    public bool Destroyed { get; private set; }

    /// <summary>The wrapper types a reference to this object may take.</summary>
    protected abstract IReadOnlyCollection<Type> Interfaces { get; }

    public bool Implements(Type interfaceType) => Interfaces.Contains(interfaceType);

    public void AddRef() => _references++;

    public void Release()
    {
        if (--_references > 0) return;
        Destroyed = true;
        NativeObjects.Unregister(Pointer);
        OnDestroyed();
    }

    /// <summary>Releases whatever the object itself references.</summary>
    protected virtual void OnDestroyed() { }
}

/// <summary>The pointer table of the live in-memory objects, and the one lock every call runs under.</summary>
internal static class NativeObjects
{
    public static readonly Lock Gate = new();
    private static readonly Dictionary<nint, InMemoryObject> Live = new();
    private static long _next = 0x10000;

    public static nint Register(InMemoryObject created)
    {
        _next += 0x40;
        var pointer = (nint)_next;
        Live.Add(pointer, created);
        return pointer;
    }

    public static void Unregister(nint pointer) => Live.Remove(pointer);

    public static InMemoryObject Resolve(nint pointer) =>
        Live.TryGetValue(pointer, out var found)
            ? found
            : throw new ArgumentException($"0x{pointer:X} is not a live in-memory object.", nameof(pointer));

    /// <summary>Runs <paramref name="call"/> under the lock with the object behind <paramref name="reference"/>.</summary>
    public static TResult With<TObject, TResult>(InMemoryComObject reference, Func<TObject, TResult> call) where TObject : InMemoryObject
    {
        lock (Gate) return call((TObject)reference.Object);
    }

    /// <summary>The object behind an argument reference, which must be alive and of the expected kind.</summary>
    public static TObject Of<TObject>(InMemoryComObject reference) where TObject : InMemoryObject => (TObject)reference.Object;
}
