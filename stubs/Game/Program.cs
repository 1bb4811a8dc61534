/*
 * Stand-in for the game with the BepInEx loader: the program that starts the plug-in. It puts the
 * plug-in into <folder>/BepInEx/plugins, starts it through the loader, opens a round as host on
 * the stand-in ship and runs a frame about every 16 ms, doing one line typed on standard input
 * between frames. What the plug-in prints to chat or to its log is printed.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using ChatCommandAPI;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

static class Program
{
    const string Usage = "Lines: /chat, buy NAME, build NAME, place X Y Z RX RY RZ, x, land, leave, orbit, client, host, lights, menu, reload, look, wait SECONDS, quit";

    static int Main(string[] args)
    {
        if (args.Length != 1) { Console.WriteLine("Usage: Game GAME_FOLDER"); return 2; }
        string plugins = Path.Combine(args[0], "BepInEx", "plugins");
        Directory.CreateDirectory(plugins);
        string dll = Path.GetFullPath(Path.Combine(plugins, "Ship_Layout_Restorer.dll"));
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Ship_Layout_Restorer.dll"), dll, true);
        Chainloader.ConfigPath = Path.Combine(args[0], "BepInEx", "config");
        Chainloader.Start(dll);
        Ship.Open("Save1");

        BlockingCollection<string> lines = new BlockingCollection<string>();
        new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        Stopwatch clock = Stopwatch.StartNew();
        long waitUntil = 0;
        while (true)
        {
            string line;
            if (clock.ElapsedMilliseconds >= waitUntil && lines.TryTake(out line))
            {
                string[] w = line.Trim().Split(new[] { ' ' }, 2);
                if (w[0] == "quit") break;
                try
                {
                    if (w[0] == "wait") waitUntil = clock.ElapsedMilliseconds + (long)(1000 * double.Parse(w[1], CultureInfo.InvariantCulture));
                    else Do(w[0], w.Length > 1 ? w[1] : "");
                }
                catch (Exception e) { Console.WriteLine(e.Message); }
            }
            else if (clock.ElapsedMilliseconds >= waitUntil && lines.IsCompleted) break;
            // In Unity the engine runs frames itself; here Update runs only through this call,
            // once per pass of the loop, so about every 16 ms plus the time a line takes.
            Engine.Frame();
            Thread.Sleep(16);
        }
        return 0;
    }

    static void Do(string word, string rest)
    {
        StartOfRound sor = StartOfRound.Instance;
        ShipBuildModeManager build = ShipBuildModeManager.Instance;
        ShipLights lights = (ShipLights)UnityEngine.Object.FindObjectOfType(typeof(ShipLights));
        if (word.StartsWith("/")) Command.Handle(word + " " + rest);
        else if (word == "buy") Ship.Buy(rest);
        else if (word == "build")
        {
            build.placingObject = UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true)
                .First(p => string.Equals(sor.unlockablesList.unlockables[p.unlockableID].unlockableName, rest, StringComparison.OrdinalIgnoreCase));
            build.InBuildMode = true;
        }
        else if (word == "place")
        {
            float[] f = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            build.PlaceShipObject(new Vector3(f[0], f[1], f[2]), new Vector3(f[3], f[4], f[5]), build.placingObject);
            build.CancelBuildMode(false);
        }
        else if (word == "x")
        {
            Keyboard.current.xKey.wasPressedThisFrame = true;
            Engine.Frame();
            Keyboard.current.xKey.wasPressedThisFrame = false;
        }
        else if (word == "land") { sor.inShipPhase = false; sor.shipHasLanded = true; sor.shipIsLeaving = false; }
        else if (word == "leave") sor.shipIsLeaving = true;
        else if (word == "orbit") { sor.inShipPhase = true; sor.shipHasLanded = false; sor.shipIsLeaving = false; }
        else if (word == "client" || word == "host") NetworkManager.Singleton.IsHost = word == "host";
        else if (word == "lights") lights.SetShipLightsClientRpc(!lights.areLightsOn);
        else if (word == "menu") Ship.Quit();
        else if (word == "reload") { Ship.Quit(); Ship.Open("Save1"); }
        else if (word == "look") Look(sor, lights);
        else Console.WriteLine(Usage);
    }

    /// <summary>Each owned item, stored or on its spot, and whether it shows; then the ship lights.</summary>
    static void Look(StartOfRound sor, ShipLights lights)
    {
        GameObject[] all = Resources.FindObjectsOfTypeAll<GameObject>();
        foreach (UnlockableItem u in sor.unlockablesList.unlockables.Where(u => u.alreadyUnlocked || u.hasBeenUnlockedByPlayer))
        {
            string name = u.unlockableName == "Cozy lights" ? "CozyLights" : u.unlockableName;
            bool shows = all.Any(g => g.name == name && g.activeInHierarchy && !(g.GetComponent<AutoParentToShip>()?.disableObject ?? false));
            string spot = u.inStorage ? "stored" : u.hasBeenMoved ? "at " + u.placedPosition + " | " + u.placedRotation : "on its default spot";
            Console.WriteLine(u.unlockableName + ": " + spot + ", " + (shows ? "shows" : "hidden"));
        }
        Console.WriteLine("Ship lights: " + (lights.areLightsOn ? "on" : "off"));
    }
}
