/*
 * Checks the start of the plug-in on a game folder: the config and presets files a first start
 * writes, how edited settings are read on the next start, and how an existing presets file is
 * migrated or kept as it is, depending on its Defaults header and its number of slots.
 */
using System.IO;
using Xunit;
using static Ship_Layout_Restorer.Tests.GameRun;

namespace Ship_Layout_Restorer.Tests
{
    /// <summary>The plug-in's start: its config, its presets file and its command.</summary>
    public class StartTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts on its own unused folder.
        /// </summary>
        readonly string dir = NewFolder();

        [Fact]
        public void StartWritesConfigAndPresetsAndRegistersTheCommandAndReadsEditedSettings()
        {
            // /furn and /furniture reach the same command as /f.
            string o = Run(dir, "/furn -p");
            Assert.Contains("0 Saved, 1 My Setup", o);
            string config = File.ReadAllText(ConfigPath(dir));
            foreach (string line in new[] { "Keep_On_Clear = Signal translator", "Presets_File = LorlaRo.Ship_Layout_Restorer.Presets.txt", "Store_Mat_And_Lights = True", "Auto_Place_Buys = False" })
                Assert.Contains(line, config);
            string presets = Presets(dir);
            Assert.StartsWith("# Defaults: 1.8.0", presets);
            // Built-in presets are written with full float precision, E notation included.
            Assert.Contains("Terminal = 10.8989182, 3.13425827, -12.9037714 | 270, 1.00179122E-05, 0", Section(presets, "[Preset 1 - My Setup]"));

            // Presets_File names a file in the plugins folder, which the next start uses.
            Configure(dir, "Presets_File", "Mine.txt");
            Run(dir, "/furniture -n8 Ours");
            Assert.Contains("[Preset 8 - Ours]", File.ReadAllText(PluginFile(dir, "Mine.txt")));
        }

        [Fact]
        public void TenSlotFileOfTheOlderVersionMovesCustomSlotsUpAndKeepsSlotZero()
        {
            // No run has made the plugins folder yet, so it must be created before the file can be
            // written.
            Directory.CreateDirectory(Path.GetDirectoryName(PresetsPath(dir)));
            // Slot 0 stays as it is and slot 1 gets the current built-in, while old slots 7 to 9
            // and their backups each move up one: 7 becomes 8, the empty 8 becomes Custom 9, and 9
            // becomes 10 with its name Base kept.
            File.WriteAllText(PresetsPath(dir), "# Defaults: 1.4.1\n[Preset 0 - Saved]\nTerminal = 1, 2, 3 | 0, 0, 0\n\n[Preset 1 - My Setup]\nTerminal = 9, 9, 9 | 0, 0, 0\n\n" +
                "[Preset 7 - Custom 7]\nShower = 4, 5, 6 | 0, 0, 0\n\n[Preset 8 - Custom 8]\n\n[Preset 9 - Base]\nToilet = default\n\n[Backup 7]\nShower = default\n");
            Run(dir, "quit");
            string presets = Presets(dir);
            Assert.StartsWith("# Defaults: 1.8.0", presets);
            Assert.Contains("Terminal = 1, 2, 3 | 0, 0, 0", Section(presets, "[Preset 0 - Saved]"));
            Assert.Contains("Terminal = 10.8989182, 3.13425827, -12.9037714 | 270, 1.00179122E-05, 0", Section(presets, "[Preset 1 - My Setup]"));
            Assert.Contains("Shower = 4, 5, 6 | 0, 0, 0", Section(presets, "[Preset 8 - Custom 8]"));
            Assert.Contains("[Preset 9 - Custom 9]", presets);
            Assert.Contains("Toilet = default", Section(presets, "[Preset 10 - Base]"));
            Assert.Contains("Shower = default", Section(presets, "[Backup 8]"));
        }

        [Fact]
        public void ElevenSlotFileOfAnotherVersionGetsNewBuiltInsAndACurrentFileStaysAsItIs()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PresetsPath(dir)));
            // This eleven-slot file has another Defaults header, so its built-ins are replaced
            // while slot 10 is kept.
            File.WriteAllText(PresetsPath(dir), "# Defaults: 1.7.0\n[Preset 1 - Old]\nTerminal = 9, 9, 9 | 0, 0, 0\n\n[Preset 10 - Mine]\nShower = 4, 5, 6 | 0, 0, 0\n");
            Run(dir, "quit");
            string presets = Presets(dir);
            Assert.Contains("[Preset 1 - My Setup]", presets);
            Assert.Contains("Shower = 4, 5, 6 | 0, 0, 0", Section(presets, "[Preset 10 - Mine]"));

            string current = "# Defaults: 1.8.0\n# kept by hand\n[Preset 8 - Hand]\nTerminal = 1, 2, 3 | 0, 0, 0\n";
            File.WriteAllText(PresetsPath(dir), current);
            // A file with the current header, hand-written lines included, is read as it is and
            // stays byte for byte unchanged after a restore.
            Assert.Contains("Restored 1 (Hand).", Run(dir, "/f -8"));
            Assert.Equal(current, Presets(dir));
        }
    }
}
