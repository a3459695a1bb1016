// Stand-in for the game's prefab list: PrefabsDirectory and the items it holds, built in code. Each prefab is an asset
// (not in the scene) carrying what the game's item carries: its ShipItem kind, SaveablePrefab with its index, a box mesh
// and collider, and a Standard material on a 64x64 texture (the foods share one sheet, as the game's foods do).
// The art is a blank placeholder: plain boxes and flat colours.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// PrefabsDirectory keeps itself in a static instance on Awake, and PopulateShipItems calls
/// GamePrefabs.Build only while directory is null or empty, so it builds the list at most once
/// unless directory is cleared; on every call it rebuilds shipItems to the same length, holding
/// each entry's ShipItem component or null. Build makes a 1000-slot array and fills only the listed
/// indexes, leaving every other slot null. The order inside Build matters: slices are made before
/// the foods that name them, each mug reuses Bottle, and the orange and pork crates read d[Orange]
/// and d[Pork], so those foods must already exist. The mesh, material and sheet helpers make new
/// objects on each call, and each Build call replaces the two shared sheets.
/// </summary>
public class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;

    public ShipItem[] shipItems;
    public GameObject[] directory;

    private void Awake()
    {
        instance = this;
    }

    // The list is the game's own (made once); the ShipItems are read from it on every call, so items put into the
    // list later are found too.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateShipItems()
    {
        if (directory == null || directory.Length == 0)
        {
            directory = GamePrefabs.Build();
        }
        shipItems = new ShipItem[directory.Length];
        for (int i = 0; i < directory.Length; i++)
        {
            shipItems[i] = directory[i] != null ? directory[i].GetComponent<ShipItem>() : null;
        }
    }
}

// The game's items, by their save index.
internal static class GamePrefabs
{
    internal const int Length = 1000;

    internal const int LambChop = 40, Pork = 41, Sausage = 42, Bread = 43, Baguette = 44, Bun = 45, RiceCake = 46, Tuna = 47,
        Cheese = 48, Potato = 49, Carrot = 50, Cucumber = 51, Date = 52, Apple = 53, Banana = 54, Orange = 147;
    internal const int BreadSlice = 60, BaguetteSlice = 61, BunSlice = 62, CheeseSlice = 63, PotatoSlice = 64, TunaSlice = 65;
    internal const int MugWood = 100, MugClay = 101, MugMetal = 102, MugGold = 103, Wine = 110, WaterBottle = 111;
    internal const int SmallPot = 156, BigPot = 157;
    internal const int Knife = 170, Hammer = 171, Kettle = 172, LampHook = 173, SaltBarrel = 174, Firewood = 175, Scroll = 176,
        BriningJar = 177, StorageBox = 178, Stove = 300;
    internal const int CrateGrain = 25, CrateSaffron = 234, CrateRice = 235, CrateOranges = 236, CratePork = 237, CrateCoconuts = 238,
        EmptyCrate = 800;

    // Liquid numbers kept in a bottle's amount.
    internal const float LiquidWater = 1f, LiquidWine = 4f;

    private static Texture2D _foodSheet;
    private static Texture2D _itemSheet;

