/*
 * Tests dump mode, which is turned on through the preferences file. With it on, a session writes
 * the untranslated texts of live TMP_Text and UI Text objects as empty "text=" entries, and a
 * second session adds nothing. With it off, no dump file is made.
 */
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
            // The file holds the escaped key "A=b" with the value "Valor=um". The line starting
            // with // is a comment, so "Comentário" is no known translation and must still be
            // dumped.
            game.Pack("Menu.txt", "Continue=Continuar\nA\\=b=Valor\\=um\n//Comment=Comentário\n");
            game.Write("UserData/MelonPreferences.cfg", "[ScheduleI_PTBR]\nDumpMode = true\n");
            foreach (var label in new[] { "Dump settings", "Line one\r\nA=B", "Continuar", "Valor=um", "Comentário",
                         "42 %", "   ", new string('a', 4001) })
                new TMP_Text { text = label };
            new UnityEngine.UI.Text { text = "Dump ui text" };
            string dump = game.File("UserData/ScheduleI_PTBR_dump.txt");

            Assert.Contains("Modo dump ativo (2 tipos de texto", game.Session());
            string[] lines = File.ReadAllLines(dump);
            Assert.Contains("Dump settings=", lines);
            Assert.Contains("Dump ui text=", lines);
            // The CRLF pair becomes one escaped \n and the equals sign becomes \=, so the entry
            // stays on one key=value line.
            Assert.Contains("Line one\\nA\\=B=", lines);
            Assert.Contains("Comentário=", lines);
            Assert.DoesNotContain("Continuar=", lines);
            Assert.DoesNotContain("Valor\\=um=", lines);
            Assert.DoesNotContain("42 %=", lines);
            Assert.DoesNotContain("   =", lines);
            Assert.DoesNotContain(new string('a', 4001) + "=", lines);

            // A second session over the same objects must leave the file unchanged line for line.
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
