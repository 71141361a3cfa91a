// Does MelonLoader's and the game's part, no more: usage: example <game folder> [label ...]
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;

MelonEnvironment.GameRootDirectory = Path.GetFullPath(args[0]);
var info = Assembly.Load("ScheduleI_PTBR").GetCustomAttribute<MelonInfoAttribute>();
var plugin = (MelonPlugin)Activator.CreateInstance(info.SystemType);
plugin.OnPreInitialization();
plugin.OnApplicationStarted();

// The scene: one TMP_Text a label.
foreach (var label in args[1..]) new TMP_Text { text = label };

var clock = Stopwatch.StartNew();
while (clock.Elapsed < TimeSpan.FromSeconds(20))
{
    plugin.OnUpdate();
    Thread.Sleep(1000 / 60);
}
plugin.OnApplicationQuit();
