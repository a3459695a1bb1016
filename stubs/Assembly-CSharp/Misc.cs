// Stand-in for the game's smaller item parts: hanging, the item's body, cargo goods, crate
// inventories and their windows, and the outline effect's component.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>An item that hangs on a hook: while currentHook is set it stays under it.</summary>
public class HangableItem : MonoBehaviour
{
    public Collider currentHook;

    public bool IsHanging()
    {
        return currentHook != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (currentHook == null)
        {
            return;
        }
        ShipItem item = GetComponent<ShipItem>();
        if (item != null && item.held != null)
        {
            currentHook = null;
            return;
        }
        transform.position = currentHook.transform.position + Vector3.down * 0.1f;
    }
}

/// <summary>The item's physical body. The stand-in has no physics: the body is the item's own
/// transform and Rigidbody.</summary>
public class ItemRigidbody : MonoBehaviour
{
    public bool attached;
    public bool disableCol;
    public bool inStove;
    // The item's weight with what it holds.
    public float currentMass;

    public void UpdateMass()
    {
        ShipItem item = GetComponent<ShipItem>();
        if (item == null)
        {
            return;
        }
        float contents = 0f;
        if (item is ShipItemBottle bottle)
        {
            contents = bottle.health;
        }
        else if (item is ShipItemSoup pot)
        {
            contents = pot.currentWater;
        }
        currentMass = item.mass + contents * 0.1f;
    }

    // The body is put back on the item and stopped.
    public void ResetPos()
    {
        Rigidbody rb = GetBody();
        if (rb != null)
        {
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
        }
    }

    // The game hands the body to the boat's walk collider; here it only stops moving.
    public void ForceRigidbodyToWalkCol()
    {
        ResetPos();
    }

    public Rigidbody GetBody()
    {
        return GetComponent<Rigidbody>();
    }
}

/// <summary>Cargo for trade; a mission's goods carry its index.</summary>
public class Good : MonoBehaviour
{
    public int missionIndex = -1;

    public int GetMissionIndex()
    {
        return missionIndex;
    }

    public void RegisterAsMissionless()
    {
        missionIndex = -1;
    }
}

public enum TransactionCategory
{
    other,
    food,
    drink,
    goods
}

/// <summary>What an opened crate holds. An item in it is on layer 26 and carries the crate's save
/// id.</summary>
public class CrateInventory : MonoBehaviour
{
    public const int CrateLayer = 26;

    public List<ShipItem> containedItems = new List<ShipItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertItem(ShipItem item)
    {
        if (item == null || containedItems.Contains(item))
        {
            return;
        }
        if (item.held != null)
        {
            item.held.LetGo();
        }
        containedItems.Add(item);
        SetLayer(item, CrateLayer);
        item.transform.position = transform.position;
        ItemRigidbody body = item.GetItemRigidbody();
        if (body != null)
        {
            body.attached = true;
            body.disableCol = true;
        }
        SaveablePrefab mine = GetComponent<SaveablePrefab>();
        SaveablePrefab its = item.GetComponent<SaveablePrefab>();
        if (its != null)
        {
            its.currentCrateId = mine != null ? mine.instanceId : 0;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WithdrawItem(ShipItem item)
    {
        if (item == null || !containedItems.Remove(item))
        {
            return;
        }
        SetLayer(item, 0);
        ItemRigidbody body = item.GetItemRigidbody();
        if (body != null)
        {
            body.attached = false;
            body.disableCol = false;
        }
        SaveablePrefab its = item.GetComponent<SaveablePrefab>();
        if (its != null)
        {
            its.currentCrateId = 0;
        }
    }

    private static void SetLayer(ShipItem item, int layer)
    {
        foreach (Transform t in item.GetComponentsInChildren<Transform>(true))
        {
            t.gameObject.layer = layer;
        }
    }

    private void Update()
    {
        containedItems.RemoveAll(i => i == null);
    }
}

/// <summary>The window that shows an opened crate's items.</summary>
public class CrateInventoryUI : MonoBehaviour
{
    public static CrateInventoryUI instance;

    public bool showingUI;
    public CrateInventory currentCrate;
    // Slots across and down.
    public Vector2 dimensions = new Vector2(4f, 3f);

    private void Awake()
    {
        instance = this;
    }

    public void HideInventory(bool playSound)
    {
        showingUI = false;
        currentCrate = null;
        if (playSound && UISoundPlayer.instance != null)
        {
            UISoundPlayer.instance.PlayCloseSound();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector2 GetCrateDimensions()
    {
        return dimensions;
    }
}

/// <summary>The window that asks before a crate is opened.</summary>
public class CrateSealUI : MonoBehaviour
{
    public static CrateSealUI instance;

    public bool showing;
    public ShipItemCrate currentCrate;

    private void Awake()
    {
        instance = this;
    }

    public void ShowUI(ShipItemCrate crate)
    {
        currentCrate = crate;
        showing = crate != null;
    }
}

/// <summary>On a crate: its value is what its items are worth.</summary>
public class CrateValueSetter : MonoBehaviour
{
    private void Start()
    {
        ShipItemCrate crate = GetComponent<ShipItemCrate>();
        GameObject prefab = crate != null ? crate.GetContainedPrefab() : null;
        ShipItem each = prefab != null ? prefab.GetComponent<ShipItem>() : null;
        if (each != null && crate.amount > 0f)
        {
            crate.value = Mathf.RoundToInt(each.value * crate.amount);
        }
    }
}

namespace cakeslice
{
    /// <summary>The outline drawn round what the player looks at; it draws this renderer and mesh.</summary>
    public class Outline : MonoBehaviour
    {
        public Renderer meshRenderer;
        public MeshFilter meshFilter;
        public int color;
    }
}
