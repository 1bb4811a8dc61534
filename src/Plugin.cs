/*
 * Runs on the host as a BepInEx plugin that keeps ship furniture layouts in a text presets file,
 * and watches each round to restore extras, store the Welcome mat and place newly bought
 * furniture. Defaults builds slots 0-10 from the built-in tables. Load lays the file over those
 * defaults, and Write regenerates the whole file from a Store, so Awake uses both to create or
 * migrate the file at startup. Update polls every frame: MatWatch and CozyWatch run each frame,
 * while Tick runs about every 700 ms and drives baselining, restoring extras and auto-placement
 * through FurnitureCommand. A separate state file records per-save extras under keys made of the
 * save id and the item name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ChatCommandAPI;
using UnityEngine;
using GameNetcodeStuff;
using Unity.Netcode;

namespace Ship_Layout_Restorer
{
    [BepInPlugin(GUID, "Ship_Layout_Restorer", "1.9.0")]
    [BepInDependency("baer1.ChatCommandAPI", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// GUID is part of both the state file name and the default presets file name, so changing
        /// it changes both paths on disk.
        /// </summary>
        public const string GUID = "LorlaRo.Ship_Layout_Restorer";
        /// <summary>
        /// Load compares this against the "# Defaults:" marker line of the file. Changing it makes
        /// every existing file count as an upgrade, which drops that file's built-in slots and
        /// rewrites the file on the next Awake.
        /// </summary>
        public const string DefaultsVersion = "1.8.0";

        /// <summary>
        /// These stay null until Awake binds them. PresetPath reads PresetsFile.Value, so Load and
        /// Write must not run before Awake.
        /// </summary>
        internal static ConfigEntry<string> KeepOnClear, PresetsFile;
        internal static ConfigEntry<bool> StoreExtras, AutoPlace;
        internal static ManualLogSource Log;
        /// <summary>
        /// Set in Awake from the dll location. It is the base folder for a relative presets file
        /// name and for the state file.
        /// </summary>
        internal static string PluginDir;

        /// <summary>
        /// Fixes both the set and the order of the furniture lines that Write emits. A key in a
        /// preset that is neither listed here nor "Cozy lights" is dropped when the file is
        /// rewritten.
        /// </summary>
        static readonly string[] Furniture = new string[]
            {"Dog house","Electric chair","Classic painting","Fridge","Sofa chair","Microwave","Disco Ball","Plushie pajama man","Goldfish",
             "Welcome mat","JackOLantern","Inverse Teleporter","Loud horn","Signal translator","Terminal","Bunkbeds","Romantic table","Table","Record player",
             "Light switch","Shower","Toilet","File Cabinet","Cupboard","Television","Teleporter"};
        internal static string[] AllFurniture { get { return Furniture; } }

        // 0: saved layout. 1-10: presets.
        static readonly string[] PresetNames = new string[]
        {
            "Saved","My Setup","Crazy Teleporter","Beehive","Mirrored","Inverted","Ceiling Furniture","Outside Furniture Grid","Custom 8","Custom 9","Custom 10"
        };
        /// <summary>
        /// Indexed in step with PresetNames. Each row is "Name=x, y, z | rotX, rotY, rotZ" or "Cozy
        /// lights=bought". Slot 0 and slots 8-10 start empty, so a fresh file shows blank values
        /// for them.
        /// </summary>
        static readonly string[][] PresetData = new string[][]
        {
            new string[0],
            new string[] // My Setup.
            {
                "Cozy lights=bought",
                "Dog house=1.13729048, 4.580828, -10.8193426 | 0, 1.00179122E-05, 0",
                "Electric chair=10.1209717, 3.63771582, -11.3743954 | 270, 270, 0",
                "Classic painting=-2.71196437, 1.14276636, -17.5732384 | 270, 180, 0",
                "Fridge=1.49420214, 4.420552, -10.8262568 | 270, 9.659345E-06, 0",
                "Sofa chair=3.227193, 4.32139254, -17.5127239 | 278.7447, 180.000031, 180.000015",
                "Microwave=1.34165788, 3.41585064, -10.7636261 | 270, 1.00179113E-05, 0",
                "Disco Ball=0.9585268, 4.040828, -10.7884607 | 270, 103.261269, 0",
                "Plushie pajama man=10.1071424, 2.115928, -14.6245174 | 270, 0, 0",
                "Goldfish=1.66791368, 3.26588416, -10.7976351 | 270, 0, 0",
                "Welcome mat=-5.05744171, 0.346222043, -14.1720371 | 270, 0, 0",
                "JackOLantern=0.9895336, 4.010828, -10.8093958 | 270, 270, 0",
                "Inverse Teleporter=6.819901, 2.13900828, -15.8713675 | 270, 64.7, 0",
                "Loud horn=10.5750074, 2.73233724, -12.667819 | 270, 180, 0",
                "Signal translator=9.771228, 0.4208452, -14.5651722 | 270, 0, 0",
                "Terminal=10.8989182, 3.13425827, -12.9037714 | 270, 1.00179122E-05, 0",
                "Bunkbeds=4.949032, 2.04171371, -16.74276 | 270.027985, 90, 0",
                "Romantic table=1.48312461, 4.240828, -10.7176485 | 271.282379, 17.2424717, 73.9737244",
                "Table=1.10685444, 4.240828, -10.7842379 | 270, 180, 0",
                "Record player=1.2608974, 4.310828, -10.7022238 | 271.6528, 129.618774, 90.00093",
                "Light switch=-5.162993, 2.3265965, -15.9850826 | 270, 90, 0",
                "Shower=6.82965755, 1.86898124, -16.1021423 | 270, 0, 0",
                "Toilet=1.25805664, 4.44082832, -10.8133478 | 270, 359.992523, 0",
                "File Cabinet=1.50776386, 1.06898952, -10.7920094 | 270.019775, 0, 0",
                "Cupboard=9.892296, 1.630511, -11.4973116 | 270, 1.00179122E-05, 0",
                "Television=1.25773787, 4.160828, -10.8200827 | 6.728352E-07, 9.657237E-06, 89.99508",
                "Teleporter=6.819901, 2.13900828, -15.8713675 | 270, 64.7, 0",
            },
            new string[] // Crazy Teleporter.
            {
                "Cozy lights=bought",
                "Dog house=1.13729048, 4.580828, -10.8193426 | 0, 1.00179122E-05, 0",
                "Electric chair=10.1209717, 3.63771582, -11.3743954 | 270, 270, 0",
                "Classic painting=-2.71196437, 1.14276636, -17.5732384 | 270, 180, 0",
                "Fridge=1.49420214, 4.420552, -10.8262568 | 270, 9.659345E-06, 0",
                "Sofa chair=3.227193, 4.32139254, -17.5127239 | 278.7447, 180.000031, 180.000015",
                "Microwave=1.34165788, 3.41585064, -10.7636261 | 270, 1.00179113E-05, 0",
                "Disco Ball=0.9585268, 4.040828, -10.7884607 | 270, 103.261269, 0",
                "Plushie pajama man=10.1071424, 2.115928, -14.6245174 | 270, 0, 0",
                "Goldfish=1.66791368, 3.26588416, -10.7976351 | 270, 0, 0",
                "Welcome mat=-5.05744171, 0.346222043, -14.1720371 | 270, 0, 0",
                "JackOLantern=0.9895336, 4.010828, -10.8093958 | 270, 270, 0",
                "Inverse Teleporter=6.819901, 2.13900828, -15.8713675 | 270, 64.7, 0",
                "Loud horn=10.5750074, 2.73233724, -12.667819 | 270, 180, 0",
                "Signal translator=9.771228, 0.4208452, -14.5651722 | 270, 0, 0",
                "Terminal=10.8989182, 3.13425827, -12.9037714 | 270, 1.00179122E-05, 0",
                "Bunkbeds=4.949032, 2.04171371, -16.74276 | 270.027985, 90, 0",
                "Romantic table=1.48312461, 4.240828, -10.7176485 | 271.282379, 17.2424717, 73.9737244",
                "Table=1.10685444, 4.240828, -10.7842379 | 270, 180, 0",
                "Record player=1.2608974, 4.310828, -10.7022238 | 271.6528, 129.618774, 90.00093",
                "Light switch=-5.162993, 2.3265965, -15.9850826 | 270, 90, 0",
                "Shower=6.82965755, 1.86898124, -16.1021423 | 270, 0, 0",
                "Toilet=1.25805664, 4.44082832, -10.8133478 | 270, 359.992523, 0",
                "File Cabinet=1.50776386, 1.06898952, -10.7920094 | 270.019775, 0, 0",
                "Cupboard=9.892296, 1.630511, -11.4973116 | 270, 1.00179122E-05, 0",
                "Television=1.25773787, 4.160828, -10.8200827 | 6.728352E-07, 9.657237E-06, 89.99508",
                "Teleporter=6.819901, 2.13900828, -15.8713675 | 0, 270, 0",
            },
            new string[] // Beehive.
            {
                "Terminal=7.43409967, 1.93730938, -16.4358082 | 270, 90, 0",
                "Bunkbeds=-5.187002, 3.79923439, -12.9998941 | 270, 270, 0",
                "Light switch=-5.162993, 2.3265965, -15.9850826 | 270, 90, 0",
                "File Cabinet=-5.21352243, 1.11267471, -13.2425184 | 270.019775, 90, 0",
                "Cupboard=9.819887, 1.63071132, -11.5646935 | 270.019775, 0, 0",
            },
            new string[] // Mirrored.
            {
                "Cozy lights=bought",
                "Dog house=1, 4.5, -17 | 0, 0, 0",
                "Electric chair=10.12097, 3.637716, -16.6256 | 270, 270, 0",
                "Classic painting=-2.5, 1, -10.5 | 270, 180, 0",
                "Fridge=1.5, 4.5, -17 | 270, 0, 0",
                "Sofa chair=3, 4.5, -10.5 | 279, 180, 180",
                "Microwave=1.5, 3.5, -17 | 270, 0, 0",
                "Disco Ball=0.9585268, 4.040828, -10.7884607 | 270, 103.261269, 0",
                "Plushie pajama man=10, 2, -13.5 | 270, 0, 0",
                "Goldfish=1.5, 3.5, -17 | 270, 0, 0",
                "Welcome mat=-5, 0.5, -14 | 270, 0, 0",
                "JackOLantern=1, 4, -17 | 270, 270, 0",
                "Inverse Teleporter=7, 2, -12 | 270, 65, 0",
                "Loud horn=10.5, 2.5, -15.5 | 270, 180, 0",
                "Signal translator=10, 0.5, -13.5 | 270, 0, 0",
                "Terminal=10.8989182, 3.13425827, -12.9037714 | 270, 1.00179122E-05, 0",
                "Bunkbeds=5, 2, -11.5 | 270, 90, 0",
                "Romantic table=1.5, 4, -17.5 | 271, 17, 74",
                "Table=1, 4, -17 | 270, 180, 0",
                "Record player=1.5, 4.5, -17.5 | 272, 130, 90",
                "Light switch=-5.162993, 2.3265965, -15.9850826 | 270, 90, 0",
                "Shower=7, 2, -12 | 270, 0, 0",
                "Toilet=1.5, 4.5, -17 | 270, 0, 0",
                "File Cabinet=1.5, 1, -17 | 270, 0, 0",
                "Cupboard=10, 1.5, -16.5 | 270, 0, 0",
                "Television=1.5, 4, -17 | 0, 0, 90",
                "Teleporter=7, 2, -12 | 270, 65, 0",
            },
            new string[] // Inverted.
            {
                "Cozy lights=bought",
                "Dog house=1.13729048, 4.580828, -10.8193426 | 0, 180, 180",
                "Electric chair=10.1209717, 3.63771582, -11.3743954 | 90, 90, 0",
                "Classic painting=-2.71196437, 1.14276636, -17.5732384 | 90, 180, 0",
                "Fridge=1.49420214, 4.420552, -10.8262568 | 90, 0, 0",
                "Sofa chair=3.227193, 4.32139254, -17.5127239 | 81.2553, 0, 0",
                "Microwave=1.34165788, 3.41585064, -10.7636261 | 90, 0, 0",
                "Disco Ball=0.9585268, 4.040828, -10.7884607 | 90, 256.7387, 0",
                "Plushie pajama man=10.1071424, 2.115928, -14.6245174 | 90, 0, 0",
                "Goldfish=1.66791368, 3.26588416, -10.7976351 | 90, 0, 0",
                "Welcome mat=-5.05744171, 0.346222043, -14.1720371 | 90, 0, 0",
                "JackOLantern=0.9895336, 4.010828, -10.8093958 | 90, 90, 0",
                "Inverse Teleporter=6.819901, 2.13900828, -15.8713675 | 90, 295.3, 0",
                "Loud horn=10.5750074, 2.73233724, -12.667819 | 90, 180, 0",
                "Signal translator=9.771228, 0.4208452, -14.5651722 | 90, 0, 0",
                "Terminal=10.8989182, 3.13425827, -12.9037714 | 90, 0, 0",
                "Bunkbeds=4.949032, 2.04171371, -16.74276 | 89.972, 90, 180",
                "Romantic table=1.48312461, 4.240828, -10.7176485 | 88.7176, 162.7575, 253.9737",
                "Table=1.10685444, 4.240828, -10.7842379 | 90, 180, 0",
                "Record player=1.2608974, 4.310828, -10.7022238 | 88.3472, 50.3812, 270.0009",
                "Light switch=-5.162993, 2.3265965, -15.9850826 | 90, 270, 0",
                "Shower=6.82965755, 1.86898124, -16.1021423 | 90, 0, 0",
                "Toilet=1.25805664, 4.44082832, -10.8133478 | 90, 0.0075, 0",
                "File Cabinet=1.50776386, 1.06898952, -10.7920094 | 89.9802, 180, 180",
                "Cupboard=9.892296, 1.630511, -11.4973116 | 90, 0, 0",
                "Television=1.25773787, 4.160828, -10.8200827 | 0, 180, 269.9951",
                "Teleporter=6.819901, 2.13900828, -15.8713675 | 90, 295.3, 0",
            },
            new string[] // Ceiling Furniture.
            {
                "Cozy lights=bought",
                "Dog house=6, 10, -14 | 0, 0, 0",
                "Electric chair=10.1209717, 3.63771582, -11.3743954 | 270, 270, 0",
                "Classic painting=6.5, 10, -14 | 270, 180, 0",
                "Fridge=5, 10, -14 | 270, 0, 0",
                "Sofa chair=7.5, 10, -14 | 270, 180, 0",
                "Microwave=4.5, 10, -14 | 270, 0, 0",
                "Disco Ball=0.9585268, 4.040828, -10.7884607 | 270, 103.261269, 0",
                "Plushie pajama man=4, 10, -14 | 270, 0, 0",
                "Goldfish=3.5, 10, -14 | 270, 0, 0",
                "Welcome mat=7, 10, -14 | 270, 0, 0",
                "JackOLantern=3, 10, -14 | 270, 270, 0",
                "Inverse Teleporter=6.819901, 2.13900828, -15.8713675 | 270, 64.7, 0",
                "Loud horn=8, 10, -14 | 270, 180, 0",
                "Signal translator=9.771228, 0.4208452, -14.5651722 | 270, 0, 0",
                "Terminal=10.8989182, 3.13425827, -12.9037714 | 270, 1.00179122E-05, 0",
                "Bunkbeds=4.949032, 2.04171371, -16.74276 | 270.027985, 90, 0",
                "Romantic table=1.5, 10, -14 | 270, 0, 0",
                "Table=1, 10, -14 | 270, 180, 0",
                "Record player=2.5, 10, -14 | 270, 0, 0",
                "Light switch=-5.162993, 2.3265965, -15.9850826 | 270, 90, 0",
                "Shower=6.82965755, 1.86898124, -16.1021423 | 270, 0, 0",
                "Toilet=5.5, 10, -14 | 270, 0, 0",
                "File Cabinet=1.50776386, 1.06898952, -10.7920094 | 270.019775, 0, 0",
                "Cupboard=9.892296, 1.630511, -11.4973116 | 270, 1.00179122E-05, 0",
                "Television=2, 10, -14 | 0, 0, 90",
                "Teleporter=6.819901, 2.13900828, -15.8713675 | 270, 64.7, 0",
            },
            new string[] // Outside Furniture Grid.
            {
                "Cozy lights=bought",
                "Dog house=6, 4, 13 | 0, 0, 0",
                "Electric chair=10.1209717, 3.63771582, -11.3743954 | 270, 270, 0",
                "Classic painting=8, 4, 13 | 270, 180, 0",
                "Fridge=2, 4, 13 | 270, 0, 0",
                "Sofa chair=4, 4, 11 | 270, 180, 0",
                "Microwave=8, 4, 15 | 270, 0, 0",
                "Disco Ball=0.9585268, 4.040828, -10.7884607 | 270, 103.261269, 0",
                "Plushie pajama man=6, 4, 15 | 270, 0, 0",
                "Goldfish=4, 4, 15 | 270, 0, 0",
                "Welcome mat=2, 4, 11 | 270, 0, 0",
                "JackOLantern=2, 4, 15 | 270, 270, 0",
                "Inverse Teleporter=6.819901, 2.13900828, -15.8713675 | 270, 64.7, 0",
                "Loud horn=6, 4, 11 | 270, 180, 0",
                "Signal translator=9.771228, 0.4208452, -14.5651722 | 270, 0, 0",
                "Terminal=10.8989182, 3.13425827, -12.9037714 | 270, 1.00179122E-05, 0",
                "Bunkbeds=4.949032, 2.04171371, -16.74276 | 270.027985, 90, 0",
                "Romantic table=4, 4, 17 | 270, 0, 0",
                "Table=2, 4, 17 | 270, 180, 0",
                "Record player=8, 4, 17 | 270, 0, 0",
                "Light switch=-5.162993, 2.3265965, -15.9850826 | 270, 90, 0",
                "Shower=6.82965755, 1.86898124, -16.1021423 | 270, 0, 0",
                "Toilet=4, 4, 13 | 270, 0, 0",
                "File Cabinet=1.50776386, 1.06898952, -10.7920094 | 270.019775, 0, 0",
                "Cupboard=9.892296, 1.630511, -11.4973116 | 270, 1.00179122E-05, 0",
                "Television=6, 4, 17 | 0, 0, 90",
                "Teleporter=6.819901, 2.13900828, -15.8713675 | 270, 64.7, 0",
            },
            new string[0], // Custom 8-10: Your layouts go here as "Item = x, y, z | rotX, rotY, rotZ"
            new string[0],
            new string[0],
        };

        /// <summary>
        /// lastTick throttles Tick, and cozyTick throttles KeepCozyHidden. baseAt is the TickCount
        /// at which the owned items of a new round are baselined.
        /// </summary>
        int lastTick, cozyTick, baseAt;
        bool baselined;
        StartOfRound lastSor;
        /// <summary>
        /// Names of the unlockables owned at the last tick. A name that is newly added here counts
        /// as a purchase. Null means the next Tick must start a new round.
        /// </summary>
        HashSet<string> known;
        /// <summary>
        /// Maps a furniture name to the TickCount after which auto-placement stops retrying it.
        /// </summary>
        Dictionary<string, int> pending = new Dictionary<string, int>();

        // Welcome mat in build mode: drive the mode ourselves.
        int matId = -1, matCheck;
        /// <summary>
        /// matPrimeDue and matPrimeWait run a two-step priming that starts once per round.
        /// matPrimeAt holds first the start time and then the finish time. matPending with matCheck
        /// delays finishing a store by 400 ms after X is pressed.
        /// </summary>
        bool matPending, matPrimeDue, matPrimeWait; int matPrimeAt;
        StartOfRound matSor;

        /// <summary>
        /// Reflection cache for the Input System keyboard. kbInit makes the type lookup happen only
        /// once, even when it fails.
        /// </summary>
        static bool kbInit;
        static PropertyInfo kbCurrent, kbX, kbPressed;

        /// <summary>
        /// A rooted config value is used as it stands. Anything else is resolved next to the plugin
        /// dll.
        /// </summary>
        internal static string PresetPath
        {
            get
            {
                if (Path.IsPathRooted(PresetsFile.Value)) return PresetsFile.Value;
                return Path.Combine(PluginDir, PresetsFile.Value);
            }
        }

        /// <summary>Built-in presets 0-10.</summary>
        static Store Defaults()
        {
            Store s = new Store();
            for (int i = 0; i <= 10; i++)
            {
                s.Names[i] = PresetNames[i];
                // Keys are case-insensitive, so lookups by unlockable name match regardless of
                // case.
                s.Data[i] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string row in PresetData[i])
                {
                    // The key is everything before the first '=' and is not trimmed, so built-in
                    // rows must have no spaces around '='.
                    int eq = row.IndexOf('=');
                    s.Data[i][row.Substring(0, eq)] = row.Substring(eq + 1);
                }
            }
            return s;
        }

        internal static Store Load()
        {
            Store s = Defaults();                              // Fresh installs get default presets
            if (!File.Exists(PresetPath)) return s;
            string[] lines = File.ReadAllLines(PresetPath);
            // Only the exact marker written by Write counts. Any other version, or a missing
            // marker, sets Upgrade.
            bool marked = lines.Any(x => x.Trim() == "# Defaults: " + DefaultsVersion);
            s.Upgrade = !marked;
            // An upgraded file with no "[Preset 10" header is treated as numbering its custom
            // slots from 7, so those slots and numeric backups are shifted up by one below.
            bool blank = s.Upgrade && !lines.Any(x => x.Trim().StartsWith("[Preset 10"));
            int preset = -1; bool skip = false; string backup = null;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                Match bm = Regex.Match(line, @"^\[Backup\s+(\w+)\]$");
                if (bm.Success)
                {
                    backup = bm.Groups[1].Value;
                    preset = -1; skip = false;
                    int bn;
                    // For example, in such a file "[Backup 7]" is stored as backup "8", while a
                    // non-numeric backup name is kept as written.
                    if (blank && int.TryParse(backup, out bn) && bn >= 7) backup = (bn + 1).ToString();
                    s.Backups[backup] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                // Matches headers such as "[Preset 8 - My Layout]", where group 1 is "8" and group
                // 2 is "My Layout". The name part is optional.
                Match pm = Regex.Match(line, @"^\[Preset\s+(\d+)\s*(?:-\s*(.*?))?\s*\]$");
                if (pm.Success)
                {
                    backup = null;
                    preset = int.Parse(pm.Groups[1].Value);
                    // In a shifted file, old slot 7 becomes 8, and old slots 1-6 are skipped so
                    // the built-in presets come from Defaults. Slot 0 is never skipped.
                    if (blank)
                    {
                        if (preset >= 7) { preset++; skip = false; }
                        else skip = preset >= 1;
                    }
                    else skip = s.Upgrade && preset >= 1 && preset <= 7;
                    // Out-of-range slots set preset to -1, so their lines fall through to the
                    // check below and are ignored.
                    if (preset > 10) { preset = -1; continue; }
                    if (skip) continue;
                    // A header with no name keeps the default name. In a shifted file, a "Custom
                    // 7" name is renamed to match its new slot, for example "Custom 8".
                    if (pm.Groups[2].Success && pm.Groups[2].Value.Length > 0) s.Names[preset] = (blank && Regex.IsMatch(pm.Groups[2].Value, @"^Custom \d+$")) ? "Custom " + preset : pm.Groups[2].Value;
                    // A section in the file replaces the whole default dictionary of that slot,
                    // not just the entries it lists.
                    s.Data[preset] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }
                int eq = line.IndexOf('=');
                // Inside a backup section, every key=value line goes to that backup, and a
                // repeated key keeps the last value.
                if (backup != null && eq >= 0) { s.Backups[backup][line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim(); continue; }
                // Lines before any header, lines without '=', and lines of skipped or dropped
                // sections are ignored.
                if (preset < 0 || eq < 0 || skip) continue;
                s.Data[preset][line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return s;
        }

        internal static void Write(Store s)
        {
            List<string> o = new List<string>();
            // The marker comes first, so the next Load sees the current version and does not flag
            // an upgrade again.
            o.Add("# Defaults: " + DefaultsVersion);
            o.Add("# Ship_Layout_Restorer presets. One line per furniture:");
            o.Add("# Name = x, y, z | rotX, rotY, rotZ   (default = original spot, empty = skip)");
            o.Add("# Cozy lights = bought means the preset needs Cozy lights and shows them (empty = ignore them)");
            o.Add("# Preset 0 is what -s saves and -r restores. -s8 to -s10 save your own slots. [Backup] sections are old saves.");
            o.Add("");
            // All 11 slots are always written. A missing entry becomes "Name = " with an empty
            // value, which Load reads back as an empty string.
            for (int i = 0; i <= 10; i++)
            {
                o.Add("[Preset " + i + " - " + s.Names[i] + "]");
                string c;
                // Cozy lights always leads each section, even when the preset never set it.
                if (!s.Data[i].TryGetValue("Cozy lights", out c)) c = "";
                o.Add("Cozy lights = " + c);
                foreach (string f in Furniture)
                {
                    string v;
                    if (!s.Data[i].TryGetValue(f, out v)) v = "";
                    o.Add(f + " = " + v);
                }
                o.Add("");
            }
            foreach (KeyValuePair<string, Dictionary<string, string>> b in s.Backups)
            {
                // A backup with only blank values is left out entirely, and blank entries inside a
                // kept backup are skipped.
                if (!b.Value.Any(x => !string.IsNullOrWhiteSpace(x.Value))) continue;
                o.Add("[Backup " + b.Key + "]");
                foreach (KeyValuePair<string, string> kv in b.Value) if (!string.IsNullOrWhiteSpace(kv.Value)) o.Add(kv.Key + " = " + kv.Value);
                o.Add("");
            }
            // The whole file is regenerated, so comments and unknown keys that users add by hand
            // are not preserved.
            File.WriteAllLines(PresetPath, o.ToArray());
        }

        /// <summary>
        /// One state file per plugin folder, shared by all saves. Entries are separated by their
        /// save-id prefix.
        /// </summary>
        internal static string StatePath { get { return Path.Combine(PluginDir, GUID + ".State.txt"); } }

        /// <summary>
        /// Reads currentSaveFileName by reflection. It falls back to "save" when the manager, the
        /// field or the value is missing or empty, or when the read throws, so unknown saves share
        /// one key space.
        /// </summary>
        internal static string SaveId()
        {
            try
            {
                object gnm = FurnitureCommand.Static(typeof(GameNetworkManager), "Instance");
                if (gnm == null) return "save";
                FieldInfo fi = gnm.GetType().GetField("currentSaveFileName");
                string f = fi == null ? null : fi.GetValue(gnm) as string;
                return string.IsNullOrEmpty(f) ? "save" : f;
            }
            catch (Exception) { return "save"; }
        }

        /// <summary>
        /// Blank lines are dropped. A missing or unreadable file gives an empty set, so StateHas
        /// then reports false.
        /// </summary>
        static HashSet<string> StateLoad()
        {
            try { if (File.Exists(StatePath)) return new HashSet<string>(File.ReadAllLines(StatePath).Where(x => x.Trim().Length > 0)); }
            catch (Exception) { }
            return new HashSet<string>();
        }

        /// <summary>Whether an optional extra has already been added on this save.</summary>
        internal static bool StateHas(string item) { return StateLoad().Contains(SaveId() + "|" + item); }

        /// <summary>
        /// Rewrites the whole state file on every change. A failed read or write is swallowed, and
        /// the flag is then not recorded.
        /// </summary>
        internal static void StateSet(string item, bool on)
        {
            try
            {
                HashSet<string> set = StateLoad();
                string key = SaveId() + "|" + item;
                if (on) set.Add(key); else set.Remove(key);
                File.WriteAllLines(StatePath, set.ToArray());
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Resolved by reflection, so it returns false when the Input System assembly, the keyboard
        /// or the key is missing. wasPressedThisFrame is true only on the frame of the press, which
        /// is why this is polled every frame from Update.
        /// </summary>
        static bool XPressed()
        {
            try
            {
                if (!kbInit)
                {
                    kbInit = true;
                    // kbInit is already set, so a failed lookup is not retried on later frames.
                    var kbType = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");
                    if (kbType != null) { kbCurrent = kbType.GetProperty("current", BindingFlags.Static | BindingFlags.Public); kbX = kbType.GetProperty("xKey"); }
                }
                if (kbCurrent == null || kbX == null) return false;
                object dev = kbCurrent.GetValue(null, null); if (dev == null) return false;
                object xKey = kbX.GetValue(dev, null);      if (xKey == null) return false;
                if (kbPressed == null) kbPressed = xKey.GetType().GetProperty("wasPressedThisFrame");
                return kbPressed != null && (bool)kbPressed.GetValue(xKey, null);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Host-only and gated by Store_Mat_And_Lights. Comparisons of the form now - t &lt; 0 stay
        /// correct when Environment.TickCount wraps around, because the int subtraction wraps too.
        /// </summary>
        void MatWatch(int now)
        {
            if (!StoreExtras.Value) return;
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.unlockablesList == null) return;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost) return;

            // A new StartOfRound instance means a new round. The mat index is looked up again by
            // name, and priming is scheduled 10 seconds later.
            if (!ReferenceEquals(matSor, sor))
            {
                matSor = sor; matId = -1;
                matPending = false; matPrimeWait = false; matPrimeDue = true; matPrimeAt = Environment.TickCount + 10000;
                var list = sor.unlockablesList.unlockables;
                for (int i = 0; i < list.Count; i++)
                    if (string.Equals(list[i].unlockableName, "Welcome mat", StringComparison.OrdinalIgnoreCase)) { matId = i; break; }
            }
            if (matId < 0) return;
            UnlockableItem mat = sor.unlockablesList.unlockables[matId];
            // Re-applied each frame while the mat is owned, in case something resets canBeStored.
            if (FurnitureCommand.Owned(mat) && !mat.canBeStored) mat.canBeStored = true;

            // The second priming step runs 1200 ms after PrimeMatStart and blocks the rest of this
            // method until then.
            if (matPrimeWait)
            {
                if (now - matPrimeAt < 0) return;
                matPrimeWait = false;
                FurnitureCommand.PrimeMatFinish(matId);
                return;
            }
            // Priming starts only once per round. If PrimeMatStart returns false, no finish step
            // is scheduled.
            if (matPrimeDue && now - matPrimeAt >= 0)
            {
                matPrimeDue = false;
                if (FurnitureCommand.PrimeMatStart(matId))
                {
                    matPrimeWait = true;
                    matPrimeAt = now + 1200;
                }
                return;
            }
            // While a store is pending, new X presses are not checked. The store finishes 400 ms
            // after the press.
            if (matPending)
            {
                if (now - matCheck < 0) return;
                matPending = false;
                FurnitureCommand.FinishMatStore(matId);
            }
            else if (FurnitureCommand.InBuild() && XPressed())
            {
                // Only an X press while the Welcome mat is the selected build object schedules a
                // store. Other selections are only logged.
                bool sel = FurnitureCommand.Selected(matId);
                if (Log != null) Log.LogInfo("X pressed in build mode, Welcome mat selected: " + sel + ", can be stored: " + mat.canBeStored + ", stored: " + mat.inStorage);
                if (sel) { matPending = true; matCheck = now + 400; }
            }
        }

        /// <summary>Cozy lights. Polls every frame.</summary>
        void CozyWatch(int now)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null || sor.unlockablesList == null) return;
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost) return;
            // Runs for the host whenever a round exists, regardless of Store_Mat_And_Lights. Each
            // deadline fires once, because its flag is cleared by FinalizeCozy or just below.
            if (FurnitureCommand.CozyWaiting && now - FurnitureCommand.CozyWaitUntil >= 0) FurnitureCommand.FinalizeCozy();
            if (FurnitureCommand.LightsRefire && now - FurnitureCommand.LightsRefireAt >= 0)
            {
                FurnitureCommand.LightsRefire = false;
                FurnitureCommand.SendLights(true);
            }
        }

        void Update()
        {
            int now = Environment.TickCount;
            // Separate try blocks, so an exception in one watcher does not stop the other or Tick.
            // Exceptions are discarded without logging.
            try { MatWatch(now); } catch (Exception) { }
            try { CozyWatch(now); } catch (Exception) { }
            // Tick runs at most once per 700 ms. For example, with lastTick at 10000, Tick next
            // runs at now = 10700 or later. The difference is read unsigned, so the starting zero
            // counts as long ago even while TickCount is negative.
            if ((uint)(now - lastTick) < 700) return;
            lastTick = now;
            try { Tick(now); } catch (Exception) { }
        }

        void Tick(int now)
        {
            StartOfRound sor = StartOfRound.Instance;
            // Leaving the round forgets the known set, so the next round starts over with a new
            // baseline.
            if (sor == null || sor.unlockablesList == null) { known = null; lastSor = null; return; }
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsHost) return;
            List<UnlockableItem> list = sor.unlockablesList.unlockables;

            if (known == null || !ReferenceEquals(sor, lastSor))
            {
                // The first tick of a round only resets state and cozy flags, then waits 8 seconds
                // before baselining.
                lastSor = sor; known = new HashSet<string>(); baselined = false; baseAt = now + 8000; pending.Clear();
                FurnitureCommand.CozyHidden = false; FurnitureCommand.CozyHeld = null; FurnitureCommand.CozyStoredNow = false; FurnitureCommand.CozyWaiting = false; FurnitureCommand.LightsRefire = false;
                return;
            }

            if (!baselined)
            {
                if (now - baseAt < 0) return;
                // Everything owned at baseline counts as known, so furniture already on the ship
                // is never treated as a new purchase.
                foreach (UnlockableItem u in list) if (FurnitureCommand.Owned(u)) known.Add(u.unlockableName);
                baselined = true;
                // Extras and Cozy lights are restored once per round, right after the baseline.
                if (StoreExtras.Value) FurnitureCommand.RestoreExtras();
                FurnitureCommand.RestoreCozy();
                return;
            }

            if (StoreExtras.Value) FurnitureCommand.ForceStorable();

            foreach (UnlockableItem u in list)
            {
                string n = u.unlockableName;
                if (FurnitureCommand.Owned(u))
                {
                    // A newly owned item is always recorded as known. It is queued only when
                    // Auto_Place_Buys is on, with a 20-second deadline, so turning the option on
                    // later does not place earlier purchases.
                    if (known.Add(n) && AutoPlace.Value) pending[n] = now + 20000;
                }
                else known.Remove(n);
            }

            // Pending items wait here while StateOk is false. Their deadlines are checked only
            // inside this block, so waiting items are not dropped.
            if (pending.Count > 0 && FurnitureCommand.StateOk())
            {
                // The presets file is reread on each pass, so edits to slot 0 apply without a
                // restart.
                Store s = Load();
                var objs = FurnitureCommand.Objs();
                Dictionary<string, int> ids = FurnitureCommand.Ids();
                foreach (string n in pending.Keys.ToList())
                {
                    string pos;
                    // Items with no slot-0 position, or a blank one, are dropped rather than
                    // retried.
                    if (!s.Data[0].TryGetValue(n, out pos) || string.IsNullOrWhiteSpace(pos)) { pending.Remove(n); continue; }
                    try
                    {
                        // objs is passed by ref, so ApplyOne can replace the object list that
                        // later items in this loop use. A result of 1 means placed, 0 means give
                        // up, and any other value retries on later ticks until the 20-second
                        // deadline passes.
                        int res = FurnitureCommand.ApplyOne(n, pos, ref objs, ids);
                        if (res == 1) { ChatCommandAPI.Utils.Chat.Print("Placed " + n + ".", null); pending.Remove(n); }
                        else if (res == 0 || now - pending[n] > 0) pending.Remove(n);
                    }
                    catch (Exception) { pending.Remove(n); }
                }
            }

            // While CozyHidden is set, KeepCozyHidden runs about every 1.5 seconds. As with
            // lastTick, the difference is read unsigned.
            if (FurnitureCommand.CozyHidden && (uint)(now - cozyTick) > 1500)
            {
                cozyTick = now; FurnitureCommand.KeepCozyHidden();
            }
        }

        void Awake()
        {
            // Log and PluginDir must be set before the presets file is touched, because PresetPath
            // and StatePath build on PluginDir.
            Log = Logger;
            PluginDir = Path.GetDirectoryName(Info.Location);
            // Config values are bound before any presets file access, because PresetPath reads
            // Presets_File.
            KeepOnClear = Config.Bind("General", "Keep_On_Clear", "Signal translator", "Kept by -c and -h. Separate with commas");
            PresetsFile = Config.Bind("General", "Presets_File", GUID + ".Presets.txt", "Preset list file, next to the dll");
            StoreExtras = Config.Bind("General", "Store_Mat_And_Lights", true, "Lets -c and -h store Welcome mat. -c also stores Cozy lights");
            AutoPlace = Config.Bind("General", "Auto_Place_Buys", false, "Place new purchases at their preset 0 spot");
            try
            {
                // A missing file is created from the built-ins. An existing file is rewritten only
                // when Load flagged it as an upgrade, and otherwise it is left untouched.
                if (!File.Exists(PresetPath)) Write(Defaults());
                else
                {
                    Store migrated = Load();
                    if (migrated.Upgrade) Write(migrated);
                }
            }
            catch (Exception ex) { Logger.LogWarning("Presets file: " + ex.Message); }
            // Constructed once at startup, and the instance is not kept in a field.
            new FurnitureCommand();
        }

        /// <summary>Presets and backups live in one file.</summary>
        internal class Store
        {
            /// <summary>
            /// Names and Data are indexed by slot 0-10. Backups is keyed by the text after
            /// "[Backup". Upgrade is set by Load when the version marker is missing, and tells
            /// Awake to rewrite the file.
            /// </summary>
            public string[] Names = new string[11];
            public Dictionary<string, string>[] Data = new Dictionary<string, string>[11];
            public Dictionary<string, Dictionary<string, string>> Backups = new Dictionary<string, Dictionary<string, string>>();
            public bool Upgrade;
        }
    }

}
