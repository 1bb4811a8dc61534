/*
 * A host-only chat command that saves ship furniture positions into numbered presets and replays
 * them through the game's build-mode and storage calls. It also stores and returns furniture,
 * toggles the Cozy lights, reports luck, places furniture around a player and writes a
 * measurements file. Invoke checks host and ship phase, then sends each option to one handler.
 * Most handlers take a snapshot into UndoSnap before changing anything, so -u can replay it. They
 * then apply per-item text states ("stored", "default" or a formatted position) through ApplyOne.
 * Several private game members are reached by reflection through Call, Static and Member, and Fail
 * turns a missing one into a chat error.
 */
using BepInEx;
using ChatCommandAPI;
using ChatCommandAPI.Utils;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using static Ship_Layout_Restorer.Plugin;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Netcode;

namespace Ship_Layout_Restorer
{
    public partial class FurnitureCommand : Command
    {
        /// <summary>
        /// Brings an item out of storage by server RPC, then clears its storage flag locally so
        /// later checks in the same command see it as returned. If po is null, the object may not
        /// exist yet, and callers re-read Objs.
        /// </summary>
        internal static void Unstore(int id, PlaceableShipObject po)
        {
            Call(SOR, "ReturnUnlockableFromStorageServerRpc", id);
            SOR.unlockablesList.unlockables[id].inStorage = false;
            Track(SOR.unlockablesList.unlockables[id].unlockableName, false);
            if (po != null) po.parentObject.disableObject = false;
        }

        /// <summary>
        /// Moves one object to placement-space position p and rotation r. The local placement runs
        /// first and decides the result. The server RPC is sent only when the object has a
        /// NetworkObject, and it carries the local player id from Me.
        /// </summary>
        internal static bool Place(PlaceableShipObject po, Vector3 p, Vector3 r)
        {
            // Re-enables the object first, so an item just taken out of storage is shown at its
            // new spot.
            po.parentObject.disableObject = false;
            object build = Build;
            bool ok = Call(build, "PlaceShipObject", p, r, po, false);
            NetworkObject net = po.parentObject.GetComponent<NetworkObject>();
            if (net != null) Call(build, "PlaceShipObjectServerRpc", p, r, new NetworkObjectReference(net), Me());
            return ok;
        }

        /// <summary>
        /// Called when a reflective call finds no matching game method. It aborts the whole command
        /// with a chat error instead of leaving a half-applied layout unreported.
        /// </summary>
        internal static void Fail()
        {
            throw new CommandException("Game update broke this mod.");
        }

        public override string Name
        {
            get { return "Furniture"; }
        }

        public override string Description
        {
            get { return "Save and restore ship layouts"; }
        }

        public override string Command
        {
            get { return "furniture"; }
        }

        public override string[] Aliases
        {
            get { return new string[] { "f", "furn" }; }
        }

        public override string[] Syntax
        {
            get { return new string[] { "-r", "-s", "-l", "-c", "-h", "-u", "-p", "-cz", "-cozy", "-d#", "-m", "-n#", "-0 ... -10" }; }
        }


        // --- core ---

        internal static bool IsHost()
        {
            // False while no network session exists, so the command is refused outside a hosted
            // game.
            return NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        }

        /// <summary>
        /// Every handler reads the round state through this, and Invoke refuses to run while it is
        /// null.
        /// </summary>
        internal static StartOfRound SOR { get { return StartOfRound.Instance; } }

        public override void Invoke(string args)
        {
            // A null argument becomes an empty string, which matches no option and falls through
            // to the usage error.
            args = (args ?? "").Trim();
            if (SOR == null) throw new CommandException("Not ready.");

            // Detects the -t option, written as "-t3" or "-t:3". The third character must be a
            // digit or colon, so longer words starting with -t do not match.
            bool t = args.Length > 2 && args.StartsWith("-t", StringComparison.OrdinalIgnoreCase)
                && (char.IsDigit(args[2]) || args[2] == ':');
            // For non-hosts, -t is reported as an unknown option rather than host-only.
            if (t && !IsHost()) throw new CommandException("Unknown option.");
            if (!IsHost()) throw new CommandException("Host only.");

            // Commands only run in orbit, or while landed and not yet leaving. StateOk repeats the
            // same test for code outside Invoke.
            bool ok = SOR.inShipPhase || (SOR.shipHasLanded && !SOR.shipIsLeaving);
            if (!ok) throw new CommandException("Only in orbit or landed.");

            if (t) { Trap(args.Substring(2)); return; }

            string lower = args.ToLowerInvariant();
            // Rename keeps the original case of the new name, so it matches args, not the
            // lowercased copy. Example: "-n9 Base" gives preset 9 and name "Base".
            Match rename = Regex.Match(args, @"^-n(\d{1,2})\s*(.*)$", RegexOptions.IgnoreCase);
            // Matches "-5", "-s9", "-m3" or "-d10": an optional s, m or d, then one or two digits.
            // num stays -1 when there is no match.
            Match plain = Regex.Match(lower, @"^-([smd]?)(\d{1,2})$");
            int num = plain.Success ? int.Parse(plain.Groups[2].Value) : -1;
            string kind = plain.Success ? plain.Groups[1].Value : "";

            // Two-digit numbers up to 99 pass the regex, so 11 to 99 are rejected here. Example:
            // "-s12" gives num 12 and throws.
            if ((rename.Success && int.Parse(rename.Groups[1].Value) > 10) || num > 10)
                throw new CommandException("Presets go from 0 to 10.");

            // Exact words are checked before the numbered forms. "-s" alone saves to 0, while
            // "-s0" goes through the plain match and does the same. A bare "-" restores preset 0.
            if (lower == "-r" || lower == "-") Restore(0);
            else if (lower == "-s") Save(0);
            else if (lower == "-l") Luck();
            else if (lower == "-c") Clear();
            else if (lower == "-cz" || lower == "-cozy") Cozy();
            else if (lower == "-h") Quota();
            else if (lower == "-u") Undo();
            else if (lower == "-p") ListPresets();
            else if (lower == "-m") Missing(-1);
            else if (lower == "-dump") Dump();
            else if (plain.Success && kind == "s") Save(num);
            else if (plain.Success && kind == "m") Missing(num);
            else if (plain.Success && kind == "d") Preview(num);
            else if (rename.Success) Rename(int.Parse(rename.Groups[1].Value), rename.Groups[2].Value);
            else if (plain.Success && kind == "") Restore(num);
            else throw new CommandException("Use -r -s -l -c -h -u -p -d# -m -n# -cz -cozy or -0 to -10");
        }

        // --- helpers ---

        internal static UnlockableItem U(PlaceableShipObject p) { return SOR.unlockablesList.unlockables[p.unlockableID]; }

        /// <summary>
        /// An item counts as owned if the game unlocked it from the start or a player bought it.
        /// </summary>
        internal static bool Owned(UnlockableItem u) { return u.alreadyUnlocked || u.hasBeenUnlockedByPlayer; }

        /// <summary>
        /// Reads a static member by name, public or not. A property is tried before a field, and
        /// null is returned when neither exists.
        /// </summary>
        internal static object Static(Type t, string name)
        {
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            PropertyInfo p = t.GetProperty(name, F);
            if (p != null) return p.GetValue(null, null);
            FieldInfo f = t.GetField(name, F);
            return f != null ? f.GetValue(null) : null;
        }

        /// <summary>
        /// Looked up on every access, so a manager replaced between rounds is still found.
        /// </summary>
        internal static object Build { get { return Static(typeof(ShipBuildModeManager), "Instance"); } }

