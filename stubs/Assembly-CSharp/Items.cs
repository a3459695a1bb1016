// Stand-in for the game's pointer buttons and ship items: each kind does the plainest thing its
// members' names say, enough for the plug-in's patches and callers to run on it.
//
// Values as the plug-in reads them:
//   - a food's amount is how far it is cooked (0 raw, 1 cooked, past 1.5 burnt);
//   - a bottle's amount is its liquid index and its health the units it holds;
//   - a sealed crate's amount is the number of items still in it.
// Game hours run at Time.deltaTime * Sun.sun.timescale.
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Anything the player's pointer can use: items and fixed buttons alike.</summary>
public class GoPointerButton : MonoBehaviour
{
    public string description = "";
    public bool unclickable;

    public virtual void OnActivate()
    {
    }

    public virtual void OnActivate(GoPointer activatingPointer)
    {
    }

    /// <summary>The held item used on this button. True means the item was put somewhere and the
    /// hand lets go of it.</summary>
    public virtual bool OnItemClick(PickupableItem heldItem)
    {
        return false;
    }
}

/// <summary>A button the player can pick up; held is the pointer holding it.</summary>
public class PickupableItem : GoPointerButton
{
    public GoPointer held;
}

public class ShipItem : PickupableItem
{
    // The item's own name, the one its look text shows. It hides the object's name: an item
    // renamed this way keeps its object's name (another mod finds the item by that one).
    public new string name;
    public bool sold;
    public int value;
    public float health;
    public float amount;
    public float mass = 1f;
    public bool big;
    public bool nailed;
    public string lookText = "";
    public float inventoryScale = 1f;
    public float inventoryRotation;
    public float inventoryRotationX;
    public bool allowPlacingItems;
    public Transform currentActualBoat;

    private ItemRigidbody _body;

    /// <summary>The item's body, looked up on the item itself.</summary>
    public ItemRigidbody itemRigidbodyC
    {
        get
        {
            if (_body == null)
            {
                _body = GetComponent<ItemRigidbody>();
            }
            return _body;
        }
        set { _body = value; }
    }

    protected virtual void Start()
    {
        OnLoad();
        UpdateLookText();
    }

    /// <summary>Run once the item is in the world (spawned or loaded).</summary>
    public virtual void OnLoad()
    {
    }

    public virtual void UpdateLookText()
    {
        description = ItemName();
    }

    /// <summary>The item's own name; without one, the prefab's name without "(Clone)" and a leading
    /// "&lt;number&gt; ".</summary>
    public string ItemName()
    {
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }
        string n = gameObject.name.Replace("(Clone)", "").Trim();
        int space = n.IndexOf(' ');
        if (space > 0 && int.TryParse(n.Substring(0, space), out int _))
        {
            n = n.Substring(space + 1);
        }
        return n;
    }

    public void DestroyItem()
    {
        if (held != null)
        {
            held.DropItem();
        }
        Destroy(gameObject);
    }

    // The stand-in has no pocket inventory.
    public int GetCurrentInventorySlot()
    {
        return -1;
    }

    public ItemRigidbody GetItemRigidbody()
    {
        return itemRigidbodyC;
    }

    // A new item the player owns is saved with the game.
    internal void RegisterOwned()
    {
        SaveablePrefab save = GetComponent<SaveablePrefab>();
        if (sold && save != null)
        {
            save.RegisterToSave();
        }
    }

    /// <summary>The held item used on this item: a knife cuts food, food held on a salt barrel is
    /// salted, a hammer opens a sealed crate, anything goes into an opened crate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        if (heldItem == null)
        {
            return false;
        }
        FoodState food = GetComponent<FoodState>();
        ShipItemKnife knife = heldItem as ShipItemKnife;
        if (knife != null && food != null)
        {
            knife.CutFood(food);
            return false;
        }
        ShipItemSalt salt = this as ShipItemSalt;
        FoodState heldFood = heldItem.GetComponent<FoodState>();
        if (salt != null && heldFood != null)
        {
            salt.target = heldFood;
            salt.SaltFood();
            return false;
        }
        ShipItemCrate crate = this as ShipItemCrate;
        if (crate != null && heldItem is ShipItemHammer)
        {
            if (crate.amount > 0f)
            {
                crate.UnsealCrate();
            }
            return false;
        }
        CrateInventory inventory = GetComponent<CrateInventory>();
        ShipItem item = heldItem as ShipItem;
        if (crate != null && crate.amount <= 0f && inventory != null && item != null)
        {
            inventory.InsertItem(item);
            return true;
        }
        return false;
    }

    /// <summary>Whether this item, held, may be used on the button looked at. Any item goes into an
    /// opened crate.</summary>
    public virtual bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        ShipItemCrate crate = lookedAtButton as ShipItemCrate;
        return crate != null && crate != this && crate.amount <= 0f && crate.GetComponent<CrateInventory>() != null;
    }

    internal static string N(float v)
    {
        return v.ToString(Mathf.Abs(v - Mathf.Round(v)) < 0.05f ? "0" : "0.#", CultureInfo.InvariantCulture);
    }
}

