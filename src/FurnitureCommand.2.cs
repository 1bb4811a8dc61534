using BepInEx;
using BepInEx.Configuration;
using ChatCommandAPI;
using ChatCommandAPI.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Unity.Netcode;
using UnityEngine;

namespace Ship_Layout_Restorer
{
    public partial class FurnitureCommand : Command
    {
        public override string Name => "Furniture";
        public override string Description => "Save and restore ship layouts";
        public override string Command => "furniture";
        public override string[] Aliases => new string[] { "f", "furn" };
        public override string[] Syntax => new string[] { "-r", "-s", "-l", "-c", "-u", "-p", "-0 ... -9" };

        static Dictionary<string, string> UndoSnap;

        static bool IsHost()
        {
            return NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        }

        static StartOfRound SOR => StartOfRound.Instance;

        public override void Invoke(string args)
        {
            args = (args ?? "").Trim();
            if (SOR == null) throw new CommandException("Not ready.");
            bool trap = args.Length > 2 && args.StartsWith("-t", StringComparison.OrdinalIgnoreCase) && (Char.IsDigit(args[2]) || args[2] == ':');
            if (trap && !IsHost()) throw new CommandException("Unknown option.");
            if (!IsHost()) throw new CommandException("Host only.");
            if (!(SOR.inShipPhase || (SOR.shipHasLanded && !SOR.shipIsLeaving))) throw new CommandException("Only in orbit or landed.");
            if (trap) { Trap(args.Substring(2)); return; }
            string a = args.ToLowerInvariant();
            if (a == "-r" || a == "-") Restore(0);
            else if (a == "-s") Save();
            else if (a == "-l") Luck();
            else if (a == "-c") Clear();
            else if (a == "-u") Undo();
            else if (a == "-p") ListPresets();
            else if (a.Length == 2 && a[0] == '-' && Char.IsDigit(a[1])) Restore(a[1] - '0');
            else throw new CommandException("Use -r -s -l -c -u -p or -0 to -9");
        }

        static UnlockableItem U(PlaceableShipObject p)
        {
            return SOR.unlockablesList.unlockables[p.unlockableID];
        }

        static bool Owned(UnlockableItem u)
        {
            return u.alreadyUnlocked || u.hasBeenUnlockedByPlayer;
        }

        static object Static(Type t, string name)
        {
            PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (p != null) return p.GetValue(null, null);
            FieldInfo f = t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            return f == null ? null : f.GetValue(null);
        }

        static object Build => Static(typeof(ShipBuildModeManager), "Instance");

        static int Me()
        {
            try
            {
                object mgr = Static(typeof(GameNetworkManager), "Instance");
                FieldInfo f = mgr.GetType().GetField("localPlayerController");
                var p = (GameNetcodeStuff.PlayerControllerB)f.GetValue(mgr);
                return (int)p.playerClientId;
            }
            catch (Exception) { return 0; }
        }

        static Dictionary<string, PlaceableShipObject> Objs()
        {
            var d = new Dictionary<string, PlaceableShipObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in UnityEngine.Object.FindObjectsOfType<PlaceableShipObject>(true))
            {
                if (p.unlockableID < 0 || p.unlockableID >= SOR.unlockablesList.unlockables.Count) continue;
                string n = U(p).unlockableName;
                PlaceableShipObject x;
                if (!d.TryGetValue(n, out x) || (!x.gameObject.activeInHierarchy && p.gameObject.activeInHierarchy))
                    d[n] = p;
            }
            return d;
        }

        static Dictionary<string, int> Ids()
        {
            var d = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var list = SOR.unlockablesList.unlockables;
            for (int i = 0; i < list.Count; i++)
                if (!d.ContainsKey(list[i].unlockableName)) d[list[i].unlockableName] = i;
            return d;
        }

