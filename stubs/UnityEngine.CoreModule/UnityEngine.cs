// Stand-in for the game engine's objects, not the engine: Unity objects are proxies over the Il2CppInterop
// stand-in's native heap, and the text components keep their text there.
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }

        // The live objects of that class or a subclass.
        public static Object[] FindObjectsOfType(Il2CppSystem.Type type)
            => IL2CPP.ObjectsOf(type).Select(p => new Object(p)).ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(IntPtr pointer) : base(pointer) { }
    }

    public static class Resources
    {
        // The live objects of that class or a subclass.
        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type) => Object.FindObjectsOfType(type);
    }

    public class MonoBehaviour : Object
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public Text() { }
        public Text(IntPtr pointer) : base(pointer) { }

        public string text { get => GetNative<string>("m_Text"); set => SetNative("m_Text", value); }
    }
}

namespace Il2CppTMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public TMP_Text() { }
        public TMP_Text(IntPtr pointer) : base(pointer) { }

        public string text { get => GetNative<string>("m_text"); set => SetNative("m_text", value); }
    }
}
