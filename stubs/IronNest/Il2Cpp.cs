// Stand-in for Il2CppInterop and the Il2Cpp corlib (Il2CppSystem): the wrapper base with its
// native Pointer, TryCast and Il2CppType, and the few Il2CppSystem types the mod names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SR = System.Reflection;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>The managed wrapper of a native object; Pointer is unique per object.</summary>
    public class Il2CppObjectBase
    {
        static long next = 0x10000;
        IntPtr pointer = NewPointer();
        internal static IntPtr NewPointer() => (IntPtr)System.Threading.Interlocked.Add(ref next, 16);
        [Newtonsoft.Json.JsonIgnore] public IntPtr Pointer => pointer;
        internal void Repoint() => pointer = NewPointer();
        /// <summary>
        /// TryCast is a plain managed cast here, so it succeeds only when this wrapper object
        /// already derives from T. Il2CppInterop's TryCast checks the class of the native object
        /// instead, and can hand back a new T wrapper for the same Pointer.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T> where T : class
    {
        readonly T[] items;
        public Il2CppReferenceArray(T[] items) { this.items = items; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => new Il2CppReferenceArray<T>(a);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection { static class ClassInjector { } }
namespace Il2CppInterop.Runtime.Runtime { static class Il2CppApi { } }

namespace Il2CppSystem
{
    public class Object : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        public Type GetIl2CppType() => Type.From(GetType());
    }

    /// <summary>An Il2Cpp type: its namespace reads without the "Il2Cpp" prefix of the interop assembly.</summary>
    public class Type : Object
    {
        internal readonly System.Type Sys;
        Type(System.Type t) { Sys = t; }
        internal static Type From(System.Type t) => t == null ? null : new Type(t);
        public string Name => Sys.Name;
        public string Namespace
        {
            get
            {
                string ns = Sys.Namespace ?? "";
                if (ns == "Il2Cpp") return "";
                return ns.StartsWith("Il2Cpp") && !ns.StartsWith("Il2CppSystem") && !ns.StartsWith("Il2CppInterop") ? ns.Substring(6) : ns;
            }
        }
        public bool IsAssignableFrom(Type other) => other != null && Sys.IsAssignableFrom(other.Sys);
        public Reflection.FieldInfo[] GetFields(Reflection.BindingFlags flags) =>
            Sys.GetFields((SR.BindingFlags)(int)flags).Select(f => new Reflection.FieldInfo(f)).ToArray();
        public Reflection.PropertyInfo GetProperty(string name)
        {
            var p = Sys.GetProperty(name, SR.BindingFlags.Public | SR.BindingFlags.Instance);
            return p == null ? null : new Reflection.PropertyInfo(p);
        }
    }

    /// <summary>A boxed plain value (string, number) handed back by reflection.</summary>
    public class Boxed : Object
    {
        readonly object value;
        public Boxed(object v) { value = v; }
        public override string ToString() => value?.ToString();
        internal static Object Wrap(object v) => v == null ? null : v as Object ?? new Boxed(v);
    }
}

namespace Il2CppSystem.Reflection
{
    [Flags]
    public enum BindingFlags { Default = 0, Instance = 4, Static = 8, Public = 16, NonPublic = 32 }

    public class FieldInfo : Object
    {
        readonly SR.FieldInfo f;
        internal FieldInfo(SR.FieldInfo f) { this.f = f; }
        public string Name => f.Name;
        public Type FieldType => Type.From(f.FieldType);
        public Object GetValue(Object obj) => Boxed.Wrap(f.GetValue(obj));
    }

    public class PropertyInfo : Object
    {
        readonly SR.PropertyInfo p;
        internal PropertyInfo(SR.PropertyInfo p) { this.p = p; }
        public string Name => p.Name;
        public Object GetValue(Object obj) => Boxed.Wrap(p.GetValue(obj));
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        internal readonly System.Collections.Generic.List<T> items = new();
        public List() { }
        public List(IEnumerable<T> from) { items.AddRange(from); }
        public int Count => items.Count;
        public T this[int i] { get => items[i]; set => items[i] = value; }
        public void Add(T item) => items.Add(item);
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public class KeyValuePair<K, V>
    {
        public K Key { get; internal set; }
        public V Value { get; internal set; }
    }

    public class Dictionary<K, V> : Object
    {
        internal readonly System.Collections.Generic.Dictionary<K, V> items = new();
        public int Count => items.Count;
        public V this[K key] { get => items[key]; set => items[key] = value; }
        public bool TryGetValue(K key, out V value) => items.TryGetValue(key, out value);
        public void Clear() => items.Clear();
        /// <summary>
        /// The loop runs over a copy of the pairs taken when GetEnumerator is called. Changing the
        /// dictionary during the loop therefore neither throws nor shows up in it. The Il2Cpp
        /// corlib's enumerator throws when the dictionary changes under it.
        /// </summary>
        public Enumerator GetEnumerator() => new Enumerator(items.ToList());

        public class Enumerator
        {
            readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<K, V>> list;
            int i = -1;
            internal Enumerator(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<K, V>> l) { list = l; }
            public bool MoveNext() => ++i < list.Count;
            public KeyValuePair<K, V> Current => new KeyValuePair<K, V> { Key = list[i].Key, Value = list[i].Value };
        }
    }
}
