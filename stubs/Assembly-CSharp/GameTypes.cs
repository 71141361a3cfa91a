// Stand-in for the game's own types, not the game: a data asset and a component whose properties keep their
// values in the native object and have the NativeFieldInfoPtr_ fields that interop proxies have.
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSystem.Collections.Generic;
using UnityEngine;

namespace Il2CppScheduleOne.Shop
{
    public class ItemDefinition : ScriptableObject
    {
        /// <summary>
        /// These stay IntPtr.Zero in this stub; real interop proxies set them to the native field
        /// handles.
        /// </summary>
        public static readonly IntPtr NativeFieldInfoPtr_Name;
        public static readonly IntPtr NativeFieldInfoPtr_Description;
        public static readonly IntPtr NativeFieldInfoPtr_Tags;

        public ItemDefinition() { }
        public ItemDefinition(IntPtr pointer) : base(pointer) { }

        public string Name { get => GetNative<string>(nameof(Name)); set => SetNative(nameof(Name), value); }
        public string Description { get => GetNative<string>(nameof(Description)); set => SetNative(nameof(Description), value); }
        public List<string> Tags { get => GetNative<List<string>>(nameof(Tags)); set => SetNative(nameof(Tags), value); }
    }

    public class Vendor : MonoBehaviour
    {
        public static readonly IntPtr NativeFieldInfoPtr_Title;
        public static readonly IntPtr NativeFieldInfoPtr_Greeting;

        public Vendor() { }
        public Vendor(IntPtr pointer) : base(pointer) { }

        public string Title { get => GetNative<string>(nameof(Title)); set => SetNative(nameof(Title), value); }
        public DialogueLine Greeting { get => GetNative<DialogueLine>(nameof(Greeting)); set => SetNative(nameof(Greeting), value); }
    }

    public class DialogueLine : Il2CppObjectBase
    {
        public static readonly IntPtr NativeFieldInfoPtr_Text;

        public DialogueLine() { }
        public DialogueLine(IntPtr pointer) : base(pointer) { }

        public string Text { get => GetNative<string>(nameof(Text)); set => SetNative(nameof(Text), value); }
    }
}
