/*
 * Checks what the plug-in does on its own inside one game process, using wait lines to let its
 * timers run out before look reads the furniture state, and reading the files left in the folder
 * afterwards.
 */
using System.IO;
using Xunit;
using static Ship_Layout_Restorer.Tests.GameRun;

namespace Ship_Layout_Restorer.Tests
{
    /// <summary>What the plug-in does each frame, waiting out its own timers.</summary>
    public class AutoPlaceTests
    {
        [Fact]
        public void PurchasesDuringTheRoundGoToTheirSlotZeroSpot()
        {
            string dir = NewFolder();
            Run(dir, "quit");
            // Auto placement is off by default, so it is switched on in the config that the first
            // run wrote.
            Configure(dir, "Auto_Place_Buys", "true");
            File.AppendAllText(PresetsPath(dir), "\n[Preset 0 - Saved]\nGoldfish = 1.5, 3.25, -10.75 | 270, 0, 0\nFridge = 1, 1, -11 | 270, 0, 0\n");
            // Fridge is bought before the ten-second wait and stays on its default spot; Goldfish,
            // bought after it with a slot 0 spot, is placed there once wait 1.5 passes; Dog house
            // has no slot 0 line and is left alone.
            string o = Run(dir, "buy Fridge", "wait 10", "buy Goldfish", "buy Dog house", "wait 1.5", "look");
            Assert.Contains("Placed Goldfish.", o);
            Assert.DoesNotContain("Placed Fridge.", o);
            Assert.DoesNotContain("Placed Dog house.", o);
            Assert.Contains("Goldfish: at 1.5, 3.25, -10.75 | 270, 0, 0, shows", o);
            Assert.Contains("Fridge: on its default spot, shows", o);
        }
    }

    public class WelcomeMatTests
    {
        [Fact]
        public void XInBuildModeStoresTheMatAndTheNextRoundOfTheSaveStoresItAgain()
        {
            string dir = NewFolder();
            // Pressing x while building the mat stores it; reload starts another round of the same
            // save, where the mat is out again until wait 10 lets the plug-in store it once more.
            string o = Run(dir, "build Table", "x", "wait 1", "place 1 1 -12 270 0 0", "build Welcome mat", "x", "wait 1", "look", "reload", "look", "wait 10", "look");
            Assert.Contains("Table: at 1, 1, -12 | 270, 0, 0, shows", o);
            Assert.Contains("Welcome mat: stored, hidden\nJackOLantern", o);
            Assert.Contains("Welcome mat: on its default spot, shows", o);
            // Only the last look, the text before the final JackOLantern line, must show the mat
            // stored again.
            Assert.EndsWith("Welcome mat: stored, hidden", o.Substring(0, o.LastIndexOf("\nJackOLantern")));
            // The stored mat is recorded per save in the plug-in's state file.
            Assert.Contains("Save1|Welcome mat", File.ReadAllText(PluginFile(dir, "LorlaRo.Ship_Layout_Restorer.State.txt")));
        }
    }

    public class CozyLightsTests
    {
        [Fact]
        public void HiddenLightsStayHiddenInTheNextRoundAndComeBackWithTheShipLightsOn()
        {
            string dir = NewFolder();
            // After reload and wait 11 the lights are still hidden; turning the ship lights on and
            // typing -cz brings them back after wait 3.
            string o = Run(dir, "/f -cz", "reload", "wait 11", "look", "lights", "/f -cz", "wait 3", "look");
            Assert.Contains("Cozy lights: stored, hidden\nShip lights: on", o);
            Assert.Contains("Cozy lights restored.", o);
            Assert.EndsWith("Cozy lights: on its default spot, shows\nShip lights: on\n", o);
        }
    }
}
