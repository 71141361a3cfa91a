using System;
using System.IO;
using System.Reflection;
using System.Threading;
using MelonLoader;
using MelonLoader.Utils;
using Xunit;

// The plugin's statics, MelonEnvironment and the stand-in heap are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ScheduleI_PTBR.Tests
{
    // A temporary game folder, and the plugin started in it as example/ starts it.
    sealed class Game : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("ptbr").FullName;
        public MelonPlugin Plugin;

        public string Installed(string name) => Path.Combine(Root, "AutoTranslator/Translation/pt/Text", name);

        public string File(string relative) => Path.Combine(Root, relative);

        public void Write(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(File(relative)));
            System.IO.File.WriteAllText(File(relative), text);
        }

        public void Pack(string name, string text) => Write("UserData/ScheduleI_PTBR/Translation/pt/Text/" + name, text);

        // Creates the plugin that MelonInfo names and runs OnPreInitialization; returns what it logged.
        public string Start()
        {
            MelonEnvironment.GameRootDirectory = Root;
            var info = typeof(Plugin).Assembly.GetCustomAttribute<MelonInfoAttribute>();
            Plugin = (MelonPlugin)Activator.CreateInstance(info.SystemType);
            return Run(Plugin.OnPreInitialization);
        }

        // A whole session: start, the scene, frames for the given time, quit; returns what it logged.
        public string Session(int seconds = 1, Action scene = null)
        {
            string log = Start() + Run(Plugin.OnApplicationStarted) + Run(scene ?? (() => { }));
            var end = DateTime.UtcNow.AddSeconds(seconds + 0.2);
            while (DateTime.UtcNow < end) { log += Run(Plugin.OnUpdate); Thread.Sleep(1000 / 60); }
            return log + Run(Plugin.OnApplicationQuit);
        }

        public static string Run(Action hook)
        {
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { hook(); } finally { Console.SetOut(console); }
            return log.ToString();
        }

        public void Dispose() => Directory.Delete(Root, true);
    }
}
