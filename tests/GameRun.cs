using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Ship_Layout_Restorer.Tests
{
    /// <summary>Runs the plug-in's start, the game program, on a game folder of its own.</summary>
    static class GameRun
    {
        public static string NewFolder() { return Path.Combine(Path.GetTempPath(), "slr-" + Guid.NewGuid().ToString("N")); }

        /// <summary>Types the lines on the program's input and returns all that it printed.</summary>
        public static string Run(string folder, params string[] lines)
        {
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Game.dll"));
            psi.ArgumentList.Add(folder);
            using (Process p = Process.Start(psi))
            {
                foreach (string l in lines) p.StandardInput.WriteLine(l);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output;
            }
        }

        public static string PluginFile(string folder, string name) { return Path.Combine(folder, "BepInEx", "plugins", name); }

        public static string PresetsPath(string folder) { return PluginFile(folder, "LorlaRo.Ship_Layout_Restorer.Presets.txt"); }

        public static string Presets(string folder) { return File.ReadAllText(PresetsPath(folder)); }

        public static string ConfigPath(string folder) { return Path.Combine(folder, "BepInEx", "config", "LorlaRo.Ship_Layout_Restorer.cfg"); }

        /// <summary>Sets a config value as a user edits it, after a first start has written the file.</summary>
        public static void Configure(string folder, string key, string value)
        {
            string[] lines = File.ReadAllLines(ConfigPath(folder));
            File.WriteAllLines(ConfigPath(folder), lines.Select(l => l.StartsWith(key + " =") ? key + " = " + value : l));
        }

        /// <summary>The lines of a presets file section, from its header to the next blank line.</summary>
        public static string[] Section(string text, string header)
        {
            return text.Split('\n').Select(l => l.TrimEnd('\r')).SkipWhile(l => l != header).Skip(1).TakeWhile(l => l.Length > 0).ToArray();
        }
    }
}
