/*
 * Stand-in for the game's own classes, which can't be had here: the round, its unlockables, build
 * mode, storage, the ship lights and the players, doing on this machine what the host's server
 * calls would do. Ship sets up the ship that a round starts with and carries the save into the
 * next round. Placement space is the ship's: world = placement + the ship's position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class UnlockableItem
{
    public string unlockableName;
    public bool alreadyUnlocked, hasBeenUnlockedByPlayer, inStorage, canBeStored, hasBeenMoved, spawnPrefab;
    public Vector3 placedPosition, placedRotation;
    public float luckValue;
}

public class UnlockablesList
{
    public List<UnlockableItem> unlockables = new List<UnlockableItem>();
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;
    public UnlockablesList unlockablesList = new UnlockablesList();
    public bool inShipPhase = true, shipHasLanded, shipIsLeaving;
    public PlayerControllerB[] allPlayerScripts;
    public Transform elevatorTransform;
    public Dictionary<int, GameObject> SpawnedShipUnlockables = new Dictionary<int, GameObject>();

    /// <summary>The unlockable leaves storage and its furniture shows again where it was.</summary>
    public void ReturnUnlockableFromStorageServerRpc(int unlockableID)
    {
        unlockablesList.unlockables[unlockableID].inStorage = false;
        foreach (PlaceableShipObject po in FindObjectsOfType<PlaceableShipObject>(true).Where(p => p.unlockableID == unlockableID))
        {
            po.parentObject.disableObject = false;
            po.gameObject.SetActive(true);
        }
    }
}

/// <summary>A furniture's root object; disableObject hides it.</summary>
public class AutoParentToShip : MonoBehaviour
{
    public bool disableObject;
}

public class PlaceableShipObject : MonoBehaviour
{
    public int unlockableID;
    public AutoParentToShip parentObject;
}

public class ShipBuildModeManager : MonoBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;
    public PlaceableShipObject placingObject;

    public void PlaceShipObject(Vector3 placementPosition, Vector3 placementRotation, PlaceableShipObject placeableObject, bool placementSFX = true)
    {
        UnlockableItem u = StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID];
        placeableObject.parentObject.transform.position = placementPosition + StartOfRound.Instance.elevatorTransform.position;
        u.placedPosition = placementPosition;
        u.placedRotation = placementRotation;
        u.hasBeenMoved = true;
    }

    /// <summary>The server places the object for everyone, the host included.</summary>
    public void PlaceShipObjectServerRpc(Vector3 newPosition, Vector3 newRotation, NetworkObjectReference objectRef, int playerWhoMoved)
    {
        NetworkObject net;
        if (objectRef.TryGet(out net)) PlaceShipObject(newPosition, newRotation, net.GetComponent<PlaceableShipObject>(), false);
    }

    /// <summary>Refused for an unlockable that can't be stored.</summary>
    public void StoreObjectServerRpc(NetworkObjectReference objectRef, int playerWhoStored)
    {
        NetworkObject net;
        if (!objectRef.TryGet(out net)) return;
        PlaceableShipObject po = net.GetComponent<PlaceableShipObject>();
        UnlockableItem u = StartOfRound.Instance.unlockablesList.unlockables[po.unlockableID];
        if (!u.canBeStored) return;
        u.inStorage = true;
        po.gameObject.SetActive(false);
    }

    public void ResetShipObjectToDefaultPosition(PlaceableShipObject placeableObject)
    {
        placeableObject.parentObject.transform.position = Ship.DefaultSpot(placeableObject.unlockableID) + StartOfRound.Instance.elevatorTransform.position;
        StartOfRound.Instance.unlockablesList.unlockables[placeableObject.unlockableID].hasBeenMoved = false;
    }

    public void CancelBuildMode(bool cancelBeforePlacement = true)
    {
        InBuildMode = false;
        placingObject = null;
    }
}

public class ShipLights : MonoBehaviour
{
    public bool areLightsOn = true;

    public void SetShipLightsClientRpc(bool setLightsOn) { areLightsOn = setLightsOn; }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public string currentSaveFileName;
    public PlayerControllerB localPlayerController;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public ulong playerClientId;
        public bool isPlayerControlled, isPlayerDead, isInHangarShipRoom;
    }
}

/// <summary>
/// The ship of a round: every furniture and the Cozy lights as unlockables, some owned from the
/// start, with the host inside the ship and another player outside.
/// </summary>
public static class Ship
{
    static readonly string[] Names =
    {
        "Dog house", "Electric chair", "Classic painting", "Fridge", "Sofa chair", "Microwave", "Disco Ball", "Plushie pajama man", "Goldfish",
        "Welcome mat", "JackOLantern", "Inverse Teleporter", "Loud horn", "Signal translator", "Terminal", "Bunkbeds", "Romantic table", "Table",
        "Record player", "Light switch", "Shower", "Toilet", "File Cabinet", "Cupboard", "Television", "Teleporter", "Cozy lights",
    };
    static readonly string[] PartOfShip = { "Terminal", "Cupboard", "File Cabinet", "Light switch", "Bunkbeds" };
    static readonly string[] Bought = { "Welcome mat", "Cozy lights", "Signal translator", "Teleporter", "Television", "Record player", "Table", "Shower", "Toilet", "JackOLantern" };
    static readonly Dictionary<string, float> Luck = new Dictionary<string, float> { { "Record player", 0.02f }, { "Television", 0.015f }, { "Goldfish", 0.01f } };
    /// <summary>Where the ship stands in the world: the shift from placement space.</summary>
    static readonly Vector3 Offset = new Vector3(1.25f, 0.5f, -3f);
    static readonly List<GameObject> made = new List<GameObject>();
    /// <summary>The unlockables of the save's last round, kept when quitting to the menu.</summary>
    static List<UnlockableItem> saved;

    /// <summary>An unlockable's default spot, in placement space.</summary>
    public static Vector3 DefaultSpot(int id) { return new Vector3(-4f + 0.6f * id, 1f, -14f); }

    static GameObject Make(string name, Transform parent = null)
    {
        GameObject g = new GameObject(name);
        if (parent == null) made.Add(g); else g.transform.parent = parent;
        return g;
    }

    /// <summary>
    /// Opens a round of the save as host. A new save starts as set up above; a save loaded again
    /// keeps ownership, storage and spots, but what can't be stored by default comes back out.
    /// </summary>
    public static void Open(string saveName)
    {
        NetworkManager.Singleton = new NetworkManager { IsHost = true };
        GameObject hangar = Make("HangarShip");
        hangar.transform.position = Offset;
        Make("StartGameLever", hangar.transform).AddComponent<Renderer>().transform.position = Offset + new Vector3(9f, 2f, -12f);
        Make("ShipDoor", hangar.transform).AddComponent<Collider>().transform.position = Offset + new Vector3(-6f, 1.5f, -14f);
        Collider inside = Make("ShipInside", hangar.transform).AddComponent<Collider>();
        inside.size = new Vector3(17f, 6f, 8f);
        inside.transform.position = Offset + new Vector3(3f, 2.5f, -14f);
        Make("ShipLights").AddComponent<ShipLights>();
        ShipBuildModeManager.Instance = Make("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();

        StartOfRound sor = Make("StartOfRound").AddComponent<StartOfRound>();
        sor.elevatorTransform = hangar.transform;
        PlayerControllerB host = Make("Player").AddComponent<PlayerControllerB>();
        host.isPlayerControlled = host.isInHangarShipRoom = true;
        host.transform.position = Offset + new Vector3(3f, 0.3f, -14f);
        PlayerControllerB other = Make("Player (1)").AddComponent<PlayerControllerB>();
        other.playerClientId = 1;
        other.isPlayerControlled = true;
        other.transform.position = new Vector3(-20f, 0f, 10f);
        sor.allPlayerScripts = new[] { host, other };
        GameNetworkManager.Instance = Make("GameNetworkManager").AddComponent<GameNetworkManager>();
        GameNetworkManager.Instance.currentSaveFileName = saveName;
        GameNetworkManager.Instance.localPlayerController = host;
        StartOfRound.Instance = sor;

        for (int i = 0; i < Names.Length; i++)
        {
            string n = Names[i];
            float luck;
            Luck.TryGetValue(n, out luck);
            UnlockableItem u = new UnlockableItem
            {
                unlockableName = n, luckValue = luck, canBeStored = n != "Welcome mat" && n != "Cozy lights",
                alreadyUnlocked = PartOfShip.Contains(n), hasBeenUnlockedByPlayer = Bought.Contains(n), spawnPrefab = !PartOfShip.Contains(n),
            };
            if (saved != null)
            {
                UnlockableItem s = saved[i];
                u.alreadyUnlocked = s.alreadyUnlocked; u.hasBeenUnlockedByPlayer = s.hasBeenUnlockedByPlayer;
                u.inStorage = s.inStorage && u.canBeStored;
                u.hasBeenMoved = s.hasBeenMoved; u.placedPosition = s.placedPosition; u.placedRotation = s.placedRotation;
            }
            sor.unlockablesList.unlockables.Add(u);
            if (u.alreadyUnlocked || u.hasBeenUnlockedByPlayer) Spawn(i);
        }
    }

    /// <summary>Quits to the menu: the round and its objects are gone.</summary>
    public static void Quit()
    {
        if (StartOfRound.Instance == null) return;
        saved = StartOfRound.Instance.unlockablesList.unlockables;
        foreach (GameObject g in made) UnityEngine.Object.Destroy(g);
        made.Clear();
        StartOfRound.Instance = null;
    }

    /// <summary>The Cozy lights are one object with a light under it; furniture can be placed.</summary>
    static void Spawn(int id)
    {
        StartOfRound sor = StartOfRound.Instance;
        UnlockableItem u = sor.unlockablesList.unlockables[id];
        bool cozy = u.unlockableName == "Cozy lights";
        GameObject g = Make(cozy ? "CozyLights" : u.unlockableName);
        g.AddComponent<NetworkObject>().Spawn();
        if (cozy) Make("Bulbs", g.transform).AddComponent<Light>();
        else
        {
            PlaceableShipObject po = g.AddComponent<PlaceableShipObject>();
            po.unlockableID = id;
            po.parentObject = g.AddComponent<AutoParentToShip>();
            g.AddComponent<Renderer>();
            g.transform.position = (u.hasBeenMoved ? u.placedPosition : DefaultSpot(id)) + Offset;
        }
        g.SetActive(!u.inStorage);
        sor.SpawnedShipUnlockables[id] = g;
    }

    /// <summary>A purchase: owned from then on, its object on its default spot.</summary>
    public static void Buy(string name)
    {
        List<UnlockableItem> list = StartOfRound.Instance.unlockablesList.unlockables;
        int id = list.FindIndex(u => string.Equals(u.unlockableName, name, StringComparison.OrdinalIgnoreCase));
        if (id < 0) throw new ArgumentException("No such furniture: " + name);
        if (list[id].alreadyUnlocked || list[id].hasBeenUnlockedByPlayer) return;
        list[id].hasBeenUnlockedByPlayer = true;
        Spawn(id);
    }
}
