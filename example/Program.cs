// Does MelonLoader's and the game's part, no more: usage: example <game folder> [label ...]
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Il2CppScheduleOne.Shop;
using Il2CppSystem.Collections.Generic;
using Il2CppTMPro;
using MelonLoader;
using MelonLoader.Utils;

MelonEnvironment.GameRootDirectory = Path.GetFullPath(args[0]);
var info = Assembly.Load("ScheduleI_PTBR").GetCustomAttribute<MelonInfoAttribute>();
var plugin = (MelonPlugin)Activator.CreateInstance(info.SystemType);
plugin.OnPreInitialization();
plugin.OnApplicationStarted();

// The scene: one TMP_Text a label, and the game's objects.
foreach (var label in args[1..]) new TMP_Text { text = label };
var tags = new List<string>();
tags.Add("Packaging");
new ItemDefinition { Name = "Baggie", Description = "A small plastic bag.", Tags = tags };
new Vendor { Title = "Gas Mart", Greeting = new DialogueLine { Text = "Welcome in!" } };
MelonEvents.OnSceneWasInitialized.Invoke(0, "Main");

var clock = Stopwatch.StartNew();
while (clock.Elapsed < TimeSpan.FromSeconds(20))
{
    plugin.OnUpdate();
    Thread.Sleep(1000 / 60);
}
plugin.OnApplicationQuit();
