// Stand-in for MelonLoader's API, not the real loader: only the members the plugin calls, and what the host
// (example/ or a test) needs to set the game folder, start the plugin and raise the scene event.
using System;
using System.IO;
using System.Reflection;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// This stub drops the version and author. MelonLoader's attribute keeps them as Version
        /// and Author.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonPlugin
    {
        MelonLogger.Instance logger;

        public MelonLogger.Instance LoggerInstance => logger ??= new MelonLogger.Instance(
            GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>()?.Name ?? GetType().Name);

        public virtual void OnPreInitialization() { }
        public virtual void OnApplicationStarted() { }
        public virtual void OnUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            readonly string name;

            public Instance(string name) { this.name = name; }

            public void Msg(string text) => Write("Msg", text);
            public void Warning(string text) => Write("Warning", text);
            public void Error(string text) => Write("Error", text);

            void Write(string level, string text) => Console.WriteLine($"[{name}] [{level}] {text}");
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
            => new MelonPreferences_Category(identifier);
    }

    public class MelonPreferences_Category
    {
        readonly string identifier;

        internal MelonPreferences_Category(string identifier) { this.identifier = identifier; }

        // The value of the key under [category] in UserData/MelonPreferences.cfg, else the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName = null,
            string description = null)
        {
            // This stub only reads the file, again on each call, and never writes the default
            // back. MelonLoader saves created entries to MelonPreferences.cfg.
            var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
            var path = Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");
            if (File.Exists(path) && TomlParser.ParseFile(path).TryGetValue(this.identifier, out TomlValue cat)
                && cat is TomlTable table && table.TryGetValue(identifier, out TomlValue value))
                entry.Value = TomletMain.To<T>(value);
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    public static class MelonEvents
    {
        public static readonly MelonEvent<int, string> OnSceneWasInitialized = new MelonEvent<int, string>();
    }

    public class MelonEvent<T1, T2>
    {
        Action<T1, T2> handlers;

        public void Subscribe(Action<T1, T2> handler) => handlers += handler;

        // Called by the host when the event happens.
        public void Invoke(T1 arg1, T2 arg2) => handlers?.Invoke(arg1, arg2);
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        // The game folder, set by the host before the plugin starts.
        public static string GameRootDirectory { get; set; }
        public static string MelonBaseDirectory => GameRootDirectory;
        public static string UserDataDirectory => Path.Combine(MelonBaseDirectory, "UserData");
    }
}
