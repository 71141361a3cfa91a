/*
 * Installs Portuguese translation text files into the game's AutoTranslator folder, points its
 * Config.ini at pt from en with both service endpoints blanked, and can drive the Dumper and
 * FullScan helpers. During pre-initialization it registers two preferences, copies the translation
 * files only when a SHA-256 stamp of their names and contents has changed, and then patches the
 * config. At application start, translated values read back from the deployed files are passed to
 * FullScan and Dumper, and each frame ticks whichever helper its preference enables. TextFormat
 * holds the escaping rules used to split translation lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MelonLoader;
using MelonLoader.Utils;

[assembly: MelonInfo(typeof(ScheduleI_PTBR.Plugin), ScheduleI_PTBR.Plugin.Id, "1.0.0", "ScheduleI_PTBR")]

namespace ScheduleI_PTBR
{
    public class Plugin : MelonPlugin
    {
        internal const string Id = "ScheduleI_PTBR";
        /// <summary>
        /// Stamp file in the AutoTranslator root holding "hash=" and "files=" lines from the last
        /// copy, compared on each start so unchanged files are not copied again.
        /// </summary>
        const string StampName = ".scheduleI_ptbr";
        const string LangDir = "Translation/pt/Text";
        internal static MelonLogger.Instance Log;

        MelonPreferences_Entry<bool> dumpMode;
        MelonPreferences_Entry<bool> fullScan;
        string atRoot;
        /// <summary>
        /// Full destination paths of the current source files, set by Deploy and read by
        /// LoadTranslatedValues; stays empty if Deploy finds no source or throws before reaching
        /// that point.
        /// </summary>
        List<string> deployedFiles = new List<string>();

        public override void OnPreInitialization()
        {
            Log = LoggerInstance;
            var cat = MelonPreferences.CreateCategory(Id, "Tradução PT-BR");
            dumpMode = cat.CreateEntry("DumpMode", false, "Modo dump",
                "Registra os textos exibidos em UserData/ScheduleI_PTBR_dump.txt");
            fullScan = cat.CreateEntry("FullScan", false, "Varredura completa",
                "Lê todos os textos e dados carregados na memória e grava em UserData/ScheduleI_PTBR_fullscan.txt");
            // atRoot must be set before Deploy and PatchConfig, which both build paths from it;
            // separate try blocks let the config be patched even if copying fails.
            atRoot = Path.Combine(MelonEnvironment.GameRootDirectory, "AutoTranslator");
            try { Deploy(); } catch (Exception e) { Log.Error("Falha ao instalar as traduções: " + e); }
            try { PatchConfig(); } catch (Exception e) { Log.Error("Falha ao ajustar o Config.ini: " + e); }
        }

        public override void OnApplicationStarted()
        {
            // LoadTranslatedValues runs once per enabled helper, so each helper receives its own
            // set.
            if (fullScan.Value)
                try { FullScan.Init(Path.Combine(MelonEnvironment.UserDataDirectory,
                    Id + "_fullscan.txt"), LoadTranslatedValues()); }
                catch (Exception e) { Log.Error("Falha ao iniciar a varredura completa: " + e); }

            if (!dumpMode.Value) return;
            try { Dumper.Init(Path.Combine(MelonEnvironment.UserDataDirectory, Id + "_dump.txt"),
                LoadTranslatedValues()); }
            catch (Exception e) { Log.Error("Falha ao iniciar o modo dump: " + e); }
        }

        public override void OnUpdate()
        {
            // The null checks cover frames that run before OnPreInitialization has created the
            // entries.
            if (dumpMode != null && dumpMode.Value) Dumper.Tick();
            if (fullScan != null && fullScan.Value) FullScan.Tick();
        }

        public override void OnApplicationQuit() { Dumper.Close(); }

        /// <summary>
        /// Prefers UserData/&lt;Id&gt; when it contains the language folder, otherwise returns the
        /// first folder named Id under the MelonLoader base directory that contains it, or null
        /// when none does.
        /// </summary>
        string FindSource()
        {
            var local = Path.Combine(MelonEnvironment.UserDataDirectory, Id);
            if (Directory.Exists(Path.Combine(local, LangDir))) return local;
            foreach (var dir in Directory.EnumerateDirectories(MelonEnvironment.MelonBaseDirectory,
                         Id, SearchOption.AllDirectories))
                if (Directory.Exists(Path.Combine(dir, LangDir))) return dir;
            return null;
        }

        void Deploy()
        {
            var src = FindSource();
            if (src == null) { Log.Error("Pasta de traduções não encontrada. Reinstale o pacote."); return; }
            var srcText = Path.Combine(src, LangDir);
            var dstText = Path.Combine(atRoot, LangDir);
            Directory.CreateDirectory(dstText);

            var files = new List<string>(Directory.GetFiles(srcText, "*.txt"));
            // Sorting by file name with ordinal comparison makes the hash independent of the order
            // GetFiles returns.
            files.Sort((a, b) => string.CompareOrdinal(Path.GetFileName(a), Path.GetFileName(b)));
            string hash = HashFiles(files);
            string stampPath = Path.Combine(atRoot, StampName);
            var stamp = ReadStamp(stampPath);
            var names = files.ConvertAll(f => Path.GetFileName(f));
            // Copies when there is no stored hash, the hash differs, or any expected file is
            // missing from the destination, for example after one was deleted by hand.
            if (!stamp.TryGetValue("hash", out string oldHash) || oldHash != hash
                || !names.TrueForAll(n => File.Exists(Path.Combine(dstText, n))))
            {
                // Only names recorded in the previous stamp and no longer in the source are
                // deleted; other files in the folder are left alone.
                if (stamp.TryGetValue("files", out string oldFiles))
                    foreach (var old in oldFiles.Split('|'))
                        if (old.Length > 0 && !names.Contains(old))
                        {
                            var stale = Path.Combine(dstText, old);
                            if (File.Exists(stale)) File.Delete(stale);
                        }
                foreach (var f in files)
                    File.Copy(f, Path.Combine(dstText, Path.GetFileName(f)), true);
                // The stamp is written only after every copy succeeds, so a failed copy leaves the
                // old hash and the copy is retried on the next start.
                File.WriteAllText(stampPath, "hash=" + hash + "\nfiles=" + string.Join("|", names)
                    + "\n", new UTF8Encoding(false));
                Log.Msg($"Traduções instaladas ({files.Count} arquivos).");
            }

            // Set even when nothing was copied, so the translated values can still be loaded.
            deployedFiles = names.ConvertAll(n => Path.Combine(dstText, n));
            var foreign = new List<string>();
            foreach (var name in Directory.GetFiles(dstText, "*.txt"))
            {
                var n = Path.GetFileName(name);
                // Files whose names begin with an underscore are left out of the conflict warning.
                if (!names.Contains(n) && !n.StartsWith("_")) foreign.Add(n);
            }
            if (foreign.Count > 0)
                Log.Warning("Arquivos de outras traduções em AutoTranslator/Translation/pt/Text podem conflitar: "
                    + string.Join(", ", foreign));
        }

        void PatchConfig()
        {
            Directory.CreateDirectory(atRoot);
            var path = Path.Combine(atRoot, "Config.ini");
            var lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            var before = string.Join("\n", lines);
            var bak = path + ".ptbr-bak";
            // The backup is made only once, so later runs never overwrite the first saved copy.
            if (File.Exists(path) && !File.Exists(bak)) File.Copy(path, bak);
            SetIni(lines, "Service", "Endpoint", "");
            SetIni(lines, "Service", "FallbackEndpoint", "");
            SetIni(lines, "General", "Language", "pt");
            SetIni(lines, "General", "FromLanguage", "en");
            // Comparing the joined text avoids rewriting the file when every key already had its
            // value.
            if (string.Join("\n", lines) != before)
            {
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
                Log.Msg("Config.ini do AutoTranslator ajustado para PT-BR.");
            }
        }

        /// <summary>
        /// Matches the section header case-insensitively and appends both header and key at the end
        /// if the section is missing. Otherwise it scans until the next line starting with "[" and
        /// replaces the first line starting with "key=" (any case); failing that, it inserts the
        /// key directly under the header.
        /// </summary>
        static void SetIni(List<string> lines, string section, string key, string value)
        {
            var header = "[" + section + "]";
            int start = lines.FindIndex(l => l.Trim().Equals(header, StringComparison.OrdinalIgnoreCase));
            if (start < 0) { lines.Add(header); lines.Add(key + "=" + value); return; }
            int end = lines.FindIndex(start + 1, l => l.TrimStart().StartsWith("["));
            if (end < 0) end = lines.Count;
            for (int i = start + 1; i < end; i++)
                if (lines[i].TrimStart().StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                    { lines[i] = key + "=" + value; return; }
            lines.Insert(start + 1, key + "=" + value);
        }

        HashSet<string> LoadTranslatedValues()
        {
            var set = new HashSet<string>(StringComparer.Ordinal);
            foreach (var path in deployedFiles)
            {
                if (!File.Exists(path)) continue;
                foreach (var raw in File.ReadLines(path))
                {
                    // Lines starting with "//", "r:" or "sr:" are skipped.
                    if (raw.StartsWith("//") || raw.StartsWith("r:") || raw.StartsWith("sr:")) continue;
                    int sep = TextFormat.FindSeparator(raw);
                    // Requires a non-empty key and value: "Hello=Olá" gives sep 5 and adds "Olá",
                    // while "=x" and "x=" add nothing. The value is stored still escaped.
                    if (sep > 0 && sep < raw.Length - 1) set.Add(raw.Substring(sep + 1));
                }
            }
            return set;
        }

        /// <summary>
        /// Feeds each name and then its bytes, in sorted order, so renaming a file also changes the
        /// hash; the result is 64 uppercase hex characters.
        /// </summary>
        static string HashFiles(List<string> files)
        {
            using (var sha = SHA256.Create())
            {
                foreach (var f in files)
                {
                    var name = Encoding.UTF8.GetBytes(Path.GetFileName(f));
                    sha.TransformBlock(name, 0, name.Length, null, 0);
                    var data = File.ReadAllBytes(f);
                    sha.TransformBlock(data, 0, data.Length, null, 0);
                }
                sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                return BitConverter.ToString(sha.Hash).Replace("-", "");
            }
        }

        /// <summary>
        /// Splits each line at its first "=", and later duplicate keys overwrite earlier ones;
        /// lines with no key before "=" are ignored.
        /// </summary>
        static Dictionary<string, string> ReadStamp(string path)
        {
            var d = new Dictionary<string, string>();
            if (!File.Exists(path)) return d;
            foreach (var line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1);
            }
            return d;
        }
    }

    static class TextFormat
    {
        public static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length + 8);
            // CRLF is collapsed first so it becomes one "\n" escape rather than "\r\n"; "a=b"
            // becomes "a\=b".
            foreach (char c in s.Replace("\r\n", "\n"))
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '=': sb.Append("\\="); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        public static int FindSeparator(string line)
        {
            for (int i = 0; i < line.Length; i++)
            {
                // A backslash skips the following character, so in "a\=b=c" the escaped "=" at
                // index 2 is passed over and 4 is returned.
                if (line[i] == '\\') i++;
                else if (line[i] == '=') return i;
            }
            return -1;
        }
    }
}
