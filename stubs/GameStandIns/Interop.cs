// Stand-in for the IL2CPP interop layer (Il2CppInterop.Runtime and the Il2CppSystem wrappers):
// managed objects with a native Pointer, TryCast, the injector and delegate conversion, so the
// plugin runs in a plain .NET process.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long next = 0x7f0000001000;

        public IntPtr Pointer { get; }

        public Il2CppObjectBase(IntPtr pointer)
        {
            // A zero pointer here gets a made-up address from a counter, 16 apart, with no native
            // object behind it, while the interop layer wraps an actual native object.
            Pointer = pointer != IntPtr.Zero ? pointer : (IntPtr)Interlocked.Add(ref next, 16);
        }

        /// <summary>
        /// The stub checks only the managed type, while the interop layer checks the class of the
        /// native object.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> : Il2CppSystem.Object where T : unmanaged
    {
        private readonly T[] items;

        public Il2CppStructArray(long size) { items = new T[size]; }
        public Il2CppStructArray(T[] arr) { items = arr; }

        public int Length => items.Length;

        public T this[int index] { get => items[index]; set => items[index] = value; }

        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
        public static implicit operator T[](Il2CppStructArray<T> arr) => arr?.items;
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static readonly HashSet<Type> Registered = new();

        /// <summary>
        /// The stub only records the type in a set and builds no native class, unlike the interop
        /// layer.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));

        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class => Registered.Contains(typeof(T));
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }

    public static class DelegateSupport
    {
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate @delegate) where TIl2Cpp : Il2CppObjectBase
            => @delegate == null ? null : (TIl2Cpp)Activator.CreateInstance(typeof(TIl2Cpp), @delegate);
    }
}

namespace Il2CppSystem
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class Object : Il2CppObjectBase
    {
        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr pointer) : base(pointer) { }
    }

    public class Type : Object
    {
        public System.Type ManagedType { get; }
        public Type(System.Type type) { ManagedType = type; }
    }

    /// <summary>An IL2CPP delegate: wraps a managed one; + and - combine like C# delegates.</summary>
    public class Delegate : Object
    {
        public System.Delegate Managed { get; protected set; }
        public Delegate(System.Delegate managed) { Managed = managed; }

        protected static TD CombineWith<TD>(TD a, TD b, Func<System.Delegate, TD> make) where TD : Delegate
        {
            var d = System.Delegate.Combine(a?.Managed, b?.Managed);
            return d == null ? null : make(d);
        }

        protected static TD RemoveFrom<TD>(TD a, TD b, Func<System.Delegate, TD> make) where TD : Delegate
        {
            var d = System.Delegate.Remove(a?.Managed, b?.Managed);
            return d == null ? null : make(d);
        }
    }

    public class Action : Delegate
    {
        public Action(System.Action a) : base(a) { }
        private Action(System.Delegate d) : base(d) { }
        public void Invoke() => ((System.Action)Managed)?.Invoke();
        public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
        public static Action operator +(Action a, Action b) => CombineWith(a, b, d => new Action(d));
        public static Action operator -(Action a, Action b) => RemoveFrom(a, b, d => new Action(d));
    }

    public class Action<T> : Delegate
    {
        public Action(System.Action<T> a) : base(a) { }
        private Action(System.Delegate d) : base(d) { }
        public void Invoke(T arg) => ((System.Action<T>)Managed)?.Invoke(arg);
        public static implicit operator Action<T>(System.Action<T> a) => a == null ? null : new Action<T>(a);
        public static Action<T> operator +(Action<T> a, Action<T> b) => CombineWith(a, b, d => new Action<T>(d));
        public static Action<T> operator -(Action<T> a, Action<T> b) => RemoveFrom(a, b, d => new Action<T>(d));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class IEnumerable<T> : Il2CppSystem.Object { }

    public class List<T> : IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> items = new();

        public List() { }
        public List(System.Collections.Generic.IEnumerable<T> source) { items.AddRange(source); }

        public int Count => items.Count;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Add(T item) => items.Add(item);
        public bool Remove(T item) => items.Remove(item);
        public void Clear() => items.Clear();
    }
}