    internal static GameObject[] Build()
    {
        GameObject[] d = new GameObject[Length];
        _foodSheet = Sheet("food sheet", new Color(0.8f, 0.7f, 0.5f));
        _itemSheet = Sheet("item sheet", new Color(0.6f, 0.5f, 0.4f));

        // Slices first, so the wholes can point at them.
        Food(d, BreadSlice, BreadSlice + " bread slice", "bread_slice", new Vector3(0.1f, 0.1f, 0.02f), new Color(0.85f, 0.7f, 0.45f), 2, 1, 5f, 0.5f, 0f, 96f);
        Food(d, BaguetteSlice, BaguetteSlice + " baguette slice", "baguette_slice", new Vector3(0.06f, 0.06f, 0.02f), new Color(0.85f, 0.65f, 0.4f), 2, 1, 5f, 0.5f, 0f, 96f);
        Food(d, BunSlice, BunSlice + " bun slice", "bun_slice", new Vector3(0.08f, 0.03f, 0.08f), new Color(0.85f, 0.7f, 0.45f), 2, 1, 6f, 0.5f, 0f, 96f);
        Food(d, CheeseSlice, CheeseSlice + " cheese slice", "cheese_slice", new Vector3(0.08f, 0.02f, 0.08f), new Color(0.95f, 0.85f, 0.4f), 4, 1, 6f, 3f, 0f, 400f);
        Food(d, PotatoSlice, PotatoSlice + " potato slice", "potato_slice", new Vector3(0.05f, 0.01f, 0.05f), new Color(0.9f, 0.85f, 0.6f), 1, 1, 3f, 0.2f, 1f, 200f, 0.3f);
        Food(d, TunaSlice, TunaSlice + " tuna slice", "tuna_slice", new Vector3(0.08f, 0.02f, 0.06f), new Color(0.6f, 0.25f, 0.3f), 3, 1, 8f, 1.5f, 0.2f, 36f, 0.3f);

        Food(d, LambChop, "lamb chop", "lamb_chop", new Vector3(0.12f, 0.03f, 0.08f), new Color(0.75f, 0.3f, 0.3f), 8, 3, 10f, 6f, 0f, 48f, 0.3f);
        Food(d, Pork, "pork", "pork", new Vector3(0.14f, 0.04f, 0.1f), new Color(0.85f, 0.5f, 0.5f), 8, 3, 10f, 6f, 0f, 48f, 0.3f);
        Food(d, Sausage, "sausage", "sausage", new Vector3(0.03f, 0.03f, 0.18f), new Color(0.6f, 0.3f, 0.2f), 6, 3, 8f, 4f, 0f, 300f);
        Food(d, Bread, "bread", "bread", new Vector3(0.2f, 0.1f, 0.12f), new Color(0.8f, 0.6f, 0.35f), 5, 4, 8f, 1f, 0f, 96f, 1f, BreadSlice, 4);
        Food(d, Baguette, "baguette", "baguette", new Vector3(0.06f, 0.06f, 0.4f), new Color(0.8f, 0.6f, 0.3f), 4, 4, 7f, 1f, 0f, 72f, 1f, BaguetteSlice, 6);
        Food(d, Bun, "bun", "bun", new Vector3(0.09f, 0.06f, 0.09f), new Color(0.85f, 0.65f, 0.35f), 2, 2, 7f, 1f, 0f, 72f, 1f, BunSlice, 2);
        Food(d, RiceCake, "rice cake", "rice_cake", new Vector3(0.08f, 0.03f, 0.08f), new Color(0.95f, 0.95f, 0.9f), 2, 2, 6f, 0.5f, 0f, 200f);
        Food(d, Tuna, "tuna", "tuna", new Vector3(0.12f, 0.05f, 0.3f), new Color(0.55f, 0.2f, 0.25f), 9, 4, 9f, 7f, 1f, 36f, 0.3f, TunaSlice, 4);
        Food(d, Cheese, "cheese", "cheese", new Vector3(0.16f, 0.08f, 0.16f), new Color(0.95f, 0.8f, 0.3f), 10, 4, 8f, 4f, 0f, 600f, 1f, CheeseSlice, 4);
        Food(d, Potato, "potato", "potato", new Vector3(0.07f, 0.05f, 0.09f), new Color(0.7f, 0.55f, 0.35f), 1, 2, 5f, 0.5f, 2f, 400f, 0.3f, PotatoSlice, 4);
        Food(d, Carrot, "carrot", "carrot", new Vector3(0.03f, 0.03f, 0.16f), new Color(0.95f, 0.5f, 0.1f), 1, 2, 3f, 0.2f, 6f, 300f);
        Food(d, Cucumber, "cucumber", "cucumber", new Vector3(0.04f, 0.04f, 0.18f), new Color(0.3f, 0.6f, 0.2f), 1, 2, 2f, 0.2f, 5f, 150f);
        Food(d, Date, "52 dates", "date", new Vector3(0.02f, 0.02f, 0.03f), new Color(0.45f, 0.25f, 0.1f), 1, 1, 4f, 0.2f, 3f, 600f);
        Food(d, Apple, "apple", "apple", new Vector3(0.07f, 0.07f, 0.07f), new Color(0.8f, 0.15f, 0.1f), 1, 3, 3f, 0.2f, 8f, 300f);
        Food(d, Banana, "banana", "banana", new Vector3(0.04f, 0.04f, 0.18f), new Color(0.95f, 0.85f, 0.2f), 1, 2, 4f, 0.3f, 6f, 120f);
        Food(d, Orange, "orange", "orange", new Vector3(0.08f, 0.08f, 0.08f), new Color(1f, 0.55f, 0.05f), 2, 3, 3f, 0.2f, 10f, 300f);

        Mug(d, MugWood, "wooden mug", new Color(0.55f, 0.35f, 0.2f), 3);
        Mug(d, MugClay, "clay mug", new Color(0.7f, 0.45f, 0.3f), 4);
        Mug(d, MugMetal, "metal mug", new Color(0.6f, 0.6f, 0.62f), 6);
        Mug(d, MugGold, "gold mug", new Color(0.9f, 0.75f, 0.2f), 40);
        Bottle(d, Wine, "wine", new Vector3(0.08f, 0.3f, 0.08f), new Color(0.3f, 0.05f, 0.1f), 12f, LiquidWine, 12);
        Bottle(d, WaterBottle, "water bottle", new Vector3(0.12f, 0.35f, 0.12f), new Color(0.5f, 0.6f, 0.7f), 30f, LiquidWater, 6);

        Pot(d, SmallPot, "small pot", new Vector3(0.3f, 0.2f, 0.3f), 10f, 120);
        Pot(d, BigPot, "big pot", new Vector3(0.45f, 0.3f, 0.45f), 30f, 200);

        Item<ShipItemKnife>(d, Knife, "slicing knife A", new Vector3(0.03f, 0.02f, 0.3f), new Color(0.7f, 0.7f, 0.7f), 15, 0.3f);
        Item<ShipItemHammer>(d, Hammer, "hammer", new Vector3(0.12f, 0.03f, 0.3f), new Color(0.45f, 0.35f, 0.25f), 15, 0.6f);
        Item<ShipItemKettle>(d, Kettle, "kettle", new Vector3(0.2f, 0.2f, 0.2f), new Color(0.3f, 0.3f, 0.3f), 30, 1f).health = 10f;
        Item<ShipItemLampHook>(d, LampHook, "lamp hook", new Vector3(0.04f, 0.12f, 0.08f), new Color(0.2f, 0.2f, 0.2f), 5, 0.2f);
        Item<ShipItemSalt>(d, SaltBarrel, "salt barrel", new Vector3(0.45f, 0.6f, 0.45f), new Color(0.85f, 0.85f, 0.8f), 60, 20f).big = true;
        Item<ShipItem>(d, Firewood, "firewood", new Vector3(0.08f, 0.08f, 0.4f), new Color(0.4f, 0.25f, 0.1f), 2, 1f).gameObject.AddComponent<StoveFuel>();
        FoodScroll(d);
        Item<ShipItem>(d, BriningJar, "brining jar", new Vector3(0.15f, 0.22f, 0.15f), new Color(0.6f, 0.7f, 0.6f), 20, 1f);
        Item<ShipItem>(d, StorageBox, "storage box", new Vector3(0.6f, 0.45f, 0.45f), new Color(0.5f, 0.35f, 0.2f), 40, 10f).big = true;
        CookingStove(d);

        Crate(d, CrateGrain, "crate grain", true, null, 0);
        Crate(d, CrateSaffron, "crate saffron", true, null, 0);
        Crate(d, CrateRice, "crate rice", true, null, 0);
        Crate(d, CrateOranges, "crate oranges", false, d[Orange], 12);
        Crate(d, CratePork, "crate pork", false, d[Pork], 8);
        Crate(d, CrateCoconuts, "crate coconuts", true, null, 0);
        Crate(d, EmptyCrate, "empty crate", false, null, 0);
        return d;
    }