        internal static int Me()
        {
            // Any failure in the reflective chain, such as a missing instance or field, gives
            // player id 0 instead of an exception.
            try
            {
                object net = Static(typeof(GameNetworkManager), "Instance");
                FieldInfo f = net.GetType().GetField("localPlayerController");
                PlayerControllerB p = (PlayerControllerB)f.GetValue(net);
                return (int)p.playerClientId;
            }
            catch { return 0; }
        }

        // name -> furniture, preferring the one actually on the ship
        internal static Dictionary<string, PlaceableShipObject> Objs()
        {
            // Keys ignore case, so preset names that differ from the game's names only in case
            // still match.
            Dictionary<string, PlaceableShipObject> d = new Dictionary<string, PlaceableShipObject>(StringComparer.OrdinalIgnoreCase);
            // Inactive objects are included, so stored or hidden furniture can still be found by
            // name.
            foreach (PlaceableShipObject p in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true))
            {
                // Skips objects whose id is outside the unlockables list, so U never indexes past
                // it.
                if (p.unlockableID < 0 || p.unlockableID >= SOR.unlockablesList.unlockables.Count) continue;
                string name = U(p).unlockableName;
                PlaceableShipObject cur;
                // With duplicate names, the first object found is kept unless a later one is
                // active while the kept one is not. An active object on the ship therefore wins
                // over an inactive copy.
                if (!d.TryGetValue(name, out cur) || (!cur.gameObject.activeInHierarchy && p.gameObject.activeInHierarchy)) d[name] = p;
            }
            return d;
        }

        internal static Dictionary<string, int> Ids()
        {
            Dictionary<string, int> d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            List<UnlockableItem> l = SOR.unlockablesList.unlockables;
            // With duplicate names, the lowest index wins.
            for (int i = 0; i < l.Count; i++) if (!d.ContainsKey(l[i].unlockableName)) d[l[i].unlockableName] = i;
            return d;
        }

