// Stand-in for the game's cooking: food and pots heated on a stove's cook places, food going
// off, mugs, and the table of liquids.
//
// Heat runs from 0 (cold) to 2; 1 is a boil. A stove's place calls Cook(stove heat * deltaTime)
// on its food every frame; off a lit stove the heat falls by 0.0025 a second.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Game hours passed this frame.</summary>
internal static class GameClock
{
    internal static float Hours()
    {
        return Time.deltaTime * (Sun.sun != null ? Sun.sun.timescale : 1f);
    }
}

/// <summary>A food that cooks: on a cook place it heats and its ShipItem.amount rises (1 cooked,
/// past 1.5 burnt).</summary>
public class CookableFood : MonoBehaviour
{
    public Material rawMaterial;
    public Material blendedMaterial;
    public Material cookedMaterial;
    public Material burntMaterial;
    public Material spoiledMaterial;
    public Material driedMaterial;
    // Cooked amount gained per unit of added heat.
    public float cookRate = 0.01f;

    // Heat the game removes each second from food off the fire.
    protected const float HeatLoss = 0.0025f;

    protected float heat;
    private StoveCookTrigger _trigger;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Cook(float addedHeat, bool b)
    {
        heat = Mathf.Min(2f, heat + addedHeat * 0.033f * 0.66f);
        ShipItem item = GetComponent<ShipItem>();
        if (item != null)
        {
            float was = item.amount;
            item.amount = Mathf.Min(2.2f, item.amount + addedHeat * cookRate);
            if ((was < 0.75f) != (item.amount < 0.75f) || (was < 1.5f) != (item.amount < 1.5f))
            {
                UpdateMaterial();
                item.UpdateLookText();
            }
        }
    }

    public StoveCookTrigger GetCurrentCookTrigger()
    {
        if (_trigger == null)
        {
            _trigger = null;
        }
        return _trigger;
    }

    public float GetCurrentHeat()
    {
        return heat;
    }

    public bool isInTrigger()
    {
        return GetCurrentCookTrigger() != null;
    }

    /// <summary>Puts the food on a free cook place, out of the hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertIntoCookTrigger(StoveCookTrigger trigger)
    {
        if (trigger == null || (trigger.currentFood != null && trigger.currentFood != this))
        {
            return;
        }
        if (isInTrigger() && _trigger != trigger)
        {
            TakeOutOfCooker();
        }
        ShipItem item = GetComponent<ShipItem>();
        if (item != null && item.held != null)
        {
            item.held.LetGo();
        }
        _trigger = trigger;
        trigger.currentFood = this;
        transform.SetPositionAndRotation(trigger.transform.position, trigger.transform.rotation);
        ItemRigidbody body = item != null ? item.GetItemRigidbody() : null;
        if (body != null)
        {
            body.inStove = true;
        }
    }

    public void TakeOutOfCooker()
    {
        StoveCookTrigger t = GetCurrentCookTrigger();
        if (t != null && t.currentFood == this)
        {
            t.currentFood = null;
        }
        _trigger = null;
        ShipItem item = GetComponent<ShipItem>();
        ItemRigidbody body = item != null ? item.GetItemRigidbody() : null;
        if (body != null)
        {
            body.inStove = false;
        }
    }

    /// <summary>The look for its state: spoiled, dried, burnt, cooked or raw.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMaterial()
    {
        ShipItem item = GetComponent<ShipItem>();
        FoodState state = GetComponent<FoodState>();
        float cooked = item != null ? item.amount : 0f;
        Material m = state != null && state.spoiled > 0.9f ? spoiledMaterial
            : state != null && state.dried > 0.9f ? driedMaterial
            : cooked >= 1.5f ? burntMaterial
            : cooked >= 0.75f ? cookedMaterial
            : rawMaterial;
        Renderer r = GetComponent<Renderer>();
        if (r != null && m != null)
        {
            r.sharedMaterial = m;
        }
    }

    // Whether a lit stove is heating it now.
    protected bool OnLitStove()
    {
        StoveCookTrigger t = GetCurrentCookTrigger();
        return t != null && t.stove != null && t.stove.GetHeat() > 0f;
    }

