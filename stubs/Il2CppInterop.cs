// Stand-in for the interop layer (Il2CppInterop and the Il2CppSystem collections), which can't be
// had here. Objects are plain managed objects: each gets its own non-zero Pointer, TryCast is a
// type test, and injecting a type records it for the engine's AddComponent.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _lastPointer;

        protected Il2CppObjectBase() : this(NextPointer())
        {
        }

        protected Il2CppObjectBase(IntPtr pointer) => Pointer = pointer != IntPtr.Zero ? pointer : NextPointer();

        public IntPtr Pointer { get; }

        /// <summary>
        /// This is only a managed type test, while Il2CppInterop checks the native object's class
        /// and returns a new wrapper when it matches.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        protected static IntPtr NextPointer() => new(Interlocked.Increment(ref _lastPointer) * 16);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T>
    {
        private readonly T[] _items;

        internal Il2CppArrayBase(T[] items) => _items = items ?? Array.Empty<T>();

        public int Length => _items.Length;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] array) : base((T[])array?.Clone())
        {
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
            lock (Registered) Registered.Add(typeof(T));
        }

        internal static bool IsRegistered(Type type)
        {
            lock (Registered) return Registered.Contains(type);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);

        public void Clear() => _items.Clear();
    }
}