        static bool Call(object target, string name, params object[] args)
        {
            if (target == null) return false;
            foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != name) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < args.Length) continue;
                object[] full = new object[ps.Length];
                bool ok = true;
                for (int i = 0; i < ps.Length && ok; i++)
                {
                    if (i < args.Length)
                    {
                        if (args[i] != null && !ps[i].ParameterType.IsAssignableFrom(args[i].GetType())) ok = false;
                        full[i] = args[i];
                    }
                    else if (ps[i].IsOptional) full[i] = ps[i].DefaultValue;
                    else ok = false;
                }
                if (!ok) continue;
                m.Invoke(target, full);
                return true;
            }
            return false;
        }

        static string Fmt(Vector3 p, Vector3 r)
        {
            Func<float, string> f = v => Math.Round(v, 4).ToString("0.####", CultureInfo.InvariantCulture);
            return f(p.x) + ", " + f(p.y) + ", " + f(p.z) + " | " + f(r.x) + ", " + f(r.y) + ", " + f(r.z);
        }

        static void Unstore(int id, PlaceableShipObject po)
        {
            Call(SOR, "ReturnUnlockableFromStorageServerRpc", id);
            SOR.unlockablesList.unlockables[id].inStorage = false;
            if (po != null) po.parentObject.disableObject = false;
        }

        static bool Place(PlaceableShipObject po, Vector3 p, Vector3 r)
        {
            po.parentObject.disableObject = false;
            object build = Build;
            bool ok = Call(build, "PlaceShipObject", p, r, po, false);
            NetworkObject n = po.parentObject.GetComponent<NetworkObject>();
            if (n != null) Call(build, "PlaceShipObjectServerRpc", p, r, new NetworkObjectReference(n), Me());
            return ok;
        }

        static void Fail()
        {
            throw new CommandException("Game update broke this mod.");
        }

        static Dictionary<string, string> Snap()
        {
            var d = new Dictionary<string, string>();
            var objs = Objs();
            var ids = Ids();
            foreach (string n in Plugin.AllFurniture)
            {
                int id;
                if (!ids.TryGetValue(n, out id)) continue;
                UnlockableItem u = SOR.unlockablesList.unlockables[id];
                if (!Owned(u)) continue;
                if (u.inStorage) d[n] = "stored";
                else if (!objs.ContainsKey(n)) continue;
                else d[n] = !u.hasBeenMoved ? "default" : Fmt(u.placedPosition, u.placedRotation);
            }
            return d;
        }

        static void StoreOne(PlaceableShipObject po, UnlockableItem u)
        {
            if (!u.spawnPrefab) po.parentObject.disableObject = true;
            NetworkObject n = po.parentObject.GetComponent<NetworkObject>();
            if (n == null) return;
            if (!Call(Build, "StoreObjectServerRpc", new NetworkObjectReference(n), Me())) Fail();
        }

        static int ApplyOne(string name, string v, ref Dictionary<string, PlaceableShipObject> objs, Dictionary<string, int> ids)
        {
            if (string.IsNullOrWhiteSpace(v)) return 0;
            int id;
            if (!ids.TryGetValue(name, out id) || !Owned(SOR.unlockablesList.unlockables[id])) return -1;
            UnlockableItem u = SOR.unlockablesList.unlockables[id];
            PlaceableShipObject po;
            objs.TryGetValue(name, out po);
            string low = v.Trim().ToLowerInvariant();
            if (low == "stored")
            {
                if (u.inStorage || !u.canBeStored || po == null) return 0;
                StoreOne(po, u);
                return 1;
            }
            if (u.inStorage)
            {
                Unstore(id, po);
                if (po == null)
                {
                    objs = Objs();
                    objs.TryGetValue(name, out po);
                }
            }
            if (po == null) return -1;
            if (low == "default")
            {
                if (!Call(Build, "ResetShipObjectToDefaultPosition", po)) Fail();
                return 1;
            }
            Vector3 pos, rot;
            if (!Parse(v, out pos, out rot)) return 0;
            if (!Place(po, pos, rot)) Fail();
            return 1;
        }

        static void Restore(int n)
        {
            Plugin.Store st = Plugin.Load();
            if (!st.Data[n].Values.Any(x => !string.IsNullOrWhiteSpace(x)))
                throw new CommandException("Preset " + n + " is empty.");
            UndoSnap = Snap();
            var objs = Objs();
            var ids = Ids();
            var missing = new List<string>();
            int count = 0;
            foreach (string k in Plugin.AllFurniture)
            {
                string v;
                if (!st.Data[n].TryGetValue(k, out v)) v = "";
                int r = ApplyOne(k, v, ref objs, ids);
                if (r == 1) count++;
                else if (r == -1) missing.Add(k);
            }
            string msg = "Restored " + count + " (" + st.Names[n] + ").";
            if (missing.Count > 0) msg += " Missing " + missing.Count + ": " + string.Join(", ", missing.Take(5).ToArray()) + (missing.Count > 5 ? "..." : "");
            Chat.Print(msg);
        }

        static void Undo()
        {
            if (UndoSnap == null) throw new CommandException("Nothing to undo.");
            var snap = UndoSnap; UndoSnap = Snap();
            var objs = Objs(); var ids = Ids(); int count = 0;
            foreach (var kvp in snap) if (ApplyOne(kvp.Key, kvp.Value, ref objs, ids) == 1) count++;
            Chat.Print("Undone " + count + ".");
        }

        static void ListPresets()
        {
            Plugin.Store st = Plugin.Load();
            Chat.Print(string.Join(", ", Enumerable.Range(0, 5).Select(i => i + " " + st.Names[i]).ToArray()));
            Chat.Print(string.Join(", ", Enumerable.Range(5, 5).Select(i => i + " " + st.Names[i]).ToArray()));
        }

        static void Save()
        {
            var objs = Objs();
            int count = 0;
            Plugin.Store st = Plugin.Load();
            foreach (string n in Plugin.AllFurniture)
            {
                string v = "";
                PlaceableShipObject po;
                if (objs.TryGetValue(n, out po))
                {
                    UnlockableItem u = U(po);
                    if (Owned(u) && !u.inStorage)
                    {
                        v = !u.hasBeenMoved ? "default" : Fmt(u.placedPosition, u.placedRotation);
                        count++;
                    }
                }
                st.Data[0][n] = v;
            }
            try { Plugin.Write(st); }
            catch (Exception) { throw new CommandException("Can't write presets."); }
            Chat.Print("Saved " + count + ".");
        }

        static void Luck()
        {
            FieldInfo f = typeof(UnlockableItem).GetField("luckValue");
            if (f == null) throw new CommandException("No luck data.");
            float t = 0;
            foreach (UnlockableItem u in SOR.unlockablesList.unlockables)
                if (Owned(u) && !u.inStorage) t += Convert.ToSingle(f.GetValue(u), CultureInfo.InvariantCulture);
            Chat.Print("Luck Value: " + Math.Round(t, 3).ToString("0.###", CultureInfo.InvariantCulture));
        }

        static void Clear()
        {
            string[] toks = Plugin.KeepOnClear.Value.Split(',');
            Func<string, string> trim = s => s.Trim();
            Func<string, bool> nonEmpty = s => s.Length > 0;
            var keep = new HashSet<string>(toks.Select(trim).Where(nonEmpty), StringComparer.OrdinalIgnoreCase);
            keep.Add("Cupboard");
            keep.Add("Terminal");
            keep.Add("Light switch");
            int count = 0;
            UndoSnap = Snap();
            foreach (var kvp in Objs())
            {
                UnlockableItem u = U(kvp.Value);
                if (!Owned(u) || u.inStorage || !u.canBeStored || keep.Contains(kvp.Key)) continue;
                StoreOne(kvp.Value, u);
                count++;
            }
            Chat.Print("Cleared " + count + ".");
        }

        static Transform Anchor(PlaceableShipObject po)
        {
            FieldInfo m = typeof(PlaceableShipObject).GetField("mainMesh");
            object v = m == null ? null : m.GetValue(po);
            Component c = v as Component;
            if (c != null) return c.transform;
            GameObject go = v as GameObject;
            if (go != null) return go.transform;
            return po.parentObject.transform;
        }

        static float Median(List<float> l)
        {
            l.Sort();
            return l[l.Count / 2];
        }

        static float[] Delta()
        {
            var xs = new List<float>(); var ys = new List<float>(); var zs = new List<float>();
            foreach (var kvp in Objs())
            {
                UnlockableItem u = U(kvp.Value);
                if (!Owned(u) || u.inStorage || !u.hasBeenMoved) continue;
                Vector3 a = Anchor(kvp.Value).position;
                xs.Add(a.x - u.placedPosition.x);
                ys.Add(a.y - u.placedPosition.y);
                zs.Add(a.z - u.placedPosition.z);
            }
            if (xs.Count == 0)
            {
                Vector3 e = SOR.elevatorTransform.position;
                return new float[] { e.x, e.y, e.z };
            }
            return new float[] { Median(xs), Median(ys), Median(zs) };
        }

        static readonly object[][] TrapSpec = new object[][]
        {
            new object[]{ "Dog house",          0f, 1.4261162f, 0f, 0f, 90f, 0f },
            new object[]{ "Classic painting",  -1.5603738f, 1.9753027f, 0.087163f, 270f, 270f, 0f },
            new object[]{ "Shower",            0.158236f, 2.011269f, 0.0078364f, 270f, 270f, 0f },
            new object[]{ "Toilet",           -0.3350753f, 3.9199402f, 0.0079918f, 270f, 90.00001f, 0f },
            new object[]{ "JackOLantern",      0.2723749f, 4.343201f, 0.0077067f, 270f, 1.45E-05f, 0f },
            new object[]{ "Plushie pajama man",0.2723749f, 4.343201f, 0.0077067f, 270f, 1.45E-05f, 0f },
            new object[]{ "Goldfish",          0.2723749f, 4.343201f, 0.0077067f, 270f, 1.45E-05f, 0f },
            new object[]{ "Disco Ball",        0.2723749f, 4.343201f, 0.0077067f, 270f, 1.45E-05f, 0f },
        };

        static void Trap(string a)
        {
            a = a.TrimStart(':').Trim();
            int n;
            if (!int.TryParse(a, out n) || n < 1) throw new CommandException("Bad number.");
            var alive = SOR.allPlayerScripts.Where(delegate (GameNetcodeStuff.PlayerControllerB p) { return p.isPlayerControlled || p.isPlayerDead; }).ToList();
            if (n > alive.Count) throw new CommandException("No player.");
            GameNetcodeStuff.PlayerControllerB t = alive[n - 1];
            if (!t.isInHangarShipRoom) throw new CommandException("Not in ship.");
            Vector3 p = t.transform.position;
            float[] d = Delta();
            float dx = p.x - d[0];
            float dz = p.z - d[2];

            UndoSnap = Snap();
            var objs = Objs();
            var ids = Ids();
            bool pulled = false;
            foreach (object[] s in TrapSpec)
            {
                int id;
                if (!ids.TryGetValue((string)s[0], out id)) continue;
                if (Owned(SOR.unlockablesList.unlockables[id]) && SOR.unlockablesList.unlockables[id].inStorage)
                {
                    PlaceableShipObject po;
                    objs.TryGetValue((string)s[0], out po);
                    Unstore(id, po);
                    pulled = true;
                }
            }
            if (pulled) objs = Objs();
            int count = 0;
            foreach (object[] s in TrapSpec)
            {
                string name = (string)s[0];
                int id;
                PlaceableShipObject po;
                if (!ids.TryGetValue(name, out id) || !Owned(SOR.unlockablesList.unlockables[id])) continue;
                if (!objs.TryGetValue(name, out po)) continue;
                Place(po, new Vector3(dx + (float)s[1], (float)s[2], dz + (float)s[3]), new Vector3((float)s[4], (float)s[5], (float)s[6]));
                count++;
            }
            if (count == 0) throw new CommandException("No furniture.");
            Chat.Print("Done.");
        }
    }
}
