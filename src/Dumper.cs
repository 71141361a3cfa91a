/*
 * Records on-screen UI text that has no translation yet, appending each new string to a file as a
 * "key=" line. Init loads the keys already in the file, opens it for appending and uses reflection
 * to find the text component types and a FindObjectsOfType method. Tick must be called repeatedly
 * after Init. At most once per IntervalMs it lists the live instances of each text type, reads
 * their text and passes it to Record, which filters it and writes it. Close releases the file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;
using System.Collections;

namespace ScheduleI_PTBR
{
    /// <summary>
    /// Modo de inspeção: acumula no arquivo indicado todo texto visível
    /// que ainda não está traduzido.
    /// </summary>
    internal static class Dumper
    {
        /// <summary>
        /// Minimum gap between scans, measured with Clock rather than by counting frames.
        /// </summary>
        private const int IntervalMs = 1000;

        /// <summary>
        /// One text component type: its managed proxy type, the matching Il2Cpp type object passed
        /// to FindObjectsOfType, and its public text property.
        /// </summary>
        private sealed class Target
        {
            public Type Type;
            public object Il2CppType;
            public PropertyInfo Text;
        }

        /// <summary>
        /// Both sets hold escaped strings. ignore is the caller's set of already translated keys;
        /// seen holds keys already in the file or already written during this session.
        /// </summary>
        private static HashSet<string> seen, ignore;
        private static StreamWriter writer;
        private static MethodInfo findObjects;
        private static readonly List<Target> Targets = new List<Target>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static long nextScan;
        private static bool active;
        private static int errors;

        public static void Init(string path, HashSet<string> translatedValues)
        {
            ignore = translatedValues;
            seen = new HashSet<string>(StringComparer.Ordinal);
            if (File.Exists(path))
                foreach (string existing in File.ReadLines(path))
                {
                    // A line with no separator is kept whole as a key, so hand-written lines still
                    // block duplicates.
                    int sep = TextFormat.FindSeparator(existing);
                    seen.Add(sep >= 0 ? existing[..sep] : existing);
                }

            // Opens for append with no byte order mark. AutoFlush puts each recorded line on disk
            // as soon as it is written.
            writer = new StreamWriter(path, true, new UTF8Encoding(false)) { AutoFlush = true };

            Type objType = FindType("UnityEngine.Object");

            foreach (string fullName in new[] { "Il2CppTMPro.TMP_Text", "UnityEngine.UI.Text" })
            {
                Type type = FindType(fullName);
                PropertyInfo text = type?.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                if (type == null || text == null) continue;

                object il2cppType = ToIl2CppType(type);
                if (il2cppType == null) continue;

                // findObjects is resolved only once, from the runtime type of the first converted
                // Il2Cpp type object.
                if (findObjects == null && objType != null)
                    findObjects = objType.GetMethod("FindObjectsOfType", BindingFlags.Public | BindingFlags.Static,
                        null, new[] { il2cppType.GetType() }, null);

                Targets.Add(new Target { Type = type, Il2CppType = il2cppType, Text = text });
            }

            // Tick does nothing unless the lookup method and at least one text type were both
            // found.
            active = findObjects != null && Targets.Count > 0;
            Plugin.Log.Msg(active
                ? $"Modo dump ativo ({Targets.Count} tipos de texto, varredura a cada {IntervalMs} ms). Arquivo: {path}"
                : "Modo dump não iniciado: tipos de texto do jogo não encontrados.");
        }

        // Object.Il2CppType é genérica: mapeia o System.Type gerenciado para o Il2Cpp.Type.
        private static object ToIl2CppType(Type t)
        {
            Type il2cppTypeType = typeof(Il2CppObjectBase).Assembly.GetType("Il2CppInterop.Runtime.Il2CppType");
            MethodInfo from = il2cppTypeType?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "From" && m.GetParameters().FirstOrDefault()?.ParameterType == typeof(Type))
                .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            if (from == null) return null;

            // The first parameter gets the managed type, any bool parameter gets false and the
            // rest get their declared defaults. For example, From(Type, bool) is called as (t,
            // false).
            object[] args = from.GetParameters().Select((p, i) =>
                i == 0 ? t : (p.ParameterType == typeof(bool) ? false : p.DefaultValue)).ToArray();
            return from.Invoke(null, args);
        }

        public static void Tick()
        {
            if (!active || Clock.ElapsedMilliseconds < nextScan) return;
            // The next deadline counts from now, so a late frame does not cause a burst of
            // catch-up scans.
            nextScan = Clock.ElapsedMilliseconds + IntervalMs;

            foreach (Target target in Targets)
            {
                try
                {
                    if (findObjects.Invoke(null, new[] { target.Il2CppType }) is not IEnumerable objects) continue;
                    foreach (object obj in objects)
                    {
                        if (obj is not Il2CppObjectBase proxy || proxy.Pointer == IntPtr.Zero) continue;
                        // Rewraps the native pointer in the concrete proxy type, through a
                        // constructor that takes the pointer, so the typed text property can be
                        // read.
                        object wrapped = Activator.CreateInstance(target.Type, proxy.Pointer);
                        Record(target.Text.GetValue(wrapped) as string);
                    }
                }
                catch (Exception ex)
                {
                    // errors is shared by all targets and is never reset. Only the first three
                    // failures are logged, and the twentieth failure turns dumping off for the
                    // rest of the session.
                    if (++errors <= 3) Plugin.Log.Warning($"Falha na varredura de {target.Type.Name}: {ex.InnerException?.Message ?? ex.Message}");
                    if (errors >= 20) { active = false; Plugin.Log.Error("Modo dump desativado após falhas repetidas."); }
                }
            }
        }

        public static void Close()
        {
            // A failed dispose is ignored.
            try { writer?.Dispose(); } catch { }
        }

        /// <summary>
        /// Looks in the loaded assemblies first, then tries loading three known Unity assemblies by
        /// name. Returns null if none of them has the type.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(fullName, throwOnError: false);
                if (t != null) return t;
            }
            foreach (string asmName in new[] { "UnityEngine.CoreModule", "Unity.TextMeshPro", "UnityEngine.UI" })
            {
                try
                {
                    Type t = Assembly.Load(asmName).GetType(fullName, throwOnError: false);
                    if (t != null) return t;
                }
                catch { }
            }
            return null;
        }

        private static void Record(string text)
        {
            // Skips blank text and text over 4000 characters.
            if (string.IsNullOrWhiteSpace(text) || text.Length > 4000) return;
            if (!text.Any(char.IsLetter)) return; // ignora números, timers, símbolos
            string escaped = TextFormat.Escape(text);
            if (ignore.Contains(escaped)) return; // já traduzido
            // seen.Add returns false for a key already recorded, which keeps each key to a single
            // line in the file.
            if (!seen.Add(escaped)) return;
            // The value after "=" is left empty so a translation can be filled in.
            writer.WriteLine(escaped + "=");
        }
    }
}
