/*
 * Lets the player mark where this mod's cookware and foods are sold in shops, keeps those marks in
 * a settings string, and lays out a test kit of items. A key names what a spot stocks; GroupOf,
 * SpotNameOf and TemplateFor turn it into a family, a child object name and a prefab.
 * MarkFromPlaced finds the nearest set-down item and the nearest shop spawner, stores the item's
 * pose in the shop parent's frame through Write, and builds a hidden ShopItemSpawner child with
 * MakeMarked. RemoveMarkNear takes such a spot down and drops its mark, Marks parses the string
 * back, and PlaceFoodSpots adds farm food spots beside matching stock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using UnityEngine;

namespace Vittles
{
    public partial class VittlesPlugin : BaseUnityPlugin
    {
        // a key names what a mark stocks: this mod's prefab index, f<kind> for a farm food, g<index> for another food
        static string GroupOf(string key)
        {
            // Keys that are not plain numbers (the f and g keys) are each their own group. The
            // skillet and wok share "skillet", and every index from WoodBowlIndex to
            // PorcelainBowlIndex shares "bowl", so a shop keeps one mark per family.
            int ix;
            if (!int.TryParse(key, out ix)) return key;
            if (ix == SkilletIndex || ix == WokIndex) return "skillet";
            if (ix >= WoodBowlIndex && ix <= PorcelainBowlIndex) return "bowl";
            return key;
        }
        static string SpotNameOf(string key)
        {
            // A wok key and a skillet key both give SkilletSpot, every bowl gives BowlSpot, and a
            // food key such as "f2" gives FoodSpotPrefix + "f2".
            string g = GroupOf(key);
            return g == "skillet" ? SkilletSpot : g == "bowl" ? BowlSpot : FoodSpotPrefix + key;
        }
        static string KeyOf(ShipItem it)
        {
            // The checks run in order: no SaveablePrefab gives null; an index from SkilletIndex to
            // WokIndex gives the bare number; a farm food gives "f<kind>"; any other food that is
            // not a crate gives "g<prefab index>". Anything else is null and cannot be marked.
            var sp = it.GetComponent<SaveablePrefab>();
            if (sp == null) return null;
            int ix = sp.prefabIndex;
            if (ix >= SkilletIndex && ix <= WokIndex) return ix.ToString(Inv);
            int fk = FarmKindOf(it.gameObject);
            if (fk >= 0) return "f" + fk.ToString(Inv);
            if (it.GetComponent<ShipItemFood>() != null && it.GetComponent<ShipItemCrate>() == null)
                return "g" + ix.ToString(Inv);
            return null;
        }
        static GameObject TemplateFor(string key) // the pattern prefab behind a key
        {
            // The empty check comes before key[0] is read. A "g" index is checked against the
            // directory's bounds, and a key that fails to parse gives null.
            if (string.IsNullOrEmpty(key)) return null;
            int x;
            if (key[0] == 'f') return int.TryParse(key.Substring(1), out x) ? FarmTemplate(x) : null;
            if (key[0] == 'g')
            {
                var dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
                return !int.TryParse(key.Substring(1), out x) || dir == null || x < 0 || x >= dir.Length
                    ? null : dir[x];
            }
            return int.TryParse(key, out x) ? TemplateOf(x) : null;
        }
        static int FarmKindOf(GameObject go)
        {
            // Any exception from the provisions call counts as "not a farm food" (-1), so callers
            // only test for a negative kind.
            try { return SailwindProvisions.Provisions.FoodKindOf(go); } catch (Exception) { return -1; }
        }
        static GameObject FarmTemplate(int kind)
        {
            try { return SailwindProvisions.Provisions.FoodTemplate(kind); } catch (Exception) { return null; }
        }
        void PlaceFoodSpots()
        {
            // There are two passes. The first pass groups the game's own spawners by their parent
            // shop, once for each sale whose stock test accepts the spawner's food. The second
            // pass places one spot per shop for each enabled sale.
            var pending = new Dictionary<Transform, List<ShopItemSpawner>>[FoodSales.Length];
            for (int i = 0; i < FoodSales.Length; i++)
            {
                pending[i] = new Dictionary<Transform, List<ShopItemSpawner>>();
                // Destroyed shops compare equal to null in Unity, so they are dropped before the
                // list is searched.
                _foodDone[i].RemoveAll(delegate (Transform t) { return t == null; });
            }
            foreach (ShopItemSpawner sp in Spawners())
            {
                // The mod's own spots are skipped so they never count as the stock that a new food
                // spot is placed beside.
                if (sp == null || sp.transform.parent == null || OursSpot(sp.name)) continue;
                string key = StockFood(sp);
                if (key == null) continue;
                for (int i = 0; i < FoodSales.Length; i++)
                {
                    if (!FoodSales[i].stock(key)) continue;
                    List<ShopItemSpawner> extra;
                    if (!pending[i].TryGetValue(sp.transform.parent, out extra))
                    {
                        extra = new List<ShopItemSpawner>();
                        pending[i][sp.transform.parent] = extra;
                    }
                    extra.Add(sp);
                }
            }
            for (int i = 0; i < FoodSales.Length; i++)
            {
                FoodSale fs = FoodSales[i];
                // A sale that is switched off, or has no farm template, places nothing, and its
                // shops are not recorded as done.
                if (!fs.on()) continue;
                GameObject tpl = FarmTemplate(fs.kind);
                if (tpl == null) continue;
                foreach (var kv in pending[i])
                {
                    if (_foodDone[i].Contains(kv.Key)) continue;
                    // The shop is recorded before the checks that follow, so a shop that already
                    // has a spot, or where no place was found, is not tried again.
                    _foodDone[i].Add(kv.Key);
                    // An existing spot under the sale's own name, or under the name a marked spot
                    // of that farm kind would get, blocks the automatic one.
                    if (HasChild(kv.Key, fs.spot) || HasChild(kv.Key, FoodSpotPrefix + "f" + fs.kind.ToString(Inv))) continue;
                    if (!TrySpot(kv.Key, kv.Value, tpl, fs.spot, false, false))
                        SayOnce("Vittles: no clear place beside the " + fs.beside + " at " + ShopName(kv.Key) + " - no " + NameOf(tpl) + " sold there.");
                }
            }
        }
        // a spot this mod made
        static bool OursSpot(string name)
        {
            // These are the names given by SpotNameOf, plus any name ending in " (shop spot)".
            return name == SkilletSpot || name == BowlSpot || name.StartsWith(FoodSpotPrefix) || name.EndsWith(" (shop spot)");
        }
        static string PathOf(Transform t)
        {
            var parts = new List<string>();
            // Walks up to the root, inserting each name at the front, giving a path such as
            // "Island/Market/Shelf". Marks find their shop by this exact path.
            for (; t != null; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts.ToArray());
        }
        /// <summary>
        /// Strips Unity's "(Clone)" suffix for messages. A null object reads as "item".
        /// </summary>
        static string NameOf(GameObject g) { return g == null ? "item" : g.name.Replace("(Clone)", "").Trim(); }
        static List<Mark> Marks()
        {
            var list = new List<Mark>();
            if (MarkedSpots == null || string.IsNullOrEmpty(MarkedSpots.Value)) return list;
            // Entries are separated by ';' and hold path|key|x,y,z|qx,qy,qz,qw in invariant
            // culture. For example, "A/B|f2|0.5,1,-0.25|0,0,0,1" gives key f2 at (0.5, 1, -0.25)
            // with no rotation. An entry with the wrong field count, an empty key or any number
            // that does not parse is skipped without a message.
            foreach (string line in MarkedSpots.Value.Split(';'))
            {
                string[] f = line.Split('|');
                if (f.Length != 4) continue;
                string[] p = f[2].Split(','), q = f[3].Split(',');
                float x, y, z, qx, qy, qz, qw;
                if (string.IsNullOrEmpty(f[1]) || p.Length != 3 || q.Length != 4) continue;
                if (!float.TryParse(p[0], NumberStyles.Float, Inv, out x) || !float.TryParse(p[1], NumberStyles.Float, Inv, out y) || !float.TryParse(p[2], NumberStyles.Float, Inv, out z)
                    || !float.TryParse(q[0], NumberStyles.Float, Inv, out qx) || !float.TryParse(q[1], NumberStyles.Float, Inv, out qy)
                    || !float.TryParse(q[2], NumberStyles.Float, Inv, out qz) || !float.TryParse(q[3], NumberStyles.Float, Inv, out qw)) continue;
                list.Add(new Mark { path = f[0], key = f[1], pos = new Vector3(x, y, z), rot = new Quaternion(qx, qy, qz, qw) });
            }
            return list;
        }

        static GameObject TemplateOf(int ix)
        {
            if (ix == SkilletIndex) return SkilletTemplate;
            if (ix == WokIndex) return WokTemplate;
            // Bowls are found by their offset from WoodBowlIndex, so WoodBowlIndex + 1 gives
            // BowlTemplates[1]. An offset outside the array gives null.
            int i = ix - WoodBowlIndex;
            return i < 0 || i >= BowlTemplates.Length ? null : BowlTemplates[i];
        }

        // Marking: set one of this mod's pieces (the skillet, a wok, a bowl) or a food down where it
        // should go in a shop and stand by it. The nearest shop stock gives the shop, the piece's place
        // in the shop's frame is kept in the settings, and the piece itself is taken away.
        void MarkFromPlaced()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 from = cam.transform.position;
            ShipItem it = null;
            string key = null;
            // bd is a squared distance: 9 means 3 m. Only items that are sold and not held can
            // win.
            float bd = 9f;
            foreach (ShipItem sh in UnityEngine.Object.FindObjectsOfType<ShipItem>())
            {
                if (sh == null || !sh.sold || sh.held != null) continue; // set down, not in hand
                float d = (sh.transform.position - from).sqrMagnitude;
                if (d >= bd) continue;
                string k = KeyOf(sh);
                // An item with no key is passed over without shrinking the search radius.
                if (k == null) continue;
                bd = d;
                it = sh;
                key = k;
            }
            if (it == null)
            {
                Note("Set a skillet, wok, bowl or food of yours down within 3 m first");
                Logger.LogInfo("Vittles: mark - no skillet, wok, bowl or food of yours set down within 3 m.");
                return;
            }
            ShopItemSpawner spot = null;
            // 64 is 8 m squared, measured from the chosen item rather than from the player. Only
            // the game's own spawners that have a parent count.
            float sbest = 64f;
            foreach (ShopItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.transform.parent == null || OursSpot(sp.name)) continue;
                float d = (sp.transform.position - it.transform.position).sqrMagnitude;
                if (d < sbest) { sbest = d; spot = sp; }
            }
            string itemName = NameOf(it.gameObject);
            if (spot == null)
            {
                Note("No shop within 8 m of it");
                Logger.LogInfo("Vittles: mark - no shop stock within 8 m of the " + itemName + ".");
                return;
            }
            if (TemplateFor(key) == null)
            {
                Note("The " + itemName + " cannot be stocked");
                Logger.LogInfo("Vittles: mark - no pattern to stock the " + itemName + " (" + key + ") from.");
                return;
            }
            var parent = spot.transform.parent;
            string group = GroupOf(key);
            string shopPath = PathOf(parent);
            // The pose is stored in the shop parent's frame so the spot follows the shop.
            // MakeMarked undoes this with TransformPoint and parent.rotation * rot.
            var mark = new Mark
            {
                path = shopPath,
                key = key,
                pos = parent.InverseTransformPoint(it.transform.position),
                rot = Quaternion.Inverse(parent.rotation) * it.transform.rotation
            };
            var keep = new List<string>(); // this shop family's other mark is replaced by this one
            // Marks at other shops, and marks of another family at this shop, are kept. For
            // example, marking a wok here replaces an earlier skillet mark at the same shop.
            foreach (Mark m in Marks()) if (m.path != mark.path || GroupOf(m.key) != group) keep.Add(Write(m));
            keep.Add(Write(mark));
            // The setting is written before the item is destroyed and the new spot is built.
            MarkedSpots.Value = string.Join(";", keep.ToArray());
            // Only the child named for this key's spot is removed, so the shop's other spots stay.
            RemoveSpots(parent, SpotNameOf(key)); // any older spot of this kind at the shop
            it.DestroyItem();
            MakeMarked(parent, mark, spot);
            _marked.Add(new KeyValuePair<Transform, string>(parent, group));
            Note("Shop spot marked for the " + itemName);
            Logger.LogInfo("Vittles: shop spot MARKED for the " + itemName + " (" + key + ") at " + ShopName(parent) + " (" + shopPath
                + "), " + mark.pos.ToString("F3") + " in the shop's frame - kept in the settings.");
        }

        // Take down the spot of this mod nearest to the player, and forget its mark.
        void RemoveMarkNear()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector3 from = cam.transform.position;
            Transform best = null;
            // Searches only this mod's spots within 3 m (squared 9) of the camera, and keeps the
            // nearest.
            float bd = 9f;
            foreach (ShopItemSpawner sp in UnityEngine.Object.FindObjectsOfType<ShopItemSpawner>())
            {
                if (sp == null || sp.transform.parent == null || !OursSpot(sp.name)) continue;
                float d = (sp.transform.position - from).sqrMagnitude;
                if (d >= bd) continue;
                bd = d;
                best = sp.transform;
            }
            if (best == null) { Note("No spot of this mod within 3 m"); Logger.LogInfo("Vittles: remove - no spot of this mod within 3 m."); return; }
            var parent = best.parent;
            string shopPath = PathOf(parent);
            var keep = new List<string>();
            bool hadMark = false;
            foreach (Mark m in Marks())
            {
                // A mark matches when its path is this shop's and its key maps to this spot's
                // name. Every match is dropped, so both a skillet mark and a wok mark at the same
                // shop would go.
                if (m.path == shopPath && SpotNameOf(m.key) == best.name) { hadMark = true; continue; }
                keep.Add(Write(m));
            }
            MarkedSpots.Value = string.Join(";", keep.ToArray());
            foreach (ShipItem it in best.GetComponentsInChildren<ShipItem>(true))
            {
                // Unsold stock on the spot is destroyed. Failures are ignored so the spot itself
                // is still removed.
                try { if (!it.sold) it.DestroyItem(); } catch (Exception) { }
            }
            UnityEngine.Object.Destroy(best.gameObject);
            // A spot with no mark was placed automatically, so the mod places it again the next
            // time the island loads.
            Note(hadMark ? "Marked spot removed" : "Spot removed until the island loads again");
            Logger.LogInfo("Vittles: shop spot '" + best.name + "' at " + ShopName(parent) + " removed"
                + (hadMark ? ", its mark forgotten." : " (it was not marked: the mod finds it again next time the island loads)."));
        }

        void GiveKit()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return;
            // the whole kit is listed first, then set down
            var kit = new List<KitItem>();
            // Adds n entries that share one template and one after-action. Null templates are
            // still added so they can be reported as missing.
            Action<string, int, GameObject, bool, Action<ShipItem>> add = delegate (string name, int n, GameObject t, bool big, Action<ShipItem> after) {
                for (int i = 0; i < n; i++) kit.Add(new KitItem { name = name, t = t, big = big, after = after });
            };
            // A food index below zero means the food was not found and gives a null template.
            Func<string, GameObject> vict = delegate (string n) { int ix = VFoods.FindFood(dir, n, -1); return ix < 0 ? null : dir[ix]; };
            // fills a bottle to its capacity with liquid 8; liquidSet puts the given units of a liquid in
            Action<ShipItem> topUp = delegate (ShipItem it) {
                ShipItemBottle bo = it as ShipItemBottle;
                if (bo != null) { bo.amount = 8f; bo.health = bo.GetCapacity(); bo.UpdateLookText(); }
            };
            // For example, the spice bag gets liquid Dry.Spices with 10 units, and each sack gets
            // its own dry good with 50.
            Func<int, float, Action<ShipItem>> liquidSet = delegate (int liquid, float units) {
                return delegate (ShipItem it) {
                    ShipItemBottle bo = it as ShipItemBottle;
                    if (bo != null) { bo.amount = liquid; bo.health = units; bo.UpdateLookText(); }
                };
            };
            add("skillet", 1, SkilletTemplate, false, null);
            add("wok", 1, WokTemplate, false, null);
            for (int b = 0; b < 3; b++) add(BowlName[b], 1, BowlTemplates[b], false, null);
            add("baking sheet", 1, SheetTemplate, false, null);
            add("preserving jar", 2, Jars.Template, false, null);
            add("slicing knife", 1, Named(dir, "slicing knife A"), false, null);
            add("pork", 3, vict("pork"), false, null);
            add("lamb", 2, vict("lamb"), false, null);
            add("sausage", 2, vict("sausage"), false, null);
            add("tuna", 3, vict("tuna"), false, null);
            add("cheese", 2, vict("cheese"), false, null);
            add("potato", 3, vict("potato"), false, null);
            add("carrot", 2, vict("carrot"), false, null);
            add("cucumber", 2, vict("cucumber"), false, null);
            add("date", 3, vict("date"), false, null);
            add("apple", 2, vict("apple"), false, null);
            add("banana", 1, vict("banana"), false, null);
            add("cabbage", 3, FarmTemplate(0), false, null);
            add("peas", 3, FarmTemplate(1), false, null);
            add("lime", 3, FarmTemplate(2), false, null);
            add("sea biscuit", 3, FarmTemplate(3), false, null);
            add("beef", 1, VFoods.Template(VFoods.Beef), false, null);
            add("egg", 2, VFoods.Template(VFoods.Egg), false, null);
            add("coconut", 2, VFoods.Template(VFoods.Coconut), false, null);
            add("bag of spices", 2, Mill.BagTemplate, false, liquidSet(Dry.Spices, 10f));
            add("bottle of wine", 1, Named(dir, "wine"), false, null);
            add("bottle of cider", 2, Named(dir, "water bottle"), false, topUp);
            add("sack of oatmeal", 1, Mill.SackTemplate, true, liquidSet(Dry.Oatmeal, 50f));
            add("sack of flour", 1, Mill.SackTemplate, true, liquidSet(Dry.Flour, 50f));
            add("sack of rice", 1, Mill.SackTemplate, true, liquidSet(Dry.Rice, 50f));
            add("pot", 1, Item(PrefabsDirectory.instance, SmallPot), true, null);
            add("big pot", 1, Item(PrefabsDirectory.instance, BigPot), true, null);
            add("salt barrel", 1, Named(dir, "salt barrel"), true, null);
            add("cask of salt pork", 1, SaltMeat.PorkCask, true, null);
            add("re-sealable cask", 1, SaltMeat.EmptyCask, true, null);
            add("crate of grain", 1, Named(dir, "crate grain"), true, null);
            // a row in front of the player, on the deck, facing them
            Vector3 at = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            fwd.y = 0f;
            // When the camera looks straight up or down the flattened forward vector is almost
            // zero, so world forward is used instead.
            if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
            fwd.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 line = at + fwd * 0.9f;
            int placed = 0, ns = 0, nb = 0;
            var missing = new List<string>();
            // Small items sit 6 to a row, and this rounds up: 13 small entries give (13 + 5) / 6 =
            // 3 rows. Entries that are later found missing still count here.
            int rows = (kit.FindAll(delegate (KitItem k) { return !k.big; }).Count + 5) / 6;
            foreach (KitItem k in kit)
            {
                if (k.t == null) { if (!missing.Contains(k.name)) missing.Add(k.name); continue; }
                // Small items use 0.28 m columns centred on the view (offsets -2.5 to 2.5). Big
                // items use 0.7 m columns, five across, placed beyond the small rows. For example,
                // the 8th small item (ns = 7) lands 0.42 m to the left and one row (0.28 m)
                // further out. Missing items do not advance ns or nb, so they leave no gaps.
                Vector3 p = k.big
                    ? line + right * ((nb % 5) - 2f) * 0.7f + fwd * (rows * 0.28f + 0.4f + (nb / 5) * 0.75f)
                    : line + right * ((ns % 6) - 2.5f) * 0.28f + fwd * (ns / 6) * 0.28f;
                if (k.big) nb++; else ns++;
                float? deck = null; // the surface it lands on, and not on top of an item already there
                // Casts down 3 m from camera height, ignoring triggers and anything belonging to
                // an item, and takes the highest remaining hit as the deck.
                foreach (RaycastHit h in Physics.RaycastAll(new Vector3(p.x, at.y, p.z), Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore))
                {
                    if (h.collider == null || h.collider.GetComponentInParent<ShipItem>() != null
                        || h.collider.GetComponentInParent<ItemRigidbody>() != null) continue;
                    if (deck == null || h.point.y > deck.Value) deck = h.point.y;
                }
                // With no hit the item is placed 1.6 m below the camera. Big items are lifted 0.4
                // m and small ones 0.12 m so they drop onto the surface.
                p.y = (deck ?? at.y - 1.6f) + (k.big ? 0.4f : 0.12f);
                try
                {
                    // Facing -fwd turns each item toward the player.
                    var copy = UnityEngine.Object.Instantiate(k.t, p, Quaternion.LookRotation(-fwd, Vector3.up));
                    ShipItem sh = copy.GetComponent<ShipItem>();
                    // A template without a ShipItem counts as missing and its copy is destroyed.
                    if (sh == null) { UnityEngine.Object.Destroy(copy); if (!missing.Contains(k.name)) missing.Add(k.name); continue; }
                    var gd = sh.GetComponent<Good>();
                    if (gd != null) { try { gd.RegisterAsMissionless(); } catch (Exception) { } }
                    // Setting sold makes the item the player's. MarkFromPlaced also needs this
                    // flag to pick the item.
                    sh.sold = true;
                    try { if (FloatingOriginManager.instance != null) sh.transform.parent = FloatingOriginManager.instance.transform; } catch (Exception) { }
                    var sp = sh.GetComponent<SaveablePrefab>();
                    // A failure to register for saving is only logged, and the item stays in
                    // place.
                    if (sp != null) { try { sp.RegisterToSave(); } catch (Exception e) { Logger.LogWarning("Vittles (kit): the " + k.name + " is not registered to save - " + e.Message); } }
                    try { sh.UpdateLookText(); } catch (Exception) { }
                    if (k.after != null) { try { k.after(sh); } catch (Exception) { } }
                    placed++;
                }
                catch (Exception e) { Logger.LogWarning("Vittles (kit): the " + k.name + " - " + e); if (!missing.Contains(k.name)) missing.Add(k.name); }
            }
            Note("Builder kit: " + placed.ToString() + " items set down in front of you"
                + (missing.Count > 0 ? " (" + missing.Count.ToString() + " kinds could not be made)" : ""));
            Logger.LogInfo("Vittles: builder kit - " + placed.ToString() + " item(s) set down in front of you, yours"
                + (missing.Count > 0 ? "; not made: " + string.Join(", ", missing.ToArray()) + " (the farm's foods need Sailwind Farming)" : "") + ".");
        }
        static GameObject Named(GameObject[] dir, string name)
        {
            // A name that begins with a digit loses its first space-separated word, so "12 wine"
            // compares as "wine". Matching ignores case and returns the first hit, looking at no
            // more than MAX_ITEMS entries.
            for (int i = 0; i < dir.Length && i < MAX_ITEMS; i++)
            {
                GameObject g = dir[i];
                if (g == null || g.GetComponent<ShipItem>() == null) continue;
                string n = g.name;
                int sp = n.IndexOf(' ');
                if (sp > 0 && n.Substring(0, sp).Trim().Length > 0 && char.IsDigit(n[0])) n = n.Substring(sp + 1);
                if (string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase)) return g;
            }
            return null;
        }
        static string Write(Mark m)
        {
            // The "R" format with invariant culture writes floats that Marks parses back to the
            // same values.
            return m.path + "|" + m.key + "|"
                + m.pos.x.ToString("R", Inv) + "," + m.pos.y.ToString("R", Inv) + "," + m.pos.z.ToString("R", Inv) + "|"
                + m.rot.x.ToString("R", Inv) + "," + m.rot.y.ToString("R", Inv) + "," + m.rot.z.ToString("R", Inv) + "," + m.rot.w.ToString("R", Inv);
        }
        // Destroy any earlier marked spot with this name so there is only one.
        static void RemoveSpots(Transform parent, string spotName)
        {
            // Matching children are collected first and destroyed afterwards, and unsold stock on
            // each goes through DestroyItem.
            var old = new List<Transform>();
            foreach (Transform c in parent) if (c.name == spotName) old.Add(c);
            foreach (Transform c in old)
            {
                foreach (ShipItem it in c.GetComponentsInChildren<ShipItem>(true)) { try { if (!it.sold) it.DestroyItem(); } catch (Exception) { } }
                UnityEngine.Object.Destroy(c.gameObject);
            }
        }
        // Build the marked spot with the pattern prefab for the key, scaled like the shop slot
        // (spawner) it is copied from.
        void MakeMarked(Transform parent, Mark m, ShopItemSpawner like)
        {
            GameObject tpl = TemplateFor(m.key);
            if (tpl == null) return;
            GameObject go = new GameObject(SpotNameOf(m.key)); // named for its kind
            go.transform.SetParent(parent, false);
            // The slot's scale is copied before the position and rotation are set from the mark.
            if (like != null) go.transform.localScale = like.transform.localScale;
            // The spot is raised 3 mm above the stored point.
            go.transform.position = parent.TransformPoint(m.pos) + Vector3.up * 0.003f;
            go.transform.rotation = parent.rotation * m.rot;
            go.AddComponent<MeshFilter>();
            // The renderer is added but switched off, so the spot itself is never drawn.
            var mr = go.AddComponent<MeshRenderer>();
            mr.enabled = false;
            var sp = go.AddComponent<ShopItemSpawner>();
            sp.itemPrefab = tpl;
            sp.priceMult = 1f;
            // Night availability comes from the copied slot, and is false when there is no slot.
            sp.availableAtNight = like != null && like.availableAtNight;
        }
    }
}
