/*
 * Collects every string a scene exposes and writes them, grouped into sections, to a file of
 * "key=" lines. Init reloads the saved sections and subscribes to scene initialization, and each
 * scene load sets a delayed deadline that Tick checks. When the deadline passes, Tick gathers UI
 * text into the "UI" section. It then walks ScriptableObject and MonoBehaviour instances whose
 * managed type is under Il2CppScheduleOne, descending through properties backed by native fields,
 * and files their strings under the root type's name. Found keeps growing across scans, and Save
 * rewrites the whole file each time from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using MelonLoader;

namespace ScheduleI_PTBR
{
    /// <summary>
    /// Varredura completa: lê todos os objetos vivos do jogo pela API da
    /// Unity via reflexão e coleta os textos dos campos string, agrupados
    /// por seção, depois de cada cena carregada.
    /// </summary>
    internal static class FullScan
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private const int MaxDepth = 4;
        private const int DelayMs = 15000;
        /// <summary>
        /// Maps section name to an ordinally sorted set of escaped strings. It is never cleared, so
        /// it accumulates across scans and sessions.
        /// </summary>
        private static readonly Dictionary<string, SortedSet<string>> Found = new(StringComparer.Ordinal);
        /// <summary>
        /// Per-type result of FieldProps, empty lists included, so reflection over a type happens
        /// only once.
        /// </summary>
        private static readonly Dictionary<Type, List<PropertyInfo>> PropCache = new();
        /// <summary>
        /// Maps a native "namespace.name" to its managed type, storing null results too so failed
        /// lookups are not repeated.
        /// </summary>
        private static readonly Dictionary<string, Type> TypeIndex = new(StringComparer.Ordinal);
        private static HashSet<string> ignore;
        private static string outPath;
        /// <summary>
        /// -1 means no scan is pending.
        /// </summary>
        private static long scanAt = -1;
        private static int scans;
        private static MethodInfo findAll;
        private static Type unityObject;

        public static void Init(string path, HashSet<string> translatedValues)
        {
            outPath = path;
            ignore = translatedValues;

            unityObject = FindType("UnityEngine.Object");
            Type resources = FindType("UnityEngine.Resources");
            // Chooses the non-generic overload that takes a single type argument.
            findAll = resources?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "FindObjectsOfTypeAll" && !m.IsGenericMethod && m.GetParameters().Length == 1);
            if (findAll == null || unityObject == null)
            {
                Plugin.Log.Error("Varredura completa indisponível: API da Unity não encontrada.");
                return;
            }

            // Mantém o que acumulou de sessões anteriores.
            if (File.Exists(path))
            {
                // Lines read before any header go into the section with an empty name.
                string section = "";
                foreach (string line in File.ReadLines(path))
                {
                    // A "//" line starts a new section named by the rest of that line, which is
                    // the same format Save writes, so saved sections load back unchanged.
                    if (line.StartsWith("//")) { section = line[2..]; continue; }
                    int sep = TextFormat.FindSeparator(line);
                    // Skips lines with no key or no separator. Saved keys are already escaped, so
                    // they bypass the filters in Add.
                    if (sep > 0) Add(section, line[..sep], escaped: true);
                }
            }

            // Varredura sob demanda: ao fim de cada cena carregada, após o
            // jogo instanciar os dados e preencher os campos.
            MelonEvents.OnSceneWasInitialized.Subscribe((_, name) => Schedule(name));
            Plugin.Log.Msg("Varredura completa ativa. Roda 15 s depois de cada cena carregar. Arquivo: " + path);
        }

        private static void Schedule(string scene)
        {
            // A scene that loads before the previous deadline pushes the scan back. Scenes at 0 s
            // and 10 s give a single scan at 25 s.
            scanAt = Clock.ElapsedMilliseconds + DelayMs;
            Plugin.Log.Msg($"Cena '{scene}' carregada, varredura completa em {DelayMs / 1000} s...");
        }

        public static void Tick()
        {
            if (scanAt < 0 || Clock.ElapsedMilliseconds < scanAt) return;
            // Cleared before scanning, so a failure in Save cannot make the scan repeat on every
            // frame.
            scanAt = -1;

            var sw = Stopwatch.StartNew();
            // The total counts a string once for each section that holds it, so the "new" figure
            // is the growth across all sets.
            int before = Found.Values.Sum(s => s.Count);
            // Each pass has its own try, so one failing pass does not skip the passes after it.
            try { ScanTexts(); }
            catch (Exception ex) { Plugin.Log.Warning("Falha nos textos de UI: " + ex.Message); }
            try { ScanObjects("UnityEngine.ScriptableObject"); }
            catch (Exception ex) { Plugin.Log.Warning("Falha nos dados do jogo: " + ex.Message); }
            try { ScanObjects("UnityEngine.MonoBehaviour"); }
            catch (Exception ex) { Plugin.Log.Warning("Falha nos componentes: " + ex.Message); }
            Save();
            scans++;
            int after = Found.Values.Sum(s => s.Count);
            Plugin.Log.Msg($"Varredura #{scans} concluída em {sw.ElapsedMilliseconds} ms: {after - before} textos novos, {after} no total.");
        }

        // ---- Enumeração de objetos vivos ----

        private static IEnumerable<Il2CppObjectBase> FindAll(string typeName)
        {
            Type t = FindType(typeName);
            if (t == null) yield break;
            object il2cppType = ToIl2CppType(t);
            if (il2cppType == null) yield break;

            // Unity's FindObjectsOfTypeAll also returns inactive objects and loaded assets, not
            // just objects in the scene.
            if (findAll.Invoke(null, new[] { il2cppType }) is not IEnumerable objects) yield break;
            foreach (object obj in objects)
                if (obj is Il2CppObjectBase proxy && proxy.Pointer != IntPtr.Zero) yield return proxy;
        }

        // ---- Varreduras ----

        private static void ScanTexts()
        {
            foreach (string fullName in new[] { "Il2CppTMPro.TMP_Text", "UnityEngine.UI.Text" })
            {
                Type type = FindType(fullName);
                PropertyInfo text = type?.GetProperty("text", BindingFlags.Instance | BindingFlags.Public);
                if (text == null) continue;

                // Each component is rewrapped in its concrete text type. A failure on one object
                // is skipped so the rest of the pass still runs.
                foreach (Il2CppObjectBase proxy in FindAll(fullName))
                    try { Add("UI", text.GetValue(Activator.CreateInstance(type, proxy.Pointer)) as string); }
                    catch { }
            }
        }

        // Dados do jogo e componentes: percorre as propriedades que espelham
        // campos nativos, descendo até MaxDepth níveis.
        private static void ScanObjects(string baseType)
        {
            foreach (Il2CppObjectBase proxy in FindAll(baseType))
            {
                try
                {
                    // The proxies come typed as the base class, so the most-derived type is
                    // resolved from the native object's class.
                    Type t = ManagedTypeOf(proxy.Pointer);
                    if (t == null || !t.FullName.StartsWith("Il2CppScheduleOne", StringComparison.Ordinal)) continue;

                    object wrapped = Activator.CreateInstance(t, proxy.Pointer);
                    // The visited set starts with the root pointer, so references that lead back
                    // to the root stop there.
                    Walk(wrapped, t, t.Name, 0, new HashSet<nint> { proxy.Pointer });
                }
                catch { }
            }
        }

        /// <summary>
        /// At depth MaxDepth, only the strings directly on the object are collected. Below that
        /// depth, nested objects and collections are followed as well.
        /// </summary>
        private static void Walk(object obj, Type t, string section, int depth, HashSet<nint> seen)
        {
            foreach (PropertyInfo p in FieldProps(t))
            {
                object value;
                try { value = p.GetValue(obj); } catch { continue; }
                if (value == null) continue;

                switch (value)
                {
                    case string s:
                        Add(section, s);
                        break;
                    // Managed enumerables are iterated directly. Il2Cpp collections fall through
                    // to the default case and are expanded by Visit.
                    case IEnumerable enumerable when depth < MaxDepth && value is not Il2CppObjectBase:
                        foreach (object item in enumerable) Visit(item, section, depth, seen);
                        break;
                    default:
                        if (depth < MaxDepth) Visit(value, section, depth, seen);
                        break;
                }
            }
        }

        private static void Visit(object v, string section, int depth, HashSet<nint> seen)
        {
            if (v is string s) { Add(section, s); return; }
            // The visited set is keyed by native pointer, so each native object is walked at most
            // once per root and reference cycles end.
            if (v is not Il2CppObjectBase o || o.Pointer == IntPtr.Zero || !seen.Add(o.Pointer)) return;

            Type t = v.GetType();
            // References to other Unity objects are not followed, which keeps the walk inside the
            // root's plain data objects.
            if (unityObject.IsAssignableFrom(t)) return; // componentes de UnityEngine não interessam
            // Il2Cpp lists and arrays are recognized by type name, and their items cost one extra
            // depth level before being walked.
            if (t.Name.StartsWith("List`1") || t.Name.StartsWith("Il2CppStringArray") || t.Name.StartsWith("Il2CppReferenceArray"))
            {
                foreach (object item in Items(v)) Visit(item, section, depth + 1, seen);
                return;
            }

            // Only objects under Il2CppScheduleOne are walked. Other Il2Cpp objects are dropped.
            if (t.FullName != null && t.FullName.StartsWith("Il2CppScheduleOne", StringComparison.Ordinal))
                Walk(v, t, section, depth + 1, seen);
        }

        private static IEnumerable<object> Items(object list)
        {
            Type t = list.GetType();
            // Lists expose Count and arrays expose Length. Both are read by index through
            // get_Item.
            PropertyInfo count = t.GetProperty("Count") ?? t.GetProperty("Length");
            MethodInfo getter = t.GetMethod("get_Item", new[] { typeof(int) });
            if (count == null || getter == null) yield break;

            int n;
            // If the count cannot be read, nothing is yielded. The loop stops after 5000 items,
            // and any item that fails to read or is null is skipped.
            try { n = Convert.ToInt32(count.GetValue(list)); } catch { yield break; }
            for (int i = 0; i < Math.Min(n, 5000); i++)
            {
                object item = null;
                try { item = getter.Invoke(list, new object[] { i }); } catch { }
                if (item != null) yield return item;
            }
        }

        private static List<PropertyInfo> FieldProps(Type t)
        {
            if (PropCache.TryGetValue(t, out List<PropertyInfo> cached)) return cached;

            var props = new List<PropertyInfo>();
            // Climbs the base classes only while they stay under Il2CppScheduleOne, so properties
            // of Unity base types are never read.
            for (Type c = t; c != null && c != typeof(object); c = c.BaseType)
            {
                if (c.FullName == null || !c.FullName.StartsWith("Il2CppScheduleOne", StringComparison.Ordinal)) break;
                foreach (PropertyInfo p in c.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (p.GetIndexParameters().Length == 0 && p.CanRead
                        && c.GetField("NativeFieldInfoPtr_" + p.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static) != null)
                        props.Add(p);
            }
            PropCache[t] = props;
            return props;
        }

        private static Type ManagedTypeOf(IntPtr obj)
        {
            IntPtr klass = IL2CPP.il2cpp_object_get_class(obj);
            if (klass == IntPtr.Zero) return null;
            string ns = Marshal.PtrToStringAnsi(IL2CPP.il2cpp_class_get_namespace(klass)) ?? "";
            string name = Marshal.PtrToStringAnsi(IL2CPP.il2cpp_class_get_name(klass)) ?? "";
            string full = ns.Length > 0 ? ns + "." + name : name;
            if (TypeIndex.TryGetValue(full, out Type cached)) return cached;
            // A native class "A.B" in namespace "X" is tried first as "Il2CppX.A.B" and then as
            // "X.A.B".
            cached = FindType("Il2Cpp" + full) ?? FindType(full);
            TypeIndex[full] = cached;
            return cached;
        }

        // ---- Coleta e gravação ----

        private static void Add(string section, string text, bool escaped = false)
        {
            if (text == null) return;
            string value = escaped ? text : TextFormat.Escape(text);
            // Text coming from the scene is filtered and checked against ignore in its escaped
            // form. Text reloaded from the file is stored as it is.
            if (!escaped)
            {
                if (string.IsNullOrWhiteSpace(text) || text.Length > 4000 || !text.Any(char.IsLetter)) return;
                if (ignore.Contains(value)) return;
            }
            if (!Found.TryGetValue(section, out SortedSet<string> set))
                Found[section] = set = new SortedSet<string>(StringComparer.Ordinal);
            set.Add(value);
        }

        private static void Save()
        {
            var sb = new StringBuilder();
            var emitted = new HashSet<string>(StringComparer.Ordinal);
            // "UI" is sorted as the empty string so it comes first, and the other sections follow
            // in ordinal order.
            foreach (var section in Found.OrderBy(k => k.Key == "UI" ? "" : k.Key, StringComparer.Ordinal))
            {
                // A string is written only under the first section that holds it. It still stays
                // in every set in Found.
                List<string> fresh = section.Value.Where(emitted.Add).ToList(); // sem duplicar entre seções
                if (fresh.Count == 0) continue;
                sb.Append("//").Append(section.Key).Append('\n');
                foreach (string key in fresh) sb.Append(key).Append("=\n");
            }
            // Rewrites the whole file with no byte order mark and "\n" line endings, in the same
            // format Init reads back.
            File.WriteAllText(outPath, sb.ToString(), new UTF8Encoding(false));
        }

        // Object.Il2CppType é genérica: mapeia o System.Type gerenciado para o Il2Cpp.Type.
        private static object ToIl2CppType(Type t)
        {
            Type il2cppTypeType = typeof(Il2CppObjectBase).Assembly.GetType("Il2CppInterop.Runtime.Il2CppType");
            MethodInfo from = il2cppTypeType?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "From" && m.GetParameters().FirstOrDefault()?.ParameterType == typeof(Type))
                .OrderBy(m => m.GetParameters().Length).FirstOrDefault();
            if (from == null) return null;

            object[] args = from.GetParameters().Select((p, i) =>
                i == 0 ? t : (p.ParameterType == typeof(bool) ? false : p.DefaultValue)).ToArray();
            return from.Invoke(null, args);
        }

        /// <summary>
        /// Unlike Dumper, each lookup is guarded and Assembly-CSharp is also tried, so game types
        /// can be found.
        /// </summary>
        private static Type FindType(string fullName)
        {
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                try { t = asm.GetType(fullName, throwOnError: false); } catch { }
                if (t != null) return t;
            }
            foreach (string asmName in new[] { "UnityEngine.CoreModule", "Unity.TextMeshPro", "UnityEngine.UI", "Assembly-CSharp" })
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
    }
}
