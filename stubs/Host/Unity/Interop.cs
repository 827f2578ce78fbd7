// Plain stand-in for the host (Il2CppInterop and Il2CppSystem), written from the mod's call sites; not Il2CppInterop's code.
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>Base of every Il2Cpp-side object: a unique, stable Pointer and checked casts.</summary>
    public abstract class Il2CppObjectBase
    {
        /// <summary>
        /// Pointer is a counter value here, not the native object's address as in Il2CppInterop.
        /// </summary>
        static long nextPointer = 0x10000;
        System.IntPtr pointer;

        protected Il2CppObjectBase() => NewPointer();

        public System.IntPtr Pointer => pointer;

        /// <summary>Gives this object a fresh Pointer (used for clones made with MemberwiseClone).</summary>
        internal void NewPointer() => pointer = new System.IntPtr(Interlocked.Add(ref nextPointer, 0x10));

        /// <summary>
        /// Both casts use the C# as operator, so they work only if this managed object already is a
        /// T; Il2CppInterop checks the native object's class and wraps it anew, so downcasting a
        /// base wrapper can work there but not here.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase =>
            this as T ?? throw new System.InvalidCastException($"Can't cast object of type {GetType().Name} to type {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>An Il2Cpp array: fixed length, indexable, enumerable.</summary>
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>, UnityEngine.IStandInContainer
    {
        internal T[] Items;

        internal Il2CppArrayBase(T[] items) => Items = items ?? System.Array.Empty<T>();

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        object UnityEngine.IStandInContainer.CopyMapped(System.Func<object, object> map)
        {
            var copy = (Il2CppArrayBase<T>)MemberwiseClone();
            copy.NewPointer();
            copy.Items = new T[Items.Length];
            for (int i = 0; i < Items.Length; i++) copy.Items[i] = typeof(T).IsValueType ? Items[i] : (T)map(Items[i]);
            return copy;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base((T[])items.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
        public static Il2CppSystem.Type From(System.Type type) => new Il2CppSystem.Type(type);
    }
}

namespace Il2CppSystem
{
    /// <summary>Base of the non-Unity Il2Cpp classes.</summary>
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase { }

    /// <summary>An Il2Cpp type handle; wraps the managed System.Type.</summary>
    public class Type : Object
    {
        public Type(System.Type type) => SystemType = type;
        public System.Type SystemType { get; }
        public override string ToString() => SystemType.FullName;
    }

    public class Nullable<T> : Object where T : struct
    {
        /// <summary>
        /// The value is dropped and nothing is stored, unlike Il2CppSystem.Nullable, which keeps
        /// it.
        /// </summary>
        public Nullable(T value) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>Il2Cpp List: Add/Remove/Count/indexer, an explicit enumerator, and foreach.</summary>
    public class List<T> : Object, IEnumerable<T>, UnityEngine.IStandInContainer
    {
        internal System.Collections.Generic.List<T> Items = new();

        object UnityEngine.IStandInContainer.CopyMapped(System.Func<object, object> map)
        {
            var copy = (List<T>)MemberwiseClone();
            copy.NewPointer();
            copy.Items = new();
            foreach (var item in Items) copy.Items.Add(typeof(T).IsValueType ? item : (T)map(item));
            return copy;
        }

        public List() { }

        public int Count => Items.Count;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public void Add(T item) => Items.Add(item);
        public bool Remove(T item) => Items.Remove(item);

        public Enumerator GetEnumerator() => new(this);
        IEnumerator<T> IEnumerable<T>.GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        public class Enumerator : Object
        {
            readonly List<T> list;
            int index = -1;
            internal Enumerator(List<T> list) => this.list = list;
            /// <summary>
            /// Adding or removing items during enumeration doesn't throw here, unlike the .NET List
            /// enumerator.
            /// </summary>
            public bool MoveNext() => ++index < list.Items.Count;
            public T Current => index >= 0 && index < list.Items.Count ? list.Items[index] : default;
        }
    }
}
