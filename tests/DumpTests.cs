using System.IO;
using Il2CppTMPro;
using Xunit;

namespace ScheduleI_PTBR.Tests
{
    public class DumpTests
    {
        [Fact]
        public void UntranslatedTextsAreAppendedEscapedAndOnce()
        {
            using var game = new Game();
            game.Pack("Menu.txt", "Continue=Continuar\n");
            game.Write("UserData/MelonPreferences.cfg", "[ScheduleI_PTBR]\nDumpMode = true\n");
            foreach (var label in new[] { "Dump settings", "Line one\nA=B", "Continuar", "42 %", "   " })
                new TMP_Text { text = label };
            new UnityEngine.UI.Text { text = "Dump ui text" };
            string dump = game.File("UserData/ScheduleI_PTBR_dump.txt");

            Assert.Contains("Modo dump ativo (2 tipos de texto", game.Session());
            string[] lines = File.ReadAllLines(dump);
            Assert.Contains("Dump settings=", lines);
            Assert.Contains("Dump ui text=", lines);
            Assert.Contains("Line one\\nA\\=B=", lines);
            Assert.DoesNotContain("Continuar=", lines);
            Assert.DoesNotContain("42 %=", lines);
            Assert.DoesNotContain("   =", lines);

            game.Session();
            Assert.Equal(lines, File.ReadAllLines(dump));
        }

        [Fact]
        public void DumpModeOffMakesNoFile()
        {
            using var game = new Game();
            game.Pack("Menu.txt", "Continue=Continuar\n");
            new TMP_Text { text = "Dump off" };
            game.Session();
            Assert.False(File.Exists(game.File("UserData/ScheduleI_PTBR_dump.txt")));
        }
    }
}
