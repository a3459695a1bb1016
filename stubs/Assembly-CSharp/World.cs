// The host's part, not the game's: what the game's scenes hold, made in code for the example and the tests.
// World.Start makes the game's managers and its prefab list (PopulateShipItems, so the plug-in's patch runs), then a
// small world: Fort Aestrin's island with its port, its market and pot stall (laid out where the plug-in's hand layout
// for the fort expects them) and its mill yard; a second island with a plain shop (no hand layout, so the plug-in's
// own placing rules run there); a boat with a lit stove; and the player (camera, pointer, wrist menu, trading book).
// World.Spawn makes a bought item; World.Reset clears the game's statics between tests (after Engine.Reset).
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    // The fort's market and stall: spot number, prefab, and place on the table (x, z in the island's frame).
    private static readonly int[,] FortMarket =
    {
        { 42, GamePrefabs.Carrot }, { 40, GamePrefabs.Potato }, { 41, GamePrefabs.Cucumber }, { 43, GamePrefabs.Apple },
        { 44, GamePrefabs.Banana }, { 35, GamePrefabs.Bread }, { 36, GamePrefabs.Baguette }, { 38, GamePrefabs.Bun },
        { 39, GamePrefabs.RiceCake }, { 48, GamePrefabs.LambChop }, { 47, GamePrefabs.Sausage }, { 46, GamePrefabs.Tuna },
        { 45, GamePrefabs.Cheese }, { 37, GamePrefabs.Pork }, { 49, GamePrefabs.Orange }, { 50, GamePrefabs.Date }
    };

    private static readonly int[,] FortStall =
    {
        { 156, GamePrefabs.SmallPot }, { 157, GamePrefabs.BigPot }, { 100, GamePrefabs.MugWood }, { 102, GamePrefabs.MugMetal },
        { 256, GamePrefabs.Kettle }, { 255, GamePrefabs.LampHook }, { 260, GamePrefabs.Hammer }, { 131, GamePrefabs.BriningJar }
    };

    private static readonly int[,] OasisStock =
    {
        { 1, GamePrefabs.SmallPot }, { 2, GamePrefabs.BigPot }, { 3, GamePrefabs.MugWood }, { 4, GamePrefabs.MugClay },
        { 5, GamePrefabs.MugMetal }, { 6, GamePrefabs.Carrot }, { 7, GamePrefabs.Orange }, { 8, GamePrefabs.Bread },
        { 9, GamePrefabs.Pork }, { 10, GamePrefabs.Knife }
    };

    public static GoPointer Player;
    public static Camera Camera;
    public static Transform Rig;
    public static Transform Fort;
    public static Transform Oasis;
    public static Transform Boat;
    public static ShipItemStove Stove;

    private static BoxCollider _deck;

    public static void Start()
    {
        GameState.modData = new Dictionary<string, string>();
        GameState.playing = true;
        GameState.day = 1;
        PlayerNeeds.food = 50f;
        PlayerNeeds.water = 50f;
        PlayerNeeds.vitamins = 50f;
        PlayerNeeds.protein = 50f;
        PlayerNeeds.alcohol = 0f;

        GameObject game = new GameObject("game");
        new GameObject("world origin").AddComponent<FloatingOriginManager>();
        PrefabsDirectory directory = game.AddComponent<PrefabsDirectory>();
        game.AddComponent<SaveLoadManager>();
        game.AddComponent<NotificationUi>();
        game.AddComponent<UISoundPlayer>();
        game.AddComponent<PlayerNeeds>();
        game.AddComponent<StartMenu>();
        game.AddComponent<CrateInventoryUI>();
        game.AddComponent<CrateSealUI>();
        IslandDistanceTracker tracker = game.AddComponent<IslandDistanceTracker>();
        new GameObject("sun").AddComponent<Sun>();
        GameObject rain = new GameObject("rain");
        ParticleSystem drops = Part(rain.transform, "rain drops", Vector3.up * 30f).AddComponent<ParticleSystem>();
        // The weather starts dry: a test makes it rain by turning the emission on.
        ParticleSystem.EmissionModule emission = drops.emission;
        emission.enabled = false;
        rain.AddComponent<Rain>().rains = new[] { drops };

        directory.PopulateShipItems();

        Fort = BuildFort();
        Oasis = BuildOasis();
        tracker.islands.Add(new TrackedIsland { island = Fort });
        tracker.islands.Add(new TrackedIsland { island = Oasis });
        Boat = BuildBoat();
        BuildPlayer();
        PlacePlayer(Boat.TransformPoint(new Vector3(0f, 1f, -4.5f)), Boat.TransformPoint(new Vector3(0f, 1f, 3f)));
        MouseLook.ToggleMouseLookAndCursor(true);
    }

    // A bought item made from the prefab list: the player's, registered to save, on the boat when set on her deck.
    public static ShipItem Spawn(int prefabIndex, Vector3 pos)
    {
        GameObject go = Object.Instantiate(PrefabsDirectory.instance.directory[prefabIndex], pos, Quaternion.identity);
        ShipItem item = go.GetComponent<ShipItem>();
        item.sold = true;
        bool aboard = _deck != null && Boat != null && Aboard(pos);
        go.transform.SetParent(aboard ? Boat : FloatingOriginManager.instance.transform, true);
        if (aboard)
        {
            item.currentActualBoat = Boat;
        }
        SaveablePrefab save = go.GetComponent<SaveablePrefab>();
        if (save != null)
        {
            save.RegisterToSave();
        }
        item.UpdateLookText();
        return item;
    }

    // Stands the player at feet, looking at a point.
    public static void PlacePlayer(Vector3 feet, Vector3 lookAt)
    {
        Rig.position = feet;
        Vector3 level = lookAt - feet;
        level.y = 0f;
        Rig.rotation = level.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(level, Vector3.up) : Quaternion.identity;
        Vector3 look = lookAt - Camera.transform.position;
        if (look.sqrMagnitude > 0.0001f)
        {
            Camera.transform.rotation = Quaternion.LookRotation(look, Vector3.up);
        }
    }

    // Clears what the game keeps in statics, for the next test; the objects themselves go with Engine.Reset.
    public static void Reset()
    {
        GameState.modData = new Dictionary<string, string>();
        GameState.playing = false;
        GameState.currentlyLoading = false;
        GameState.sleeping = false;
        GameState.inCursorMenu = false;
        GameState.day = 0;
        GameState.currentBoat = null;
        PrefabsDirectory.instance = null;
        SaveLoadManager.Clear();
        global::Port.ports = new global::Port[0];
        IslandDistanceTracker.instance = null;
        FloatingOriginManager.instance = null;
        Sun.sun = null;
        PlayerNeeds.instance = null;
        PlayerNeeds.food = PlayerNeeds.water = PlayerNeeds.vitamins = PlayerNeeds.protein = PlayerNeeds.alcohol = 0f;
        PlayerNeedsUI.instance = null;
        EconomyUI.instance = null;
        NotificationUi.instance = null;
        UISoundPlayer.instance = null;
        CrateInventoryUI.instance = null;
        CrateSealUI.instance = null;
        Refs.charController = null;
        Refs.playerMouthCol = null;
        Refs.ovrCameraRig = null;
        Refs.playerControl = true;
        MouseLook.on = false;
        Player = null;
        Camera = null;
        Rig = null;
        Fort = null;
        Oasis = null;
        Boat = null;
        Stove = null;
        _deck = null;
    }

    // ---- the islands ------------------------------------------------------------------------------------------------------

    // Fort Aestrin, at the world's origin, so its frame is the world's. Its ground lies at 1.9; the mill yard, round the
    // built-in mill spot (6.0, 3.0, 68.3), at 3.0. The pot stall's table top is at 2.93 round (-23, 65), the market's at
    // 3.0 along z 43.75 from x -100.5 to -93: where the hand layout puts its pans, bowls, meats and casks.
    private static Transform BuildFort()
    {
        GameObject root = new GameObject("island 15 M (Fort) scenery");
        root.AddComponent<IslandSceneryScene>().parentIslandIndex = 15;
        Transform t = root.transform;
        Solid(t, "ground", new Vector3(-45f, 1.4f, 55f), new Vector3(140f, 1f, 60f));
        Solid(t, "mill yard", new Vector3(8f, 2.45f, 68f), new Vector3(12f, 1.1f, 12f));
        Solid(t, "pot stall table", new Vector3(-23.25f, 2.415f, 65f), new Vector3(6f, 1.03f, 2.6f));
        Solid(t, "market table", new Vector3(-96.75f, 2.45f, 43.75f), new Vector3(7.5f, 1.1f, 1.4f));

        GameObject area = Part(t, "shop area", Vector3.zero);
        area.AddComponent<ShopArea>();
        Trigger(area, new Vector3(-23.25f, 3f, 65f), new Vector3(10f, 3f, 6f));
        Trigger(area, new Vector3(-96.75f, 3f, 44.5f), new Vector3(10f, 3f, 5f));
        Trigger(area, new Vector3(-13f, 3f, 46.5f), new Vector3(5f, 3f, 4f));

        for (int i = 0; i < FortMarket.GetLength(0); i++)
        {
            Stock(t, FortMarket[i, 0], FortMarket[i, 1], new Vector3(-100.2f + i * 0.45f, 0f, 43.75f), 3f);
        }
        for (int i = 0; i < FortStall.GetLength(0); i++)
        {
            Stock(t, FortStall[i, 0], FortStall[i, 1], new Vector3(-25.8f + i * 0.6f, 0f, 64.3f), 2.93f);
        }
        Stock(t, 215, GamePrefabs.SaltBarrel, new Vector3(-19.5f, 0f, 64.1f), 1.9f);
        Stock(t, 91, GamePrefabs.CrateGrain, new Vector3(-13.8f, 0f, 46.2f), 1.9f);
        Stock(t, 80, GamePrefabs.EmptyCrate, new Vector3(-12.2f, 0f, 45.6f), 1.9f);
        Stock(t, 92, GamePrefabs.CrateOranges, new Vector3(-14.6f, 0f, 45.2f), 1.9f);

        MakePort(t, "Fort Aestrin", new Vector3(0f, 1.9f, 60f));
        GameObject dock = Solid(t, "dock", new Vector3(12f, 1.4f, 86f), new Vector3(4f, 1f, 4f));
        GameObject rope = Part(dock.transform, "mooring rope", new Vector3(0f, 0.7f, 1.5f));
        Trigger(rope, Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f));
        rope.AddComponent<GPButtonDockMooring>().description = "moor";
        return t;
    }

    // A second island, 600 m east, with a plain shop: a table (top at 3.9) of pots, mugs and food, and crates and a salt
    // barrel on the floor (3.0) beside it.
    private static Transform BuildOasis()
    {
        GameObject root = new GameObject("island 18 M (Oasis) scenery");
        root.transform.position = new Vector3(600f, 0f, 0f);
        root.AddComponent<IslandSceneryScene>().parentIslandIndex = 18;
        Transform t = root.transform;
        Solid(t, "ground", new Vector3(-60f, 2.45f, 5f), new Vector3(130f, 1.1f, 40f));
        Solid(t, "shop table", new Vector3(-20f, 3.45f, 5f), new Vector3(8f, 0.9f, 1.2f));
        GameObject area = Part(t, "shop area", Vector3.zero);
        area.AddComponent<ShopArea>();
        Trigger(area, new Vector3(-20f, 4f, 4.5f), new Vector3(10f, 3f, 6f));
        for (int i = 0; i < OasisStock.GetLength(0); i++)
        {
            Stock(t, OasisStock[i, 0], OasisStock[i, 1], new Vector3(-23.6f + i * 0.8f, 0f, 5f), 3.9f);
        }
        Stock(t, 11, GamePrefabs.SaltBarrel, new Vector3(-23f, 0f, 3f), 3f);
        Stock(t, 12, GamePrefabs.CrateGrain, new Vector3(-20f, 0f, 3f), 3f);
        Stock(t, 13, GamePrefabs.EmptyCrate, new Vector3(-17f, 0f, 3f), 3f);
        MakePort(t, "Oasis", new Vector3(0f, 3f, 0f));
        return t;
    }

    // A shop spot standing on a surface at height top, in the island's frame.
    private static void Stock(Transform island, int spot, int prefabIndex, Vector3 at, float top)
    {
        GameObject prefab = PrefabsDirectory.instance.directory[prefabIndex];
        Bounds b = prefab.GetComponent<MeshFilter>().sharedMesh.bounds;
        GameObject go = Part(island, "shop item (" + spot + ")", new Vector3(at.x, top - b.min.y + 0.003f, at.z));
        ShopItemSpawner s = go.AddComponent<ShopItemSpawner>();
        s.itemPrefab = prefab;
    }

    private static void MakePort(Transform island, string name, Vector3 at)
    {
        GameObject go = Part(island, "port " + name, at);
        Port port = go.AddComponent<Port>();
        port.region = PortRegion.medi;
        port.portName = name;
        go.AddComponent<Shopkeeper>();
    }

    // ---- the boat ---------------------------------------------------------------------------------------------------------

    // Moored off the fort's dock: a deck (top at 1.0) 12 m long, a stove lit for a day near her bow, and her bilge.
    private static Transform BuildBoat()
    {
        GameObject boat = new GameObject("boat");
        boat.transform.position = new Vector3(12f, 0f, 95f);
        _deck = Solid(boat.transform, "deck", new Vector3(0f, 0.85f, 0f), new Vector3(4f, 0.3f, 12f)).GetComponent<BoxCollider>();
        boat.AddComponent<BoatLocalItems>();
        GameState.currentBoat = boat.transform;

        GameObject prefab = PrefabsDirectory.instance.directory[GamePrefabs.Stove];
        float half = prefab.GetComponent<MeshFilter>().sharedMesh.bounds.extents.y;
        GameObject stove = Object.Instantiate(prefab, boat.transform.TransformPoint(new Vector3(0f, 1f + half, 3f)), boat.transform.rotation);
        stove.transform.SetParent(boat.transform, true);
        Stove = stove.GetComponent<ShipItemStove>();
        Stove.sold = true;
        Stove.currentActualBoat = boat.transform;
        Stove.Light(86400f);

        GameObject bilge = Part(boat.transform, "bilge water", new Vector3(0f, 0.5f, -2f));
        Trigger(bilge, Vector3.zero, new Vector3(1f, 0.2f, 1f));
        bilge.AddComponent<BoatDamageWaterButton>().description = "bail";
        return boat.transform;
    }

    private static bool Aboard(Vector3 p)
    {
        Bounds b = _deck.bounds;
        return p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z && p.y >= b.min.y && p.y <= b.max.y + 2.5f;
    }

    // ---- the player -------------------------------------------------------------------------------------------------------

    // The rig (its body the character controller), the camera with the pointer, the mouth, and the interface before her eyes.
    private static void BuildPlayer()
    {
        GameObject rig = new GameObject("OVRCameraRig");
        CharacterController body = rig.AddComponent<CharacterController>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.radius = 0.3f;
        body.height = 1.8f;
        GameObject eye = Part(rig.transform, "Main Camera", new Vector3(0f, 1.6f, 0f));
        eye.tag = "MainCamera";
        Camera = eye.AddComponent<Camera>();
        Player = eye.AddComponent<GoPointer>();
        GameObject mouth = Part(eye.transform, "mouth", new Vector3(0f, -0.1f, 0.1f));
        PlayerMouth mouthPart = mouth.AddComponent<PlayerMouth>();
        mouthPart.eatAudio = mouth.AddComponent<AudioSource>();
        Rig = rig.transform;
        Refs.ovrCameraRig = rig.transform;
        Refs.charController = body;
        Refs.playerMouthCol = mouthPart;

        GameObject look = Part(eye.transform, "look ui", new Vector3(0f, -0.1f, 0.5f));
        LookUI lookUI = look.AddComponent<LookUI>();
        lookUI.pointer = Player;
        lookUI.controlsText = Text(look.transform, "controls", Vector3.zero, "", TextAnchor.MiddleCenter);
        BuildWristMenu(eye.transform);
        BuildTradingBook(eye.transform);
    }

    // The Tab panel: its Help, Log and Inventory tabs in a row, the last two with their words on them.
    private static void BuildWristMenu(Transform eye)
    {
        GameObject menu = Part(eye, "wrist menu", new Vector3(0f, -0.25f, 0.45f));
        PlayerNeedsUI needs = menu.AddComponent<PlayerNeedsUI>();
        GameObject panel = Part(menu.transform, "needs panel", Vector3.zero);
        needs.ui = panel;
        Material on = Flat("tab on", new Color(0.9f, 0.8f, 0.5f));
        Material off = Flat("tab off", new Color(0.5f, 0.45f, 0.35f));
        string[] words = { null, "Log", "Inventory" };
        for (int i = 0; i < words.Length; i++)
        {
            GPButtonExtraMenus.ExtraMenusType type = (GPButtonExtraMenus.ExtraMenusType)i;
            GameObject tab = Plate(panel.transform, "tab " + type, new Vector3(-0.1f + 0.1f * i, 0f, 0f), new Vector3(0.09f, 0.04f, 0.004f), off);
            GPButtonExtraMenus button = tab.AddComponent<GPButtonExtraMenus>();
            button.type = type;
            button.onMat = on;
            button.offMat = off;
            button.description = type.ToString();
            if (words[i] != null)
            {
                Text(tab.transform, "text", new Vector3(0f, 0f, -0.003f), words[i], TextAnchor.MiddleCenter);
            }
        }
        panel.SetActive(false);
    }

    // The trading book's page: a list of eight goods, the good's name, the islands' prices, the page number and the
    // purse, buy, sell and receipt buttons, page arrows and a close button, and the bar that marks an island.
    private static void BuildTradingBook(Transform eye)
    {
        GameObject book = Part(eye, "trading book", new Vector3(0f, 0f, 0.6f));
        EconomyUI economy = book.AddComponent<EconomyUI>();
        GameObject page = Part(book.transform, "ui", Vector3.zero);
        economy.ui = page;
        Material plain = Flat("book button", new Color(0.8f, 0.75f, 0.6f));
        economy.buttonMaterials = new[] { plain, Flat("book button off", new Color(0.5f, 0.5f, 0.5f)), Flat("book button selected", new Color(0.9f, 0.85f, 0.4f)) };
        Transform p = page.transform;
        economy.goodsListButtons = new EconomyUIButton[8];
        for (int i = 0; i < 8; i++)
        {
            economy.goodsListButtons[i] = BookButton(p, "good " + i, EconomyUIButton.ButtonFunction.good, new Vector3(-0.15f, 0.12f - i * 0.03f, 0f), "", plain);
        }
        economy.textGoodName = Text(p, "good name", new Vector3(0.08f, 0.13f, 0f), "", TextAnchor.UpperCenter);
        economy.textIslandNames = Text(p, "island names", new Vector3(0.15f, 0.09f, 0f), "", TextAnchor.UpperRight);
        economy.textPageNumber = Text(p, "page number", new Vector3(-0.15f, -0.13f, 0f), "1", TextAnchor.MiddleCenter);
        economy.textCurrency = Text(p, "currency", new Vector3(0.15f, -0.13f, 0f), "", TextAnchor.MiddleRight);
        economy.buyButton = BookButton(p, "buy", EconomyUIButton.ButtonFunction.buy, new Vector3(0.02f, -0.08f, 0f), "buy", plain);
        economy.sellButton = BookButton(p, "sell", EconomyUIButton.ButtonFunction.sell, new Vector3(0.08f, -0.08f, 0f), "sell", plain);
        economy.requestReceiptButton = BookButton(p, "receipt", EconomyUIButton.ButtonFunction.requestReceipt, new Vector3(0.14f, -0.08f, 0f), "receipt", plain);
        BookButton(p, "page left", EconomyUIButton.ButtonFunction.pageLeft, new Vector3(-0.2f, -0.13f, 0f), null, plain);
        BookButton(p, "page right", EconomyUIButton.ButtonFunction.pageRight, new Vector3(-0.1f, -0.13f, 0f), null, plain);
        BookButton(p, "close", EconomyUIButton.ButtonFunction.closeUI, new Vector3(0.2f, 0.15f, 0f), "x", plain);
        economy.islandHighlightBar = Plate(p, "island highlight bar", new Vector3(0.08f, 0.07f, 0.001f), new Vector3(0.16f, 0.012f, 0.001f),
            Flat("highlight", new Color(1f, 0.9f, 0.3f))).transform;
        page.SetActive(false);
    }

    private static EconomyUIButton BookButton(Transform page, string name, EconomyUIButton.ButtonFunction function, Vector3 at, string label, Material m)
    {
        GameObject go = Plate(page, name, at, new Vector3(0.05f, 0.02f, 0.002f), m);
        EconomyUIButton button = go.AddComponent<EconomyUIButton>();
        button.buttonFunction = function;
        button.description = name;
        if (label != null)
        {
            button.text = Text(go.transform, "text", new Vector3(0f, 0f, -0.002f), label, TextAnchor.MiddleCenter);
        }
        return button;
    }

    // ---- parts ------------------------------------------------------------------------------------------------------------

    private static GameObject Part(Transform parent, string name, Vector3 at)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    // Something solid to stand things on: a box collider, centred at `at` in the parent's frame.
    private static GameObject Solid(Transform parent, string name, Vector3 at, Vector3 size)
    {
        GameObject go = Part(parent, name, at);
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static void Trigger(GameObject on, Vector3 centre, Vector3 size)
    {
        BoxCollider box = on.AddComponent<BoxCollider>();
        box.isTrigger = true;
        box.center = centre;
        box.size = size;
    }

    // A flat button or tab: a thin box with its renderer and collider.
    private static GameObject Plate(Transform parent, string name, Vector3 at, Vector3 size, Material m)
    {
        GameObject go = Part(parent, name, at);
        go.AddComponent<MeshFilter>().sharedMesh = GamePrefabs.Box(name.Replace(' ', '_'), size);
        go.AddComponent<MeshRenderer>().sharedMaterial = m;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    private static TextMesh Text(Transform parent, string name, Vector3 at, string words, TextAnchor anchor)
    {
        GameObject go = Part(parent, name, at);
        go.AddComponent<MeshRenderer>();
        TextMesh text = go.AddComponent<TextMesh>();
        text.text = words;
        text.anchor = anchor;
        text.characterSize = 0.01f;
        return text;
    }

    private static Material Flat(string name, Color colour)
    {
        return GamePrefabs.Paint(name, GamePrefabs.Sheet(name, colour), colour);
    }
}