        /// <summary>
        /// Finds the first method with this name whose parameters accept args in order. Extra
        /// trailing parameters are filled from their defaults, or the method is skipped if they
        /// have none. A null argument matches any parameter type. Returns true once a method is
        /// invoked and false if none fit. Exceptions thrown by the invoked method are not caught
        /// here.
        /// </summary>
        internal static bool Call(object target, string name, params object[] args)
        {
            if (target == null) return false;
            foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (m.Name != name) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < args.Length) continue;
                object[] a = new object[ps.Length];
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    if (i < args.Length)
                    {
                        // Checking IsAssignableFrom on the runtime type lets a subclass argument
                        // match a base-class parameter.
                        if (args[i] != null && !ps[i].ParameterType.IsAssignableFrom(args[i].GetType())) ok = false;
                        a[i] = args[i];
                    }
                    else if (ps[i].IsOptional) a[i] = ps[i].DefaultValue;
                    else ok = false;
                }
                if (!ok) continue;
                m.Invoke(target, a);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Produces the text form stored in presets: three position values, " | ", then three
        /// rotation values. Each is rounded to four decimals with invariant culture, so 1.23456
        /// becomes "1.2346" and 2.0 becomes "2".
        /// </summary>
        internal static string Fmt(Vector3 p, Vector3 r)
        {
            Func<float, string> f = delegate (float v) { return Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture); };
            return f(p.x) + ", " + f(p.y) + ", " + f(p.z) + " | " + f(r.x) + ", " + f(r.y) + ", " + f(r.z);
        }

        /// <summary>
        /// Reads what Fmt writes and the presets hold: "x, y, z | rotX, rotY, rotZ" in invariant
        /// culture, E notation included, so "1.00179122E-05" is read too. False when the text is not
        /// of that form.
        /// </summary>
        internal static bool Parse(string v, out Vector3 p, out Vector3 r)
        {
            p = r = new Vector3();
            string[] halves = v.Split('|');
            if (halves.Length != 2) return false;
            string[] a = halves[0].Split(','), b = halves[1].Split(',');
            if (a.Length != 3 || b.Length != 3) return false;
            float[] f = new float[6];
            string[] all = a.Concat(b).ToArray();
            for (int i = 0; i < 6; i++)
                if (!float.TryParse(all[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f[i])) return false;
            p = new Vector3(f[0], f[1], f[2]);
            r = new Vector3(f[3], f[4], f[5]);
            return true;
        }

        // current layout of everything owned: "stored", "default" or a position
        internal static Dictionary<string, string> Snap()
        {
            // Only items listed in AllFurniture that the game knows by id and that are owned
            // appear here. An owned item that is neither stored nor found as an object is left
            // out, so Undo and the -h restore leave it alone.
            Dictionary<string, string> d = new Dictionary<string, string>();
            Dictionary<string, PlaceableShipObject> objs = Objs();
            Dictionary<string, int> ids = Ids();
            foreach (string name in AllFurniture)
            {
                int id;
                if (!ids.TryGetValue(name, out id)) continue;
                UnlockableItem u = SOR.unlockablesList.unlockables[id];
                if (!Owned(u)) continue;
                if (u.inStorage) d[name] = "stored";
                else if (objs.ContainsKey(name)) d[name] = u.hasBeenMoved ? Fmt(u.placedPosition, u.placedRotation) : "default";
            }
            return d;
        }

        /// <summary>
        /// Items without their own spawned prefab are hidden through disableObject before the store
        /// RPC. If there is no NetworkObject, it returns without storing or tracking. A missing RPC
        /// method ends the command through Fail.
        /// </summary>
        internal static void StoreOne(PlaceableShipObject po, UnlockableItem u)
        {
            if (!u.spawnPrefab) po.parentObject.disableObject = true;
            NetworkObject net = po.parentObject.GetComponent<NetworkObject>();
            if (net == null) return;
            if (!Call(Build, "StoreObjectServerRpc", new NetworkObjectReference(net), Me())) Fail();
            Track(u.unlockableName, true);
        }

        /// <summary>
        /// Only the Welcome mat is tracked, and only while StoreExtras is on. Its stored state is
        /// saved through Plugin.StateSet so it can be applied again later.
        /// </summary>
        internal static void Track(string name, bool stored)
        {
            if (Plugin.StoreExtras.Value && string.Equals(name, "Welcome mat", StringComparison.OrdinalIgnoreCase))
                Plugin.StateSet("Welcome mat", stored);
        }

        internal static bool StateOk()
        {
            // Same phase rule as Invoke, but null-safe, so it can be called when no round is
            // loaded.
            return SOR != null && (SOR.inShipPhase || (SOR.shipHasLanded && !SOR.shipIsLeaving));
        }

        // 1 = changed, 0 = nothing to do, -1 = missing
        internal static int ApplyOne(string name, string v, ref Dictionary<string, PlaceableShipObject> objs, Dictionary<string, int> ids)
        {
            // A blank value means the preset says nothing about this item, so it is left as it is.
            // Cozy lights are handled separately by their callers.
            if (string.IsNullOrWhiteSpace(v)) return 0;
            if (IsCozyName(name)) return 0;
            int id;
            // An item the game does not know or the player does not own counts as missing (-1).
            if (!ids.TryGetValue(name, out id) || !Owned(SOR.unlockablesList.unlockables[id])) return -1;
            UnlockableItem u = SOR.unlockablesList.unlockables[id];
            PlaceableShipObject po;
            objs.TryGetValue(name, out po);
            string state = v.Trim().ToLowerInvariant();
            if (state == "stored")
            {
                // Storing does nothing (0) when the item is already stored, cannot be stored, or
                // has no object to store.
                if (u.inStorage || !u.canBeStored || po == null) return 0;
                StoreOne(po, u);
                return 1;
            }
            // Any state other than "stored" needs the item out of storage first.
            if (u.inStorage)
            {
                Unstore(id, po);
                // Unstoring can spawn a new object, so the cache is rebuilt. Because objs is
                // passed by ref, the caller's later items also see the fresh objects.
                if (po == null)
                {
                    objs = Objs();
                    objs.TryGetValue(name, out po);
                }
            }
            if (po == null) return -1;
            if (state == "default")
            {
                if (!Call(Build, "ResetShipObjectToDefaultPosition", po)) Fail();
                return 1;
            }
            Vector3 p, r;
            // A value that cannot be parsed into position and rotation counts as "nothing to do",
            // not as missing.
            if (!Parse(v, out p, out r)) return 0;
            if (!Place(po, p, r)) Fail();
            return 1;
        }

        // records last missing for -m.
        internal static List<string> LastMissing;

        // --- main ---

        internal static Dictionary<string, string> UndoSnap;

        internal static void Restore(int n)
        {
            // A preset with only blank values is refused before anything changes or UndoSnap is
            // overwritten.
            Store st = Load();
            if (!st.Data[n].Values.Any(delegate (string x) { return !string.IsNullOrWhiteSpace(x); }))
                throw new CommandException("Preset " + n + " is empty.");
            // The snapshot is taken before any change, so -u returns to the layout from before
            // this restore.
            UndoSnap = Snap();
            Dictionary<string, PlaceableShipObject> objs = Objs();
            Dictionary<string, int> ids = Ids();
            List<string> missing = new List<string>();
            int count = 0;
            // The loop goes over AllFurniture, not over the preset's keys, so preset entries for
            // other names are ignored. Items the preset does not mention get "" and stay where
            // they are.
            foreach (string name in AllFurniture)
            {
                string v;
                if (!st.Data[n].TryGetValue(name, out v)) v = "";
                int code = ApplyOne(name, v, ref objs, ids);
                if (code == 1) count++; else if (code == -1) missing.Add(name);
            }
            // Cozy lights are reported missing first when the preset needs them and they are not
            // owned. If owned but currently removed, they are returned unless a return is already
            // waiting, and that adds one to the count.
            if (CozyRequired(st.Data[n]))
            {
                if (!CozyOwned()) missing.Insert(0, "Cozy lights");
                else if (CozyRemoved() && !CozyWaiting && SetCozy(false)) count++;
            }
            LastMissing = missing;
            string msg = "Restored " + count + " (" + st.Names[n] + ").";
            // At most five missing names are shown. With seven missing, the message lists five and
            // points to -m for the rest.
            if (missing.Count > 0) msg += " Missing " + missing.Count + ": " + string.Join(", ", missing.Take(5).ToArray()) + (missing.Count > 5 ? "... -m lists all" : "");
            Chat.Print(msg);
        }

        internal static void Undo()
        {
            // Only one level of undo exists. UndoSnap is set by Restore, Clear, Quota, Trap and
            // Undo itself.
            if (UndoSnap == null) throw new CommandException("Nothing to undo.");
            Dictionary<string, string> back = UndoSnap;
            UndoSnap = Snap();                      // redo: whichever way I flip, nothing is lost
            Dictionary<string, PlaceableShipObject> objs = Objs();
            Dictionary<string, int> ids = Ids();
            int n = 0;
            // Only the items in the snapshot are touched. A snapshot value of "stored" stores the
            // item again, and positions are re-placed.
            foreach (KeyValuePair<string, string> kv in back)
                if (ApplyOne(kv.Key, kv.Value, ref objs, ids) == 1) n++;
            Chat.Print("Undone " + n + ".");
        }

        internal static void ListPresets()
        {
            Store st = Load();
            // Prints the eleven preset names (0 to 10) on three chat lines of four, four and
            // three.
            Chat.Print(string.Join(", ", Enumerable.Range(0, 4).Select(delegate (int i) { return i + " " + st.Names[i]; }).ToArray()));
            Chat.Print(string.Join(", ", Enumerable.Range(4, 4).Select(delegate (int i) { return i + " " + st.Names[i]; }).ToArray()));
            Chat.Print(string.Join(", ", Enumerable.Range(8, 3).Select(delegate (int i) { return i + " " + st.Names[i]; }).ToArray()));
        }

        /// <summary>
        /// Used for the Cozy lights when the game's own luck value for them is 0.
        /// </summary>
        private const float CozyLuck = 0.005f;

        internal static List<string> LuckList(out float total)
        {
            // Reads luckValue by reflection, so the list fails with a chat error if the field is
            // absent. Every unlockable with a nonzero value is listed. "+" marks one that counts
            // toward the total and "-" one that does not.
            total = 0f;
            List<string> l = new List<string>();
            FieldInfo f = typeof(UnlockableItem).GetField("luckValue");
            if (f == null) throw new CommandException("No luck data.");
            foreach (UnlockableItem u in SOR.unlockablesList.unlockables)
            {
                float v = Convert.ToSingle(f.GetValue(u), CultureInfo.InvariantCulture);
                bool cozy = IsCozyName(u.unlockableName);
                if (cozy && v == 0f) v = CozyLuck;
                // Cozy lights count only while owned and showing according to CozyCounts. Other
                // items count only while owned and not stored.
                bool counted = cozy ? (CozyOwned() && CozyCounts()) : (Owned(u) && !u.inStorage);
                if (v != 0f) l.Add((counted ? "  + " : "  - ") + u.unlockableName + " " + v.ToString("0.###", CultureInfo.InvariantCulture) + (counted ? "" : " (not counted)"));
                if (counted) total += v;
            }
            return l;
        }

        internal static void Luck()
        {
            float t;
            LuckList(out t);
            Chat.Print("Luck Value: " + Math.Round(t, 3).ToString("0.###", CultureInfo.InvariantCulture));
        }

        internal static bool CozyCounts()
        {
            // Stored lights never count. If any light objects exist, they count only while one is
            // active. With no objects found, they count unless the mod has hidden them.
            int id = CozyId();
            if (id >= 0 && SOR.unlockablesList.unlockables[id].inStorage) return false;
            return CozyObjs().Count > 0 ? CozyShown() : !CozyHidden;
        }

        // --- build mode ---

        static object Member(object o, string name)
        {
            // Reads an instance field or property by name, public or not, trying the field first.
            // Returns null for a null object or an unknown name, so callers must type-check the
            // result.
            if (o == null) return null;
            const BindingFlags F = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            FieldInfo f = o.GetType().GetField(name, F);
            if (f != null) return f.GetValue(o);
            PropertyInfo p = o.GetType().GetProperty(name, F);
            return p != null ? p.GetValue(o, null) : null;
        }

        internal static bool Selected(int id)
        {
            // True only while build mode is on and the object being placed has this unlockable id.
            object b = Build;
            if (b == null) return false;
            object inMode = Member(b, "InBuildMode");
            if (!(inMode is bool) || !(bool)inMode) return false;
            PlaceableShipObject sel = Member(b, "placingObject") as PlaceableShipObject;
            return sel != null && sel.unlockableID == id;
        }

        internal static bool InBuild()
        {
            // A missing manager or member gives a non-bool result and counts as not in build mode.
            object inMode = Member(Build, "InBuildMode");
            return inMode is bool && (bool)inMode;
        }

        /// <summary>
        /// Remembers the Welcome mat object stored by PrimeMatStart, so PrimeMatFinish can bring
        /// back that same object.
        /// </summary>
        static PlaceableShipObject PrimePo;

        internal static bool PrimeMatStart(int id)
        {
            // Runs only for an owned mat that is not stored, not moved, in a valid phase and
            // without a saved stored state. Otherwise it returns false and changes nothing.
            UnlockableItem u = SOR.unlockablesList.unlockables[id];
            if (!Owned(u) || u.inStorage || u.hasBeenMoved || !StateOk()) return false;
            if (Plugin.StateHas("Welcome mat")) return false;
            PlaceableShipObject po;
            if (!Objs().TryGetValue("Welcome mat", out po)) return false;
            // canBeStored is forced on so the store RPC accepts the mat.
            u.canBeStored = true;
            PrimePo = po;
            StoreOne(po, u);
            // StoreOne may have recorded the mat as stored through Track. Clearing the state here
            // keeps this temporary store from being applied again later.
            Plugin.StateSet("Welcome mat", false);
            if (Plugin.Log != null) Plugin.Log.LogInfo("Welcome mat: refreshing its storage state");
            return true;
        }

        internal static void PrimeMatFinish(int id)
        {
            UnlockableItem u = SOR.unlockablesList.unlockables[id];
            // If the mat never reached storage, only the remembered object is dropped.
            if (!u.inStorage) { PrimePo = null; return; }
            Unstore(id, PrimePo);
            PrimePo = null;
        }

        internal static void FinishMatStore(int id)
        {
            UnlockableItem u = SOR.unlockablesList.unlockables[id];
            // Acts only when the mat is not already stored and is the object currently held in
            // build mode.
            if (u.inStorage || !Selected(id)) return;
            PlaceableShipObject po = Member(Build, "placingObject") as PlaceableShipObject;
            if (po == null) return;
            u.canBeStored = true;
            StoreOne(po, u);
            // Build mode is cancelled after storing, so the placement preview does not stay up for
            // an object that is now in storage.
            Call(Build, "CancelBuildMode", true);
        }

        internal static void ForceStorable()
        {
            int id;
            if (!Ids().TryGetValue("Welcome mat", out id)) return;
            UnlockableItem u = SOR.unlockablesList.unlockables[id];
            // Unowned mats are left unchanged.
            if (Owned(u)) u.canBeStored = true;
        }

        // --- Cozy lights ---

        internal static bool CozyHidden;
        /// <summary>
        /// CozyHidden means the mod wants the lights kept hidden. CozyStoredNow means StoreCozy has
        /// stored them and no return has been finished yet.
        /// </summary>
        internal static bool CozyStoredNow;
        /// <summary>
        /// While CozyWaiting is set, a return is in progress until the tick count reaches
        /// CozyWaitUntil. Cozy and KeepCozyHidden do nothing during that time.
        /// </summary>
        internal static bool CozyWaiting;
        internal static int CozyWaitUntil;
        /// <summary>
        /// StartLightsSync sets these to schedule a second lights-on message 300 ms after the
        /// first.
        /// </summary>
        internal static bool LightsRefire;
        internal static int LightsRefireAt;

        /// <summary>
        /// Matches "Cozy lights" with any case and surrounding spaces.
        /// </summary>
        internal static bool IsCozyName(string n) { return n != null && string.Equals(n.Trim(), "Cozy lights", StringComparison.OrdinalIgnoreCase); }

        internal static int CozyId()
        {
            // An exact name match wins. Otherwise the first unlockable whose name contains "cozy"
            // is used, and -1 means none exists.
            List<UnlockableItem> l = SOR.unlockablesList.unlockables;
            for (int i = 0; i < l.Count; i++) if (IsCozyName(l[i].unlockableName)) return i;
            for (int i = 0; i < l.Count; i++) if (l[i].unlockableName != null && l[i].unlockableName.IndexOf("cozy", StringComparison.OrdinalIgnoreCase) >= 0) return i;
            return -1;
        }

        static IDictionary Registry()
        {
            // Reads the game's dictionary of spawned ship unlockables, keyed by unlockable id. Any
            // reflection failure, or a member of another type, gives null.
            try
            {
                FieldInfo f = typeof(StartOfRound).GetField("SpawnedShipUnlockables", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                return f == null ? null : f.GetValue(SOR) as IDictionary;
            }
            catch { return null; }
        }

        static GameObject Spawned(int id)
        {
            // Returns the registered object for an id, or null when it is not registered or the
            // lookup fails.
            try
            {
                IDictionary d = Registry();
                if (d != null && d.Contains(id)) return d[id] as GameObject;
            }
            catch { }
            return null;
        }

        internal static bool CozyOwned()
        {
            // Owned through the game's flags, or seen as a registered spawned object, or held by
            // the mod after StoreCozy removed it from the registry.
            int id = CozyId();
            if (id < 0) return false;
            return Owned(SOR.unlockablesList.unlockables[id]) || Spawned(id) != null || CozyHeld != null;
        }

        /// <summary>
        /// Keeps the one light object hidden by StoreCozy, so FinalizeCozy can show and re-register
        /// it instead of relying on a respawn.
        /// </summary>
        internal static GameObject CozyHeld;

        // everything for Cozy lights, owned whether placed or not.
        internal static List<GameObject> CozyObjs()
        {
            // The registered object is added first, so it becomes objs[0] when StoreCozy or
            // FinalizeCozy picks one.
            List<GameObject> found = new List<GameObject>();
            int id = CozyId();
            GameObject reg = id < 0 ? null : Spawned(id);
            if (reg != null) found.Add(reg);
            foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                // FindObjectsOfTypeAll also returns assets and inactive objects. Checking for a
                // valid scene keeps only objects placed in a scene.
                if (g == null || !g.scene.IsValid() || found.Contains(g)) continue;
                if (g.name.IndexOf("cozylights", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // A name match without any Light component beneath it is not treated as the
                // lights.
                if (g.GetComponentsInChildren<Light>(true).Length == 0) continue;
                // skip anything nested under another cozylights object
                Transform t = g.transform.parent; bool under = false;
                // Walks up through the parents, so a child named like its parent is not counted as
                // a second set.
                while (t != null && !under) { if (t.name.IndexOf("cozylights", StringComparison.OrdinalIgnoreCase) >= 0) under = true; t = t.parent; }
                if (!under) found.Add(g);
            }
            return found;
        }

        static object ShipLightsObj()
        {
            try
            {
                // The ShipLights type is found by name in the game's assembly, and null comes back
                // when it is missing.
                Type t = typeof(StartOfRound).Assembly.GetType("ShipLights");
                return t == null ? null : UnityEngine.Object.FindObjectOfType(t);
            }
            catch { return null; }
        }

        static bool ShipLightsOn(out bool known)
        {
            // When the type or field cannot be read, it reports lights on with known false, so
            // StartLightsSync does nothing.
            known = false;
            try
            {
                UnityEngine.Object o = UnityEngine.Object.FindObjectOfType(typeof(StartOfRound).Assembly.GetType("ShipLights"));
                if (o == null) return true;
                FieldInfo f = o.GetType().GetField("areLightsOn", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null) return true;
                known = true;
                return (bool)f.GetValue(o);
            }
            catch { return true; }
        }

        static bool NetSpawned(NetworkObject n)
        {
            // Reads IsSpawned by reflection, and treats it as false when the property is missing.
            PropertyInfo p = n.GetType().GetProperty("IsSpawned");
            return p != null && (bool)p.GetValue(n, null);
        }

        static void HideObj(GameObject g)
        {
            // The network object is despawned before the GameObject is turned off. The false
            // argument asks Netcode not to destroy it, so ShowObj can spawn it again.
            try { NetworkObject net = g.GetComponent<NetworkObject>(); if (net != null && NetSpawned(net)) Call(net, "Despawn", false); } catch { }
            g.SetActive(false);
        }

        static void ShowObj(GameObject g)
        {
            // ShowObj is the reverse of HideObj: the object is activated first, then spawned on
            // the network if it is not already.
            g.SetActive(true);
            try { NetworkObject net = g.GetComponent<NetworkObject>(); if (net != null && !NetSpawned(net)) Call(net, "Spawn", false); } catch { }
        }

        /// <summary>
        /// Both registry helpers ignore failures, so a missing registry leaves the lights only
        /// hidden or shown locally.
        /// </summary>
        static void RegistryRemove(int id) { try { IDictionary d = Registry(); if (d != null && d.Contains(id)) d.Remove(id); } catch { } }

        static void RegistrySet(int id, GameObject g) { try { IDictionary d = Registry(); if (d != null) d[id] = g; } catch { } }

        internal static bool CozyRemoved()
        {
            // Removed means stored by the game, hidden by the mod, or present with no active
            // object.
            int id = CozyId();
            if (id < 0) return false;
            return SOR.unlockablesList.unlockables[id].inStorage || CozyHidden || (CozyObjs().Count > 0 && !CozyShown());
        }

        internal static bool StoreCozy()
        {
            int id = CozyId();
            if (id < 0) return false;
            UnlockableItem u = SOR.unlockablesList.unlockables[id];
            List<GameObject> objs = CozyObjs();
            // Fails only when no light objects exist and the game has not already stored them.
            if (objs.Count == 0 && !u.inStorage) return false;
            GameObject reg = Spawned(id);
            foreach (GameObject g in objs) HideObj(g);
            // One object is held, the registered one or else the first one found, so it can be
            // brought back later.
            if (reg == null && objs.Count > 0) reg = objs[0];
            if (reg != null) CozyHeld = reg;
            u.canBeStored = true;
            u.inStorage = true;
            // The id is removed from the registry so the game no longer sees the lights as spawned
            // on the ship. The flags and saved state are set so KeepCozyHidden and RestoreCozy
            // keep them hidden.
            RegistryRemove(id);
            CozyStoredNow = true; CozyHidden = true; CozyWaiting = false;
            Plugin.StateSet("Cozy lights", true);
            return true;
        }

        internal static bool ReturnCozy()
        {
            int id = CozyId();
            if (id < 0) return false;
            UnlockableItem u = SOR.unlockablesList.unlockables[id];
            // The storage RPC is sent only if the game has them stored. The return is not
            // completed here: CozyWaiting and a 1500 ms deadline are set, and FinalizeCozy clears
            // the wait and shows the lights.
            if (u.inStorage) { Call(SOR, "ReturnUnlockableFromStorageServerRpc", id); u.inStorage = false; }
            CozyWaiting = true;
            CozyWaitUntil = Environment.TickCount + 1500;
            return true;
        }

        internal static void FinalizeCozy()
        {
            CozyWaiting = false;
            int id = CozyId();
            if (id < 0) return;
            GameObject spawned = Spawned(id);
            // If the game spawned a fresh, active copy that differs from the held one, the held
            // copy is destroyed so the lights cannot appear twice.
            if (spawned != null && spawned != CozyHeld && spawned.activeSelf)
            {
                // a new one spawned on its own. just drop ours so it cannot come back twice.
                if (CozyHeld != null) { try { UnityEngine.Object.Destroy(CozyHeld); } catch { } }
                CozyHeld = null;
            }
            else
            {
                // Otherwise the held object is shown, or the registered one, or else the first one
                // found, and it is put back in the registry.
                GameObject keep = CozyHeld != null ? CozyHeld : spawned;
                if (keep == null) { List<GameObject> objs = CozyObjs(); if (objs.Count > 0) keep = objs[0]; }
                // With nothing to show, the flags are left as they are and the player is told to
                // use the terminal's storage.
                if (keep == null) { Chat.Print("Cozy lights didn't come back. Use STORAGE in the terminal."); return; }
                ShowObj(keep);
                RegistrySet(id, keep);
                CozyHeld = null;
            }
            // Storage and hide flags are cleared only after the lights are visible again, and then
            // the saved state is cleared.
            SOR.unlockablesList.unlockables[id].inStorage = false;
            CozyStoredNow = false; CozyHidden = false;
            Plugin.StateSet("Cozy lights", false);
            StartLightsSync();
        }

        static void StartLightsSync()
        {
            bool known;
            bool on = ShipLightsOn(out known);
            // Sends lights-on only when the lights are known to be off, and schedules a second
            // send through LightsRefire.
            if (!known || on) return;
            SendLights(true);
            LightsRefire = true;
            LightsRefireAt = Environment.TickCount + 300;
        }

        internal static void SendLights(bool on)
        {
            try
            {
                object o = ShipLightsObj();
                // Errors are ignored, so a missing ShipLights object or RPC just means no light
                // change.
                if (o != null) Call(o, "SetShipLightsClientRpc", on);
            }
            catch { }
        }

        /// <summary>
        /// true stores the lights through StoreCozy, and false starts a return through ReturnCozy.
        /// </summary>
        internal static bool SetCozy(bool hidden) { return hidden ? StoreCozy() : ReturnCozy(); }

        internal static void KeepCozyHidden()
        {
            // If the lights are no longer owned, every hide flag and the saved state are cleared.
            if (!CozyOwned()) { CozyHidden = false; CozyStoredNow = false; Plugin.StateSet("Cozy lights", false); return; }
            if (CozyWaiting) return;
            int id = CozyId();
            if (id < 0) return;
            UnlockableItem u = SOR.unlockablesList.unlockables[id];
            // The mod stored the lights but the game now shows them out of storage. Instead of
            // hiding them again, the code starts the timed return wait.
            if (CozyStoredNow && !u.inStorage) { CozyWaiting = true; CozyWaitUntil = Environment.TickCount + 1500; return; }
            // Lights that appear while the mod is hiding them are stored again.
            if (CozyShown()) StoreCozy();
        }

        internal static bool CozyShown()
        {
            foreach (GameObject g in CozyObjs()) if (g.activeSelf) return true;
            return false;
        }

        // -cz / -cozy: toggles Cozy lights.
        internal static void Cozy()
        {
            // A return still waiting must finish before another toggle. The direction follows
            // CozyRemoved: removed lights are returned, and showing ones are stored.
            if (!CozyOwned()) throw new CommandException("You don't own Cozy lights.");
            if (CozyWaiting) throw new CommandException("Wait a moment.");
            if (CozyRemoved())
            {
                if (!ReturnCozy()) throw new CommandException("Cozy lights not found.");
                Chat.Print("Cozy lights restored.");
            }
            else
            {
                if (!StoreCozy()) throw new CommandException("Cozy lights not found on the ship.");
                Chat.Print("Cozy lights removed. They are in STORAGE.");
            }
        }

        internal static void RestoreCozy()
        {
            // Only a saved hidden state is applied. If the lights are no longer owned, the saved
            // state is cleared instead. Setting CozyHidden leaves the actual hiding to
            // KeepCozyHidden.
            if (!Plugin.StateHas("Cozy lights")) return;
            if (!CozyOwned()) { Plugin.StateSet("Cozy lights", false); return; }
            CozyHidden = true;
        }

        internal static void RestoreExtras()
        {
            // Each extra with a saved stored state is stored again. Unowned ones have their saved
            // state cleared, and ones already in storage are skipped.
            Dictionary<string, int> ids = Ids();
            foreach (string name in new string[] { "Welcome mat" })
            {
                if (!Plugin.StateHas(name)) continue;
                int id;
                if (!ids.TryGetValue(name, out id) || !Owned(SOR.unlockablesList.unlockables[id])) { Plugin.StateSet(name, false); continue; }
                UnlockableItem u = SOR.unlockablesList.unlockables[id];
                u.canBeStored = true;
                PlaceableShipObject po;
                if (!u.inStorage && Objs().TryGetValue(name, out po)) StoreOne(po, u);
            }
        }

        internal static void PrintNames(string title, List<string> names)
        {
            Chat.Print(title);
            // Prints six names per line. Fourteen names give lines of 6, 6 and 2 after the title.
            for (int i = 0; i < names.Count; i += 6)
                Chat.Print(string.Join(", ", names.Skip(i).Take(6).ToArray()));
        }

        internal static bool CozyRequired(Dictionary<string, string> d)
        {
            string v;
            // Only "bought" or "unlocked", in any case and ignoring spaces, means the preset needs
            // the lights. Save writes "bought" or "".
            if (!d.TryGetValue("Cozy lights", out v) || v == null) return false;
            v = v.Trim().ToLowerInvariant();
            return v == "bought" || v == "unlocked";
        }

        internal static void Analyze(int n, out List<string> move, out List<string> missing, out bool empty)
        {
            Store st = Load();
            Dictionary<string, int> ids = Ids();
            // empty stays true only if the preset needs no Cozy lights and has no non-blank item
            // value.
            move = new List<string>(); missing = new List<string>(); empty = true;
            if (CozyRequired(st.Data[n]))
            {
                empty = false;
                if (!CozyOwned()) missing.Add("Cozy lights");
            }
            foreach (string name in AllFurniture)
            {
                string v;
                if (!st.Data[n].TryGetValue(name, out v) || string.IsNullOrWhiteSpace(v)) continue;
                empty = false;
                int id;
                // Every owned item with a value goes into move, even one already in that spot, so
                // the move count is an upper bound.
                if (!ids.TryGetValue(name, out id) || !Owned(SOR.unlockablesList.unlockables[id])) missing.Add(name);
                else move.Add(name);
            }
        }

        // -d#: preview what a preset would move and what is missing
        internal static void Preview(int n)
        {
            List<string> move, missing; bool empty;
            // Analyze reads the preset without changing the ship, so this preview leaves UndoSnap
            // alone but replaces LastMissing.
            Analyze(n, out move, out missing, out empty);
            if (empty) throw new CommandException("Preset " + n + " is empty.");
            LastMissing = missing;
            Chat.Print("Preset " + n + " (" + Load().Names[n] + "): moves " + move.Count + ", missing " + missing.Count + ".");
            if (missing.Count > 0) Chat.Print("-m" + n + " lists the missing ones.");
        }

        internal static void Missing(int n)
        {
            // Bare -m reuses the list from the last Restore or Preview, and falls back to preset 0
            // when there is none. -m# always analyzes preset #.
            List<string> list = LastMissing;
            if (n >= 0 || list == null)
            {
                List<string> move; bool empty;
                Analyze(n < 0 ? 0 : n, out move, out list, out empty);
                if (empty) throw new CommandException("Preset " + (n < 0 ? 0 : n) + " is empty.");
            }
            if (list.Count == 0) { Chat.Print("Nothing missing."); return; }
            PrintNames("Missing " + list.Count + ":", list);
        }

        // --- rename ---

        internal static void Rename(int n, string name)
        {
            // Only presets 0 and 8 to 10 can be renamed. Invoke has already rejected numbers above
            // 10.
            if (n != 0 && n < 8) throw new CommandException("Presets 1-7 are locked.");
            // Brackets, equals signs and line breaks are removed. If nothing is left, the usage
            // hint is shown. Names are cut to 24 characters.
            name = Regex.Replace(name ?? "", @"[\[\]=\r\n]", "").Trim();
            if (name.Length == 0) throw new CommandException("Use -n8 Name");
            if (name.Length > 24) name = name.Substring(0, 24);
            Store st = Load();
            st.Names[n] = name;
            try { Plugin.Write(st); } catch { throw new CommandException("Can't write presets."); }
            Chat.Print("Preset " + n + " is now " + name + ".");
        }

        // --- save / clear ---

        internal static void Save(int n)
        {
            // The same lock as Rename applies. The old contents are copied into Backups under the
            // preset number before being overwritten.
            if (n != 0 && n < 8) throw new CommandException("Presets 1-7 are locked.");
            Dictionary<string, PlaceableShipObject> objs = Objs();
            Store st = Load();

            st.Backups[n.ToString()] = new Dictionary<string, string>(st.Data[n], StringComparer.OrdinalIgnoreCase);
            int count = 0;
            foreach (string name in AllFurniture)
            {
                PlaceableShipObject po;
                // Only owned items that are on the ship and not stored are written. Entries for
                // other items are not removed and keep their old values.
                if (!objs.TryGetValue(name, out po)) continue;
                UnlockableItem u = U(po);
                if (!Owned(u) || u.inStorage) continue;
                st.Data[n][name] = u.hasBeenMoved ? Fmt(u.placedPosition, u.placedRotation) : "default";
                count++;
            }
            // Throwing here leaves the file unchanged, since Write has not run yet.
            if (count == 0) throw new CommandException("Nothing placed to save.");
            // The preset records whether Cozy lights are owned, not whether they are showing.
            st.Data[n]["Cozy lights"] = CozyOwned() ? "bought" : "";
            try { Plugin.Write(st); } catch { throw new CommandException("Can't write presets."); }
            Chat.Print("Saved " + count + " to " + n + ".");
        }

        // returns how many stores were queued.
        internal static int ClearCore(bool cozy)
        {
            // KeepOnClear is a comma list with names trimmed and blanks dropped. Cupboard,
            // Terminal and Light switch are always kept.
            string[] keep = Plugin.KeepOnClear.Value.Split(',');
            HashSet<string> kept = new HashSet<string>(keep.Select(delegate (string s) { return s.Trim(); }).Where(delegate (string s) { return s.Length > 0; }), StringComparer.OrdinalIgnoreCase);
            kept.Add("Cupboard"); kept.Add("Terminal"); kept.Add("Light switch");
            // With StoreExtras on, the Welcome mat is made storable first so the loop below can
            // store it.
            if (Plugin.StoreExtras.Value) ForceStorable();

            int n = 0;
            foreach (KeyValuePair<string, PlaceableShipObject> kv in Objs())
            {
                UnlockableItem u = U(kv.Value);
                if (!Owned(u) || u.inStorage || !u.canBeStored || kept.Contains(kv.Key)) continue;
                // Each owned, not yet stored, storable item that is not kept is stored, and each
                // one adds to the count.
                StoreOne(kv.Value, u); n++;
            }
            // The lights are stored only when asked, with StoreExtras on, not kept, owned and
            // showing.
            if (cozy && Plugin.StoreExtras.Value && !kept.Contains("Cozy lights") && CozyOwned() && CozyShown()
                && SetCozy(true))
                n++;
            return n;
        }

        internal static void Clear()
        {
            UndoSnap = Snap();
            // The snapshot comes before clearing, so -u puts everything back.
            Chat.Print("Cleared " + ClearCore(true) + ".");
        }

        // -h toggles: first saves the layout and clears, second brings it back
        internal static void Quota()
        {
            Store st = Load();

            // A non-empty "Quota" backup means the last -h cleared the ship, so this call restores
            // it and deletes the backup.
            if (st.Backups.ContainsKey("Quota") && st.Backups["Quota"].Count > 0)
            {
                Dictionary<string, string> back = st.Backups["Quota"];
                UndoSnap = Snap();
                Dictionary<string, PlaceableShipObject> objs = Objs();
                Dictionary<string, int> ids = Ids();
                int n = 0;
                foreach (KeyValuePair<string, string> kv in back)
                    if (ApplyOne(kv.Key, kv.Value, ref objs, ids) == 1) n++;

                st.Backups.Remove("Quota");
                // A failed write is ignored here. The layout is already back, but the backup stays
                // on disk and the next -h would restore again.
                try { Plugin.Write(st); } catch { }
                Chat.Print("Layout back (" + n + ").");
                return;
            }

            Dictionary<string, string> cur = Snap();
            // Snap includes stored items, so this fails only when nothing at all is owned.
            if (cur.Count == 0) throw new CommandException("Nothing to clear.");
            UndoSnap = cur;
            st.Backups["Quota"] = new Dictionary<string, string>(cur, StringComparer.OrdinalIgnoreCase);
            // The backup is written before anything is stored. If the write fails, the command
            // stops with the ship unchanged.
            try { Plugin.Write(st); } catch { throw new CommandException("Can't write presets."); }
            // Passing false leaves Cozy lights alone on this path.
            Chat.Print("Cleared " + ClearCore(false) + ". -h again brings it back.");
        }

        // -dump: writes ship measurements to a file in the plugin folder.
        static string F(float v) { return Math.Round(v, 2).ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Converts world bounds into placement space by subtracting the delta, and reports the
        /// size from max minus min. Example: x from 10 to 12 with delta 8 gives "x 2..4" and size
        /// 2.
        /// </summary>
        static string Box(Vector3 mn, Vector3 mx, float[] d)
        {
            return "x " + F(mn.x - d[0]) + ".." + F(mx.x - d[0]) + "  y " + F(mn.y - d[1]) + ".." + F(mx.y - d[1]) + "  z " + F(mn.z - d[2]) + ".." + F(mx.z - d[2]) + "  (size " + F(mx.x - mn.x) + " x " + F(mx.y - mn.y) + " x " + F(mx.z - mn.z) + ")";
        }

        /// <summary>
        /// Min and max over the bounds of every component of type t on g and its children, inactive
        /// ones too. False when t is null, as when its assembly is absent, or none is found.
        /// </summary>
        static bool BoundsOf(GameObject g, Type t, out Vector3 mn, out Vector3 mx)
        {
            mn = mx = new Vector3();
            if (t == null) return false;
            bool any = false;
            foreach (Component c in g.GetComponentsInChildren<Component>(true))
            {
                if (!t.IsInstanceOfType(c)) continue;
                Bounds b = (Bounds)t.GetProperty("bounds").GetValue(c, null);
                mn = any ? new Vector3(Math.Min(mn.x, b.min.x), Math.Min(mn.y, b.min.y), Math.Min(mn.z, b.min.z)) : b.min;
                mx = any ? new Vector3(Math.Max(mx.x, b.max.x), Math.Max(mx.y, b.max.y), Math.Max(mx.z, b.max.z)) : b.max;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// Renderer and Collider are looked up by assembly-qualified name. Each kind found adds its
        /// own box, and "no bounds" means neither gave one.
        /// </summary>
        static string Describe(GameObject g, float[] d)
        {
            List<string> parts = new List<string>();
            Vector3 mn, mx;
            if (BoundsOf(g, Type.GetType("UnityEngine.Renderer, UnityEngine.CoreModule"), out mn, out mx)) parts.Add("mesh " + Box(mn, mx, d));
            if (BoundsOf(g, Type.GetType("UnityEngine.Collider, UnityEngine.PhysicsModule"), out mn, out mx)) parts.Add("collider " + Box(mn, mx, d));
            return parts.Count > 0 ? string.Join(" | ", parts.ToArray()) : "no bounds";
        }

        /// <summary>
        /// Builds the whole report in memory and overwrites one file in the plugin folder. Nothing
        /// on the ship changes.
        /// </summary>
        internal static void Dump()
        {
            StringBuilder sb = new StringBuilder();
            // Every coordinate below is shifted by this delta, so it can be compared with preset
            // values.
            float[] d = Delta();
            sb.AppendLine("Ship_Layout_Restorer measurements " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("All coordinates are placement space (same as the presets). world = placement + (" + F(d[0]) + ", " + F(d[1]) + ", " + F(d[2]) + ")");
            sb.AppendLine("ship landed: " + SOR.shipHasLanded + "  in orbit: " + SOR.inShipPhase);
            sb.AppendLine();
            sb.AppendLine("== Players ==");
            // Only players who are controlled or dead are listed, the same filter Trap uses for
            // numbering.
            foreach (PlayerControllerB p in SOR.allPlayerScripts.Where(delegate (PlayerControllerB x) { return x.isPlayerControlled || x.isPlayerDead; }))
            {
                Vector3 w = p.transform.position;
                sb.AppendLine("player " + p.playerClientId + " inShip=" + p.isInHangarShipRoom + " at " + F(w.x - d[0]) + ", " + F(w.y - d[1]) + ", " + F(w.z - d[2]));
            }
            sb.AppendLine();

            sb.AppendLine("== Cozy lights ==");
            {
                int id = CozyId();
                sb.AppendLine("id=" + id + " owned=" + CozyOwned() + " hiddenByMod=" + CozyHidden);
                foreach (GameObject g in CozyObjs()) sb.AppendLine("   " + g.name + " active=" + g.activeSelf + " lights=" + g.GetComponentsInChildren<Light>(true).Length);
            }
            sb.AppendLine();
            sb.AppendLine("== Luck (game values) ==");
            {
                float t;
                // Uses the same list and total as -l.
                foreach (string l in LuckList(out t)) sb.AppendLine(l);
                sb.AppendLine("total=" + Math.Round(t, 3).ToString("0.###", CultureInfo.InvariantCulture));
            }
            sb.AppendLine();

            sb.AppendLine("== Furniture ==");
            {
                Dictionary<string, PlaceableShipObject> objs = Objs();
                foreach (string name in AllFurniture)
                {
                    PlaceableShipObject po;
                    // Furniture with no object found gets a "not found" line; the others get
                    // flags, the stored placement and bounds.
                    if (!objs.TryGetValue(name, out po)) { sb.AppendLine(name + ": not found"); continue; }
                    UnlockableItem u = U(po);
                    sb.AppendLine(name + ": owned=" + Owned(u) + " stored=" + u.inStorage + " moved=" + u.hasBeenMoved + " canBeStored=" + u.canBeStored);
                    sb.AppendLine("   placed " + Fmt(u.placedPosition, u.placedRotation));
                    sb.AppendLine("   " + Describe(po.parentObject.gameObject, d));
                }
            }
            sb.AppendLine();

            sb.AppendLine("== Ship ==");
            GameObject hangar = null;
            List<GameObject> landmarks = new List<GameObject>();
            // Searches every scene object, inactive ones too, for the hangar root. Landmarks must
            // be active and match one of the keywords, up to 80 of them.
            foreach (GameObject g in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (!g.scene.IsValid()) continue;
                if (g.name == "HangarShip") hangar = g;
                string n = g.name.ToLowerInvariant();
                if (g.activeInHierarchy && landmarks.Count < 80 &&
                    (n.Contains("lever") || n.Contains("door") || n.Contains("ramp") || n.Contains("railing") ||
                     n.Contains("catwalk") || n.Contains("platform") || n.Contains("monitor") ||
                     n.Contains("window") || n.Contains("cruiser") || n.Contains("placementblocker") || n.Contains("shipinside")))
                    landmarks.Add(g);
            }
            if (hangar != null)
            {
                sb.AppendLine("HangarShip: " + Describe(hangar, d));
                for (int i = 0; i < hangar.transform.childCount; i++)
                {
                    Transform c = hangar.transform.GetChild(i);
                    sb.AppendLine("  " + c.name + " (active=" + c.gameObject.activeSelf + "): " + Describe(c.gameObject, d));
                }
            }
            else sb.AppendLine("HangarShip not found");

            sb.AppendLine();
            sb.AppendLine("== Landmarks ==");
            foreach (GameObject g in landmarks) sb.AppendLine(g.name + (g.transform.parent == null ? "" : " [in " + g.transform.parent.name + "]") + ": " + Describe(g, d));

            // The file name is fixed, so each dump replaces the last one.
            string path = Path.Combine(Plugin.PluginDir, "Ship_Layout_Restorer_Measurements.txt");
            try { File.WriteAllText(path, sb.ToString()); } catch { throw new CommandException("Can't write file."); }
            Chat.Print("Saved measurements file.");
        }

        // --- trap ---
        // name, x offset from the player, y, z offset from the player, rotation x, y, z

        internal static readonly object[][] TrapSpec = new object[][]
        {
            new object[] { "Dog house",          0f, 1.4261162f, 0f, 0f, 90f, 0f },
            new object[] { "Classic painting",   -1.5603738f, 1.9753027f, 0.087163f, 270f, 270f, 0f },
            new object[] { "Shower",             0.158236f, 2.011269f, 0.0078364f, 270f, 270f, 0f },
            new object[] { "Toilet",             -0.3350753f, 3.9199402f, 0.0079918f, 270f, 90.00001f, 0f },
            new object[] { "JackOLantern",       0.2723749f, 4.343201f, 0.0077067f, 270f, 1.45e-05f, 0f },
            new object[] { "Plushie pajama man", 0.2723749f, 4.343201f, 0.0077067f, 270f, 1.45e-05f, 0f },
            new object[] { "Goldfish",           0.2723749f, 4.343201f, 0.0077067f, 270f, 1.45e-05f, 0f },
            new object[] { "Disco Ball",         0.2723749f, 4.343201f, 0.0077067f, 270f, 1.45e-05f, 0f },
        };

        /// <summary>
        /// Uses the mainMesh field when it holds a Component or GameObject. Otherwise the parent
        /// object's transform is used.
        /// </summary>
        internal static Transform Anchor(PlaceableShipObject po)
        {
            FieldInfo f = typeof(PlaceableShipObject).GetField("mainMesh");
            object m = f == null ? null : f.GetValue(po);
            Component c = m as Component;
            if (c != null) return c.transform;
            GameObject g = m as GameObject;
            if (g != null) return g.transform;
            return po.parentObject.transform;
        }

        /// <summary>
        /// Sorts the list in place and takes index Count/2. For four values that is the upper
        /// middle: [1,2,3,4] gives 3. An empty list would throw, which Delta avoids.
        /// </summary>
        internal static float Median(List<float> l) { l.Sort(); return l[l.Count / 2]; }

        // the shift between stored positions and where the ship really ended up. recomputed every time.
        internal static float[] Delta()
        {
            // Only owned, unstored furniture that has been moved adds a world-minus-placed offset.
            // The median of each axis ignores a few stray objects. Example: x offsets 2, 5 and 3
            // sort to 2, 3, 5 and give 3.
            List<float> dx = new List<float>(), dy = new List<float>(), dz = new List<float>();
            foreach (KeyValuePair<string, PlaceableShipObject> kv in Objs())
            {
                UnlockableItem u = U(kv.Value);
                if (!Owned(u) || u.inStorage || !u.hasBeenMoved) continue;
                Vector3 w = Anchor(kv.Value).position;
                dx.Add(w.x - u.placedPosition.x); dy.Add(w.y - u.placedPosition.y); dz.Add(w.z - u.placedPosition.z);
            }
            // With no moved furniture, the elevator transform's position is used as the delta.
            if (dx.Count == 0) { Vector3 e = SOR.elevatorTransform.position; return new float[] { e.x, e.y, e.z }; }
            return new float[] { Median(dx), Median(dy), Median(dz) };
        }

        // -t#: places the furniture around the #th player in the order the game lists them
        internal static void Trap(string a)
        {
            // Accepts "3" or ":3", and the number must be 1 or more.
            a = a.TrimStart(':').Trim();
            int n;
            if (!int.TryParse(a, out n) || n < 1) throw new CommandException("Bad number.");
            // Players are counted from 1 in the game's list, skipping slots that are neither
            // controlled nor dead.
            var players = SOR.allPlayerScripts.Where(delegate (PlayerControllerB p) { return p.isPlayerControlled || p.isPlayerDead; }).ToList();
            if (n > players.Count) throw new CommandException("No player.");
            PlayerControllerB who = players[n - 1];
            if (!who.isInHangarShipRoom) throw new CommandException("Not in ship.");
            Vector3 w = who.transform.position;
            float[] d = Delta();
            // Only x and z follow the player, moved into placement space. y comes straight from
            // TrapSpec.
            float x = w.x - d[0], z = w.z - d[2];
            // The snapshot is taken before unstoring, so -u puts stored items back into storage.
            UndoSnap = Snap();
            Dictionary<string, PlaceableShipObject> objs = Objs();
            Dictionary<string, int> ids = Ids();
            // anything in storage comes back out first
            bool any = false;
            // Stored items are returned in one pass first, and then Objs is read once more so
            // newly spawned objects are found.
            foreach (object[] s in TrapSpec)
            {
                int id;
                if (!ids.TryGetValue((string)s[0], out id)) continue;
                if (Owned(SOR.unlockablesList.unlockables[id]) && SOR.unlockablesList.unlockables[id].inStorage)
                {
                    PlaceableShipObject p;
                    objs.TryGetValue((string)s[0], out p);
                    Unstore(id, p);
                    any = true;
                }
            }
            if (any) objs = Objs();
            int count = 0;
            foreach (object[] s in TrapSpec)
            {
                string name = (string)s[0]; int id; PlaceableShipObject po;
                if (!ids.TryGetValue(name, out id) || !Owned(SOR.unlockablesList.unlockables[id])) continue;
                if (!objs.TryGetValue(name, out po)) continue;
                // Each TrapSpec row holds a name, x offset, y, z offset and three rotation values.
                // The result of Place is not checked.
                Place(po, new Vector3(x + (float)s[1], (float)s[2], z + (float)s[3]), new Vector3((float)s[4], (float)s[5], (float)s[6]));
                count++;
            }
            // If nothing was placed, an error is shown, though UndoSnap has already been replaced.
            if (count == 0) throw new CommandException("No furniture.");
            Chat.Print("Done.");
        }
    }
}
