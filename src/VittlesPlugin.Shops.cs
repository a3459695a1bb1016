/*
 * Builds the sack and spice bag items from game bottles and barrels, and runs the plugin's frame
 * loop that ticks its systems and adds extra sale spots to shops. Update arms the late patches
 * once, ticks the books every frame, and runs the other tickers and the island watch at most every
 * three seconds. An island coming into load range opens a shop window, and while it lasts
 * PlaceSpots runs every three seconds. Each pass stores the scene's dispensers in _spawners and
 * clears the per-pass region and layout caches. It then groups dispensers by parent shop and adds
 * skillet, bowl, food and extra spots, remembering finished shops so each gets its spots once.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vittles
{
    public partial class VittlesPlugin : BaseUnityPlugin
    {
        // The sack (or, with bag set, the spice bag), copied from a game bottle
        // or barrel and given its own meshes, material and save index.
        static GameObject BuildSack(PrefabsDirectory dir, bool bag) {
            // The bag copies the bottle nearest ten units; the sack the largest
            // barrel, a water barrel first.
            GameObject donor = null;
            // The bag looks for the capacity nearest 10, so the search starts at the largest
            // distance; the sack keeps the highest score, so it starts at zero.
            float best = bag ? float.MaxValue : 0f;
            for (int i = 0; i < dir.directory.Length && i < MAX_ITEMS; i++) {
                var p = dir.directory[i];
                var item = p != null ? p.GetComponent<ShipItemBottle>() : null;
                if (item == null) continue;
                if (p.GetComponent<Mug>() != null) continue;       // mugs share the class.
                if (p.GetComponent<MeshFilter>() == null || p.GetComponent<MeshRenderer>() == null) continue;
                float cap = item.GetCapacity();
                if (bag) {
                    // Only capacities 5 to 15 other than 9 qualify. The strict comparison keeps
                    // the first of two equal candidates: bottles of 8 and 12 are both 2 away, and
                    // the earlier one wins.
                    if (cap >= 5f && cap <= 15f && cap != 9f && Mathf.Abs(cap - 10f) < best) { best = Mathf.Abs(cap - 10f); donor = p; }
                } else if (cap >= 30f) {
                    // A name containing "water" adds 1000 to the score. A 40-unit water barrel
                    // therefore scores 1040 and beats a plain 100-unit barrel scoring 100.
                    float score = p.name.IndexOf("water", StringComparison.OrdinalIgnoreCase) >= 0 ? 1000f + cap : cap;
                    if (score > best) { best = score; donor = p; }
                }
            }
            // Returns null when nothing qualifies, so callers must handle a missing sack or bag.
            if (donor == null) { Log.LogError("Vittles: no game " + (bag ? "bottle" : "barrel") + " to make the " + (bag ? "spice bag" : "sack") + " from."); return null; }

            // The copy is parented to Holder() and keeps its local transform rather than its world
            // position.
            var go = UnityEngine.Object.Instantiate(donor, Holder(), false);
            go.name = bag ? "spice bag" : "sack";
            go.SetActive(true);

            // Strip whatever other mods hang off the copy.
            StripForeign(go);

            // A Good on the copy would price it as the donor: remove it.
            var goodComp = go.GetComponent<Good>();
            if (goodComp != null)
                UnityEngine.Object.DestroyImmediate(goodComp);

            // The copy keeps the donor's ShipItemBottle. It is renamed, priced and emptied, and
            // its capacity field is set by reflection to 10 for the bag or 50 for the sack.
            var bottle = go.GetComponent<ShipItemBottle>();
            bottle.name = bag ? "spice bag" : "sack";
            bottle.value = bag ? 5 : 15;
            bottle.amount = 0;
            bottle.health = 0;
            Traverse.Create(bottle).Field("capacity").SetValue(bag ? 10f : 50f);

            // Our own model, lifted to sit where the donor's mesh sat.
            Mesh mesh = !bag ? (MeshOf("sack_full") ?? MeshOf("sack")) : MeshOf("sack_bag");
            string colliders = "the " + (bag ? "bottle" : "barrel") + "'s own";
            if (mesh != null)
            {
                // donorMeshMin is the bottom of the donor mesh in local space, or 0 with no mesh.
                // Lifted moves each new mesh's bottom to this height.
                float donorMeshMin = go.GetComponent<MeshFilter>().sharedMesh != null
                    ? go.GetComponent<MeshFilter>().sharedMesh.bounds.min.y : 0f;
                // When Lifted returns null, the unlifted mesh is used as it is.
                var v = Lifted(mesh, donorMeshMin, bag ? "sack_bag" : "sack") ?? mesh;
                go.GetComponent<MeshFilter>().sharedMesh = v;

                // The sack's shapes: full, open and low, with the heaps in the
                // open and low ones, shared by every sack.
                if (!bag)
                {
                    // Slots 0, 1 and 2 of these static arrays hold the full, open and low shapes.
                    // Every sack reads them, and each sack build overwrites them.
                    SackItem.Shapes[0] = v;
                    Mesh open = MeshOf("sack_open"), low = MeshOf("sack_low"),
                        openHeap = MeshOf("sack_open_heap"), lowHeap = MeshOf("sack_low_heap");
                    if (open != null) {
                        SackItem.Shapes[1] = Lifted(open, donorMeshMin, "sack_open") ?? open;
                        // The heap moves by the open shape's own offset, so it stays seated in it.
                        // Example: open bottom -0.2 and donor bottom 0.05 give an offset of 0.25,
                        // so a heap whose bottom is 0.1 is lifted to 0.35.
                        if (openHeap != null) SackItem.Heaps[1] = Lifted(openHeap, openHeap.bounds.min.y + (donorMeshMin - open.bounds.min.y), "sack_open_heap") ?? openHeap;
                    }
                    if (low != null) {
                        SackItem.Shapes[2] = Lifted(low, donorMeshMin, "sack_low") ?? low;
                        if (lowHeap != null) SackItem.Heaps[2] = Lifted(lowHeap, lowHeap.bounds.min.y + (donorMeshMin - low.bounds.min.y), "sack_low_heap") ?? lowHeap;
                    }
                    // The labels, lifted by the same split as their shapes.
                    var src = new[] { mesh, open, low };
                    // Entries in nm line up by index with src. A label is skipped when it or its
                    // shape has no mesh.
                    var nm = new[] { "sack_full_label", "sack_open_label", "sack_low_label" };
                    for (int q = 0; q < 3; q++)
                    {
                        var l = MeshOf(nm[q]);
                        if (l != null && src[q] != null)
                            SackItem.Labels[q] = Lifted(l, l.bounds.min.y + (donorMeshMin - src[q].bounds.min.y), nm[q]) ?? l;
                    }
                    // Heights are logged in centimetres: a height of 0.62 units prints as "62".
                    Log.LogInfo("Vittles: the sack's shapes - full " + (v.bounds.size.y * 100).ToString("0") + " cm tall, open " + (open != null ? (open.bounds.size.y * 100).ToString("0") + " cm" : "NONE") + ", low " + (low != null ? (low.bounds.size.y * 100).ToString("0") + " cm" : "NONE") + ", heaps " + (openHeap != null && lowHeap != null ? "both" : "MISSING") + ".");
                }
                // The Canvas() material replaces every donor material on the root renderer.
                go.GetComponent<MeshRenderer>().sharedMaterials = new[] { Canvas() };
                // No child of the copy may show on its own.
                foreach (var cr in go.GetComponentsInChildren<Renderer>(true))
                    if (cr != null && cr.gameObject != go) cr.enabled = false;
                // One box for the new shape; other triggers go. Say what
                // remains, so a wrong size is found quickly.
                colliders = OneBox(go, v);
                // Non-box triggers are destroyed, and a failed destroy is ignored. Box triggers
                // and solid colliders stay.
                foreach (var oldTrigger in go.GetComponents<Collider>())
                    if (oldTrigger != null && oldTrigger.isTrigger && !(oldTrigger is BoxCollider))
                        try { UnityEngine.Object.DestroyImmediate(oldTrigger); } catch (Exception) { }
                // The log lists every collider left on the root, with its type and whether it is a
                // trigger.
                var left = new List<string>();
                foreach (var cc in go.GetComponents<Collider>()) if (cc != null) left.Add(cc.GetType().Name + (cc.isTrigger ? " (trigger)" : ""));
                colliders = string.Join(", ", left.ToArray());
            }

            // The prefab index makes saves restore the item as sack or bag. This line needs a
            // SaveablePrefab on the copy.
            go.AddComponent<SackItem>().bag = bag;
            go.GetComponent<SaveablePrefab>().prefabIndex = bag ? BagIndex : SackIndex;
            Log.LogInfo("Vittles: the " + (bag ? "spice bag" : "sack") + " is built from '" + donor.name + "' (capacity " + (bag ? 10 : 50) + ", " + (mesh != null ? "our model" : "THE DONOR'S OWN MODEL") + "); colliders: " + colliders + ".");
            return go;
        }

        /// <summary>
        /// Runs per frame: the books tick every frame, and everything else is throttled by the
        /// game-time clocks _nextCheck, _nextShops and _shopRetryAt.
        /// </summary>
        void Update()
        {
            // Later plugins patch the prefab directory after Awake: arm the
            // late patches on the first frame.
            if (!_lateArmed)
            {
                // The flag is set before ArmLate, so the late patches and the farm check run once
                // even if either of them throws.
                _lateArmed = true;
                Patches.ArmLate();
                OlderFarmCheck();
            }
            try
            {
                VictuallingBook.Tick();
                TabBook.Tick();
            }
            catch (Exception e) { Logger.LogWarning("Vittles (book): " + e.Message); }
            // The section below runs at most once every three seconds of game time. Each subsystem
            // has its own try, so one failure doesn't skip the others.
            if (Time.time < _nextCheck) return;
            _nextCheck = Time.time + 3f;
            KeepNumbersNow(false);
            SailwindProvisions.Provisions.KeepFoods();
            try { Mill.Tick(); }
            catch (Exception e) { Logger.LogWarning("Vittles (mills): " + e.Message); }
            try { Bake.Tick(); }
            catch (Exception e) { Logger.LogWarning("Vittles (ovens): " + e.Message); }
            try { SaltMeat.Tick(); }
            catch (Exception e) { Logger.LogWarning("Vittles (salt meat): " + e.Message); }
            try { CrateLoad.Tick(); }
            catch (Exception e) { Logger.LogWarning("Vittles (crates on load): " + e.Message); }
            try { Hens.Tick(); }
            catch (Exception e) { Logger.LogWarning("Vittles (hens): " + e.Message); }
            try { WatchIslands(); }
            catch (Exception) { }
            // Shops are placed while a window is open, or on the slower retry
            // clock when a pass left something unplaced.
            if (Time.time < _nextShops) return;
            // Example: with the window ending at 100, a check at 101 runs a pass only if an
            // earlier pass is waiting and its retry time has come.
            bool inWindow = Time.time < _shopWindowUntil;
            bool retry = _shopsWaiting && Time.time >= _shopRetryAt;
            if (!inWindow && !retry) return;
            _nextShops = Time.time + 3f;
            // Cleared before the pass, so only this pass, through PlaceMoreSpots or the catch
            // below, can ask for a retry.
            _shopsWaiting = false;
            try { PlaceSpots(); }
            catch (Exception e)
            {
                Logger.LogWarning("Vittles (shop): " + e.Message);
                // A failed pass holds off further shop passes for 60 seconds and marks the shops
                // as waiting.
                _nextShops = Time.time + 60f;
                _shopsWaiting = true;
            }
            // A waiting pass schedules its retry ShopRetrySeconds from now. The retry still runs
            // only after _nextShops has passed.
            if (_shopsWaiting) _shopRetryAt = Time.time + ShopRetrySeconds;
        }

        internal static void ShopsNow()
        {
            // Restarts the window from now, replacing any later end time already set.
            _shopWindowUntil = Time.time + ShopWindowSeconds;
        }

        internal static void IslandsChanged()
        {
            // IslandSerial counts island changes, and each change also opens a shop window.
            IslandSerial++;
            ShopsNow();
        }

        // Any island coming into load range opens a shop window.
        static void WatchIslands()
        {
            var tracker = IslandDistanceTracker.instance;
            if (tracker == null || tracker.islands == null) return;
            int n = tracker.islands.Count;
            // The flags are resized to the tracker's island count, keeping old flags by index. New
            // islands start out of range, so one already near on first sight counts as arriving.
            if (_inRange.Length != n)
            {
                var grown = new bool[n];
                Array.Copy(_inRange, grown, Math.Min(n, _inRange.Length));
                _inRange = grown;
            }
            bool arrived = false;
            for (int i = 0; i < n; i++)
            {
                var island = tracker.islands[i];
                // A null island counts as far. Only a change from far to near triggers
                // IslandsChanged; staying near does not.
                bool near = island != null && island.currentDistance < island.islandLoadDistance;
                if (near && !_inRange[i]) arrived = true;
                _inRange[i] = near;
            }
            if (arrived) IslandsChanged();
        }

        // The pot and bowl spots' own placing: beside the shop's sold product,
        // on the shop's own surface.
        void PlaceSpots()
        {
            // Destroyed shops compare equal to null in Unity, so they are dropped from the done
            // lists.
            _skDone.RemoveAll(t => t == null);
            _bowlDone.RemoveAll(t => t == null);
            // The dispensers of every loaded island, found once for the whole
            // pass.
            _spawners = UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>();
            _passRegion.Clear();
            _passLayout.Clear();
            try { ShopSwaps(); }
            catch (Exception e) { Logger.LogWarning("Vittles (shop layouts): " + e.Message); }
            try { RegionMeats(); }
            catch (Exception e) { Logger.LogWarning("Vittles (region meats): " + e.Message); }
            ApplyMarks();
            // One pass over the spawners: the pot shops by their pots, the
            // mug shops by their mugs.
            var pots = new Dictionary<Transform, List<ShopItemSpawner>>();
            var mugs = new Dictionary<Transform, List<ShopItemSpawner>>();
            foreach (var spawner in _spawners)
            {
                // The dispenser's parent stands for the shop. Dispensers with no parent, stock or
                // SaveablePrefab are ignored.
                if (spawner == null || spawner.itemPrefab == null || spawner.transform.parent == null) continue;
                var sv = spawner.itemPrefab.GetComponent<SaveablePrefab>();
                if (sv == null) continue;
                int ix = sv.prefabIndex;
                // The pot indices group under pots, the mug index range, ends included, groups
                // under mugs, and every other dispenser is skipped.
                var d = ix == SmallPot || ix == BigPot ? pots
                      : ix >= MugWood && ix <= MugGold ? mugs : null;
                if (d == null) continue;
                List<ShopItemSpawner> list;
                if (!d.TryGetValue(spawner.transform.parent, out list)) d[spawner.transform.parent] = list = new List<ShopItemSpawner>();
                list.Add(spawner);
            }
            if (SellSkillets.Value)
                foreach (var kv in pots)
                {
                    // A covered shop is not marked done and is checked again each pass. Any other
                    // shop is marked done before its spot or pan is tried, so a failed placement
                    // is not retried.
                    if (_skDone.Contains(kv.Key)) continue;
                    if (Covered(kv.Key, "pan")) continue;
                    _skDone.Add(kv.Key);
                    if (HasChild(kv.Key, SkilletSpot)) continue;
                    var pan = PanFor(kv.Key);
                    if (pan == null) continue;
                    if (!TrySpot(kv.Key, kv.Value, pan, SkilletSpot, false, false)) SayOnce("Vittles: no clear place beside the pots at " + ShopName(kv.Key) + " - no " + NameOf(pan) + " sold there.");
                }
            if (SellBowls.Value)
                foreach (var kv in mugs)
                {
                    if (_bowlDone.Contains(kv.Key)) continue;
                    if (Covered(kv.Key, "bowl")) continue;
                    _bowlDone.Add(kv.Key);
                    if (HasChild(kv.Key, BowlSpot)) continue;
                    // The region decides the bowl. A shop whose region has no bowl is reported
                    // once and left done.
                    var r = RegionOfShop(kv.Key);
                    // The mug shop's own region decides its bowl.
                    int b = BowlOf(r);
                    if (b < 0 || BowlTemplates[b] == null) { SayOnce("Vittles: the mug shop at " + ShopName(kv.Key) + " is in no region with a bowl (" + r + ")."); continue; }
                    if (!TrySpot(kv.Key, kv.Value, BowlTemplates[b], BowlSpot, false, false)) SayOnce("Vittles: no clear place beside the mugs at " + ShopName(kv.Key) + " - no bowl sold there.");
                }
            PlaceFoodSpots();
            try { PlaceMoreSpots(); }
            catch (Exception e) { Logger.LogWarning("Vittles (shop, 1.1): " + e.Message); }
            // Cleared so that Spawners() searches the scene afresh outside a pass.
            _spawners = null;
        }

        // The pass's one list, or a fresh read when no pass is running.
        static ShopItemSpawner[] Spawners() { return _spawners ?? UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>(); }
        // A shop's region from the pass's cache.
        static PortRegion RegionCached(Transform parent)
        {
            // Regions are computed once per shop per pass; the cache is cleared at the start of
            // PlaceSpots.
            PortRegion r;
            if (_passRegion.TryGetValue(parent, out r)) return r;
            r = RegionOfShop(parent); _passRegion[parent] = r; return r;
        }
        // Lowercased names by prefab id: a pass asks about every dispenser
        // on every island several times over.
        static string LowerName(GameObject prefab)
        {
            // A null prefab gives an empty name. Names are cached by instance id for the whole
            // session.
            if (prefab == null) return "";
            int id = prefab.GetInstanceID();
            string s;
            if (!_lowerNames.TryGetValue(id, out s))
                _lowerNames[id] = s = NameOf(prefab).ToLowerInvariant();
            return s;
        }
        /// <summary>
        /// The line itself is the key, so identical messages are logged once.
        /// </summary>
        static void SayOnce(string line) { SayOnce(line, line); }
        // Said once per key.
        static void SayOnce(string key, string line) { if (_said.Add(key)) Log.LogInfo(line); }
        static string StockName(ShopItemSpawner s) { return s.itemPrefab == null ? "" : LowerName(s.itemPrefab); }
        /// <summary>
        /// Food stock is a ShipItemFood that is not a crate.
        /// </summary>
        static bool Food(ShopItemSpawner s) { return s.itemPrefab != null && s.itemPrefab.GetComponent<ShipItemFood>() != null && s.itemPrefab.GetComponent<ShipItemCrate>() == null; }
        /// <summary>
        /// True only when the stock's prefab index equals ix.
        /// </summary>
        static bool Ix(ShopItemSpawner s, int ix) { var v = s.itemPrefab != null ? s.itemPrefab.GetComponent<SaveablePrefab>() : null; return v != null && v.prefabIndex == ix; }

        // The extra sales: each spot added beside a dispenser whose stock
        // matches the sale, in every shop that has one.
        void PlaceMoreSpots()
        {
            // Returns at once when the setting is absent or off.
            if (SellMore == null || !SellMore.Value) return;
            // Each sale's spot name maps to its shops and, for each shop, the dispensers that sale
            // goes beside.
            var perSale = new Dictionary<string, Dictionary<Transform, List<ShopItemSpawner>>>();
            foreach (var m in MoreSales)
                perSale[m.spot] = new Dictionary<Transform, List<ShopItemSpawner>>();
            foreach (var s in Spawners())
            {
                if (s == null || s.itemPrefab == null || s.transform.parent == null) continue;
                // Our own spots are never the stock a sale goes beside.
                if (OursSpot(s.gameObject.name)) continue;
                Transform shop = s.transform.parent;
                PortRegion region = RegionCached(shop);
                foreach (var m in MoreSales)
                {
                    bool ok;
                    // A sale's test that throws counts as no match for that dispenser.
                    try { ok = m.beside(s, region); } catch (Exception) { ok = false; }
                    if (!ok) continue;
                    var d = perSale[m.spot];
                    List<ShopItemSpawner> list;
                    if (!d.TryGetValue(shop, out list)) d[shop] = list = new List<ShopItemSpawner>();
                    list.Add(s);
                }
            }
            foreach (var m in MoreSales)
            {
                // A sale with no template is skipped this pass without marking shops done, so it
                // is tried again next pass.
                var template = m.template();
                if (template == null) continue;
                List<Transform> done;
                if (!_moreDone.TryGetValue(m.spot, out done)) _moreDone[m.spot] = done = new List<Transform>();
                done.RemoveAll(t => t == null);
                foreach (var kv in perSale[m.spot])
                {
                    if (done.Contains(kv.Key)) continue;
                    if (Covered(kv.Key, m.what)) { done.Add(kv.Key); continue; }
                    // A sale may want several copies; a spot already there is
                    // kept, and the pass moves on.
                    int want = Math.Max(1, m.count);
                    bool putOff = false;
                    for (int take = 0; take < want && !putOff; take++)
                    {
                        // Copies after the first are numbered: with take 1, "x (shop spot)"
                        // becomes "x 2 (shop spot)".
                        string sp = take == 0 ? m.spot : m.spot.Replace(" (shop spot)", " " + (take + 1) + " (shop spot)");
                        if (HasChild(kv.Key, sp)) continue;
                        if (m.floor)
                        {
                            // The floor is searched only while the player is
                            // near the shop; away from it, the shop waits for
                            // the retry clock.
                            string fkey = sp + "|" + kv.Key.GetInstanceID();
                            float nextTry;
                            if (_floorRetry.TryGetValue(fkey, out nextTry) && Time.time < nextTry) { putOff = true; break; }
                            var camera = Camera.main;
                            // Nearness means the camera is within 250 units of the shop's first
                            // dispenser, compared by squared distance.
                            bool examining = camera != null && kv.Value.Count > 0
                                && (camera.transform.position - kv.Value[0].transform.position).sqrMagnitude < 250.0f * 250.0f;
                            // A floor placement that succeeds moves on to the next copy.
                            if (TrySpot(kv.Key, kv.Value, template, sp, true, !examining)) continue;
                            // Away from the shop, a failed floor try waits ShopRetrySeconds and
                            // puts the whole shop off.
                            if (!examining) { _floorRetry[fkey] = Time.time + ShopRetrySeconds; putOff = true; break; }
                            // Else a table.
                            if (TrySpot(kv.Key, kv.Value, template, sp, false, false)) continue;
                            SayOnce("Vittles: no clear place at " + ShopName(kv.Key) + " for the " + NameOf(template) + ", on the floor or a table."); break;
                        }
                        // Suffixes run "2nd", "3rd" and then "th" for later copies. After a failed
                        // copy, no further copies are tried.
                        if (!TrySpot(kv.Key, kv.Value, template, sp, false, false)) { SayOnce("Vittles: no clear place at " + ShopName(kv.Key) + " for " + (take == 0 ? "the " : "a " + (take + 1) + (take == 2 ? "rd " : take == 1 ? "nd " : "th ")) + NameOf(template) + "."); break; }
                    }
                    // A put-off shop stays out of the done list and asks for a retry pass. Any
                    // other shop is done, even when a placement failed.
                    if (putOff) _shopsWaiting = true; else done.Add(kv.Key);
                }
            }
        }

        // The game's lamb chop and pork, looked up once.
        static GameObject GameMeat(bool lamb)
        {
            // Both chops are cached in statics; a lookup that found nothing is tried again on the
            // next call.
            var directory = PrefabsDirectory.instance;
            var all = directory != null ? directory.directory : null;
            if (all == null) return null;
            if (lamb)
            {
                if (_lambChop == null) _lambChop = Named(all, "lamb chop");
                return _lambChop;
            }
            if (_porkChop == null) _porkChop = Named(all, "pork");
            return _porkChop;
        }

        // Al'Ankh sells lamb where it sold pork, Emerald pork where it sold
        // lamb; whatever a changed dispenser holds is destroyed so it
        // respawns the right product.
        void RegionMeats()
        {
            var lambChop = GameMeat(true);
            var porkChop = GameMeat(false);
            // Nothing changes unless both replacement meats exist.
            if (lambChop == null || porkChop == null) return;
            // Shops left the scene for good.
            _meatsDone.RemoveWhere(s => s == null);
            var fixedIn = new Dictionary<Transform, int>();
            foreach (var spawner in Spawners())
            {
                if (spawner == null || spawner.itemPrefab == null || spawner.transform.parent == null) continue;
                if (OursSpot(spawner.gameObject.name)) continue;
                // Each dispenser is changed only once, and only when its stock is food.
                if (_meatsDone.Contains(spawner) || !Food(spawner)) continue;
                string name = StockName(spawner);
                bool pork = name.Contains("pork");
                bool lamb = name.Contains("lamb");
                if (!pork && !lamb) continue;
                PortRegion region = RegionCached(spawner.transform.parent);

                // Pork in Al'Ankh becomes lamb and lamb in Emerald becomes pork. A name with both
                // words is tested as pork first.
                GameObject want = pork && region == PortRegion.alankh ? lambChop
                                : lamb && region == PortRegion.emerald ? porkChop : null;
                if (want == null) continue;
                _meatsDone.Add(spawner);
                spawner.itemPrefab = want;
                bool held = false;
                // Unsold items under the dispenser are destroyed. held is set only when a destroy
                // succeeds.
                foreach (var it in spawner.GetComponentsInChildren<ShipItem>(true))
                    if (it != null && !it.sold)
                    {
                        try { it.DestroyItem(); held = true; }
                        catch (Exception) { }
                    }
                if (held)
                {
                    // Cleared so the dispenser respawns the right product.
                    var t = Traverse.Create(spawner);
                    // These non-public fields are reset by reflection so the dispenser spawns the
                    // new stock.
                    t.Field("item").SetValue(null);
                    t.Field("itemAvailableAtShop").SetValue(false);
                    t.Field("timer").SetValue(0f);
                    t.Field("respawnTimer").SetValue(0f);
                }
                // Counts the changed spots per shop for the summary log.
                int n; fixedIn.TryGetValue(spawner.transform.parent, out n);
                fixedIn[spawner.transform.parent] = n + 1;
            }
            // The summary computes each shop's region again rather than reading the pass cache.
            foreach (var kv in fixedIn)
                Logger.LogInfo("Vittles: " + ShopName(kv.Key) + " - " + kv.Value + " meat spot(s) changed: " + (RegionOfShop(kv.Key) == PortRegion.alankh ? "Al'Ankh sells no raw pork (lamb there instead)" : "Emerald sells no raw lamb (pork there instead)") + ".");
        }

        // A food dispenser's stock name, or null.
        static string StockFood(ShopItemSpawner s)
        {
            // Returns null for non-food, crates, goods and farm kinds, and for names containing
            // "slice" or "sweet". Any other food gives its lowercased name.
            var prefab = s.itemPrefab;
            if (prefab == null || prefab.GetComponent<ShipItemFood>() == null
                || prefab.GetComponent<ShipItemCrate>() != null || prefab.GetComponent<Good>() != null) return null;
            if (FarmKindOf(prefab) >= 0) return null;
            string name = LowerName(prefab);
            return name.Contains("slice") || name.Contains("sweet") ? null : name;
        }
    }
}
