/*
 * Builds this plugin's new items by copying game items (the pot, the mugs) into one switched-off
 * holder, then keeps those copies and the new foods in the game's PrefabsDirectory at fixed save
 * numbers. AfterPopulate builds every template once, guarded by _built. On each call it places the
 * templates with Put, and if anything new went in it reruns PopulateShipItems once, with
 * _repopulating blocking re-entry. Later, KeepNumbersNow and KeepInDirectory refill slots that
 * have gone empty, and BeforeItemsLoad does this before a save's items are read. _heldWarned is
 * shared by Put and KeepInDirectory so a slot held by someone else is reported once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    public partial class VittlesPlugin : BaseUnityPlugin
    {
        // ------------------------------------------------------------------

        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            // Returns at once while this plugin's own rerun of PopulateShipItems is under way, so
            // that rerun cannot re-enter this method and place or rebuild twice.
            if (_repopulating || __instance == null || __instance.directory == null) return;
            // Any failure not caught by an inner handler is logged here instead of escaping into
            // the game's code.
            try
            {
                if (!_built)
                {
                    // _built is set before anything is built, so a throw during building is not
                    // retried on later calls; a template that failed stays null and Put reports it
                    // as missing.
                    _built = true;
                    // The materials come first because BuildPan, BuildBowl and BuildSheet assign
                    // them to the copied renderers.
                    MakeMaterials();
                    // Each build has its own try, so one failing leaves the rest intact; the pan
                    // and bowl handlers also null their template so Put sees it as absent.
                    try { Bread.Shrink(__instance); } catch (Exception e) { Log.LogError("Vittles: making the bread smaller failed - " + e); }
                    try { SkilletTemplate = BuildPan(__instance, wok: false); } catch (Exception e) { Log.LogError("Vittles: building the skillet failed - " + e); SkilletTemplate = null; }
                    try { WokTemplate = BuildPan(__instance, wok: true); } catch (Exception e) { Log.LogError("Vittles: building the wok failed - " + e); WokTemplate = null; }
                    // k runs over the three bowl kinds 0, 1 and 2 that BuildBowl knows.
                    for (int k = 0; k < 3; k++)
                        try { BowlTemplates[k] = BuildBowl(__instance, k); } catch (Exception e) { Log.LogError("Vittles: building the " + BowlName[k] + " failed - " + e); BowlTemplates[k] = null; }
                    try { SheetTemplate = BuildSheet(__instance); } catch (Exception e) { Log.LogError("Vittles: building the baking sheet failed - " + e); }
                    try { Mill.SackTemplate = BuildSack(__instance, bag: false); } catch (Exception e) { Log.LogError("Vittles: building the sack failed - " + e); }
                    try { Mill.BagTemplate = BuildSack(__instance, bag: true); } catch (Exception e) { Log.LogError("Vittles: building the spice bag failed - " + e); }
                    try { Jars.Template = Jars.Build(__instance, Holder()); } catch (Exception e) { Log.LogError("Vittles: building the jar failed - " + e); }
                    try { SaltMeat.Build(__instance, Holder()); } catch (Exception e) { Log.LogError("Vittles: building the casks failed - " + e); }
                    try { Hens.Template = Hens.Build(__instance, Holder()); } catch (Exception e) { Log.LogError("Vittles: building the coop failed - " + e); }
                    // The item list is written only on the first build, and only when the LogItems
                    // option exists and is on.
                    if (LogItems != null && LogItems.Value)
                        try { WriteItems(__instance); } catch (Exception e) { Log.LogWarning("Vittles (items list): " + e.Message); }
                }

                // changed is combined with |= so every Put still runs, with no short-circuit; for
                // example, skillet already in place (false) and a bowl newly placed (true) gives
                // true and one rebuild.
                bool changed = Put(__instance, SkilletIndex, SkilletTemplate, "skillet");
                for (int k = 0; k < 3; k++) changed |= Put(__instance, BowlIndex[k], BowlTemplates[k], BowlName[k]);
                changed |= Put(__instance, WokIndex, WokTemplate, "wok");
                foreach (System.Collections.Generic.KeyValuePair<int, GameObject> mo in MoreItems())
                    changed |= Put(__instance, mo.Key, mo.Value, mo.Value != null ? mo.Value.name : "item " + mo.Key);
                try { changed |= VFoods.PutFoods(__instance); }
                catch (Exception e) { Log.LogError("Vittles: putting its foods in the game's item list failed - " + e); }
                try { changed |= SailwindProvisions.Provisions.PutFoods(__instance); }
                catch (Exception e) { Log.LogError("Vittles: putting the new foods in the game's item list failed - " + e); }
                if (changed)  // one rebuild for any number of new things
                {
                    // Set so a nested AfterPopulate caused by the rerun returns at the first
                    // check; the finally clears it even when the invoked method throws.
                    _repopulating = true;
                    try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(__instance, null); }
                    finally { _repopulating = false; }
                    Log.LogInfo("Vittles: the skillet, the bowls and the wok are in the game's prefab list at " + SkilletIndex + "-" + WokIndex +
                        "; the baking sheet, sack, spice bag, jar, casks and coop at " + SheetIndex + "-" + CoopIndex + "; the foods at " + VFoods.NumberBase + "-" + SailwindProvisions.Provisions.FoodLast + ".");
                }
                // Runs on every call without a try of its own, so a throw here skips the slice
                // looks and the carrot step and lands in the outer handler.
                Slices.Build(__instance);
                try { SliceLooks.Fix(__instance); }
                catch (Exception e) { Log.LogWarning("Vittles: mending the slices' looks - " + e.Message); }
                // the carrot lies on its side in a crate's slot
                try
                {
                    // A negative result from FindFood is taken as no carrot; the game's own carrot
                    // prefab is then changed on every call.
                    int carrot = VFoods.FindFood(__instance.directory, "carrot", -1);
                    ShipItem ci = carrot >= 0 ? __instance.directory[carrot].GetComponent<ShipItem>() : null;
                    if (ci != null)
                    {
                        // Both rotation fields are set to 90; any failure in this step is silently
                        // ignored.
                        ci.inventoryRotationX = 90f;
                        ci.inventoryRotation = 90f;
                        Log.LogInfo("Vittles: the carrot (item " + carrot + ") lies on its side in a crate's slot.");
                    }
                }
                catch (Exception) { }
            }
            catch (Exception e) { Log.LogError("Vittles: " + e); }
        }

        // The new things besides the pans and bowls, with their save numbers.
        private static List<KeyValuePair<int, GameObject>> MoreItems()
        {
            // A new list on every call, read at call time, so a template that failed to build
            // appears as null: Put logs it and KeepInDirectory skips it.
            return new List<KeyValuePair<int, GameObject>>
            {
                new KeyValuePair<int, GameObject>(SheetIndex, SheetTemplate),
                new KeyValuePair<int, GameObject>(SackIndex, Mill.SackTemplate),
                new KeyValuePair<int, GameObject>(BagIndex, Mill.BagTemplate),
                new KeyValuePair<int, GameObject>(JarIndex, Jars.Template),
                new KeyValuePair<int, GameObject>(PorkCaskIndex, SaltMeat.PorkCask),
                new KeyValuePair<int, GameObject>(BeefCaskIndex, SaltMeat.BeefCask),
                new KeyValuePair<int, GameObject>(EmptyCaskIndex, SaltMeat.EmptyCask),
                new KeyValuePair<int, GameObject>(CoopIndex, Hens.Template)
            };
        }

        // Writes every game item to the log: its index, its object's name, its kind and what it is worth.
        private static void WriteItems(PrefabsDirectory dir)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder("Vittles: THE GAME'S ITEMS (F1 'Write the game's items to the log')\n");
            // Bounded by both the array's length and MAX_ITEMS; empty slots are skipped. Each line
            // reads "index: name [kind, worth value]", with a crate's contents and count, a
            // bottle's capacity and the cargo and big marks added to the kind.
            for (int i = 0; i < dir.directory.Length && i < MAX_ITEMS; i++)
            {
                GameObject go = dir.directory[i];
                if (go == null) continue;
                ShipItem si = go.GetComponent<ShipItem>();
                string kind = si != null ? si.GetType().Name : "-";
                ShipItemCrate crate = go.GetComponent<ShipItemCrate>();
                if (crate != null)
                {
                    GameObject inner = crate.GetContainedPrefab();
                    kind += " of " + (inner != null ? inner.name : "nothing") + " x" + crate.amount;
                }
                ShipItemBottle bottle = go.GetComponent<ShipItemBottle>();
                if (bottle != null) kind += " cap " + bottle.GetCapacity();
                if (go.GetComponent<Good>() != null) kind += " (cargo)";
                if (si != null && si.big) kind += " big";
                sb.Append(i).Append(": ").Append(go.name).Append(" [").Append(kind).Append(si != null ? ", worth " + si.value : "").Append("]\n");
            }
            Log.LogInfo(sb.ToString());
        }

        // Put one new item into the game's prefab list at its save number; refuse (and say so) if another
        // mod got that number first.
        private static bool Put(PrefabsDirectory dir, int index, GameObject template, string what)
        {
            // A missing template counts as no change, so it never triggers a rebuild.
            if (template == null)
            {
                Log.LogError("Vittles: no " + what + " to put at save number " + index + " - a save holding one will not load.");
                return false;
            }
            // Array.Resize puts a new, longer array into the field with the old entries copied
            // over; for example, a length of 600 and index 650 give a length of 651, with the new
            // slots null.
            if (dir.directory.Length <= index) Array.Resize(ref dir.directory, index + 1);
            GameObject held = dir.directory[index];
            // Already ours: returning false keeps repeated calls from causing another rebuild.
            if (held == template) return false;
            if (held != null)
            {
                Log.LogError("Vittles: save number " + index + " is already held by '" + held.name +
                    "' (another mod) - NOT taking it. The " + what + " will not be in the game. Tell Jordan.");
                // Recording the index here stops KeepInDirectory from warning again about the same
                // slot.
                _heldWarned.Add(index);
                return false;
            }
            // Only a newly filled slot returns true.
            dir.directory[index] = template;
            return true;
        }

        // Puts a template back at its save number when that slot has gone empty; a slot held by another
        // mod is only warned about, once.
        private static void KeepInDirectory(int index, GameObject template)
        {
            try
            {
                // Works on the static PrefabsDirectory.instance, so it can run when no directory
                // is passed in, for example before a load.
                PrefabsDirectory dir = PrefabsDirectory.instance;
                if (dir == null || dir.directory == null || template == null) return;
                if (dir.directory.Length <= index) Array.Resize(ref dir.directory, index + 1);
                // Already holding our template: nothing to do and nothing logged.
                if (dir.directory[index] == template) return;
                if (dir.directory[index] != null)
                {
                    // The warning is written only when Add reports the index as new, so one held
                    // slot gives one message across Put and every later call.
                    if (_heldWarned.Add(index))
                        Log.LogError("Vittles: save number " + index + " is held by '" + dir.directory[index].name +
                                     "' (another mod) - NOT taking it; the " + template.name +
                                     " cannot be saved or loaded while that mod holds it. Tell Jordan.");
                    return;
                }
                dir.directory[index] = template;
                // shipItems is patched in place when it is long enough, without a full rebuild;
                // when it is shorter, only the directory slot is refilled.
                if (dir.shipItems != null && dir.shipItems.Length > index)
                    dir.shipItems[index] = template.GetComponent<ShipItem>();
                Log.LogWarning("Vittles: save number " + index +
                               " had gone empty in the game's prefab list (another mod replaced the list) - put back.");
            }
            catch (Exception e) { Log.LogWarning("Vittles (keep): " + e.Message); }
        }
        // Warns about a Sailwind Farming older than 0.12.2, and leaves a note for the player.
        private void OlderFarmCheck()
        {
            try
            {
                PluginInfo p;
                // The plugin is looked up by its GUID in the loaded plugins; when it is absent or
                // has no metadata there is nothing to check.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.alsatra.sailwind.farming", out p) ||
                    p == null || p.Metadata == null) return;
                // System.Version compares component by component: 0.12.1 is lower and gets the
                // warning, while 0.12.2 or anything higher returns here.
                if (p.Metadata.Version >= new System.Version(0, 12, 2)) return;
                Logger.LogError("Vittles " + Version + " is running beside Sailwind Farming " + p.Metadata.Version +
                    ", which does not know the foods' own save numbers - update Sailwind Farming to 0.12.2 or newer " +
                    "(the two are made to be updated together).");
                // The note is left on Provisions for the player to see later, in addition to the
                // log line.
                SailwindProvisions.Provisions.PendingNote = "Update Sailwind Farming to 0.12.2 or newer: this Vittles needs it.";
            }
            catch (Exception) { }
        }
        // Refills every save number of this mod that has gone empty; shared=true also has the provisions
        // refill their foods.
        internal static void KeepNumbersNow(bool shared)
        {
            // Same order and same templates as the placement in AfterPopulate; null templates are
            // skipped inside KeepInDirectory.
            KeepInDirectory(SkilletIndex, SkilletTemplate);
            for (int k = 0; k < 3; k++) KeepInDirectory(BowlIndex[k], BowlTemplates[k]);
            KeepInDirectory(WokIndex, WokTemplate);
            foreach (System.Collections.Generic.KeyValuePair<int, GameObject> mo in MoreItems())
                KeepInDirectory(mo.Key, mo.Value);
            VFoods.KeepNumbers();
            // Only with shared=true are the provisions' foods refilled as well; this mod's own
            // foods are always refilled.
            if (shared) SailwindProvisions.Provisions.KeepFoodsNow();
        }

        // Called just before a save's items are read back in: the directory is made right first, then
        // the crate loading is woken.
        internal static void BeforeItemsLoad()
        {
            // The numbers are repaired before the crate loading is woken, so saved items find
            // their prefabs; the catch lets Wake run even if repair fails, and checks that Log
            // exists first.
            try { KeepNumbersNow(true); }
            catch (Exception e) { if (Log != null) Log.LogWarning("Vittles (numbers before a load): " + e.Message); }
            CrateLoad.Wake();
        }

        // Runs the game's PopulateShipItems again without this plugin reacting to it.
        internal static void RebuildItems(PrefabsDirectory dir)
        {
            // Refuses to start a second rerun while one is in progress.
            if (dir == null || _repopulating) return;
            _repopulating = true;
            // PopulateShipItems is found by name through AccessTools and invoked by reflection on
            // the given directory.
            try { AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems").Invoke(dir, null); }
            finally { _repopulating = false; }
        }

        internal static Transform Holder()
        {
            // Created once and reused by every builder.
            if (_holder != null) return _holder;
            GameObject h = new GameObject("Vittles templates (switched off)");
            // DontDestroyOnLoad keeps the holder across scene loads; because it is inactive,
            // copies under it stay inactive in the hierarchy even after their own SetActive(true),
            // so their behaviours do not run.
            UnityEngine.Object.DontDestroyOnLoad(h);
            h.SetActive(false);
            _holder = h.transform;
            return _holder;
        }

        internal static GameObject Item(PrefabsDirectory dir, int index)
        {
            // Out-of-range indices give null instead of throwing, which lets the builders fall
            // back to other donors.
            if (index < 0 || index >= dir.directory.Length) return null;
            return dir.directory[index];
        }

        // ------------------------------------------------------------------

        // Takes other mods' behaviours off a copied item; the game's, Unity's and our own stay.
        // Returns their type names, or "none".
        internal static string StripForeign(GameObject go)
        {
            List<string> names = new List<string>();
            Assembly game = typeof(ShipItem).Assembly, ours = typeof(VittlesPlugin).Assembly;
            // The true argument includes inactive children, which matters because the copies sit
            // under the inactive holder.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb == null) continue;
                Assembly a = mb.GetType().Assembly;
                if (a == game || a == ours) continue;
                string name = a.GetName().Name;
                // Assemblies whose names start with these prefixes are also kept as the game's or
                // Unity's.
                if (name.StartsWith("Assembly-CSharp") || name.StartsWith("UnityEngine") || name.StartsWith("Unity.")) continue;
                names.Add(mb.GetType().Name);
                // DestroyImmediate removes the component now rather than at the frame's end, so
                // the copy is free of it before it is used as a template.
                UnityEngine.Object.DestroyImmediate(mb);
            }
            return names.Count > 0 ? string.Join(", ", names) : "none";
        }

        // Removes every collider that is not on the object itself, and any child left empty by that.
        // Returns the number of colliders removed.
        internal static int StripChildColliders(GameObject go)
        {
            // Colliders are gathered first and destroyed afterwards; those on the object itself
            // are kept.
            List<Collider> gone = new List<Collider>();
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                if (c != null && c.gameObject != go) gone.Add(c);
            List<GameObject> emptied = new List<GameObject>();
            foreach (Collider c in gone)
            {
                GameObject o = c.gameObject;
                UnityEngine.Object.DestroyImmediate(c);
                // One component left means only the Transform remains; for example, a child with
                // just a Transform and a MeshCollider is removed, while a child that also has a
                // MeshRenderer stays.
                if (o.transform.childCount == 0 && o.GetComponents<Component>().Length == 1 && !emptied.Contains(o))
                    emptied.Add(o);
            }
            foreach (GameObject o in emptied) UnityEngine.Object.DestroyImmediate(o);
            // The count is of colliders removed, not of the emptied children.
            return gone.Count;
        }

        // One solid BoxCollider fitted to the mesh's bounds; every other solid collider on the object goes.
        // Returns the colliders left.
        internal static string OneBox(GameObject go, Mesh m)
        {
            BoxCollider keep = null;
            // The first non-trigger BoxCollider is reused; a new one is added only when there is
            // none.
            foreach (BoxCollider b in go.GetComponents<BoxCollider>())
                if (!b.isTrigger) { keep = b; break; }
            if (keep == null) keep = go.AddComponent<BoxCollider>();
            // The mesh's bounds are in its local space, matching the collider's local center and
            // size.
            keep.center = m.bounds.center;
            keep.size = m.bounds.size;
            // Trigger colliders are left in place.
            foreach (Collider g in go.GetComponents<Collider>())
                if (g != null && g != keep && !g.isTrigger) UnityEngine.Object.DestroyImmediate(g);
            List<string> names = new List<string>();
            // The result lists what remains, with triggers marked.
            foreach (Collider g in go.GetComponents<Collider>())
                if (g != null) names.Add(g.GetType().Name + (g.isTrigger ? " (trigger)" : ""));
            return string.Join(", ", names.ToArray());
        }

        private static int WokValue()
        {
            // A positive WokPrice overrides; otherwise the pot's value, captured by BuildPan just
            // before this is called.
            if (WokPrice.Value > 0) return WokPrice.Value;
            return _potValue;
        }

        private static GameObject BuildPan(PrefabsDirectory dir, bool wok)
        {
            string what = wok ? "wok" : "skillet";
            // The small pot is tried first, then the big one; a donor counts only when it carries
            // ShipItemSoup.
            GameObject donor = Item(dir, SmallPot);
            if (donor == null || donor.GetComponent<ShipItemSoup>() == null) donor = Item(dir, BigPot);
            if (donor == null || donor.GetComponent<ShipItemSoup>() == null)
            {
                Log.LogError("Vittles: the game's pot (156) was not found.");
                return null;
            }
            // The copy is made under the switched-off holder with its local transform kept
            // (false).
            GameObject go = UnityEngine.Object.Instantiate(donor, Holder(), false);
            go.name = wok ? "carbon-steel wok" : "cast-iron skillet";
            go.SetActive(true);           // the copy sits in the switched-off holder
            // The stripped names are logged only for the pans.
            string taken = StripForeign(go);
            if (taken != "none") Log.LogInfo("Vittles: other mods' behaviours taken off the " + what + ": " + taken + ".");

            ShipItemSoup soup = go.GetComponent<ShipItemSoup>();   // same MonoBehaviour as the pot itself
            soup.name = what;
            // _potValue is set just before WokValue reads it on the next line; the skillet takes
            // SkilletPrice and does not need it.
            if (wok && donor.GetComponent<ShipItem>() != null) _potValue = donor.GetComponent<ShipItem>().value;
            soup.value = wok ? WokValue() : SkilletPrice.Value;
            // Every contents field is zeroed so the new pan starts empty.
            soup.currentWater = 0f; soup.currentEnergy = 0f; soup.currentUncookedEnergy = 0f;
            soup.currentSpoiled = 0f; soup.currentVitamins = 0f; soup.currentProtein = 0f; soup.currentSalted = 0f;

            // When MeshOf gives nothing, the pot's own model and colliders stay and box keeps its
            // default text.
            Mesh m = MeshOf(wok ? "wok_steel" : "skillet_iron");
            string box = "the pot's own";
            if (m != null)
            {
                go.GetComponent<MeshFilter>().sharedMesh = m;
                // The wok gets two materials, carbon steel and wood, and the skillet gets one.
                go.GetComponent<MeshRenderer>().sharedMaterials = wok
                    ? new Material[] { CarbonSteel, Wood }
                    : new Material[] { Seasoned };
                go.GetComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
                box = OneBox(go, m);
                // the shadow body: a child that only casts shadows
                try
                {
                    // The shadow child renders ShadowsOnly and receives none, so it changes only
                    // the shadow and not the visible mesh.
                    GameObject sh = new GameObject(what + " shadow");
                    sh.transform.SetParent(go.transform, false);
                    sh.AddComponent<MeshFilter>().sharedMesh = SkilletItem.ShadowBody(wok);
                    MeshRenderer smr = sh.AddComponent<MeshRenderer>();
                    smr.sharedMaterial = wok ? CarbonSteel : Seasoned;
                    smr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                    smr.receiveShadows = false;
                }
                catch (Exception e) { Log.LogWarning("Vittles: the " + what + "'s shadow body - " + e.Message); }
            }

            GameObject grill = new GameObject(what + " grill");
            grill.transform.SetParent(go.transform, false);
            // Worked height: skillet -0.0689 + 0.018 = -0.0509, wok -0.0740 + 0.018 = -0.0560, in
            // the pan's local space.
            grill.transform.localPosition = new Vector3(0f, (wok ? -0.0740f : -0.0689f) + 0.018f, 0f);
            // The cook trigger starts with no stove and not smoking.
            StoveCookTrigger tr = grill.AddComponent<StoveCookTrigger>();
            tr.stove = null;
            tr.smoking = false;

            SkilletItem sc = go.AddComponent<SkilletItem>();
            sc.grillSeat = tr;
            sc.wok = wok;
            // The prefab index is set to the same save number that Put and KeepInDirectory use for
            // this template.
            go.GetComponent<SaveablePrefab>().prefabIndex = wok ? WokIndex : SkilletIndex;
            Log.LogInfo("Vittles: the " + what + " is built from '" + donor.name + "' (" +
                (m != null ? "our model" : "THE POT'S OWN MODEL - no bundle") + "), price " + soup.value +
                "; colliders: " + box + ".");
            return go;
        }

        // 0/1/2 = soup bowl (wood), metal soup bowl, dinner plate - one prefab each.
        private static GameObject BuildBowl(PrefabsDirectory dir, int i)
        {
            // Each kind first tries its own donor mug, which must carry both ShipItemBottle and
            // Mug.
            GameObject donor = Item(dir, BowlDonor[i]);           // this kind's own mug
            if (donor == null || donor.GetComponent<ShipItemBottle>() == null || donor.GetComponent<Mug>() == null)
            {
                donor = null;
                // Fallback order is wood, metal, clay, gold; the first valid mug is used.
                foreach (int c in new int[] { MugWood, MugMetal, MugClay, MugGold })
                {
                    GameObject cand = Item(dir, c);
                    if (cand != null && cand.GetComponent<ShipItemBottle>() != null && cand.GetComponent<Mug>() != null)
                    { donor = cand; break; }
                }
            }
            if (donor == null)
            {
                Log.LogError("Vittles: no game mug was found to make the " + BowlName[i] + " from.");
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(donor, Holder(), false);
            go.name = BowlName[i];
            go.SetActive(true);
            StripForeign(go);
            ShipItemBottle b = go.GetComponent<ShipItemBottle>();
            b.name = "bowl";
            b.value = BowlPrice.Value;     // the bowl's own price
            // Amount and health are both zeroed so the new bowl starts empty.
            b.amount = 0f;                 // empty
            b.health = 0f;

            // Model & colliders - one new piece per kind; the mug's own mesh stays when the piece is
            // missing. The piece is lifted to the bottom of the donor mug's mesh.
            MeshFilter mf = go.GetComponent<MeshFilter>();
            // baseY is read from the donor's mesh before it is replaced, or 0 when there is none.
            float baseY = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds.min.y : 0f;
            Mesh m = mf != null ? Lifted(MeshOf(BowlPiece[i]), baseY, BowlPiece[i]) : null;
            string box = "the mug's own";
            if (m != null)
            {
                mf.sharedMesh = m;
                // Kind 0 gets wood, kind 1 metal, and kind 2 two materials, porcelain and biscuit.
                go.GetComponent<MeshRenderer>().sharedMaterials =
                    i == 0 ? new Material[] { Wood } :
                    i == 1 ? new Material[] { Metal } :
                             new Material[] { Porcelain, Biscuit };
                box = OneBox(go, m);
                Mug mug = go.GetComponent<Mug>();
                // The mug's liquid mesh is switched off only when our model replaces the mug's
                // own.
                if (mug != null && mug.liquidMesh != null) mug.liquidMesh.enabled = false;
            }

            BowlItem sb = go.AddComponent<BowlItem>();
            sb.kind = i;
            // baseY and ourModel are kept on BowlItem only when our model is used; otherwise baseY
            // is 0 and ourModel is false.
            sb.baseY = m != null ? baseY : 0f;
            sb.ourModel = m != null;
            go.GetComponent<SaveablePrefab>().prefabIndex = BowlIndex[i];
            Log.LogInfo("Vittles: the " + BowlName[i] + " is built from '" + donor.name + "' (" +
                (m != null ? "our model, bottom lined up at " + baseY.ToString("F3") : "THE MUG'S OWN MODEL - no bundle") +
                "), price " + b.value + "; colliders: " + box + ".");
            return go;
        }

        // ------------------------------------------------------------------

        // The baking sheet: built from the game's pot like the skillet, with its grill on the sheet.
        private static GameObject BuildSheet(PrefabsDirectory dir)
        {
            // Unlike BuildPan, only the small pot is tried, with no fallback to the big one.
            GameObject donor = Item(dir, SmallPot);
            if (donor == null || donor.GetComponent<ShipItemSoup>() == null)
            { Log.LogError("Vittles: the game's pot (156) was not found - no baking sheet."); return null; }
            GameObject go = UnityEngine.Object.Instantiate(donor, Holder(), false);
            go.name = "baking sheet";
            go.SetActive(true);
            StripForeign(go);
            ShipItemSoup soup = go.GetComponent<ShipItemSoup>();
            soup.name = "baking sheet";
            soup.value = SkilletPrice.Value;
            soup.currentWater = 0f; soup.currentEnergy = 0f; soup.currentUncookedEnergy = 0f;
            soup.currentSpoiled = 0f; soup.currentVitamins = 0f; soup.currentProtein = 0f; soup.currentSalted = 0f;
            // The mesh is lifted to the same -0.076 that the grill below is based on.
            Mesh m = Lifted(MeshOf("baking_sheet"), -0.076f, "baking_sheet");
            string box = "the pot's own";
            if (m != null)
            {
                go.GetComponent<MeshFilter>().sharedMesh = m;
                go.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { Seasoned };
                box = OneBox(go, m);
            }
            GameObject grill = new GameObject("baking sheet grill");
            grill.transform.SetParent(go.transform, false);
            // Worked height: -0.076 + 0.02 = -0.056, in the sheet's local space.
            grill.transform.localPosition = new Vector3(0f, -0.076f + 0.02f, 0f);   // on the sheet
            StoveCookTrigger tr = grill.AddComponent<StoveCookTrigger>();
            tr.stove = null; tr.smoking = false;
            // The sheet is a SkilletItem with its sheet flag set, with BakingSheetItem added
            // beside it.
            SkilletItem pc = go.AddComponent<SkilletItem>();
            pc.grillSeat = tr;
            pc.sheet = true;
            go.AddComponent<BakingSheetItem>();
            // The prefab index matches the SheetIndex slot the sheet is placed at through
            // MoreItems.
            go.GetComponent<SaveablePrefab>().prefabIndex = SheetIndex;
            Log.LogInfo("Vittles: the baking sheet is built from '" + donor.name + "' (" +
                (m != null ? "our model" : "THE POT'S OWN MODEL - no bundle") + "), price " + soup.value +
                "; colliders: " + box + ".");
            return go;
        }
    }
}
