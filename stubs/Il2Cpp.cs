// Stand-in for the Il2Cpp interop layer and the game's Il2CppSystem: plain managed objects with a
// pointer each, arrays over managed arrays, delegates over managed delegates. Not the real interop.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x1000;
        /// <summary>
        /// Pointers here are only a counter that grows by 16 for each object, not addresses of
        /// native objects as in the real interop.
        /// </summary>
        internal static IntPtr NewPointer() => new IntPtr(System.Threading.Interlocked.Add(ref _next, 16));
        public IntPtr Pointer { get; internal set; } = NewPointer();
        public bool WasCollected { get; set; }
        public T TryCast<T>() where T : class => this as T;
        public Il2CppSystem.Type GetIl2CppType() => new Il2CppSystem.Type(GetType());
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : InteropTypes.Il2CppObjectBase, System.Collections.Generic.IEnumerable<T>
    {
        readonly T[] _items;
        public Il2CppStructArray(long size) { _items = new T[size]; }
        public Il2CppStructArray(T[] items) { _items = items; }
        public int Length => _items.Length;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => ((System.Collections.Generic.IEnumerable<T>)_items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppReferenceArray<T> : Il2CppStructArray<T>
    {
        public Il2CppReferenceArray(long size) : base(size) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate managed) where T : Il2CppSystem.Delegate, new() => new T { Managed = managed };
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static readonly System.Collections.Generic.List<System.Type> Registered = new();
        /// <summary>
        /// This stub only adds the type to a list. The real method builds a class in the Il2Cpp
        /// runtime.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    public class Type : Object
    {
        public Type(System.Type managed) { Managed = managed; }
        public System.Type Managed { get; }
        public string Name => Managed.Name;
    }

    public class Delegate : Object
    {
        public System.Delegate Managed;
    }

    public class Action : Delegate
    {
        public void Invoke() => ((System.Action)Managed)?.Invoke();
    }

    public class Action<T> : Delegate
    {
        public void Invoke(T arg) => ((System.Action<T>)Managed)?.Invoke(arg);
        public static Action<T> operator +(Action<T> a, Action<T> b)
            => new() { Managed = System.Delegate.Combine(a?.Managed, b?.Managed) };
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, System.Collections.Generic.IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new();
        public int Count => _items.Count;
        public T this[int i] { get => _items[i]; set => _items[i] = value; }
        public void Add(T item) => _items.Add(item);
        public bool Contains(T item) => _items.Contains(item);
        public bool Remove(T item) => _items.Remove(item);
        public void RemoveAt(int i) => _items.RemoveAt(i);
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