    protected virtual void Update()
    {
        StoveCookTrigger t = GetCurrentCookTrigger();
        if (t != null)
        {
            transform.SetPositionAndRotation(t.transform.position, t.transform.rotation);
        }
        if (!OnLitStove())
        {
            heat = Mathf.Max(0f, heat - Time.deltaTime * HeatLoss);
        }
    }
}

/// <summary>The pot's cooking part: heat turns the pot's raw energy into cooked.</summary>
public class CookableFoodSoup : CookableFood
{
    private ShipItemSoup _soup;

    private ShipItemSoup Soup
    {
        get
        {
            if (_soup == null)
            {
                _soup = GetComponent<ShipItemSoup>();
            }
            return _soup;
        }
    }

    public void SetHeat(float h)
    {
        heat = h;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Cook(float addedHeat, bool b)
    {
        float before = heat;
        if (Soup != null && before >= 0.5f)
        {
            Soup.Cook(addedHeat * 0.022f * before * 0.5f);
        }
        heat = Mathf.Min(2f, before + addedHeat * 0.033f * 0.66f);
    }

    /// <summary>A pot on a cook place stands on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePosition()
    {
        StoveCookTrigger t = GetCurrentCookTrigger();
        if (t != null)
        {
            transform.SetPositionAndRotation(t.transform.position, t.transform.rotation);
        }
    }

    /// <summary>Steam while the pot is hot and holds something.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSoupParticles()
    {
        ParticleSystem steam = GetComponent<ParticleSystem>();
        if (steam == null)
        {
            return;
        }
        ParticleSystem.EmissionModule em = steam.emission;
        em.enabled = heat > 0.5f && Soup != null && Soup.currentWater > 0.001f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        if (!OnLitStove())
        {
            heat = Mathf.Max(0f, heat - Time.deltaTime * HeatLoss);
        }
        UpdatePosition();
        UpdateSoupParticles();
    }
}

/// <summary>A cook place on a stove (or in a pan): holds one food, and cooks it while its stove is
/// lit.</summary>
public class StoveCookTrigger : MonoBehaviour
{
    public ShipItemStove stove;
    public CookableFood currentFood;
    public bool smoking;

    /// <summary>A cookable food set down on the place, not held, goes on it.</summary>
    public void OnTriggerEnter(Collider other)
    {
        if (other == null || currentFood != null)
        {
            return;
        }
        CookableFood food = other.GetComponentInParent<CookableFood>();
        ShipItem item = food != null ? food.GetComponent<ShipItem>() : null;
        if (food == null || (item != null && item.held != null) || food.isInTrigger())
        {
            return;
        }
        food.InsertIntoCookTrigger(this);
    }

    private void Update()
    {
        if (currentFood == null)
        {
            currentFood = null;
            return;
        }
        if (stove != null && stove.GetHeat() > 0f)
        {
            currentFood.Cook(stove.GetHeat() * Time.deltaTime, false);
        }
    }
}

/// <summary>Fuel: held on a stove, it burns for burnSeconds.</summary>
public class StoveFuel : MonoBehaviour
{
    public float burnSeconds = 600f;
}

/// <summary>The stove's fire: its particles burn while the stove is lit.</summary>
public class StoveFuelTrigger : MonoBehaviour
{
    public ParticleSystem fireParticles;

    private void Update()
    {
        ShipItemStove stove = GetComponentInParent<ShipItemStove>();
        if (fireParticles != null && stove != null)
        {
            ParticleSystem.EmissionModule em = fireParticles.emission;
            em.enabled = stove.GetHeat() > 0f;
        }
    }
}

/// <summary>How a food has kept: spoiled rises with game hours over spoilDuration, slower when
/// salted (four times), slowest when smoked or dried (ten times). A sold food only.</summary>
public class FoodState : MonoBehaviour
{
    public float spoiled;
    public float dried;
    public float salted;
    public float smoked;
    public float spoilDuration = 72f;
    public int slicePrefabIndex;
    public int slicesCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        ShipItem item = GetComponent<ShipItem>();
        if (item == null || !item.sold || spoiled >= 1f)
        {
            return;
        }
        float keeps = Mathf.Max(1f + 3f * salted, 1f + 9f * Mathf.Max(smoked, dried));
        bool wasRotten = spoiled > 0.9f;
        spoiled = Mathf.Min(1f, spoiled + GameClock.Hours() / Mathf.Max(0.01f, spoilDuration) / keeps);
        if (wasRotten != spoiled > 0.9f)
        {
            CookableFood cook = GetComponent<CookableFood>();
            if (cook != null)
            {
                cook.UpdateMaterial();
            }
            item.UpdateLookText();
        }
    }
}

