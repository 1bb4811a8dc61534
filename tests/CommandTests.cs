/*
 * Drives the chat command end to end: each test types lines into a new game process through Run,
 * then checks the printed text, the look listing of furniture state and the presets file left in
 * the folder. Lines in one Run share one process, which is how undo, previews and the cozy-light
 * wait are checked. Tests that call Run again on the same folder carry state only through files
 * there, such as the presets file and its backup sections.
 */
using System.IO;
using Xunit;
using static Ship_Layout_Restorer.Tests.GameRun;

namespace Ship_Layout_Restorer.Tests
{
    /// <summary>The chat command, typed as chat lines into the running game.</summary>
    public class CommandTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own unused temp folder
        /// and starts with no config or presets file.
        /// </summary>
        readonly string dir = NewFolder();

        [Fact]
        public void RestorePlacesOwnedFurnitureBringsBackCozyLightsAndListsMissing()
        {
            // -cz first hides the cozy lights, so restoring preset 1 has to bring them back; wait
            // 2 gives them time to reappear before look.
            string o = Run(dir, "/f -cz", "/f -1", "wait 2", "look");
            // The missing list is cut after five of the twelve names, with a pointer to -m for the
            // rest.
            Assert.Contains("Restored 15 (My Setup). Missing 12: Dog house, Electric chair, Classic painting, Fridge, Sofa chair... -m lists all", o);
            Assert.Contains("Terminal: at 10.899, 3.134, -12.904 | 270, 0, 0, shows", o);
            Assert.Contains("Cozy lights: on its default spot, shows", o);
        }

        [Fact]
        public void RestoreAppliesDefaultAndStoredSkipsUnreadableSpotsAndReadsENotation()
        {
            // A first run writes the presets file, so the new section can be appended to it.
            Run(dir, "quit");
            // Table has only two coordinates and is skipped as unreadable, and Goldfish is not
            // owned, so it counts as missing; only Terminal, Shower and Toilet are restored,
            // giving 3.
            File.AppendAllText(PresetsPath(dir), "\n[Preset 8 - Mine]\nTerminal = 1.00179122E-05, 2, -12 | 270, 0, 0\nShower = default\n" +
                "Toilet = stored\nTable = 1, 2 | 0, 0, 0\nGoldfish = 1, 2, 3 | 0, 0, 0\n");
            string o = Run(dir, "/f -1", "/f -8", "look");
            Assert.Contains("Restored 3 (Mine). Missing 1: Goldfish", o);
            // 1.00179122E-05 is read as a number and shown with three decimals, so x prints as 0.
            Assert.Contains("Terminal: at 0, 2, -12 | 270, 0, 0, shows", o);
            Assert.Contains("Shower: on its default spot, shows", o);
            Assert.Contains("Toilet: stored, hidden", o);
            // Table keeps the spot that preset 1 gave it, because preset 8's unreadable line
            // leaves it untouched.
            Assert.Contains("Table: at 1.107, 4.241, -10.784 | 270, 180, 0, shows", o);
        }

        [Fact]
        public void SaveWritesTheLayoutAndKeepsTheOldContentsAsBackup()
        {
            // The first -s8 saves the start layout and the second saves preset 1's layout over it,
            // so the backup holds the first save.
            string o = Run(dir, "/f -s8", "/f -1", "/f -s8");
            Assert.Contains("Saved 14 to 8.", o);
            string[] saved = Section(Presets(dir), "[Preset 8 - Custom 8]");
            Assert.Contains("Cozy lights = bought", saved);
            // Saved positions use four decimals: 10.8989182 becomes 10.8989.
            Assert.Contains("Terminal = 10.8989, 3.1343, -12.9038 | 270, 0, 0", saved);
            // Unowned furniture is written with an empty value; Assert.Contains on the line array
            // needs the exact line, trailing space included.
            Assert.Contains("Dog house = ", saved);
            Assert.Contains("Terminal = default", Section(Presets(dir), "[Backup 8]"));
        }

        [Fact]
        public void PresetsAreListedOnThreeLines()
        {
            string o = Run(dir, "/f -p");
            // Eleven slots, 0 to 10, listed four, four and three per line.
            Assert.Contains("0 Saved, 1 My Setup, 2 Crazy Teleporter, 3 Beehive\n4 Mirrored, 5 Inverted, 6 Ceiling Furniture, 7 Outside Furniture Grid\n8 Custom 8, 9 Custom 9, 10 Custom 10\n", o);
        }

