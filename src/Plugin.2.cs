using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;

namespace Ship_Layout_Restorer;

[BepInPlugin(GUID, "Ship_Layout_Restorer", "1.4.1"), BepInDependency("baer1.ChatCommandAPI")]
public class Plugin : BaseUnityPlugin
{
    public const string DefaultsVersion = "1.4.1";
    public const string GUID = "LorlaRo.Ship_Layout_Restorer";

    internal static string[] AllFurniture => Furniture;

    private static readonly string[] Furniture =
    {
        "Dog house", "Electric chair", "Classic painting", "Fridge", "Sofa chair",
        "Microwave", "Disco Ball", "Plushie pajama man", "Goldfish", "Welcome mat",
        "JackOLantern", "Inverse Teleporter", "Loud horn", "Signal translator", "Terminal",
        "Bunkbeds", "Romantic table", "Table", "Record player", "Light switch",
        "Shower", "Toilet", "File Cabinet", "Cupboard", "Television", "Teleporter",
    };

    private static readonly string[] PresetNames =
    {
        "Saved", "My Setup", "Crazy Teleporter", "Beehive", "Mirrored",
        "Ceiling Furniture", "Outside Furniture Grid", "Custom 7", "Custom 8", "Custom 9",
    };

    private static readonly string[][] PresetData =
    {
        // Slot 0: Saved - filled from the live save by -s
        new string[0],

        new[]
        {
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

        new[]
        {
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

        new[]
        {
            "Terminal=7.46616554, 1.93722069, -16.338316 | 270, 90, 0",
            "Bunkbeds=-5.187002, 3.79923439, -12.9998941 | 270, 270, 0",
            "Light switch=-5.162993, 2.3265965, -15.9850826 | 270, 90, 0",
            "File Cabinet=-5.21352243, 1.11267471, -13.2425184 | 270.019775, 90, 0",
            "Cupboard=9.819887, 1.63071132, -11.5646935 | 270.019775, 0, 0",
        },

        new[]
        {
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

        new[]
        {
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

        new[]
        {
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
        new string[0], new string[0], new string[0],
    };

    internal class Store
    {
        public bool Upgrade;
        public string[] Names = new string[10];
        public Dictionary<string, string>[] Data = new Dictionary<string, string>[10];
    }

    internal static ConfigEntry<string> KeepOnClear;
    internal static ConfigEntry<string> PresetsFile;
    internal static string PluginDir;

    internal static string PresetPath => Path.IsPathRooted(PresetsFile.Value)
        ? PresetsFile.Value : Path.Combine(PluginDir, PresetsFile.Value);

    private static Store Defaults()
    {
        var s = new Store();
        for (var i = 0; i < 10; i++)
        {
            s.Names[i] = PresetNames[i];
            s.Data[i] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in PresetData[i])
            {
                var t = l.IndexOf('=');
                s.Data[i][l.Substring(0, t)] = l.Substring(t + 1);
            }
        }
        return s;
    }

    internal static Store Load()
    {
        var s = Defaults();
        if (!File.Exists(PresetPath)) return s;
        var lines = File.ReadAllLines(PresetPath);
        s.Upgrade = !lines.Any(x => x.Trim() == "# Defaults: " + DefaultsVersion);
        var cur = -1; var skip = false;
        foreach (var raw in lines)
        {
            var l = raw.Trim();
            if (l.Length == 0 || l[0] == '#') continue;
            var m = Regex.Match(l, @"^\[Preset\s+(\d)\s*(?:-\s*(.*?))?\s*\]$");
            if (m.Success)
            {
                cur = int.Parse(m.Groups[1].Value);
                skip = s.Upgrade && cur >= 1 && cur <= 7;   // replaced by new defaults
                if (skip) continue;
                if (m.Groups[2].Success && m.Groups[2].Value.Length > 0) s.Names[cur] = m.Groups[2].Value;
                s.Data[cur] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
            else
            {
                var t = l.IndexOf('=');
                if (cur < 0 || t < 0 || skip) continue;
                s.Data[cur][l.Substring(0, t).Trim()] = l.Substring(t + 1).Trim();
            }
        }
        return s;
    }

    internal static void Write(Store s)
    {
        var o = new List<string>();
        o.Add("# Defaults: " + DefaultsVersion);
        o.Add("# Ship_Layout_Restorer presets. One line per furniture:");
        o.Add("# Name = x, y, z | rotX, rotY, rotZ   (default = original spot, empty = skip)");
        o.Add("# Preset 0 is what -s saves and -r restores. Rename a preset after the dash.");
        o.Add("");
        for (var i = 0; i < 10; i++)
        {
            o.Add("[Preset " + i + " - " + s.Names[i] + "]");
            foreach (var n in Furniture)
                o.Add(n + " = " + (s.Data[i].TryGetValue(n, out var v) ? v : ""));
            o.Add("");
        }
        File.WriteAllLines(PresetPath, o.ToArray());
    }

    private void Awake()
    {
        PluginDir = Path.GetDirectoryName(Info.Location);

        KeepOnClear = Config.Bind("General", "Keep_On_Clear", "Signal translator",
            "Kept by -c. Separate with commas");
        PresetsFile = Config.Bind("General", "Presets_File",
            "LorlaRo.Ship_Layout_Restorer.Presets.txt",
            "Preset list file, next to the dll");

        // Make sure the preset file exists, new defaults included.
        try
        {
            if (!File.Exists(PresetPath)) Write(Defaults());
            else { var _s = Load(); if (_s.Upgrade) Write(_s); }
        }
        catch (Exception e)
        {
            Logger.LogWarning("Presets file: " + e.Message);
        }

        new FurnitureCommand();
    }
}