    // ---- kinds --------------------------------------------------------------------------------------------------------

    private static T Item<T>(GameObject[] d, int index, string name, Vector3 size, Color colour, int value, float mass,
        Texture2D sheet = null) where T : ShipItem
    {
        GameObject go = new GameObject(name);
        // An asset from the start, so that no part of it wakes as a scene object would.
        Engine.MarkAsset(go);
        go.AddComponent<MeshFilter>().sharedMesh = Box(name.Replace(' ', '_'), size);
        go.AddComponent<MeshRenderer>().sharedMaterial = Paint(name, sheet ?? _itemSheet, colour);
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        go.AddComponent<SaveablePrefab>().prefabIndex = index;
        T item = go.AddComponent<T>();
        item.name = item.ItemName();
        item.value = value;
        item.mass = mass;
        item.itemRigidbodyC = go.AddComponent<ItemRigidbody>();
        d[index] = go;
        return item;
    }

    // A food of so many bites: its look after each bite but the last is a shorter box (the sausage's are named as the
    // game names them).
    private static GameObject Food(GameObject[] d, int index, string name, string mesh, Vector3 size, Color colour, int value,
        int bites, float energy, float protein, float vitamins, float spoilHours, float rawMult = 1f, int slice = 0, int slices = 0)
    {
        ShipItemFood food = Item<ShipItemFood>(d, index, name, size, colour, value, 0.2f, _foodSheet);
        GameObject go = food.gameObject;
        go.GetComponent<MeshFilter>().sharedMesh.name = mesh;
        food.energyPerBite = energy;
        food.rawEnergyMult = rawMult;
        food.protein = protein;
        food.vitamins = vitamins;
        food.eatenMeshes = new Mesh[bites - 1];
        for (int i = 1; i < bites; i++)
        {
            Vector3 left = new Vector3(size.x, size.y, size.z * (bites - i) / bites);
            food.eatenMeshes[i - 1] = Box(mesh + "_" + i.ToString("000"), left);
        }
        FoodState state = go.AddComponent<FoodState>();
        state.spoilDuration = spoilHours;
        state.slicePrefabIndex = slice;
        state.slicesCount = slices;
        Material raw = go.GetComponent<MeshRenderer>().sharedMaterial;
        CookableFood cook = go.AddComponent<CookableFood>();
        cook.rawMaterial = raw;
        cook.blendedMaterial = new Material(raw);
        cook.cookedMaterial = Paint(name + " cooked", _foodSheet, colour * 0.7f);
        cook.burntMaterial = Paint(name + " burnt", _foodSheet, new Color(0.1f, 0.08f, 0.06f));
        cook.spoiledMaterial = Paint(name + " spoiled", _foodSheet, new Color(0.35f, 0.4f, 0.2f));
        cook.driedMaterial = Paint(name + " dried", _foodSheet, colour * 0.85f);
        return go;
    }

