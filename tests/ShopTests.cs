// Jobs A3 and B: save numbers kept, the shops stocked by a pass, hand layouts, regions, marked
// spots and the builder kit.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Vittles.Tests
{
    /// <summary>
    /// Checks, in the running game, what the plug-in's pass puts into shops and where, and the
    /// tools and save numbers that go with it. Each test removes what it added, such as islands,
    /// bought items and switched settings, so the next test finds the same world.
    /// </summary>
    public class ShopTests
    {
        /// <summary>
        /// Indexes into the prefab directory, passed to Island as stock and to Game.Buy.
        /// </summary>
        const int LambChop = 40, Pork = 41, Carrot = 50, MugWood = 100, SmallPot = 156, Knife = 170;

        [Fact]
        public void APassStocksAPlainShopBesideItsOwnStock()
        {
            string unused = Game.Log;
            Transform oasis = World.Oasis;
            // The third argument of Ware is the reach: here a small pot must stand as plain stock
            // within 1 m of the skillet's spot.
            Assert.Equal("skillet", Ware(oasis, "cast-iron skillet (shop spot)", "small pot", 1f).description);
            // Aestrin's bowl is the metal one.
            Assert.Equal(32709, Ware(oasis, "bowl (shop spot)", "wooden mug", 1f).GetComponent<SaveablePrefab>().prefabIndex);
            Assert.Equal("raw cabbage", Ware(oasis, "cabbage (shop spot)", "carrot", 0.5f).description);
            Assert.Equal("raw sack of dried peas", Ware(oasis, "peas (shop spot)", "carrot", 0.5f).description);
            Assert.Equal("lime", Ware(oasis, "lime (shop spot)", "orange", 0.5f).description);
            Assert.Equal("sea biscuit", Ware(oasis, "sea biscuit (shop spot)", "bread", 0.5f).description);
            Assert.Equal("baking sheet", Ware(oasis, "baking sheet (shop spot)", "small pot", 1f).description);
            // The range builds the four names "beef (shop spot)", "beef 2 (shop spot)", "beef 3
            // (shop spot)" and "beef 4 (shop spot)". Each must sell raw beef within 0.5 m of a
            // pork stand, so the count is 4 only when all four pass.
            Assert.Equal(4, Enumerable.Range(1, 4).Count(n => Ware(oasis, n == 1 ? "beef (shop spot)" : "beef " + n + " (shop spot)", "pork", 0.5f).description == "raw beef"));
            // StartsWith checks only the cask's name and its count line, so nothing later in the
            // description can fail the test.
            Assert.StartsWith("cask of salt pork\n24 inside", Ware(oasis, "cask of salt pork (shop spot)", "pork", 2f).description);
            Assert.StartsWith("cask of salt beef\n24 inside", Ware(oasis, "cask of salt beef (shop spot)", "pork", 2f).description);
            Assert.StartsWith("empty cask", Ware(oasis, "re-sealable cask (shop spot)", "empty crate", 1f).description);
        }

        [Fact]
        public void TheFortsHandLayoutSetsTheJarBySaltTheCoopByGrainAndTakesItsStandsAway()
        {
            string log = Game.Log;
            Transform fort = World.Fort;
            // The log is the whole log since start, so the hand layout's line must already have
            // been written by the time any test reads it.
            Assert.Contains("Vittles: Fort Aestrin laid out by hand - kettle off; lamp hook off; hammer off; brining jar off;", log);
            Assert.DoesNotContain("NOT FOUND", log);
            Assert.Equal("empty jar", Ware(fort, "preserving jar (shop spot)", "salt barrel", 2f).description);
            Assert.Equal("chicken coop", Ware(fort, "chicken coop (shop spot)", "crate grain", 2f).description);
            // This stand is one of those the hand layout takes away, so Find no longer reaches it.
            Assert.Null(fort.Find("shop item (256)"));
            // Only spots named exactly "beef (shop spot)" are counted, and each must sell raw
            // beef.
            Assert.Equal(8, fort.GetComponentsInChildren<ShopItemSpawner>().Count(s => s.name == "beef (shop spot)" && s.item.description == "raw beef"));
        }

        [Fact]
        public void EachRegionGetsItsPanItsBowlAndItsMeatsAndASaleSwitchedOffIsNotPut()
        {
            string unused = Game.Log;
            // Greens are switched off before the islands exist, so the pass never puts a cabbage
            // spot on them. The setting is switched back at the end.
            VittlesPlugin.SellGreens.Value = false;
            // Stock fills spots "shop item (1)" to "(4)" in order, so the lamb chop and the pork
            // take spot 3 on their islands. The two islands are kept 50 m apart on z.
            Transform emerald = Island("island 31 E (test) scenery", -600f, SmallPot, MugWood, LambChop, Carrot);
            Transform alankh = Island("island 32 A (test) scenery", -650f, SmallPot, MugWood, Pork, Carrot);
            // Four seconds give the tracker time for its next check, which brings both new islands
            // into range and lets the pass run. LogOf returns only what was logged in that time.
            string log = Game.LogOf(() => Engine.Run(4f));
            Engine.Step();

            Assert.Contains("island 31 E (test) scenery - 1 meat spot(s) changed: Emerald sells no raw lamb (pork there instead).", log);
            Assert.Equal("wok", Ware(emerald, "cast-iron skillet (shop spot)", "small pot", 1f).description);
            Assert.Equal(32710, Ware(emerald, "bowl (shop spot)", "wooden mug", 1f).GetComponent<SaveablePrefab>().prefabIndex);
            // Spot 3 held the lamb chop; because Emerald sells no lamb, the pass changed it to
            // pork.
            Assert.Equal("raw pork", emerald.Find("shop item (3)").GetComponent<ShopItemSpawner>().item.description);
            // The beef spot must stand beside Emerald's meat, which is now pork. On Al'Ankh it
            // stands beside the lamb chop that replaced the pork.
            Assert.Equal("raw beef", Ware(emerald, "beef 4 (shop spot)", "pork", 0.6f).description);
            // Emerald gets no baking sheet spot; Al'Ankh does.
            Assert.Null(emerald.Find("baking sheet (shop spot)"));

            Assert.Contains("island 32 A (test) scenery - 1 meat spot(s) changed: Al'Ankh sells no raw pork (lamb there instead).", log);
            Assert.Equal("skillet", Ware(alankh, "cast-iron skillet (shop spot)", "small pot", 1f).description);
            Assert.Equal(32708, Ware(alankh, "bowl (shop spot)", "wooden mug", 1f).GetComponent<SaveablePrefab>().prefabIndex);
            Assert.Equal("raw beef", Ware(alankh, "beef 4 (shop spot)", "lamb chop", 0.6f).description);
            Assert.Equal("baking sheet", Ware(alankh, "baking sheet (shop spot)", "small pot", 1f).description);
            // Casks of salt meat are Aestrin's alone; greens are switched off.
            Assert.Null(alankh.Find("cask of salt pork (shop spot)"));
            Assert.Null(alankh.Find("cabbage (shop spot)"));

            // Sink also drops each island from the tracker's list, so no leftover island reaches
            // the next test.
            Sink(emerald);
            Sink(alankh);
            VittlesPlugin.SellGreens.Value = true;
        }

        [Fact]
        public void AnOwnedSkilletSetDownByAStandMarksItsSpotAndTheSpotCanBeRemoved()
        {
            string unused = Game.Log;
            // A single knife stand at local x -2.4, the first stock position.
            Transform shop = Island("island 33 M (marks) scenery", -700f, Knife);
            Engine.Step();
            ShipItem skillet = Game.Buy<ShipItem>(32707);
            // The player stands 1.5 m in front of the table and looks at its top at local (0.8,
            // 0.9, 0). The dropped skillet lands there, 3.2 m from the knife stand.
            World.PlacePlayer(shop.TransformPoint(new Vector3(0.8f, 0f, -1.5f)), shop.TransformPoint(new Vector3(0.8f, 0.9f, 0f)));
            Game.Hold(skillet);
            World.Player.DropItem();
            // Kept so the marked spot can be checked to sit where the skillet was set down, to
            // within 1 cm.
            Vector3 setDown = skillet.transform.position;

            // MarkSpotNow works as a button: setting it marks the spot, and the plug-in sets it
            // back to false. The new entry in MarkedSpots starts with the island's name and the
            // prefab index, separated by "|".
            Assert.Contains("Shop spot marked for the cast-iron skillet", Game.NotesOf(() => VittlesPlugin.MarkSpotNow.Value = true));
            Assert.False(VittlesPlugin.MarkSpotNow.Value);
            Assert.StartsWith("island 33 M (marks) scenery|32707|", VittlesPlugin.MarkedSpots.Value);
            // After two frames the player's skillet is gone, and a spot with an unsold skillet
            // stands in its place.
            Engine.Step();
            Engine.Step();
            Assert.True(skillet == null);
            ShopItemSpawner spot = shop.Find("cast-iron skillet (shop spot)").GetComponent<ShopItemSpawner>();
            Assert.True(Vector3.Distance(setDown, spot.transform.position) < 0.01f);
            Assert.Equal("skillet", spot.item.description);
            Assert.False(spot.item.sold);

            // RemoveSpotNow clears the entry; the spot itself is gone one frame later.
            Assert.Contains("Marked spot removed", Game.NotesOf(() => VittlesPlugin.RemoveSpotNow.Value = true));
            Engine.Step();
            Assert.Equal("", VittlesPlugin.MarkedSpots.Value);
            Assert.Null(shop.Find("cast-iron skillet (shop spot)"));

            // With the skillet gone, nothing of the player's lies within reach. Marking is refused
            // by a spoken line, and no entry is written.
            Assert.Contains("Set a skillet, wok, bowl or food of yours down within 3 m first",
                Game.Said(() => VittlesPlugin.MarkSpotNow.Value = true));
            Assert.Equal("", VittlesPlugin.MarkedSpots.Value);
            Sink(shop);
            Game.Aboard();
        }

        [Fact]
        public void TheBuilderKitIsSetDownInFrontOfThePlayerOwnedAndFilled()
        {
            string unused = Game.Log;
            // A snapshot of every item before the kit, so that the kit is exactly the items that
            // are new afterwards.
            var before = new HashSet<ShipItem>(Object.FindObjectsOfType<ShipItem>());
            string notes = Game.NotesOf(() => VittlesPlugin.KitNow.Value = true);
            Engine.Step();
            Assert.False(VittlesPlugin.KitNow.Value);
            List<ShipItem> kit = Object.FindObjectsOfType<ShipItem>().Where(i => !before.Contains(i)).ToList();
            // The note's count must equal the number of new items.
            Assert.Equal("Builder kit: " + kit.Count + " items set down in front of you", notes);
            Assert.True(kit.Count > 60);
            Transform eye = World.Camera.transform;
            // Each kit item must be owned and lie at least 0.5 m ahead of the camera along its
            // view. The item's name is passed so a failure names the item.
            Assert.All(kit, i => Assert.True(i.sold && Vector3.Dot(i.transform.position - eye.position, eye.forward) > 0.5f, i.name));
            string[] looks = kit.Select(i => i.description).ToArray();
            Assert.Contains("sack of flour\n50 / 50", looks);
            Assert.Contains("sack of oatmeal\n50 / 50", looks);
            Assert.Equal(2, looks.Count(l => l == "bag of spices\n10 / 10"));
            foreach (ShipItem i in kit) i.DestroyItem();
            Engine.Step();
        }

        [Fact]
        public void AnEmptiedSaveNumberIsFilledAgainWithinThreeSecondsAndBeforeALoad()
        {
            string unused = Game.Log;
            // The baking sheet's prefab is kept, then its slot is emptied. Within 3.5 s the
            // plug-in must put back that same object (Assert.Same) and log the gap.
            GameObject sheet = PrefabsDirectory.instance.directory[32712];
            PrefabsDirectory.instance.directory[32712] = null;
            string log = Game.LogOf(() => Engine.Run(3.5f));
            Assert.Same(sheet, PrefabsDirectory.instance.directory[32712]);
            Assert.Contains("save number 32712 had gone empty in the game's prefab list", log);

            ShipItem skillet = Game.Buy<ShipItem>(32707);
            ShipItem cabbage = Game.Buy<ShipItem>(32744);
            // Saved while both slots still hold their prefabs. The slots are emptied before the
            // load, so the load finds both items only if the slots are filled again first.
            SaveLoadManager.instance.SaveGame();
            PrefabsDirectory.instance.directory[32707] = null;
            PrefabsDirectory.instance.directory[32744] = null;
            log = Game.LogOf(() => SaveLoadManager.instance.LoadGame());
            Assert.DoesNotContain("no prefab", log);
            List<SaveablePrefab> loaded = SaveLoadManager.instance.GetCurrentPrefabs().Where(p => p.prefabIndex == 32707 || p.prefabIndex == 32744).ToList();
            Assert.Equal(2, loaded.Count);
            foreach (SaveablePrefab p in loaded) p.GetComponent<ShipItem>().DestroyItem();
            Engine.Step();
        }

        // The ware for sale at a shop's spot, which must stand within reach of the stock it goes beside.
        static ShipItem Ware(Transform shop, string spot, string beside, float reach)
        {
            // The search covers only this shop's children, so a spot of the same name on another
            // island is never found.
            ShopItemSpawner[] all = shop.GetComponentsInChildren<ShopItemSpawner>();
            // First throws if no spot has this exact name, which fails the test.
            ShopItemSpawner at = all.First(s => s.name == spot);
            // A plain stand is one whose name does not end in "(shop spot)". One with the given
            // prefab must lie within reach of the spot.
            Assert.Contains(all, s => s.itemPrefab.name == beside && !s.name.EndsWith("(shop spot)")
                && Vector3.Distance(s.transform.position, at.transform.position) < reach);
            Assert.False(at.item.sold);
            return at.item;
        }

        // A small shop island of its own (its region the third word of its name), on the tracker's
        // list so that it comes into range at the next check: a table with the stock in a row on it.
        static Transform Island(string name, float z, params int[] stock)
        {
            GameObject root = new GameObject(name);
            root.transform.position = new Vector3(0f, 0f, z);
            GameObject table = new GameObject("shop table");
            table.transform.SetParent(root.transform, false);
            table.transform.localPosition = new Vector3(0f, 0.45f, 0f);
            // The table is centred 0.45 m up with a height of 0.9 m, so its top is at local y 0.9.
            table.AddComponent<BoxCollider>().size = new Vector3(8f, 0.9f, 1.2f);
            GameObject area = new GameObject("shop area");
            area.transform.SetParent(root.transform, false);
            area.AddComponent<ShopArea>();
            // The trigger, 10 m by 3 m by 6 m and centred 1.5 m up, holds the whole table and the
            // space above it.
            BoxCollider inside = area.AddComponent<BoxCollider>();
            inside.isTrigger = true;
            inside.center = new Vector3(0f, 1.5f, 0f);
            inside.size = new Vector3(10f, 3f, 6f);
            for (int i = 0; i < stock.Length; i++)
            {
                GameObject prefab = PrefabsDirectory.instance.directory[stock[i]];
                GameObject spot = new GameObject("shop item (" + (i + 1) + ")");
                spot.transform.SetParent(root.transform, false);
                // Stands sit 1.6 m apart from x -2.4. Four stock items take -2.4, -0.8, 0.8 and
                // 2.4. The height lifts each mesh's lowest point to 0.903, 3 mm above the table
                // top; a mesh whose lowest y is -0.1 gets a spot at 1.003.
                spot.transform.localPosition = new Vector3(-2.4f + i * 1.6f, 0.903f - prefab.GetComponent<MeshFilter>().sharedMesh.bounds.min.y, 0f);
                spot.AddComponent<ShopItemSpawner>().itemPrefab = prefab;
            }
            // Putting the island on the tracker's list is what lets its next check bring the
            // island into range.
            IslandDistanceTracker.instance.islands.Add(new TrackedIsland { island = root.transform });
            return root.transform;
        }

        static void Sink(Transform island)
        {
            // The island leaves the tracker's list before it is destroyed, so the tracker never
            // holds a destroyed transform.
            IslandDistanceTracker.instance.islands.RemoveAll(i => i.island == island);
            Object.Destroy(island.gameObject);
            Engine.Step();
        }
    }
}