/// <summary>A mug's liquid: shown while it holds some, spilled a unit a second while tipped over.</summary>
public class Mug : MonoBehaviour
{
    public MeshRenderer liquidMesh;
    public ParticleSystem liquidParticles;
    public ParticleSystem spillParticles;
    public float spillTimer;

    private float _heat;

    /// <summary>Steam while hot.</summary>
    public void SetHeat(float h)
    {
        _heat = h;
        if (liquidParticles != null)
        {
            ParticleSystem.EmissionModule em = liquidParticles.emission;
            em.enabled = _heat > 0.3f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spill()
    {
        ShipItemBottle bottle = GetComponent<ShipItemBottle>();
        if (bottle == null || bottle.health <= 0.001f)
        {
            return;
        }
        bottle.health = Mathf.Max(0f, bottle.health - 1f);
        if (bottle.health <= 0.001f)
        {
            bottle.EmptyBottle();
        }
        bottle.UpdateLookText();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        ShipItemBottle bottle = GetComponent<ShipItemBottle>();
        bool full = bottle != null && bottle.health > 0.001f;
        if (liquidMesh != null)
        {
            liquidMesh.enabled = full;
        }
        bool tipped = full && transform.up.y < 0.25f;
        if (spillParticles != null)
        {
            ParticleSystem.EmissionModule em = spillParticles.emission;
            em.enabled = tipped;
        }
        if (!tipped)
        {
            spillTimer = 0f;
            return;
        }
        spillTimer += Time.deltaTime;
        if (spillTimer >= 1f)
        {
            spillTimer = 0f;
            Spill();
        }
    }
}

/// <summary>The liquid poured out of a pot, coloured by what the pot holds.</summary>
public class SoupSpill : MonoBehaviour
{
    public ShipItemSoup soup;
    public Material liquidMat;

    private static readonly Color Water = new Color(0.55f, 0.7f, 0.8f, 0.6f);
    private static readonly Color Broth = new Color(0.55f, 0.4f, 0.2f, 0.9f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateLiquidColor()
    {
        if (soup == null || liquidMat == null)
        {
            return;
        }
        float food = soup.currentEnergy + soup.currentUncookedEnergy;
        float thick = soup.currentWater > 0.001f ? Mathf.Clamp01(food / (soup.currentWater * 6f)) : 1f;
        liquidMat.color = Color.Lerp(Water, Broth, thick);
    }

    private void Update()
    {
        UpdateLiquidColor();
    }
}

/// <summary>The game's liquids by index (a bottle's amount). 3 to 8 are the drinks a pot takes.</summary>
public static class Liquids
{
    private static readonly string[] Names =
        { "nothing", "water", "rum", "beer", "wine", "mead", "rice beer", "vinegar", "cider", "tea", "coffee", "milk" };
    private static readonly int[] Hydration = { 0, 10, 2, 8, 6, 7, 8, 2, 8, 10, 9, 9 };
    private static readonly int[] Alcohol = { 0, 0, 10, 2, 4, 3, 2, 0, 2, 0, 0, 0 };

    private static int Index(float liquidIndexAsAmount)
    {
        int i = Mathf.RoundToInt(liquidIndexAsAmount);
        return i >= 0 && i < Names.Length ? i : -1;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetLiquidName(float liquidIndexAsAmount)
    {
        int i = Index(liquidIndexAsAmount);
        return i >= 0 ? Names[i] : "liquid";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetLiquidHydration(float liquidIndexAsAmount)
    {
        int i = Index(liquidIndexAsAmount);
        return i >= 0 ? Hydration[i] : 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetLiquidAlcohol(float liquidIndexAsAmount)
    {
        int i = Index(liquidIndexAsAmount);
        return i >= 0 ? Alcohol[i] : 0;
    }
}