public class ShipItemFood : ShipItem
{
    public float energyPerBite = 10f;
    public float rawEnergyMult = 0.5f;
    public float protein;
    public float vitamins;
    public Mesh[] eatenMeshes = new Mesh[0];

    // Bites taken; a food is eaten in one bite more than it has eaten looks.
    private int _bites;

    private int Bites => (eatenMeshes != null ? eatenMeshes.Length : 0) + 1;

    // What a bite gives now, as a share of its full energy: raw food gives rawEnergyMult of it,
    // cooked food all of it.
    private float Worth
    {
        get
        {
            float c = GetComponent<CookableFood>() != null ? Mathf.Clamp01(amount) : 1f;
            return c + (1f - c) * rawEnergyMult;
        }
    }

    /// <summary>x: the energy left in it as it is now, y: what cooking would still add.</summary>
    public Vector2 GetActualAndPotentialEnergy()
    {
        float total = energyPerBite * (Bites - _bites);
        return new Vector2(total * Worth, total * (1f - Worth));
    }

    public float GetEnergyPerBite()
    {
        return energyPerBite;
    }

    public float GetProtein()
    {
        return protein;
    }

    public float GetVitamins()
    {
        return vitamins;
    }

    public bool ShowRaw()
    {
        return GetComponent<CookableFood>() != null && rawEnergyMult < 1f && amount < 0.75f;
    }

    /// <summary>One bite: its energy (less when raw, harmful when rotten), protein and vitamins go
    /// to the player; the last bite uses the food up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EatFood()
    {
        if (PlayerNeeds.instance != null && PlayerNeeds.instance.eatCooldown > 0f)
        {
            return;
        }
        // The player's food counts one and a half for each unit of energy.
        float energy = energyPerBite * Worth * 1.5f;
        FoodState state = GetComponent<FoodState>();
        if (state != null && state.spoiled > 0.9f)
        {
            energy = -energy;
        }
        PlayerNeeds.food += energy;
        PlayerNeeds.protein += protein / Bites;
        PlayerNeeds.vitamins += vitamins / Bites;
        if (PlayerNeedsUI.instance != null)
        {
            PlayerNeedsUI.instance.ShowFeedback();
        }
        _bites++;
        if (_bites >= Bites)
        {
            DestroyItem();
            return;
        }
        MeshFilter mf = GetComponent<MeshFilter>();
        if (mf != null && eatenMeshes[_bites - 1] != null)
        {
            mf.sharedMesh = eatenMeshes[_bites - 1];
        }
        UpdateLookText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnLoad()
    {
        CookableFood cook = GetComponent<CookableFood>();
        if (cook != null)
        {
            cook.UpdateMaterial();
        }
    }

    public override void UpdateLookText()
    {
        string state = "";
        if (GetComponent<CookableFood>() != null)
        {
            state = amount >= 1.5f ? "burnt " : ShowRaw() ? "raw " : amount >= 0.75f ? "cooked " : "";
        }
        FoodState fs = GetComponent<FoodState>();
        if (fs != null && fs.spoiled > 0.9f)
        {
            state = "rotten " + state;
        }
        else if (fs != null && fs.salted > 0.5f)
        {
            state = "salted " + state;
        }
        description = state + ItemName();
    }

    /// <summary>Food goes into a pot or onto a stove, and is salted at a salt barrel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        return base.AllowOnItemClick(lookedAtButton) || lookedAtButton is ShipItemSoup
            || lookedAtButton is ShipItemStove || lookedAtButton is ShipItemSalt;
    }
}

