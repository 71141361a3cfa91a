// Stand-in for the IL2CPP interop layer, not the real one: the game's native heap is a managed table of
// objects, each with its class and its field values, and proxies read and write their fields there.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class IL2CPP
    {
        sealed class NativeObject
        {
            public IntPtr Class;
            public readonly Dictionary<string, object> Fields = new Dictionary<string, object>();
        }

        static readonly Dictionary<IntPtr, NativeObject> Objects = new Dictionary<IntPtr, NativeObject>();
        static readonly Dictionary<Type, IntPtr> ClassPtrs = new Dictionary<Type, IntPtr>();
        static readonly Dictionary<IntPtr, Type> Classes = new Dictionary<IntPtr, Type>();
        static readonly Dictionary<string, IntPtr> CStrings = new Dictionary<string, IntPtr>();
        static long lastPtr = 0x10000;

        static IntPtr NextPtr() => (IntPtr)(lastPtr += 0x10);

        internal static IntPtr ClassOf(Type type)
        {
            if (!ClassPtrs.TryGetValue(type, out IntPtr klass))
            {
                ClassPtrs[type] = klass = NextPtr();
                Classes[klass] = type;
            }
            return klass;
        }

        internal static IntPtr New(Type type)
        {
            IntPtr obj = NextPtr();
            Objects[obj] = new NativeObject { Class = ClassOf(type) };
            return obj;
        }

        internal static object GetField(IntPtr obj, string field)
            => Objects[obj].Fields.TryGetValue(field, out object value) ? value : null;

        internal static void SetField(IntPtr obj, string field, object value) => Objects[obj].Fields[field] = value;

        // The live objects whose class is the given one or a subclass of it.
        public static IntPtr[] ObjectsOf(Il2CppSystem.Type type) => Objects
            .Where(o => type.Class.IsAssignableFrom(Classes[o.Value.Class])).Select(o => o.Key).ToArray();

        public static IntPtr il2cpp_object_get_class(IntPtr obj)
            => Objects.TryGetValue(obj, out NativeObject o) ? o.Class : IntPtr.Zero;

        // Native namespaces have no "Il2Cpp" prefix; the proxies' managed namespaces do.
        public static IntPtr il2cpp_class_get_namespace(IntPtr klass)
        {
            string ns = Classes[klass].Namespace ?? "";
            return CString(ns.StartsWith("Il2Cpp", StringComparison.Ordinal) ? ns.Substring(6) : ns);
        }

        public static IntPtr il2cpp_class_get_name(IntPtr klass) => CString(Classes[klass].Name);

        static IntPtr CString(string s)
        {
            if (!CStrings.TryGetValue(s, out IntPtr p)) CStrings[s] = p = Marshal.StringToHGlobalAnsi(s);
            return p;
        }
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type From(Type type) => new Il2CppSystem.Type(type);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // Wraps an existing native object.
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer; }

        // A new proxy allocates a native object of its own class.
        protected Il2CppObjectBase() { Pointer = IL2CPP.New(GetType()); }

        public IntPtr Pointer { get; }

        // Native fields hold other native objects by pointer; reading one wraps it in a proxy of type T.
        protected T GetNative<T>(string field) => Wrap<T>(IL2CPP.GetField(Pointer, field));

        protected void SetNative(string field, object value) => IL2CPP.SetField(Pointer, field, Unwrap(value));

        protected static T Wrap<T>(object native) => native is IntPtr p
            ? (p == IntPtr.Zero ? default : (T)Activator.CreateInstance(typeof(T), p))
            : (T)native;

        protected static object Unwrap(object value) => value is Il2CppObjectBase o ? o.Pointer : value;
    }
}

namespace Il2CppSystem
{
    public sealed class Type
    {
        internal Type(System.Type type) { Class = type; }

        internal System.Type Class { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppObjectBase
    {
        public List() { SetNative("_items", new System.Collections.Generic.List<object>()); }

        public List(IntPtr pointer) : base(pointer) { }

        System.Collections.Generic.List<object> Items => GetNative<System.Collections.Generic.List<object>>("_items");

        public int Count => Items.Count;

        public T this[int index] => Wrap<T>(Items[index]);

        public void Add(T item) => Items.Add(Unwrap(item));
    }
}