    private static ShipItemBottle Bottle(GameObject[] d, int index, string name, Vector3 size, Color colour, float capacity, float liquid,
        int value)
    {
        ShipItemBottle bottle = Item<ShipItemBottle>(d, index, name, size, colour, value, 0.5f);
        bottle.capacity = capacity;
        bottle.amount = liquid;
        bottle.health = liquid > 0f ? capacity : 0f;
        return bottle;
    }

    // A mug: an empty bottle with the Mug's liquid surface and its pouring and spilling particles.
    private static void Mug(GameObject[] d, int index, string name, Color colour, int value)
    {
        ShipItemBottle bottle = Bottle(d, index, name, new Vector3(0.09f, 0.11f, 0.09f), colour, 3f, 0f, value);
        Mug mug = bottle.gameObject.AddComponent<Mug>();
        GameObject surface = Child(bottle.transform, "liquid", new Vector3(0f, 0.04f, 0f));
        surface.AddComponent<MeshFilter>().sharedMesh = Box("mug_liquid", new Vector3(0.07f, 0.005f, 0.07f));
        mug.liquidMesh = surface.AddComponent<MeshRenderer>();
        mug.liquidMesh.sharedMaterial = Paint(name + " liquid", _itemSheet, new Color(0.5f, 0.4f, 0.3f));
        mug.liquidMesh.enabled = false;
        mug.liquidParticles = Child(bottle.transform, "pour particles", new Vector3(0f, 0.06f, 0f)).AddComponent<ParticleSystem>();
        mug.spillParticles = Child(bottle.transform, "spill particles", new Vector3(0f, 0.06f, 0f)).AddComponent<ParticleSystem>();
    }