public class ShipItemBottle : ShipItem
{
    public float capacity = 1f;

    public float GetCapacity()
    {
        return capacity;
    }

    public void EmptyBottle()
    {
        health = 0f;
        amount = 0f;
        UpdateLookText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateLookText()
    {
        description = health > 0.001f
            ? ItemName() + " of " + Liquids.GetLiquidName(amount) + "\n" + N(health) + " / " + N(capacity)
            : "empty " + ItemName();
    }

    /// <summary>A held bottle pours into this one, a held pot takes water from it, a kettle pours
    /// tea into it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        ShipItemBottle from = heldItem as ShipItemBottle;
        if (from != null && from != this && from.health > 0.001f)
        {
            float left = FillBottle(from.amount, from.health);
            if (left < from.health)
            {
                from.health = left;
                if (from.health <= 0.001f)
                {
                    from.EmptyBottle();
                }
                from.UpdateLookText();
                Poured(from);
            }
            return false;
        }
        ShipItemSoup pot = heldItem as ShipItemSoup;
        if (pot != null && health > 0.001f && Mathf.RoundToInt(amount) == 1)
        {
            float left = pot.FillWater(health);
            if (left < health)
            {
                health = left;
                if (health <= 0.001f)
                {
                    EmptyBottle();
                }
                UpdateLookText();
                pot.UpdateLookText();
                Poured(pot);
            }
            return false;
        }
        ShipItemKettle kettle = heldItem as ShipItemKettle;
        if (kettle != null)
        {
            kettle.PourTea(this);
            return false;
        }
        return base.OnItemClick(heldItem);
    }

    private void Poured(ShipItem other)
    {
        if (itemRigidbodyC != null)
        {
            itemRigidbodyC.UpdateMass();
        }
        if (other.itemRigidbodyC != null)
        {
            other.itemRigidbodyC.UpdateMass();
        }
        if (UISoundPlayer.instance != null)
        {
            UISoundPlayer.instance.PlayLiquidPourSound();
        }
    }

    /// <summary>Takes what fits of the liquid and returns the units that did not; a bottle holding
    /// another liquid takes none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float FillBottle(float liquidIndex, float unitsOfLiquid)
    {
        if (health > 0.001f && Mathf.RoundToInt(amount) != Mathf.RoundToInt(liquidIndex))
        {
            return unitsOfLiquid;
        }
        float take = Mathf.Clamp(capacity - health, 0f, unitsOfLiquid);
        if (take <= 0f)
        {
            return unitsOfLiquid;
        }
        amount = Mathf.RoundToInt(liquidIndex);
        health += take;
        UpdateLookText();
        return unitsOfLiquid - take;
    }

    /// <summary>A sip of one unit: its hydration and alcohol go to the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drink()
    {
        if (health <= 0.001f)
        {
            return;
        }
        PlayerNeeds.water += Liquids.GetLiquidHydration(amount);
        PlayerNeeds.alcohol += Liquids.GetLiquidAlcohol(amount);
        health = Mathf.Max(0f, health - 1f);
        if (Refs.playerMouthCol != null)
        {
            Refs.playerMouthCol.PlayDrinkSound();
        }
        if (health <= 0.001f)
        {
            EmptyBottle();
        }
        UpdateLookText();
    }

    /// <summary>A bottle pours into another bottle or a pot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        return base.AllowOnItemClick(lookedAtButton) || (lookedAtButton is ShipItemBottle && lookedAtButton != this)
            || lookedAtButton is ShipItemSoup;
    }
}