        [Fact]
        public void PreviewAndMissingListWhatAPresetLacks()
        {
            // -d1 only previews, so the final look still finds Terminal on its default spot; -m
            // with no number, typed after -d1, lists the same twelve, six names per line, while
            // preset 3 lacks nothing.
            string o = Run(dir, "/f -d1", "/f -m", "/f -m3", "look");
            Assert.Contains("Preset 1 (My Setup): moves 14, missing 12.\n-m1 lists the missing ones.\n", o);
            Assert.Contains("Missing 12:\nDog house, Electric chair, Classic painting, Fridge, Sofa chair, Microwave\n" +
                "Disco Ball, Plushie pajama man, Goldfish, Inverse Teleporter, Loud horn, Romantic table\n", o);
            Assert.Contains("Nothing missing.", o);
            Assert.Contains("Terminal: on its default spot", o);
        }

        [Fact]
        public void RenameCleansAndCutsTheName()
        {
            // Brackets and the equals sign, which the presets file uses for headers and values,
            // are dropped from the name, and the name is cut to 24 characters, as "A name that is
            // longer th" shows.
            string o = Run(dir, "/f -n8 [My] Base=Layout", "/f -n9 A name that is longer than allowed", "/f -n0 []", "/f -p");
            Assert.Contains("Preset 8 is now My BaseLayout.", o);
            Assert.Contains("8 My BaseLayout, 9 A name that is longer th, 10 Custom 10", o);
            Assert.Contains("Error: Use -n8 Name", o);
            Assert.Contains("[Preset 8 - My BaseLayout]", Presets(dir));
        }

        [Fact]
        public void ClearStoresAllButTheKeptItemsWithTheMatAndCozyLights()
        {
            string o = Run(dir, "/f -c", "look");
            // Eleven pieces are stored; Terminal, Cupboard, Light switch and the Signal translator
            // named in the default Keep_On_Clear stay out.
            Assert.Contains("Cleared 11.", o);
            foreach (string kept in new[] { "Signal translator", "Terminal", "Cupboard", "Light switch" }) Assert.Contains(kept + ": on its default spot, shows", o);
            foreach (string gone in new[] { "Welcome mat", "Cozy lights", "Television", "Bunkbeds" }) Assert.Contains(gone + ": stored, hidden", o);
        }

        [Fact]
        public void ClearFollowsKeepOnClearAndLeavesMatAndLightsWhenTheyAreNotToBeStored()
        {
            Run(dir, "quit");
            // The setting replaces the default list, so Signal translator is no longer kept, while
            // Terminal still is.
            Configure(dir, "Keep_On_Clear", "Television, Shower");
            Configure(dir, "Store_Mat_And_Lights", "false");
            string o = Run(dir, "/f -c", "look");
            // Television, Shower, the mat and the lights now stay and Signal translator is added,
            // so the count drops from 11 to 11 - 4 + 1 = 8.
            Assert.Contains("Cleared 8.", o);
            foreach (string kept in new[] { "Television", "Shower", "Welcome mat", "Cozy lights", "Terminal" }) Assert.Contains(kept + ": on its default spot, shows", o);
            Assert.Contains("Signal translator: stored, hidden", o);
        }

        [Fact]
        public void QuotaClearsIntoABackupAndTheSecondCallBringsItBack()
        {
            // -h after preset 1 stores ten pieces into a [Backup Quota] section and leaves the
            // cozy lights out.
            string o = Run(dir, "/f -1", "/f -h", "look");
            Assert.Contains("Cleared 10. -h again brings it back.", o);
            Assert.Contains("Shower: stored, hidden", o);
            Assert.Contains("Cozy lights: on its default spot, shows", o);
            // The backup keeps four decimals; look later shows 6.8297 as 6.83, three decimals with
            // the trailing zero dropped.
            Assert.Contains("Shower = 6.8297, 1.869, -16.1021 | 270, 0, 0", Section(Presets(dir), "[Backup Quota]"));
            // A new process finds the backup in the presets file, so the second -h works across a
            // restart and then removes the section.
            o = Run(dir, "/f -h", "look");
            Assert.Contains("Layout back (14).", o);
            Assert.Contains("Shower: at 6.83, 1.869, -16.102 | 270, 0, 0, shows", o);
            Assert.DoesNotContain("[Backup Quota]", Presets(dir));
        }

        [Fact]
        public void UndoReturnsToTheLayoutBeforeAndCanBeUndoneItself()
        {
            // The second -u undoes the first, so the mat goes from its preset 1 spot back to
            // storage; both report 14.
            string o = Run(dir, "/f -1", "/f -c", "/f -u", "look", "/f -u", "look");
            Assert.Contains("Undone 14.\nWelcome mat: at -5.057, 0.346, -14.172 | 270, 0, 0, shows", o);
            Assert.Contains("Undone 14.\nWelcome mat: stored, hidden", o);
        }

