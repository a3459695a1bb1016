// Stand-in for the game's saving: the saveable-item record, the save manager, the boat's item cache and the game's state.
// A save is kept in memory (the items' data and positions, and a copy of GameState.modData); loading destroys the saved
// items in the world and makes them again from the prefab list.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// What the game writes of one item.
public class SavePrefabData
{
    public int prefabIndex;
    public float itemHealth;
    public float itemAmount;
    public float extraValue0;
    public float extraValue1;
    public float extraValue2;
    public float extraValue3;
    public float extraValue4;

    // The rest of the record: who the item is, where it lies and what it holds.
    public int instanceId;
    public int currentCrateId;
    public int parentObject = -1;
    public bool sold;
    public Vector3 position;
    public Quaternion rotation = Quaternion.identity;
    public float spoiled;
    public float salted;
}

public class SaveablePrefab : MonoBehaviour
{
    public int prefabIndex;
    public int instanceId;
    public int currentCrateId;

    // -1 is the world; 0 the player's boat.
    private int _parentObject = -1;

    public void RegisterToSave()
    {
        if (instanceId == 0)
        {
            instanceId = SaveLoadManager.NextId();
        }
        _parentObject = OnBoat(transform) ? 0 : -1;
        SaveLoadManager.Register(this);
    }

    public int GetParentObject()
    {
        return _parentObject;
    }

