/*
 * Tests what start-up does to the game folder. It copies the pack into the AutoTranslator text
 * folder and records the copied files in a stamp. It copies again only when the installed files no
 * longer match the pack, and removes files that left the pack. It reports unknown installed files,
 * finds a pack under Mods, and edits or creates Config.ini, keeping one backup.
 */
using System.IO;
using Xunit;

namespace ScheduleI_PTBR.Tests
{
    public class InstallTests
    {
        [Fact]
        public void PackIsCopiedWithStampAndCopiedAgainWhenItChanges()
        {
            using var game = new Game();
            game.Pack("Menu.txt", "Continue=Continuar\n");
            game.Pack("Old.txt", "Quit=Sair\n");

            Assert.Contains("Traduções instaladas (2 arquivos).", game.Start());
            Assert.Equal("Continue=Continuar\n", File.ReadAllText(game.Installed("Menu.txt")));
            Assert.True(File.Exists(game.Installed("Old.txt")));
            Assert.Contains("files=Menu.txt|Old.txt", File.ReadAllText(game.File("AutoTranslator/.scheduleI_ptbr")));
            // Nothing has changed since the stamp was written, so the second start installs
            // nothing and logs no install message.
            Assert.DoesNotContain("Traduções instaladas", game.Start());

            // Deleting one installed file is enough to make the next start install again, even
            // though the pack is unchanged.
            File.Delete(game.Installed("Menu.txt"));
            Assert.Contains("Traduções instaladas", game.Start());
            Assert.True(File.Exists(game.Installed("Menu.txt")));

            // Here Menu.txt changes and Old.txt leaves the pack. Two files the plugin never
            // installed appear in the target folder, one of them with a leading underscore.
            game.Pack("Menu.txt", "Continue=Continuar jogo\n");
            File.Delete(game.File("UserData/ScheduleI_PTBR/Translation/pt/Text/Old.txt"));
            game.Write("AutoTranslator/Translation/pt/Text/Other.txt", "Quit=Fechar\n");
            game.Write("AutoTranslator/Translation/pt/Text/_Mine.txt", "Quit=Fechar\n");
            string log = game.Start();

            // Only the one file still in the pack is counted. Old.txt, listed in the stamp, is
            // removed. Other.txt is kept and only warned about. The underscore file is not
            // mentioned.
            Assert.Contains("Traduções instaladas (1 arquivos).", log);
            Assert.Equal("Continue=Continuar jogo\n", File.ReadAllText(game.Installed("Menu.txt")));
            Assert.False(File.Exists(game.Installed("Old.txt")));
            Assert.True(File.Exists(game.Installed("Other.txt")));
            Assert.Contains("[Warning] Arquivos de outras traduções", log);
            Assert.Contains("Other.txt", log);
            Assert.DoesNotContain("_Mine.txt", log);
        }

        [Fact]
        public void MissingPackIsAnError()
        {
            using var game = new Game();
            Assert.Contains("[Error] Pasta de traduções não encontrada", game.Start());
        }

        [Fact]
        public void PackElsewhereUnderTheBaseFolderIsUsed()
        {
            using var game = new Game();
            // There is no pack under UserData, so the copy under Mods is the one installed.
            game.Write("Mods/ScheduleI_PTBR/Translation/pt/Text/Menu.txt", "Continue=Continuar\n");
            game.Start();
            Assert.True(File.Exists(game.Installed("Menu.txt")));
        }

        [Fact]
        public void ExistingConfigGetsTheKeysAndOneBackup()
        {
            using var game = new Game();
            game.Pack("Menu.txt", "Continue=Continuar\n");
            const string original = "[Service]\nEndpoint=GoogleTranslate\n[General]\nLanguage=es\n[Behaviour]\nMaxCharacters=200";
            game.Write("AutoTranslator/Config.ini", original);
            string config = game.File("AutoTranslator/Config.ini");

            Assert.Contains("Config.ini do AutoTranslator ajustado para PT-BR.", game.Start());
            // Endpoint is emptied in place, with FallbackEndpoint= put before it. FromLanguage=en
            // goes before Language, which becomes pt. Behaviour passes through unchanged.
            Assert.Equal(new[] { "[Service]", "FallbackEndpoint=", "Endpoint=", "[General]", "FromLanguage=en", "Language=pt",
                "[Behaviour]", "MaxCharacters=200" }, File.ReadAllLines(config));
            Assert.Equal(original, File.ReadAllText(config + ".ptbr-bak"));
            Assert.DoesNotContain("Config.ini", game.Start());

            // Setting Language back to en makes the next start adjust again. The backup from the
            // first edit is kept and not overwritten with the edited file.
            File.WriteAllText(config, File.ReadAllText(config).Replace("Language=pt", "Language=en"));
            Assert.Contains("Config.ini do AutoTranslator ajustado", game.Start());
            Assert.Equal(original, File.ReadAllText(config + ".ptbr-bak"));
        }

        [Fact]
        public void MissingConfigIsCreatedWithBothSections()
        {
            using var game = new Game();
            game.Start();
            // With no Config.ini, the file is created holding just the two sections and the four
            // keys the plugin sets.
            Assert.Equal(new[] { "[Service]", "FallbackEndpoint=", "Endpoint=", "[General]", "FromLanguage=en", "Language=pt" },
                File.ReadAllLines(game.File("AutoTranslator/Config.ini")));
        }
    }
}