    // A cooking pot: the soup item, its cooking part, and its steam on the pot itself.
    private static void Pot(GameObject[] d, int index, string name, Vector3 size, float capacity, int value)
    {
        ShipItemSoup soup = Item<ShipItemSoup>(d, index, name, size, new Color(0.2f, 0.2f, 0.22f), value, 2f);
        GameObject go = soup.gameObject;
        soup.capacity = capacity;
        go.AddComponent<CookableFoodSoup>();
        go.AddComponent<HangableItem>();
        go.AddComponent<ParticleSystem>();
        ParticleSystemRenderer steam = go.GetComponent<ParticleSystemRenderer>();
        if (steam == null)
        {
            steam = go.AddComponent<ParticleSystemRenderer>();
        }
        steam.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "steam" };
        GameObject surface = Child(go.transform, "soup surface", new Vector3(0f, size.y * 0.3f, 0f));
        surface.AddComponent<MeshFilter>().sharedMesh = Box("soup_surface", new Vector3(size.x * 0.9f, 0.005f, size.z * 0.9f));
        surface.AddComponent<MeshRenderer>().sharedMaterial = Paint(name + " soup", _itemSheet, new Color(0.45f, 0.3f, 0.15f));
    }

    // The game's food scroll: scroll kind 4 in its amount, five pages.
    private static void FoodScroll(GameObject[] d)
    {
        ShipItemScroll scroll = Item<ShipItemScroll>(d, Scroll, "food scroll", new Vector3(0.05f, 0.05f, 0.3f), new Color(0.9f, 0.85f, 0.7f), 10, 0.1f);
        scroll.amount = 4f;
        Texture[] pages = new Texture[5];
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i] = Sheet("food scroll page " + (i + 1), new Color(0.92f, 0.87f, 0.72f));
        }
        GameObject page = Child(scroll.transform, "page", new Vector3(0f, 0.1f, 0f));
        page.AddComponent<MeshFilter>().sharedMesh = Box("scroll_page", new Vector3(0.25f, 0.001f, 0.3f));
        MeshRenderer pageRenderer = page.AddComponent<MeshRenderer>();
        pageRenderer.sharedMaterial = new Material(Shader.Find("Standard")) { name = "scroll page", mainTexture = pages[0] };
        scroll.pages = pages;
        scroll.pageCount = pages.Length;
        scroll.page = pageRenderer;
    }

    // A stove with two cook places on its top and a fire in its box.
    private static void CookingStove(GameObject[] d)
    {
        Vector3 size = new Vector3(0.7f, 0.5f, 0.5f);
        ShipItemStove stove = Item<ShipItemStove>(d, Stove, "cooking stove", size, new Color(0.15f, 0.15f, 0.15f), 150, 40f);
        stove.big = true;
        StoveCookTrigger[] slots = new StoveCookTrigger[2];
        for (int i = 0; i < slots.Length; i++)
        {
            GameObject place = Child(stove.transform, "cook place " + i, new Vector3(i == 0 ? -0.17f : 0.17f, size.y * 0.5f + 0.1f, 0f));
            BoxCollider trigger = place.AddComponent<BoxCollider>();
            trigger.isTrigger = true;
            trigger.size = new Vector3(0.3f, 0.2f, 0.3f);
            slots[i] = place.AddComponent<StoveCookTrigger>();
            slots[i].stove = stove;
        }
        stove.slots = slots;
        GameObject fire = Child(stove.transform, "fire", new Vector3(0f, -0.05f, 0f));
        BoxCollider fuelPlace = fire.AddComponent<BoxCollider>();
        fuelPlace.isTrigger = true;
        fuelPlace.size = new Vector3(0.4f, 0.2f, 0.3f);
        StoveFuelTrigger fuel = fire.AddComponent<StoveFuelTrigger>();
        fuel.fireParticles = fire.AddComponent<ParticleSystem>();
    }

    private static void Crate(GameObject[] d, int index, string name, bool good, GameObject contained, int count)
    {
        ShipItemCrate crate = Item<ShipItemCrate>(d, index, name, new Vector3(0.5f, 0.4f, 0.4f), new Color(0.6f, 0.45f, 0.25f), 20, 8f);
        crate.big = true;
        crate.amount = count;
        GameObject go = crate.gameObject;
        if (contained != null)
        {
            crate.containedPrefab = contained;
            ShipItem inside = contained.GetComponent<ShipItem>();
            crate.value = 20 + (inside != null ? inside.value * count : 0);
            go.AddComponent<CrateValueSetter>();
        }
        // Trade goods are sold sealed and never opened; a crate of food, or an empty one, holds what is put in.
        if (!good)
        {
            go.AddComponent<CrateInventory>();
        }
        else
        {
            go.AddComponent<Good>();
            crate.value = 60;
        }
    }

    // ---- parts ----------------------------------------------------------------------------------------------------------

    private static GameObject Child(Transform parent, string name, Vector3 at)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    // A plain 64x64 picture in one colour.
    internal static Texture2D Sheet(string name, Color colour)
    {
        Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
        Color[] px = new Color[64 * 64];
        for (int i = 0; i < px.Length; i++)
        {
            px[i] = colour;
        }
        t.SetPixels(px);
        t.Apply();
        return t;
    }

    internal static Material Paint(string name, Texture2D sheet, Color colour)
    {
        colour.a = 1f;
        return new Material(Shader.Find("Standard")) { name = name, color = colour, mainTexture = sheet ?? _itemSheet };
    }

    // A box centred on its origin, readable, six faces with their own normals and uvs.
    internal static Mesh Box(string name, Vector3 size)
    {
        Vector3 h = size * 0.5f;
        Vector3[] n = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        List<Vector3> v = new List<Vector3>();
        List<Vector3> normals = new List<Vector3>();
        List<Vector2> uv = new List<Vector2>();
        List<int> tri = new List<int>();
        foreach (Vector3 face in n)
        {
            // Two axes across the face, so that the four corners wind outward.
            Vector3 a = face.x != 0f ? Vector3.up : Vector3.right;
            Vector3 b = Vector3.Cross(face, a);
            int start = v.Count;
            foreach (Vector2 c in new[] { new Vector2(-1f, -1f), new Vector2(1f, -1f), new Vector2(1f, 1f), new Vector2(-1f, 1f) })
            {
                Vector3 p = face + a * c.x + b * c.y;
                v.Add(new Vector3(p.x * h.x, p.y * h.y, p.z * h.z));
                normals.Add(face);
                uv.Add(new Vector2((c.x + 1f) * 0.5f, (c.y + 1f) * 0.5f));
            }
            tri.AddRange(new[] { start, start + 2, start + 1, start, start + 3, start + 2 });
        }
        Mesh m = new Mesh { name = name };
        m.vertices = v.ToArray();
        m.normals = normals.ToArray();
        m.uv = uv.ToArray();
        m.triangles = tri.ToArray();
        m.RecalculateBounds();
        return m;
    }
}