    // Moves the item under its parent object: the boat, or the world.
    public void SetParentObject(int parent)
    {
        _parentObject = parent;
        Transform to = ParentTransform(parent);
        if (transform.parent != to)
        {
            transform.SetParent(to, true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public SavePrefabData PrepareSaveData()
    {
        SavePrefabData data = new SavePrefabData
        {
            prefabIndex = prefabIndex,
            instanceId = instanceId,
            currentCrateId = currentCrateId,
            parentObject = _parentObject
        };
        // A boat's items keep their place on the boat, wherever it sails.
        Transform boat = _parentObject == 0 ? GameState.currentBoat : null;
        data.position = boat != null ? boat.InverseTransformPoint(transform.position) : transform.position;
        data.rotation = boat != null ? Quaternion.Inverse(boat.rotation) * transform.rotation : transform.rotation;
        ShipItem item = GetComponent<ShipItem>();
        if (item != null)
        {
            data.itemHealth = item.health;
            data.itemAmount = item.amount;
            data.sold = item.sold;
        }
        FoodState state = GetComponent<FoodState>();
        if (state != null)
        {
            data.spoiled = state.spoiled;
            data.salted = state.salted;
            data.extraValue0 = state.dried;
            data.extraValue1 = state.smoked;
        }
        ShipItemSoup soup = GetComponent<ShipItemSoup>();
        if (soup != null)
        {
            data.extraValue0 = soup.currentWater;
            data.extraValue1 = soup.currentEnergy;
            data.extraValue2 = soup.currentUncookedEnergy;
            data.extraValue3 = soup.currentProtein;
            data.extraValue4 = soup.currentVitamins;
            data.spoiled = soup.currentSpoiled;
            data.salted = soup.currentSalted;
        }
        return data;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(SavePrefabData data)
    {
        prefabIndex = data.prefabIndex;
        if (data.instanceId != 0)
        {
            instanceId = data.instanceId;
        }
        currentCrateId = data.currentCrateId;
        SetParentObject(data.parentObject);
        Transform boat = data.parentObject == 0 ? GameState.currentBoat : null;
        transform.position = boat != null ? boat.TransformPoint(data.position) : data.position;
        transform.rotation = boat != null ? boat.rotation * data.rotation : data.rotation;
        ShipItem item = GetComponent<ShipItem>();
        if (item != null)
        {
            item.health = data.itemHealth;
            item.amount = data.itemAmount;
            item.sold = data.sold;
            if (boat != null)
            {
                item.currentActualBoat = boat;
            }
        }
        FoodState state = GetComponent<FoodState>();
        if (state != null)
        {
            state.spoiled = data.spoiled;
            state.salted = data.salted;
            state.dried = data.extraValue0;
            state.smoked = data.extraValue1;
        }
        ShipItemSoup soup = GetComponent<ShipItemSoup>();
        if (soup != null)
        {
            soup.currentWater = data.extraValue0;
            soup.currentEnergy = data.extraValue1;
            soup.currentUncookedEnergy = data.extraValue2;
            soup.currentProtein = data.extraValue3;
            soup.currentVitamins = data.extraValue4;
            soup.currentSpoiled = data.spoiled;
            soup.currentSalted = data.salted;
        }
    }

    private void OnDestroy()
    {
        SaveLoadManager.Unregister(this);
    }

    internal static bool OnBoat(Transform t)
    {
        Transform boat = GameState.currentBoat;
        return boat != null && t.IsChildOf(boat);
    }

    internal static Transform ParentTransform(int parent)
    {
        if (parent == 0 && GameState.currentBoat != null)
        {
            return GameState.currentBoat;
        }
        return FloatingOriginManager.instance != null ? FloatingOriginManager.instance.transform : null;
    }
}

public class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;

    // Registered items; static, so an item can register before the manager exists.
    private static readonly List<SaveablePrefab> _prefabs = new List<SaveablePrefab>();
    private static int _lastId;

    // The one save, in memory.
    private List<SavePrefabData> _saved;
    private Dictionary<string, string> _savedModData;

    private void Awake()
    {
        instance = this;
    }

    public List<SaveablePrefab> GetCurrentPrefabs()
    {
        _prefabs.RemoveAll(p => p == null);
        return _prefabs;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame()
    {
        List<SavePrefabData> saved = new List<SavePrefabData>();
        foreach (SaveablePrefab p in GetCurrentPrefabs().ToArray())
        {
            // A thing in a crate keeps the parent object its crate gave it.
            if (p.currentCrateId <= 0)
            {
                p.SetParentObject(SaveablePrefab.OnBoat(p.transform) ? 0 : -1);
            }
            saved.Add(p.PrepareSaveData());
        }
        _saved = saved;
        if (GameState.modData == null)
        {
            GameState.modData = new Dictionary<string, string>();
        }
        SaveModData();
        _savedModData = new Dictionary<string, string>(GameState.modData);
        Debug.Log("[save] " + saved.Count + " item(s) saved");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        if (_saved == null)
        {
            Debug.Log("[load] nothing saved");
            return;
        }
        GameState.currentlyLoading = true;
        try
        {
            // The items in the world go before the saved ones are made.
            foreach (SaveablePrefab p in GetCurrentPrefabs().ToArray())
            {
                DestroyImmediate(p.gameObject);
            }
            _prefabs.Clear();
            Respawn(_saved);
        }
        finally
        {
            GameState.currentlyLoading = false;
        }
        GameState.modData = new Dictionary<string, string>(_savedModData);
        LoadModData();
        Debug.Log("[load] " + _saved.Count + " item(s) loaded");
    }

    // The plug-in writes its records into GameState.modData before this runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveModData()
    {
    }

    // The plug-in reads its records back from GameState.modData after this runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadModData()
    {
    }

    // Makes saved items again from the prefab list, then puts crated ones back into their crates.
    internal static List<SaveablePrefab> Respawn(List<SavePrefabData> saved)
    {
        List<SaveablePrefab> made = new List<SaveablePrefab>();
        GameObject[] directory = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
        foreach (SavePrefabData data in saved)
        {
            GameObject prefab = directory != null && data.prefabIndex >= 0 && data.prefabIndex < directory.Length
                ? directory[data.prefabIndex] : null;
            if (prefab == null)
            {
                Debug.LogWarning("[load] no prefab " + data.prefabIndex);
                continue;
            }
            GameObject go = Instantiate(prefab, data.position, data.rotation);
            SaveablePrefab p = go.GetComponent<SaveablePrefab>();
            if (p == null)
            {
                Destroy(go);
                continue;
            }
            // The item's OnLoad runs from its Start, as for any item that comes into the world.
            p.Load(data);
            p.RegisterToSave();
            made.Add(p);
        }
        Dictionary<int, CrateInventory> crates = new Dictionary<int, CrateInventory>();
        foreach (SaveablePrefab p in made)
        {
            CrateInventory inventory = p.GetComponent<CrateInventory>();
            if (inventory != null && p.instanceId != 0)
            {
                crates[p.instanceId] = inventory;
            }
        }
        foreach (SaveablePrefab p in made)
        {
            ShipItem item = p.GetComponent<ShipItem>();
            if (p.currentCrateId > 0 && item != null && crates.TryGetValue(p.currentCrateId, out CrateInventory into))
            {
                into.InsertItem(item);
            }
        }
        return made;
    }

    // One more than any id given or held, so an id loaded back is never given twice.
    internal static int NextId()
    {
        foreach (SaveablePrefab p in _prefabs)
        {
            if (p != null)
            {
                _lastId = Mathf.Max(_lastId, p.instanceId);
            }
        }
        return ++_lastId;
    }

    internal static void Register(SaveablePrefab p)
    {
        if (!_prefabs.Contains(p))
        {
            _prefabs.Add(p);
        }
    }

    internal static void Unregister(SaveablePrefab p)
    {
        _prefabs.Remove(p);
    }

    internal static void Clear()
    {
        _prefabs.Clear();
        _lastId = 0;
        instance = null;
    }
}

// A boat's items, kept as data while the boat is out of reach and made again when she comes back.
public class BoatLocalItems : MonoBehaviour
{
    private readonly List<SavePrefabData> _cache = new List<SavePrefabData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnCachedItems()
    {
        SaveLoadManager.Respawn(_cache);
        _cache.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CacheCurrentItems()
    {
        Cache();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CacheItemsOnSinking()
    {
        Cache();
    }

    private void Cache()
    {
        if (SaveLoadManager.instance == null)
        {
            return;
        }
        foreach (SaveablePrefab p in SaveLoadManager.instance.GetCurrentPrefabs().ToArray())
        {
            if (p.GetParentObject() == 0 || p.transform.IsChildOf(transform))
            {
                p.SetParentObject(0);
                _cache.Add(p.PrepareSaveData());
                DestroyImmediate(p.gameObject);
            }
        }
    }
}

public static class GameState
{
    public static Dictionary<string, string> modData = new Dictionary<string, string>();
    public static bool playing;
    public static bool currentlyLoading;
    public static bool sleeping;
    public static bool inCursorMenu;
    public static int day;
    public static Transform currentBoat;
}
