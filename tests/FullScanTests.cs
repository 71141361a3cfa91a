/*
 * Tests the full scan, which the FullScan preference turns on and the scene event starts. The file
 * must open with a //UI section, then one section per game type. Each section lists a text once
 * across the whole file. Entries already in the file are kept.
 */
using System.Collections.Generic;
using System.IO;
using Il2CppScheduleOne.Shop;
using Il2CppTMPro;
using MelonLoader;
using Xunit;

namespace ScheduleI_PTBR.Tests
{
    public class FullScanTests
    {
        [Fact]
        public void ScanWritesUiThenGameTypesAndKeepsEarlierEntries()
        {
            using var game = new Game();
            game.Pack("Menu.txt", "Continue=Continuar\n");
            game.Write("UserData/MelonPreferences.cfg", "[ScheduleI_PTBR]\nFullScan = true\n");
            game.Write("UserData/ScheduleI_PTBR_fullscan.txt", "//Vendor\nEarlier text=\n");
            new TMP_Text { text = "Scan label" };
            new TMP_Text { text = "Shared text" };
            var tags = new Il2CppSystem.Collections.Generic.List<string>();
            tags.Add("Scan tag");
            tags.Add("Continuar");
            new ItemDefinition { Name = "Scan item", Description = "Shared text", Tags = tags };
            new Vendor { Title = "Scan vendor", Greeting = new DialogueLine { Text = "Scan greeting" } };

            // The scene event is raised once, after start and before the frames, which then run
            // for about 16 seconds.
            string log = game.Session(16, () => MelonEvents.OnSceneWasInitialized.Invoke(0, "Main"));

            Assert.Contains("Varredura #1 concluída", log);
            string[] lines = File.ReadAllLines(game.File("UserData/ScheduleI_PTBR_fullscan.txt"));
            Assert.Equal("//UI", lines[0]);
            var sections = new Dictionary<string, List<string>>();
            string section = null;
            // Each //name line opens a section and the lines after it go into that section. This
            // relies on the first line being a header, which is checked above.
            foreach (string line in lines)
                if (line.StartsWith("//")) sections[section = line[2..]] = new List<string>();
                else sections[section].Add(line);
            Assert.Contains("Scan label=", sections["UI"]);
            Assert.Contains("Shared text=", sections["UI"]);
            // "Shared text" is left out here because the UI section already has it. "Continuar" is
            // left out because it is a translation value in the pack.
            Assert.Equal(new[] { "Scan item=", "Scan tag=" }, sections["ItemDefinition"]);
            // The earlier entry is kept and the nested DialogueLine text is listed under Vendor.
            // The exact order asserted is alphabetical, not the order in which Title and Greeting
            // were set.
            Assert.Equal(new[] { "Earlier text=", "Scan greeting=", "Scan vendor=" }, sections["Vendor"]);
        }
    }
}