/// <summary>A cooking pot: water, and the food in it, raw (uncooked energy) or cooked.</summary>
public class ShipItemSoup : ShipItem
{
    public float capacity = 10f;
    public float currentWater;
    public float currentEnergy;
    public float currentUncookedEnergy;
    public float currentProtein;
    public float currentVitamins;
    public float currentSalted;
    public float currentSpoiled;
    public float maxRot = 60f;
    public float rotRate = 3f;
    // Hours a pot of soup keeps at room warmth.
    public float spoilDuration = 48f;
    public float heldRotationOffset;
    public bool drinking;

    private float _nextSip;

    public float GetCapacity()
    {
        return capacity;
    }

    private float Food => currentEnergy + currentUncookedEnergy;

    public float GetCurrentCookedPercentage()
    {
        return Food > 0.0001f ? Mathf.Clamp01(currentEnergy / Food) : 0f;
    }

    // currentSpoiled is kept weighted by energy, as food brings it in.
    public float GetSpoiledPercentage()
    {
        return Food > 0.0001f ? Mathf.Clamp01(currentSpoiled / Food) : 0f;
    }

    /// <summary>Turns up to this much raw energy into cooked.</summary>
    public void Cook(float energy)
    {
        float m = Mathf.Clamp(energy, 0f, currentUncookedEnergy);
        currentUncookedEnergy -= m;
        currentEnergy += m;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertFood(ShipItemFood food)
    {
        if (food == null)
        {
            return;
        }
        Vector2 e = food.GetActualAndPotentialEnergy();
        currentEnergy += e.x;
        currentUncookedEnergy += e.y;
        currentProtein += food.GetProtein();
        currentVitamins += food.GetVitamins();
        FoodState fs = food.GetComponent<FoodState>();
        if (fs != null)
        {
            currentSpoiled += fs.spoiled * (e.x + e.y);
            currentSalted += fs.salted * (e.x + e.y);
        }
        food.DestroyItem();
        if (UISoundPlayer.instance != null)
        {
            UISoundPlayer.instance.PlayUISound(UISounds.foodPop, 1f, 1f);
        }
        UpdateLookText();
        if (itemRigidbodyC != null)
        {
            itemRigidbodyC.UpdateMass();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateLookText()
    {
        string text = ItemName();
        if (currentWater > 0.001f || Food > 0.001f)
        {
            text += "\nwater " + N(currentWater) + " / " + N(capacity);
        }
        if (Food > 0.001f)
        {
            text += ", food " + N(Food) + ", " + Mathf.RoundToInt(GetCurrentCookedPercentage() * 100f) + "% cooked";
        }
        description = text;
    }

    /// <summary>Held food goes in; a held bottle of water pours into the pot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        ShipItemFood food = heldItem as ShipItemFood;
        if (food != null)
        {
            InsertFood(food);
            return false;
        }
        ShipItemBottle bottle = heldItem as ShipItemBottle;
        if (bottle != null && bottle.health > 0.001f && Mathf.RoundToInt(bottle.amount) == 1)
        {
            float left = FillWater(bottle.health);
            if (left < bottle.health)
            {
                bottle.health = left;
                if (bottle.health <= 0.001f)
                {
                    bottle.EmptyBottle();
                }
                bottle.UpdateLookText();
                UpdateLookText();
                if (UISoundPlayer.instance != null)
                {
                    UISoundPlayer.instance.PlayLiquidPourSound();
                }
            }
            return false;
        }
        return base.OnItemClick(heldItem);
    }

    /// <summary>A pot goes onto a stove and takes water from a bottle or barrel of water.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        ShipItemBottle water = lookedAtButton as ShipItemBottle;
        return base.AllowOnItemClick(lookedAtButton) || lookedAtButton is ShipItemStove
            || (water != null && water.health > 0.001f && Mathf.RoundToInt(water.amount) == 1);
    }

    /// <summary>Takes what fits and returns the units that did not.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float FillWater(float unitsOfLiquid)
    {
        float take = Mathf.Clamp(capacity - currentWater, 0f, unitsOfLiquid);
        currentWater += take;
        UpdateLookText();
        return unitsOfLiquid - take;
    }

    /// <summary>A sip of one unit; drunk, its share of water and food goes to the player, spilled it
    /// is lost.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrinkOrSpill(bool spillOut)
    {
        if (currentWater <= 0.001f)
        {
            return;
        }
        float sip = Mathf.Min(1f, currentWater);
        float share = sip / currentWater;
        if (!spillOut)
        {
            // Only the cooked energy feeds, a quarter more when all of it is cooked.
            float food = currentEnergy * share * 1.5f * Mathf.Lerp(1f, 1.25f, GetCurrentCookedPercentage());
            if (GetSpoiledPercentage() > 0.9f)
            {
                food = -food;
            }
            PlayerNeeds.water += Liquids.GetLiquidHydration(1f) * sip;
            PlayerNeeds.food += food;
            PlayerNeeds.protein += currentProtein * share;
            PlayerNeeds.vitamins += currentVitamins * share;
            if (Refs.playerMouthCol != null)
            {
                Refs.playerMouthCol.PlayDrinkSound();
            }
        }
        float keep = 1f - share;
        currentWater -= sip;
        currentEnergy *= keep;
        currentUncookedEnergy *= keep;
        currentProtein *= keep;
        currentVitamins *= keep;
        currentSalted *= keep;
        currentSpoiled *= keep;
        if (currentWater <= 0.001f)
        {
            currentWater = 0f;
        }
        UpdateLookText();
        if (itemRigidbodyC != null)
        {
            itemRigidbodyC.UpdateMass();
        }
    }

    /// <summary>Each frame the alt key is held on the held pot: it tips towards the mouth, and once
    /// tipped a sip is taken each second.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltHeld()
    {
        drinking = true;
        heldRotationOffset = Mathf.Lerp(heldRotationOffset, -maxRot, Time.deltaTime * rotRate);
        if (heldRotationOffset <= -maxRot * 0.8f && Time.time >= _nextSip)
        {
            _nextSip = Time.time + 1f;
            TryDrinkBottle();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryDrinkBottle()
    {
        DrinkOrSpill(false);
    }

    /// <summary>Late in the frame: a pot not drunk from tips back, and one turned over spills.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtraLateUpdate()
    {
        if (!drinking)
        {
            heldRotationOffset = Mathf.Lerp(heldRotationOffset, 0f, Time.deltaTime * rotRate);
        }
        drinking = false;
        if (sold && currentWater > 0.001f && transform.up.y < 0.2f)
        {
            DrinkOrSpill(true);
        }
    }

    /// <summary>The food in a sold pot goes off with game time.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpoiled()
    {
        if (!sold || Food <= 0.0001f)
        {
            return;
        }
        currentSpoiled = Mathf.Min(Food, currentSpoiled + Food * GameClock.Hours() / Mathf.Max(0.01f, spoilDuration));
    }

    protected virtual void Update()
    {
        UpdateSpoiled();
    }

    protected virtual void LateUpdate()
    {
        ExtraLateUpdate();
    }
}

/// <summary>A crate: sealed, amount counts the items of containedPrefab in it; opened, its items
/// lie in its CrateInventory.</summary>
public class ShipItemCrate : ShipItem
{
    public GameObject containedPrefab;
    public bool smokedFood;
    public TransactionCategory category;

    public GameObject GetContainedPrefab()
    {
        return containedPrefab;
    }

    /// <summary>Opens the crate: what is left in it goes into its inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnsealCrate()
    {
        CrateInventory inventory = GetComponent<CrateInventory>();
        if (inventory == null)
        {
            inventory = gameObject.AddComponent<CrateInventory>();
        }
        int count = Mathf.RoundToInt(amount);
        amount = 0f;
        for (int i = 0; i < count; i++)
        {
            ShipItem item = TakeOne();
            if (item != null)
            {
                inventory.InsertItem(item);
            }
        }
        if (UISoundPlayer.instance != null)
        {
            UISoundPlayer.instance.PlayUISound(UISounds.openCrate, 1f, 1f);
        }
        UpdateLookText();
    }

    // A new item of the crate's kind, owned as the crate is.
    private ShipItem TakeOne()
    {
        if (containedPrefab == null)
        {
            return null;
        }
        GameObject go = Instantiate(containedPrefab, transform.position + Vector3.up * 0.3f, transform.rotation);
        go.SetActive(true);
        ShipItem item = go.GetComponent<ShipItem>();
        if (item == null)
        {
            return null;
        }
        item.sold = sold;
        FoodState fs = go.GetComponent<FoodState>();
        if (fs != null && smokedFood)
        {
            fs.smoked = 1f;
        }
        item.RegisterOwned();
        return item;
    }

    /// <summary>With an empty hand: one item out of the sealed crate, or out of its inventory once
    /// opened, into the hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate(GoPointer activatingPointer)
    {
        if (activatingPointer == null || activatingPointer.GetHeldItem() != null)
        {
            return;
        }
        ShipItem item = null;
        if (amount >= 1f)
        {
            item = TakeOne();
            if (item != null)
            {
                amount -= 1f;
            }
        }
        else
        {
            CrateInventory inventory = GetComponent<CrateInventory>();
            if (inventory != null && inventory.containedItems.Count > 0)
            {
                item = inventory.containedItems[0];
                inventory.WithdrawItem(item);
            }
        }
        if (item != null)
        {
            activatingPointer.PickUpItem(item);
        }
        UpdateLookText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateLookText()
    {
        CrateInventory inventory = GetComponent<CrateInventory>();
        description = ItemName() + (amount > 0f ? "\n" + N(amount) + " inside, sealed"
            : inventory != null ? "\n" + inventory.containedItems.Count + " inside" : "");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnLoad()
    {
        UpdateLookText();
    }
}

/// <summary>A stove: lit while it has fuel (seconds of burning), it heats the food on its
/// slots.</summary>
public class ShipItemStove : ShipItem
{
    public StoveCookTrigger[] slots;
    public bool smoker;
    public float fuel;
    // The heat it gives while lit.
    public float heat = 1f;

    private void Awake()
    {
        if (slots == null || slots.Length == 0)
        {
            slots = GetComponentsInChildren<StoveCookTrigger>(true);
        }
        foreach (StoveCookTrigger slot in slots)
        {
            if (slot != null && slot.stove == null)
            {
                slot.stove = this;
            }
        }
    }

    /// <summary>The host's way to light the stove: adds seconds of burning.</summary>
    public void Light(float seconds = 3600f)
    {
        fuel += seconds;
    }

    public float GetHeat()
    {
        return fuel > 0f ? heat : 0f;
    }

    private void Update()
    {
        if (fuel > 0f)
        {
            fuel = Mathf.Max(0f, fuel - Time.deltaTime);
        }
    }

    /// <summary>Fuel feeds the fire; a cookable food goes on the first free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        if (heldItem == null)
        {
            return false;
        }
        StoveFuel f = heldItem.GetComponent<StoveFuel>();
        if (f != null)
        {
            Light(f.burnSeconds);
            ShipItem burnt = heldItem as ShipItem;
            if (burnt != null)
            {
                burnt.DestroyItem();
            }
            return false;
        }
        CookableFood food = heldItem.GetComponent<CookableFood>();
        if (food == null || slots == null)
        {
            return false;
        }
        foreach (StoveCookTrigger slot in slots)
        {
            if (slot != null && slot.currentFood == null)
            {
                food.InsertIntoCookTrigger(slot);
                return food.GetCurrentCookTrigger() != null;
            }
        }
        return false;
    }
}

public class ShipItemHammer : ShipItem
{
    public ShipItem currentlyNailedItem;

    /// <summary>A hammer works on any item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        return lookedAtButton is ShipItem && lookedAtButton != this;
    }

    /// <summary>The alt key with the hammer in hand nails (or frees) the item looked at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAltActivate()
    {
        ShipItem item = held != null ? held.GetPointedAtItem() as ShipItem : null;
        if (item != null)
        {
            NailItem(item);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NailItem(ShipItem item)
    {
        if (item == null)
        {
            return;
        }
        item.nailed = !item.nailed;
        currentlyNailedItem = item.nailed ? item : null;
        if (UISoundPlayer.instance != null)
        {
            UISoundPlayer.instance.PlayUISound(UISounds.nailItem, 1f, 1f);
        }
    }
}

/// <summary>A scroll of pages; use with it in hand turns the page.</summary>
public class ShipItemScroll : ShipItem
{
    public Texture[] pages = new Texture[0];
    public int pageCount;
    public int currentPage;
    public Renderer page;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnLoad()
    {
        pageCount = pages != null ? pages.Length : 0;
        ShowPage();
    }

    public void TurnPage()
    {
        if (pageCount <= 0)
        {
            return;
        }
        currentPage = (currentPage + 1) % pageCount;
        ShowPage();
        if (UISoundPlayer.instance != null)
        {
            UISoundPlayer.instance.PlayParchmentSound();
        }
    }

    private void ShowPage()
    {
        if (page != null && pages != null && currentPage >= 0 && currentPage < pages.Length)
        {
            page.material.mainTexture = pages[currentPage];
        }
    }
}

/// <summary>A salt barrel: food held on it is salted.</summary>
public class ShipItemSalt : ShipItem
{
    // The food the last click brought.
    [System.NonSerialized]
    public FoodState target;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaltFood()
    {
        if (target == null)
        {
            return;
        }
        target.salted = 1f;
        ShipItem item = target.GetComponent<ShipItem>();
        if (item != null)
        {
            item.UpdateLookText();
        }
        target = null;
    }
}

public class ShipItemKnife : ShipItem
{
    /// <summary>A knife is used on food.</summary>
    public override bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        return lookedAtButton != null && lookedAtButton.GetComponent<FoodState>() != null;
    }

    /// <summary>The food is replaced by slicesCount copies of its slice prefab laid beside it, in the
    /// state the whole was in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CutFood(FoodState food)
    {
        if (food == null || food.slicePrefabIndex <= 0 || food.slicesCount <= 0 || PrefabsDirectory.instance == null)
        {
            return;
        }
        GameObject[] dir = PrefabsDirectory.instance.directory;
        GameObject prefab = food.slicePrefabIndex < dir.Length ? dir[food.slicePrefabIndex] : null;
        ShipItem whole = food.GetComponent<ShipItem>();
        if (prefab == null || whole == null)
        {
            return;
        }
        Vector3 along = food.transform.right * 0.06f;
        for (int i = 0; i < food.slicesCount; i++)
        {
            Vector3 at = food.transform.position + along * (i - (food.slicesCount - 1) * 0.5f);
            GameObject go = Instantiate(prefab, at, food.transform.rotation);
            go.SetActive(true);
            ShipItem slice = go.GetComponent<ShipItem>();
            if (slice != null)
            {
                slice.sold = true;
                slice.amount = whole.amount;
                slice.RegisterOwned();
            }
            FoodState fs = go.GetComponent<FoodState>();
            if (fs != null)
            {
                fs.spoiled = food.spoiled;
                fs.dried = food.dried;
                fs.salted = food.salted;
                fs.smoked = food.smoked;
            }
        }
        whole.DestroyItem();
    }
}

/// <summary>A kettle of tea; health is the units of tea in it.</summary>
public class ShipItemKettle : ShipItem
{
    public const int Tea = 9;

    public override bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        return lookedAtButton is ShipItemBottle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PourTea(ShipItemBottle targetMug)
    {
        if (targetMug == null || health <= 0.001f)
        {
            return;
        }
        health = targetMug.FillBottle(Tea, health);
        UpdateLookText();
    }
}

/// <summary>A hook: a held hangable item is hung on it.</summary>
public class ShipItemLampHook : ShipItem
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnItemClick(PickupableItem heldItem)
    {
        HangableItem hang = heldItem != null ? heldItem.GetComponent<HangableItem>() : null;
        Collider hook = GetComponentInChildren<Collider>();
        if (hang == null || hook == null)
        {
            return false;
        }
        if (heldItem.held != null)
        {
            heldItem.held.DropItem();
        }
        hang.currentHook = hook;
        return true;
    }
}
