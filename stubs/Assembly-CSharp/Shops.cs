// Stand-in for the game's shops and ports: a shop spot keeps an unsold copy of its product on it, the shop area is a
// trigger over the shop, the shopkeeper prices an item, and every port knows its region.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ShopItemSpawner : MonoBehaviour
{
    // Seconds before a sold product is put out again.
    private const float RestockSeconds = 30f;

    public GameObject itemPrefab;
    public float priceMult = 1f;
    public bool availableAtNight = true;

    public ShipItem item;
    public bool itemAvailableAtShop;
    public float timer;
    public float respawnTimer;

    private void Start()
    {
        if (item == null)
        {
            Restock();
        }
    }

    private void Update()
    {
        // Bought: the spot waits, then puts out a fresh one.
        if (item != null && item.sold)
        {
            item = null;
            itemAvailableAtShop = false;
            timer = 0f;
            respawnTimer = RestockSeconds;
        }
        if (item != null || itemPrefab == null)
        {
            return;
        }
        timer += Time.deltaTime;
        if (timer >= respawnTimer)
        {
            Restock();
        }
    }

    private void Restock()
    {
        if (itemPrefab == null || (!availableAtNight && Sun.IsNight()))
        {
            return;
        }
        GameObject copy = Instantiate(itemPrefab, transform, false);
        copy.transform.localPosition = Vector3.zero;
        copy.transform.localRotation = Quaternion.identity;
        item = copy.GetComponent<ShipItem>();
        if (item == null)
        {
            Destroy(copy);
            return;
        }
        item.sold = false;
        itemAvailableAtShop = true;
        timer = 0f;
    }
}

// The shop's floor space: a trigger collider over it.
public class ShopArea : MonoBehaviour
{
}

public class Shopkeeper : MonoBehaviour
{
    // The item's value, times the price of the shop spot it stands on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetPrice(ShipItem item)
    {
        if (item == null)
        {
            return 0;
        }
        ShopItemSpawner spot = item.GetComponentInParent<ShopItemSpawner>();
        float mult = spot != null ? spot.priceMult : 1f;
        return Mathf.Max(0, Mathf.RoundToInt(item.value * mult));
    }
}

public enum PortRegion
{
    alankh,
    emerald,
    medi,
    none
}

public class Port : MonoBehaviour
{
    public static Port[] ports = new Port[0];

    public PortRegion region = PortRegion.none;
    public string portName;

    private void Awake()
    {
        List<Port> all = new List<Port>(ports);
        all.Add(this);
        ports = all.ToArray();
    }

    private void OnDestroy()
    {
        List<Port> all = new List<Port>(ports);
        all.Remove(this);
        ports = all.ToArray();
    }
}