        [Fact]
        public void CozyToggleStoresAndReturnsTheLights()
        {
            // The third -cz comes right after the second and is refused while the lights are
            // returning; wait 2 lets them reappear.
            string o = Run(dir, "/f -cz", "look", "/f -cz", "/f -cz", "wait 2", "look");
            Assert.Contains("Cozy lights removed. They are in STORAGE.\n", o);
            Assert.Contains("Cozy lights: stored, hidden", o);
            Assert.Contains("Cozy lights restored.\nError: Wait a moment.\n", o);
            Assert.Contains("Cozy lights: on its default spot, shows", o);
        }

        [Fact]
        public void LuckCountsOwnedFurnitureThatIsOut()
        {
            string o = Run(dir, "/f -l", "buy Goldfish", "/f -l", "/f -c", "/f -l");
            // Buying Goldfish adds 0.01, from 0.04 to 0.05, and raises the clear count to 12; with
            // everything stored the value drops to 0.
            Assert.Contains("Luck Value: 0.04\nLuck Value: 0.05\nCleared 12.\nLuck Value: 0\n", o);
        }

        [Fact]
        public void DumpWritesMeasurementsInPlacementSpace()
        {
            string o = Run(dir, "/f -1", "/f -dump");
            Assert.Contains("Saved measurements file.", o);
            string dump = File.ReadAllText(PluginFile(dir, "Ship_Layout_Restorer_Measurements.txt"));
            Assert.Contains("world = placement + (1.25, 0.5, -3)", dump);
            Assert.Contains("player 0 inShip=True at 3, 0.3, -14", dump);
            Assert.Contains("   CozyLights active=True lights=1", dump);
            Assert.Contains("total=0.04", dump);
            // The mesh box is the stub collider's unit box around the placed point: 10.8989 ± 0.5
            // gives 10.4..11.4, printed with two decimals.
            Assert.Contains("Terminal: owned=True stored=False moved=True canBeStored=True\n   placed 10.8989, 3.1343, -12.9038 | 270, 0, 0\n" +
                "   mesh x 10.4..11.4  y 2.63..3.63  z -13.4..-12.4  (size 1 x 1 x 1)", dump);
            Assert.Contains("Goldfish: not found", dump);
            Assert.Contains("ShipInside [in HangarShip]: collider x -5.5..11.5  y -0.5..5.5  z -18..-10  (size 17 x 6 x 8)", dump);
        }

        [Fact]
        public void TrapPlacesFurnitureAroundAPlayerInTheShip()
        {
            // -c first stores the furniture; -t1 then places it around a player in the ship, -t:2
            // fails with Not in ship and -t3 with No player.
            string o = Run(dir, "/f -c", "/f -t1", "look", "/f -t:2", "/f -t3");
            Assert.Contains("Done.", o);
            Assert.Contains("Shower: at 3.158, 2.011, -13.992 | 270, 270, 0, shows", o);
            Assert.Contains("Toilet: at 2.665, 3.92, -13.992 | 270, 90, 0, shows", o);
            Assert.Contains("Error: Not in ship.\nError: No player.\n", o);
        }

        [Fact]
        public void RefusalsComeBeforeAnyChange()
        {
            // Each refused command prints one error in the order typed: Not ready before the game
            // is up, Host only as a client, the orbit error for -r after leave, range errors for
            // -11 and -n12, empty slot 0 for -0 and -d0, locked built-ins for -s3 and -n7, and the
            // usage line for -x.
            string o = Run(dir, "menu", "/f -p", "reload", "client", "/f -p", "/f -t1", "host", "land", "leave", "/f -r", "orbit",
                "/f -11", "/f -n12 X", "/f -0", "/f -d0", "/f -s3", "/f -n7 X", "/f -u", "/f -x", "look");
            Assert.Contains("Error: Not ready.\nError: Host only.\nError: Unknown option.\nError: Only in orbit or landed.\n" +
                "Error: Presets go from 0 to 10.\nError: Presets go from 0 to 10.\nError: Preset 0 is empty.\nError: Preset 0 is empty.\n" +
                "Error: Presets 1-7 are locked.\nError: Presets 1-7 are locked.\nError: Nothing to undo.\n" +
                "Error: Use -r -s -l -c -h -u -p -d# -m -n# -cz -cozy or -0 to -10\n", o);
            // No ": at " in the final look means that none of the refused commands moved any
            // furniture.
            Assert.DoesNotContain(": at ", o);
        }
    }
}
