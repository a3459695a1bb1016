/*
 * Adds salt meat to the game through Harmony prefixes and postfixes. It builds pork, beef and
 * empty casks by cloning a pork crate, and a hammer can nail an emptied crate of one raw food shut
 * so that it spoils twenty times slower. Each salted meat piece gets a clock that moves it through
 * cured, packed, taken out and soaking, and spoils it when a limit passes; soaking in an unheated
 * pot makes the meat fresh again and turns the water to brine. Arm installs the patches and Build
 * makes the cask prefabs, while Tick is driven from outside and turns real seconds into clock
 * hours through the sun's timescale. All state lives in static tables keyed by SaveablePrefab
 * instance id: clocks per food piece, state per cask, records per nailed crate, and brine marks
 * per pot. BeforeSave writes these tables into GameState.modData as invariant-culture text, and
 * AfterLoad reads them back and reapplies the sealed crates.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    internal static class SaltMeat
    {
        /// <summary>
        /// Prefab clones made by Build. PorkCask's finished value sets the beef cask's price, so
        /// the pork cask is built first.
        /// </summary>
        internal static GameObject PorkCask, BeefCask, EmptyCask;

        /// <summary>
        /// Run compares OutHours and CuredHours against Clock.hours, which Tick advances by
        /// timescale-scaled seconds; 10 × 24 gives 240. SoakHoursFor picks the soak length for each
        /// piece, and AfterWithdraw compares KeepsDays against the fractional days since the oldest
        /// packed piece.
        /// </summary>
        private const float OutHours = 10f * 24f;      // out of the cask, salt meat keeps ten days
        private const float SoakHours = 24f;           // soaking off the fire for a day and it is fresh again
        private const float BeefSoakHours = 48f;       // beef soaks two days
        private const float CuredHours = 10f * 24f;    // cured meat must be packed within ten days, or it goes off
        private const float KeepsDays = 540f;          // a packed cask keeps eighteen months
        /// <summary>
        /// Cask prices the pork cask as piece value × 24 × 1.25, rounded, plus 20. For example, a
        /// piece worth 10 gives 300 + 20 = 320.
        /// </summary>
        private const float PorkCaskMult = 1.25f;
        /// <summary>
        /// The beef cask is priced at this share of the finished pork cask value, rounded: a 320
        /// pork cask makes the beef cask 288.
        /// </summary>
        private const float BeefCaskOfPork = 0.9f;
        /// <summary>
        /// Cask uses CaskPieces as crate.amount for the two full casks. CaskAcross × CaskHigh (4 ×
        /// 6) gives the grid that AfterDimensions shows in the crate window.
        /// </summary>
        internal const int CaskPieces = 24;
        internal const int CaskAcross = 4;
        internal const int CaskHigh = 6;
        private const string CaskKey = "Vittles.casks";       // closed=1,openDays per cask id - a cask ages itself
        /// <summary>
        /// TickCasks adds days to openDays only while a cask is open with pieces inside. Past 30
        /// days, pieces taken out spoil and the look text reads gone off.
        /// </summary>
        private const float OpenKeepsDays = 30f;       // an open cask keeps, but not all year
        private const string SealKey = "Vittles.sealed";
        /// <summary>
        /// UnsealPieces divides the normal spoil rate by this. For example, 10 sealed days with a
        /// spoilDuration of 240 hours adds 10 × 24 / 240 / 20 = 0.05 to spoiled.
        /// </summary>
        private const float SealedSlowCrate = 20f;     // a crate nailed shut spoils twenty times slower
        /// <summary>
        /// BeforeSave writes, and AfterLoad reads, the clock table under Key and the brine marks
        /// under BrineKey.
        /// </summary>
        private const string Key = "Vittles.meat";
        private const string BrineKey = "Vittles.brine";
        /// <summary>
        /// Name given to the soak triggers that SoakPlaces creates under a pot. Run, Soaking and
        /// BeforePickUp find them by this name, which keeps a soak apart from the pot's ordinary
        /// cooking.
        /// </summary>
        private const string SoakName = "salt meat soaking place";

        /// <summary>
        /// BeforeSaltFood records the salt item's transform and local position before the game's
        /// SaltFood runs, and PutSaltBack restores them at the next render. _saltHooked keeps that
        /// render callback from being added twice.
        /// </summary>
        private static Transform _saltT;
        private static Vector3 _saltAt;
        private static bool _saltHooked;
        /// <summary>
        /// Seconds that PotAlt has counted while the use key is held on a brine pot.
        /// </summary>
        private static float _alt;

        /// <summary>
        /// Missing game methods are logged and skipped, so each feature drops out on its own. The
        /// methods looked up here by hand need either an overload picked by parameter types or a
        /// priority other than the High that P uses.
        /// </summary>
        internal static void Arm(Harmony h)
        {
            P(h, typeof(ShipItemSalt), "SaltFood", "BeforeSaltFood", null);
            P(h, typeof(CrateInventory), "InsertItem", null, "AfterInsert");
            P(h, typeof(CrateInventory), "WithdrawItem", null, "AfterWithdraw");
            P(h, typeof(ShipItemCrate), "UnsealCrate", null, "AfterUnseal");
            P(h, typeof(ShipItemCrate), "UpdateLookText", null, "AfterLookText");
            MethodBase itemClick = AccessTools.Method(typeof(ShipItem), "OnItemClick");
            if (itemClick != null)
            {
                // Priority.First makes this prefix run before other prefixes on OnItemClick, so a
                // hammer on a crate is decided here first.
                Hook(h, itemClick, new HarmonyMethod(typeof(SaltMeat), "BeforeItemClick") { priority = Priority.First }, null);
            }
            // The GoPointer parameter picks this overload. Without this prefix, a cask closed with
            // the hammer has no path to the seal window in BeforeOpen.
            MethodBase crateAlt = AccessTools.Method(typeof(ShipItemCrate), "OnAltActivate", new Type[] { typeof(GoPointer) });
            if (crateAlt != null)
            {
                Hook(h, crateAlt, new HarmonyMethod(typeof(SaltMeat), "BeforeOpen") { priority = Priority.High }, null);
            }
            else
            {
                VittlesPlugin.Log.LogWarning("Vittles: ShipItemCrate.OnAltActivate not found - a resealed cask cannot be opened again.");
            }
            P(h, typeof(CrateInventoryUI), "GetCrateDimensions", null, "AfterDimensions");
            P(h, typeof(GoPointer), "PickUpItem", "BeforePickUp", null);
            P(h, typeof(ShipItemSoup), "DrinkOrSpill", "NotBrine", null);
            P(h, typeof(ShipItemSoup), "TryDrinkBottle", "NotBrine", null);
            P(h, typeof(ShipItemFood), "EatFood", "BeforeEat", null);
            P(h, typeof(ShipItemCrate), "OnLoad", null, "AfterCrateLoad");
            P(h, typeof(ShipItemHammer), "AllowOnItemClick", null, "AfterHammerLook");
            // Type.EmptyTypes selects the overload with no parameters.
            MethodBase hammerAlt = AccessTools.Method(typeof(ShipItemHammer), "OnAltActivate", Type.EmptyTypes);
            if (hammerAlt != null)
            {
                Hook(h, hammerAlt, new HarmonyMethod(typeof(SaltMeat), "BeforeHammerAlt") { priority = Priority.First }, null);
            }
            else
            {
                VittlesPlugin.Log.LogWarning("Vittles: ShipItemHammer.OnAltActivate not found - the hammer's R nails a crate down, not shut.");
            }
            MethodBase shopPrice = AccessTools.Method(typeof(Shopkeeper), "GetPrice");
            if (shopPrice != null)
            {
                Hook(h, shopPrice, null, new HarmonyMethod(typeof(SaltMeat), "AfterShopPrice"));
            }
            else
            {
                VittlesPlugin.Log.LogWarning("Vittles: Shopkeeper.GetPrice not found - a crate nailed shut sells as the game prices it (20).");
            }
            MethodBase foodLoad = AccessTools.Method(typeof(ShipItemFood), "OnLoad");
            if (foodLoad != null)
            {
                Hook(h, foodLoad, new HarmonyMethod(typeof(SaltMeat), "BeforeFoodLoad") { priority = Priority.First }, null);
            }
            else
            {
                VittlesPlugin.Log.LogWarning("Vittles: ShipItemFood.OnLoad not found - salted meat's clocks will not run.");
            }
            MethodBase nailItem = AccessTools.Method(typeof(ShipItemHammer), "NailItem");
            if (nailItem != null)
            {
                Hook(h, nailItem, new HarmonyMethod(typeof(SaltMeat), "BeforeNailItem") { priority = Priority.First }, null);
                // The return only skips the warning below.
                return;
            }
            VittlesPlugin.Log.LogWarning("Vittles: ShipItemHammer.NailItem not found - the hammer's R may nail a cask down.");
        }

        /// <summary>
        /// Patches method m of type t with a prefix (at High priority) and a postfix from this
        /// class, each named by a string; a null name means no patch of that kind. A name that
        /// finds no method logs a warning and patches nothing.
        /// </summary>
        private static void P(Harmony h, Type t, string m, string pre, string post)
        {
            MethodBase original = AccessTools.Method(t, m);
            if (original == null)
            {
                VittlesPlugin.Log.LogWarning("Vittles: " + t.Name + "." + m + " not found - salt meat part off.");
                return;
            }
            HarmonyMethod prefix = null;
            if (pre != null)
            {
                prefix = new HarmonyMethod(typeof(SaltMeat), pre) { priority = Priority.High };
            }
            Hook(h, original, prefix, post != null ? new HarmonyMethod(typeof(SaltMeat), post) : null);
        }

        /// <summary>
        /// Any exception from Harmony becomes a logged warning, so one failed patch does not stop
        /// Arm from applying the rest.
        /// </summary>
        private static void Hook(Harmony h, MethodBase mb, HarmonyMethod pre, HarmonyMethod post)
        {
            try
            {
                h.Patch(mb, pre, post);
            }
            catch (Exception ex)
            {
                VittlesPlugin.Log.LogWarning("Vittles: " + (mb.DeclaringType != null ? mb.DeclaringType.Name + "." : "") + mb.Name + " could not be hooked - salt meat part off: " + ex.Message);
            }
        }

        /// <summary>
        /// The donor is the first crate prefab, within the first MAX_ITEMS entries, whose contained
        /// prefab's name has "pork" but not "slice", ignoring case. All three casks are cloned from
        /// that one donor. If none is found, no cask prefab is made.
        /// </summary>
        internal static void Build(PrefabsDirectory dir, Transform holder)
        {
            GameObject donor = null;
            for (int i = 0; i < dir.directory.Length && i < VittlesPlugin.MAX_ITEMS; i++)
            {
                GameObject prefab = dir.directory[i];
                ShipItemCrate crate = prefab != null ? prefab.GetComponent<ShipItemCrate>() : null;
                if (crate == null)
                {
                    continue;
                }
                GameObject contained = crate.GetContainedPrefab();
                if (contained != null && contained.name.IndexOf("pork", StringComparison.OrdinalIgnoreCase) >= 0 && contained.name.IndexOf("slice", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    donor = prefab;
                    break;
                }
            }
            if (donor == null)
            {
                VittlesPlugin.Log.LogError("Vittles: no crate of pork in the game's items - no casks.");
                return;
            }
            PorkCask = Cask(donor, holder, 0, null, VittlesPlugin.PorkCaskIndex, PorkCaskMult, -1);
            // A price of -1 makes Cask compute the beef price itself. That only happens when
            // PorkCask is null.
            int beefPrice = PorkCask != null ? Mathf.RoundToInt(PorkCask.GetComponent<ShipItem>().value * BeefCaskOfPork) : -1;
            // Kind 1 swaps the contents to the beef template, and kind 2 builds the empty cask.
            BeefCask = Cask(donor, holder, 1, VFoods.Template(VFoods.Beef), VittlesPlugin.BeefCaskIndex, 1f, beefPrice);
            EmptyCask = Cask(donor, holder, 2, null, VittlesPlugin.EmptyCaskIndex, 1f, -1);
        }

        /// <summary>
        /// Clones the donor under holder and turns it into a cask of the given kind (0 pork, 1
        /// beef, 2 empty). It removes the donor's Good component and any CrateValueSetter script,
        /// sets contents, amount and value, swaps in the cask and lid meshes when they exist, and
        /// adds a CaskItem holding kind and price. Giving the cask its own prefab index lets saves
        /// restore it as this cask.
        /// </summary>
        private static GameObject Cask(GameObject donor, Transform holder, int kind, GameObject contents, int index, float mult, int price)
        {
            GameObject cask = UnityEngine.Object.Instantiate(donor, holder, false);
            cask.name = CaskName[kind];
            cask.SetActive(true);
            VittlesPlugin.StripForeign(cask);
            Good good = cask.GetComponent<Good>();
            if (good != null)
            {
                UnityEngine.Object.DestroyImmediate(good);
            }
            foreach (MonoBehaviour script in cask.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (script != null && script.GetType().Name == "CrateValueSetter")
                {
                    UnityEngine.Object.DestroyImmediate(script);
                }
            }
            ShipItemCrate crate = cask.GetComponent<ShipItemCrate>();
            crate.name = CaskName[kind];
            crate.smokedFood = false;
            if (contents != null)
            {
                // containedPrefab is private, so it is set through Traverse. When contents is
                // null, the clone keeps the donor's pork.
                Traverse.Create(crate).Field("containedPrefab").SetValue(contents);
            }
            // The empty cask holds 0 pieces and the other two hold 24. Any amount above 0 is what
            // the rest of this class reads as a cask that has not been opened yet.
            crate.amount = kind == 2 ? 0f : CaskPieces;
            crate.category = default(TransactionCategory);
            GameObject contained = crate.GetContainedPrefab();
            ShipItem piece = contained != null ? contained.GetComponent<ShipItem>() : null;
            // An explicit price wins. Otherwise the value is piece value × amount × mult, rounded,
            // plus 20, so the empty cask (amount 0) costs 20.
            crate.value = price >= 0 ? price : Mathf.RoundToInt((piece != null ? piece.value : 0f) * crate.amount * mult) + 20;
            Mesh mesh = VittlesPlugin.MeshOf("cask");
            if (mesh != null)
            {
                cask.GetComponent<MeshFilter>().sharedMesh = mesh;
                // Two materials fill the cask mesh's two submesh slots, wood then iron. The
                // donor's child renderers are disabled below so that only the cask shape shows.
                cask.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { VittlesPlugin.WoodPaint(), VittlesPlugin.IronPaint() };
                foreach (Renderer r in cask.GetComponentsInChildren<Renderer>(true))
                {
                    if (r != null && r.gameObject != cask)
                    {
                        r.enabled = false;
                    }
                }
                VittlesPlugin.OneBox(cask, mesh);
                Mesh lidMesh = VittlesPlugin.MeshOf("cask_lid");
                if (lidMesh != null)
                {
                    GameObject lid = new GameObject("cask lid") { layer = cask.layer };
                    lid.transform.SetParent(cask.transform, false);
                    // Placing the lid at the difference of the two offsets keeps it where it sits
                    // relative to the cask's origin in the meshes' shared layout.
                    lid.transform.localPosition = VittlesPlugin.OffsetOf("cask_lid") - VittlesPlugin.OffsetOf("cask");
                    lid.AddComponent<MeshFilter>().sharedMesh = lidMesh;
                    lid.AddComponent<MeshRenderer>().sharedMaterials = new Material[] { VittlesPlugin.WoodPaint(), VittlesPlugin.IronPaint() };
                }
            }
            CaskItem item = cask.AddComponent<CaskItem>();
            item.kind = kind;
            // CaskItem.price holds this value so that AfterCrateLoad can put it back after a load.
            item.price = crate.value;
            cask.GetComponent<SaveablePrefab>().prefabIndex = index;
            VittlesPlugin.Log.LogInfo("Vittles: the " + CaskName[kind] + " is built from '" + donor.name + "' (" + (mesh != null ? "our cask" : "THE CRATE'S OWN LOOK") + "), " + crate.amount.ToString() + " pieces, worth " + crate.value.ToString() + ".");
            return cask;
        }

        /// <summary>
        /// A component counts as a cask when its object carries a CaskItem; null never does.
        /// </summary>
        private static bool IsCask(Component c)
        {
            return c != null && c.GetComponent<CaskItem>() != null;
        }

        /// <summary>
        /// For casks, the object is renamed to CaskLabel's label, and a bought cask with pieces
        /// gets a count and condition in brackets. A cask with amount above 0 adds nothing after
        /// the count. Otherwise the cask state gives ", sealed" when closed, ", open - gone off"
        /// past 30 open days, or ", open". Errors are swallowed, so the look text never stops
        /// updating.
        /// </summary>
        public static void AfterLookText(ShipItemCrate __instance)
        {
            try
            {
                CaskItem cask = __instance != null ? __instance.GetComponent<CaskItem>() : null;
                if (cask == null)
                {
                    return;
                }
                int count;
                string label = CaskLabel(__instance, cask, out count);
                __instance.name = label;
                CaskState state;
                // TryGetValue leaves state null for a cask that was never closed or aged, and null
                // reads as plain open.
                _casks.TryGetValue(IdOf(__instance), out state);
                string how = __instance.amount > 0f ? "" : state != null && state.closed ? ", sealed" : state != null && state.openDays > OpenKeepsDays ? ", open - gone off" : ", open";
                __instance.lookText = __instance.sold && count > 0 ? label + "\n(" + count.ToString() + how + ")" : label;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the cask's state and creates it on first use. A cask with id 0 gets a fresh
        /// state that is not stored, so changes to it do not last.
        /// </summary>
        private static CaskState StateOf(Component cask)
        {
            int id = IdOf(cask);
            CaskState state;
            if (!_casks.TryGetValue(id, out state))
            {
                state = new CaskState();
                if (id != 0)
                {
                    _casks[id] = state;
                }
            }
            return state;
        }

        /// <summary>
        /// Counts the non-null items in the crate's inventory, giving 0 when there is no inventory.
        /// crate.amount is not read.
        /// </summary>
        private static int Pieces(ShipItemCrate c)
        {
            CrateInventory inventory = c.GetComponent<CrateInventory>();
            int count = 0;
            if (inventory != null && inventory.containedItems != null)
            {
                foreach (ShipItem item in inventory.containedItems)
                {
                    if (item != null)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Handles a click with something held on an item, but only a hammer on a crate. On an
        /// ordinary bought crate with amount 0, it nails the crate shut or shows why not; a refusal
        /// with no reason leaves the click to the game. On a cask, every path returns false, and an
        /// open cask with pieces is closed once its checks pass. BeforeNailItem also calls this to
        /// close casks.
        /// </summary>
        public static bool BeforeItemClick(ShipItem __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                ShipItemCrate crate = __instance as ShipItemCrate;
                if (crate == null || heldItem == null || heldItem.GetComponent<ShipItemHammer>() == null)
                {
                    return true;
                }
                if (!IsCask(crate))
                {
                    // Crates not yet bought, or still holding their factory contents (amount above
                    // 0), go to the game.
                    if (!crate.sold || crate.amount > 0f)
                    {
                        return true;
                    }
                    List<ShipItemFood> foods;
                    string why;
                    if (!SealableCrate(crate, out foods, out why))
                    {
                        if (why != null)
                        {
                            VittlesPlugin.Note(why);
                            __result = false;
                            return false;
                        }
                        return true;
                    }
                    __result = false;
                    SealCrate(crate, foods);
                    return false;
                }
                __result = false;
                if (!crate.sold)
                {
                    return false;
                }
                // Amount above 0 means the cask has never been opened, so it has no head to nail
                // back on.
                if (crate.amount > 0f)
                {
                    VittlesPlugin.Note("That cask is sealed.");
                    return false;
                }
                CaskState state = StateOf(crate);
                if (state.closed)
                {
                    VittlesPlugin.Note("That cask is sealed. Open it as before to take its pieces out.");
                    return false;
                }
                // An open, empty cask cannot be closed, so openDays has nothing to protect yet.
                if (Pieces(crate) == 0)
                {
                    VittlesPlugin.Note("Pack meat into the cask first, then nail its head back on.");
                    return false;
                }
                // A cask holding only fish may close only if no fish is salted below 0.5. Any
                // non-fish food makes HoldsFish false and skips this check.
                if (HoldsFish(crate) && UnsaltedFish(crate))
                {
                    VittlesPlugin.Note("Salt the fish first - only salted fish keep in a cask.");
                    return false;
                }
                CrateInventory inventory = crate.GetComponent<CrateInventory>();
                // The crate window is hidden if it shows this cask, so no pieces move while the
                // cask is closed. Errors from the UI are ignored.
                try
                {
                    if (CrateInventoryUI.instance.showingUI && CrateInventoryUI.instance.currentCrate == inventory)
                    {
                        CrateInventoryUI.instance.HideInventory(true);
                    }
                }
                catch (Exception)
                {
                }
                // Closing leaves openDays as it is, so a cask that stood open too long stays gone
                // off. TickCasks stops adding days while the cask is closed.
                state.closed = true;
                try
                {
                    UISoundPlayer.instance.PlayUISound(UISounds.nailItem, 1f, 0.6f);
                }
                catch (Exception)
                {
                }
                VittlesPlugin.Note(HoldsFish(crate) ? "You nail the head back on. Sealed, its fish keep twenty times as long." : state.openDays > OpenKeepsDays ? "You nail the head back on - but it stood open too long: its meat has gone off." : "You nail the head back on. Sealed, its meat keeps eighteen months.");
                crate.UpdateLookText();
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Handles the hammer's alternate action on the crate it points at; unbought hammers and
        /// crates go to the game. A cask that was nailed down is freed. Any other cask is set as
        /// the hammer's private currentlyNailedItem, and the game's method is skipped. An ordinary
        /// bought crate with amount 0 is sealed or refused just as in BeforeItemClick.
        /// </summary>
        public static bool BeforeHammerAlt(ShipItemHammer __instance)
        {
            try
            {
                if (__instance == null || !__instance.sold || __instance.held == null)
                {
                    return true;
                }
                ShipItemCrate crate = __instance.held.GetPointedAtItem() as ShipItemCrate;
                if (crate == null || !crate.sold)
                {
                    return true;
                }
                if (IsCask(crate))
                {
                    if (crate.nailed)
                    {
                        crate.nailed = false;
                        VittlesPlugin.Note("The cask comes loose - casks are never nailed down.");
                        return false;
                    }
                    try
                    {
                        Traverse.Create(__instance).Field("currentlyNailedItem").SetValue(crate);
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                }
                // Crates still holding factory contents take the game's normal nail-down.
                if (crate.amount > 0f)
                {
                    return true;
                }
                List<ShipItemFood> foods;
                string why;
                if (!SealableCrate(crate, out foods, out why))
                {
                    if (why != null)
                    {
                        VittlesPlugin.Note(why);
                        return false;
                    }
                    return true;
                }
                SealCrate(crate, foods);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Replaces the game's nailing for casks only. A factory-full cask is unsealed, and a
        /// closed cask is reopened with the open-crate sound. An open cask is closed by calling
        /// BeforeItemClick with this hammer as the held item. Unbought casks are left untouched,
        /// and every other item goes to the game.
        /// </summary>
        public static bool BeforeNailItem(ShipItemHammer __instance, ShipItem item)
        {
            try
            {
                ShipItemCrate crate = item as ShipItemCrate;
                if (crate == null || !IsCask(crate))
                {
                    return true;
                }
                if (!crate.sold)
                {
                    return false;
                }
                if (crate.amount > 0f)
                {
                    // UnsealCrate brings AfterUnseal into play, which salts the pieces and stamps
                    // them packed.
                    crate.UnsealCrate();
                    VittlesPlugin.Note("You pry the head off the cask.");
                    return false;
                }
                CaskState state = StateOf(crate);
                if (state.closed)
                {
                    Reopen(crate, state);
                    try
                    {
                        UISoundPlayer.instance.PlayUISound(UISounds.openCrate, 1f, 1f);
                    }
                    catch (Exception)
                    {
                    }
                    return false;
                }
                bool ignored = false;
                // ignored only receives BeforeItemClick's result flag, which this prefix does not
                // need because it returns false itself.
                BeforeItemClick(crate, __instance, ref ignored);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// A bought crate listed in _sealed sells for 80% of its value, rounded, and at least 1;
        /// for example, value 37 gives round(29.6) = 30. Other items keep the game's price.
        /// </summary>
        public static void AfterShopPrice(ShipItem item, ref int __result)
        {
            try
            {
                if (item == null || !item.sold)
                {
                    return;
                }
                if (!_sealed.ContainsKey(IdOf(item)))
                {
                    return;
                }
                __result = Mathf.Max(1, Mathf.RoundToInt(item.value * 0.8f));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Handles opening a crate with the alternate action and an empty hand, but only for a
        /// bought, closed cask. It shows the game's seal window for that cask and skips the game's
        /// action. If no seal window exists, it reopens the cask and lets the game's action run.
        /// </summary>
        public static bool BeforeOpen(ShipItemCrate __instance, GoPointer activatingPointer)
        {
            try
            {
                if (__instance == null || !IsCask(__instance) || !__instance.sold || activatingPointer == null || activatingPointer.GetHeldItem() != null)
                {
                    return true;
                }
                CaskState state;
                if (!_casks.TryGetValue(IdOf(__instance), out state) || !state.closed)
                {
                    return true;
                }
                if (CrateSealUI.instance == null)
                {
                    Reopen(__instance, state);
                    return true;
                }
                CrateSealUI.instance.ShowUI(__instance);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Marks the cask open and refreshes its look text. openDays is kept, so aging picks up
        /// where it left off.
        /// </summary>
        private static void Reopen(ShipItemCrate c, CaskState st)
        {
            st.closed = false;
            VittlesPlugin.Note("You pry the head off the cask.");
            try
            {
                c.UpdateLookText();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True for any cask and for any crate recorded in _sealed, whatever its current contents.
        /// </summary>
        internal static bool HasOwnWay(ShipItemCrate c)
        {
            return c != null && (IsCask(c) || _sealed.ContainsKey(IdOf(c)));
        }

        /// <summary>
        /// A cask with no stored state counts as open.
        /// </summary>
        internal static bool IsClosedCask(ShipItemCrate c)
        {
            CaskState state;
            return IsCask(c) && _casks.TryGetValue(IdOf(c), out state) && state.closed;
        }

        /// <summary>
        /// True only when the crate holds at least one food and every food is fish. Items that are
        /// not food are skipped, and a single non-fish food makes it false.
        /// </summary>
        private static bool HoldsFish(ShipItemCrate c)
        {
            CrateInventory inventory = c != null ? c.GetComponent<CrateInventory>() : null;
            if (inventory == null || inventory.containedItems == null)
            {
                return false;
            }
            bool anyFish = false;
            foreach (ShipItem item in inventory.containedItems)
            {
                ShipItemFood food = item as ShipItemFood;
                if (food == null)
                {
                    continue;
                }
                if (!Dishes.IsFish(MindVittles.FoodName(food)))
                {
                    return false;
                }
                anyFish = true;
            }
            return anyFish;
        }

        /// <summary>
        /// True if any fish in the crate has no FoodState or is salted below 0.5.
        /// </summary>
        private static bool UnsaltedFish(ShipItemCrate c)
        {
            CrateInventory inventory = c != null ? c.GetComponent<CrateInventory>() : null;
            if (inventory == null || inventory.containedItems == null)
            {
                return false;
            }
            foreach (ShipItem item in inventory.containedItems)
            {
                ShipItemFood food = item as ShipItemFood;
                if (food != null && Dishes.IsFish(MindVittles.FoodName(food)))
                {
                    FoodState state = food.GetComponent<FoodState>();
                    if (state == null || state.salted < 0.5f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Decides whether an emptied crate may be nailed shut and collects its foods. Every item
        /// must be food of one name, none spoiled above 0.9, and each with amount below 0.75; that
        /// cutoff is the one the messages call cooked. A refusal with a message fills why. An empty
        /// crate and a crate of fish return false with why null, so callers hand the action back to
        /// the game.
        /// </summary>
        private static bool SealableCrate(ShipItemCrate c, out List<ShipItemFood> foods, out string why)
        {
            foods = new List<ShipItemFood>();
            why = null;
            CrateInventory inventory = c != null ? c.GetComponent<CrateInventory>() : null;
            if (inventory == null || inventory.containedItems == null)
            {
                return false;
            }
            string first = null;
            foreach (ShipItem item in inventory.containedItems)
            {
                if (item == null)
                {
                    continue;
                }
                ShipItemFood food = item as ShipItemFood;
                if (food == null)
                {
                    why = "Only food is nailed up in a crate.";
                    return false;
                }
                string name = MindVittles.FoodName(food);
                if (first == null)
                {
                    first = name;
                }
                else if (name != first)
                {
                    why = "A crate is nailed shut with one food in it, not a mix.";
                    return false;
                }
                FoodState state = food.GetComponent<FoodState>();
                if (state != null && state.spoiled > 0.9f)
                {
                    why = "Not with rotten food in it.";
                    return false;
                }
                // Amount 0.75 or more is the cutoff used throughout this class for cooked food,
                // which is never salted, soaked or sealed.
                if (food.amount >= 0.75f)
                {
                    why = "Cooked food is for eating, not nailing up.";
                    return false;
                }
                foods.Add(food);
            }
            if (foods.Count == 0)
            {
                return false;
            }
            // Fish are refused with no message, so the hammer falls back to the game's own
            // handling.
            if (Dishes.IsFish(first))
            {
                why = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds plural labels: names ending in "s" or "biscuit" stay as they are, names ending in
        /// "o" take "es", and the rest take "s". For example, "potato" becomes "potatoes" and
        /// "apple" becomes "apples".
        /// </summary>
        private static string Plural(string n)
        {
            if (n.EndsWith("s") || n.EndsWith("biscuit"))
            {
                return n;
            }
            return n.EndsWith("o") ? n + "es" : n + "s";
        }

        /// <summary>
        /// Finds the prefab that a sealed crate's pieces come back as, and records how to find it
        /// again after a load. how 1 is this plugin's own food kind from VFoods, how 2 is a kind
        /// known to the Provisions helper (whose errors are ignored), and how 0 is the game's
        /// prefab directory, with kind holding the prefab index. It returns null when none of these
        /// fits.
        /// </summary>
        private static GameObject ProtoOf(GameObject go, out int how, out int kind)
        {
            how = 0;
            kind = -1;
            int ownKind = VFoods.KindOf(go);
            if (ownKind >= 0)
            {
                how = 1;
                kind = ownKind;
                return VFoods.Template(ownKind);
            }
            int provisionKind = -1;
            try
            {
                provisionKind = SailwindProvisions.Provisions.FoodKindOf(go);
            }
            catch (Exception)
            {
            }
            if (provisionKind >= 0)
            {
                GameObject template = null;
                try
                {
                    template = SailwindProvisions.Provisions.FoodTemplate(provisionKind);
                }
                catch (Exception)
                {
                }
                if (template != null)
                {
                    how = 2;
                    kind = provisionKind;
                    return template;
                }
            }
            SaveablePrefab saveable = go.GetComponent<SaveablePrefab>();
            GameObject[] directory = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (saveable == null || directory == null || saveable.prefabIndex < 0 || saveable.prefabIndex >= directory.Length)
            {
                return null;
            }
            kind = saveable.prefabIndex;
            return directory[saveable.prefabIndex];
        }

        /// <summary>
        /// Looks the prototype up again from the saved how and kind, in the same order as the
        /// lookup above. An exception or an index outside the directory gives null.
        /// </summary>
        private static GameObject ProtoOf(SealedCrate s)
        {
            try
            {
                if (s.how == 1)
                {
                    return VFoods.Template(s.kind);
                }
                if (s.how == 2)
                {
                    return SailwindProvisions.Provisions.FoodTemplate(s.kind);
                }
                GameObject[] directory = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
                return directory != null && s.kind >= 0 && s.kind < directory.Length ? directory[s.kind] : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Turns an emptied crate of one food into a sealed crate. It averages the pieces' spoiled
        /// and dried values, withdraws and destroys every piece, and points the crate's contents at
        /// the food's prototype with amount set to the piece count. It then records a SealedCrate
        /// dated today, which UnsealPieces reads when the crate is opened. Value is the first
        /// piece's value (at least 1) times the count; for example, 6 pieces worth 4 give 24.
        /// </summary>
        private static void SealCrate(ShipItemCrate c, List<ShipItemFood> foods)
        {
            int how, kind;
            GameObject proto = ProtoOf(foods[0].gameObject, out how, out kind);
            if (proto == null)
            {
                VittlesPlugin.Note("That food cannot be nailed up.");
                return;
            }
            float spoil = 0f;
            float dried = 0f;
            foreach (ShipItemFood food in foods)
            {
                FoodState state = food.GetComponent<FoodState>();
                if (state != null)
                {
                    spoil += state.spoiled;
                    dried += state.dried;
                }
            }
            // foods has at least one entry here, because both callers arrive through
            // SealableCrate, which returns false when it finds none. Pieces without a FoodState
            // count as 0 in both averages.
            spoil /= foods.Count;
            dried /= foods.Count;
            CrateInventory inventory = c.GetComponent<CrateInventory>();
            try
            {
                if (CrateInventoryUI.instance.showingUI && CrateInventoryUI.instance.currentCrate == inventory)
                {
                    CrateInventoryUI.instance.HideInventory(true);
                }
            }
            catch (Exception)
            {
            }
            int count = foods.Count;
            string name = MindVittles.FoodName(foods[0]);
            int price = Mathf.Max(1, foods[0].value);
            foreach (ShipItemFood food in foods)
            {
                try
                {
                    inventory.WithdrawItem(food);
                }
                catch (Exception)
                {
                }
                try
                {
                    food.DestroyItem();
                }
                catch (Exception)
                {
                }
            }
            try
            {
                Traverse.Create(c).Field("containedPrefab").SetValue(proto);
            }
            catch (Exception)
            {
            }
            c.amount = count;
            c.smokedFood = false;
            c.name = "crate of " + Plural(name);
            c.health = 0f;
            c.value = Mathf.Max(1, price * count);
            // The day is fractional, so spoilage after opening scales with hours sealed as well as
            // days.
            _sealed[IdOf(c)] = new SealedCrate { day = Day(), spoil = spoil, dried = dried, how = how, kind = kind, food = name };
            try
            {
                c.UpdateLookText();
                c.itemRigidbodyC.UpdateMass();
            }
            catch (Exception)
            {
            }
            try
            {
                UISoundPlayer.instance.PlayUISound(UISounds.nailItem, 1f, 0.6f);
            }
            catch (Exception)
            {
            }
            VittlesPlugin.Note("You nail the crate shut: " + count.ToString() + " " + (count == 1 ? name : Plural(name)) + ". Sealed, they keep twenty times as long.");
        }

        /// <summary>
        /// Restores the pieces of a crate sealed by SealCrate after the game has unsealed it. It
        /// waits two frames and then reads the crate's inventory. Each piece is fully dried only if
        /// the saved average dried value was at least 0.99. Its spoil is the saved average plus the
        /// time sealed at one twentieth of the normal rate, capped at 1. The record is then
        /// removed, so the crate is ordinary again.
        /// </summary>
        private static IEnumerator UnsealPieces(ShipItemCrate c, SealedCrate s)
        {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            CrateInventory inventory = c != null ? c.GetComponent<CrateInventory>() : null;
            if (inventory == null)
            {
                yield break;
            }
            float days = Mathf.Max(0f, Day() - s.day);
            foreach (ShipItem item in inventory.containedItems)
            {
                FoodState state = item != null ? item.GetComponent<FoodState>() : null;
                if (state == null)
                {
                    continue;
                }
                state.dried = s.dried >= 0.99f ? 1f : 0f;
                // For example, a saved spoil of 0.1, 30 days sealed and a spoilDuration of 720
                // hours give 0.1 + 30 × 24 / 720 / 20 = 0.15. A spoilDuration of 0.01 or less adds
                // nothing.
                state.spoiled = Mathf.Min(1f, s.spoil + (state.spoilDuration > 0.01f ? days * 24f / state.spoilDuration / SealedSlowCrate : 0f));
                try
                {
                    CookableFood cookable = item.GetComponent<CookableFood>();
                    if (cookable != null)
                    {
                        cookable.UpdateMaterial();
                    }
                }
                catch (Exception)
                {
                }
            }
            _sealed.Remove(IdOf(c));
        }

        /// <summary>
        /// Reapplies to each loaded crate listed in _sealed the contents, name and value that
        /// SealCrate gave it. The value becomes the prototype's value (at least 1) times the
        /// rounded amount. Crates with id 0 or with no prototype that can be found stay as they
        /// loaded.
        /// </summary>
        private static void ResealAfterLoad()
        {
            foreach (ShipItemCrate crate in UnityEngine.Object.FindObjectsOfType<ShipItemCrate>())
            {
                SealedCrate sealedCrate;
                int id = IdOf(crate);
                if (id == 0 || !_sealed.TryGetValue(id, out sealedCrate))
                {
                    continue;
                }
                GameObject proto = ProtoOf(sealedCrate);
                if (proto == null)
                {
                    continue;
                }
                try
                {
                    Traverse.Create(crate).Field("containedPrefab").SetValue(proto);
                }
                catch (Exception)
                {
                }
                crate.smokedFood = false;
                crate.name = "crate of " + Plural(sealedCrate.food);
                ShipItem piece = proto.GetComponent<ShipItem>();
                if (piece != null)
                {
                    crate.value = Mathf.Max(1, Mathf.Max(1, piece.value) * Mathf.RoundToInt(crate.amount));
                }
                try
                {
                    crate.UpdateLookText();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Ages every bought, opened cask that has an id, skipping factory-full casks (amount above
        /// 0). An empty cask resets to open with 0 days, an open cask with pieces gains hours / 24
        /// days, and a closed cask holds still.
        /// </summary>
        private static void TickCasks(float hours)
        {
            foreach (CaskItem cask in UnityEngine.Object.FindObjectsOfType<CaskItem>())
            {
                ShipItemCrate crate = cask != null ? cask.GetComponent<ShipItemCrate>() : null;
                if (crate == null || !crate.sold || crate.amount > 0f || IdOf(crate) == 0)
                {
                    continue;
                }
                CaskState state = StateOf(crate);
                if (Pieces(crate) == 0)
                {
                    state.openDays = 0f;
                    state.closed = false;
                }
                else if (!state.closed)
                {
                    state.openDays += hours / 24f;
                }
            }
        }

        /// <summary>
        /// Names a cask and counts its pieces into n. A factory-full cask is named by its kind (1
        /// is beef, anything else pork) and counted by its rounded amount. An opened cask is named
        /// by its contents: all fish, pork without beef or other food, beef without pork or other
        /// food, and otherwise salt meat. Fish do not change a pork or beef label, so pork with
        /// fish reads "cask of salt pork".
        /// </summary>
        private static string CaskLabel(ShipItemCrate c, CaskItem ck, out int n)
        {
            n = Mathf.RoundToInt(c.amount);
            if (n > 0)
            {
                return ck.kind != 1 ? "cask of salt pork" : "cask of salt beef";
            }
            CrateInventory inventory = c.GetComponent<CrateInventory>();
            bool pork = false;
            bool beef = false;
            bool other = false;
            bool fish = false;
            if (inventory != null && inventory.containedItems != null)
            {
                foreach (ShipItem item in inventory.containedItems)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    n++;
                    ShipItemFood food = item as ShipItemFood;
                    // Items that are not food get an empty name and end up in a branch below
                    // according to that name.
                    string name = food != null ? MindVittles.FoodName(food) : "";
                    if (name == "pork")
                    {
                        pork = true;
                    }
                    else if (name == "beef")
                    {
                        beef = true;
                    }
                    else if (Dishes.IsFish(name))
                    {
                        fish = true;
                    }
                    else
                    {
                        other = true;
                    }
                }
            }
            if (n == 0)
            {
                return "empty cask";
            }
            if (fish && !pork && !beef && !other)
            {
                return "cask of fish";
            }
            if (pork && !beef && !other)
            {
                return "cask of salt pork";
            }
            if (beef && !pork && !other)
            {
                return "cask of salt beef";
            }
            return "cask of salt meat";
        }

        /// <summary>
        /// Whenever the open crate window shows a cask, it gets a 4 by 6 grid.
        /// </summary>
        public static void AfterDimensions(CrateInventoryUI __instance, ref Vector2 __result)
        {
            try
            {
                if (__instance != null && IsCask(__instance.currentCrate))
                {
                    __result = new Vector2(CaskAcross, CaskHigh);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The SaveablePrefab instance id that keys every table here. It is 0 for null or for an
        /// object without SaveablePrefab, and most callers then leave the object untracked.
        /// </summary>
        private static int IdOf(Component c)
        {
            SaveablePrefab saveable = c != null ? c.GetComponent<SaveablePrefab>() : null;
            return saveable != null ? saveable.instanceId : 0;
        }

        /// <summary>
        /// Fractional game day: the day number plus the sun's global time over 24, so day 12 at
        /// global time 18 gives 12.75. It returns 0 if either lookup throws.
        /// </summary>
        private static float Day()
        {
            try
            {
                return GameState.day + Sun.sun.globalTime / 24f;
            }
            catch (Exception)
            {
                return 0f;
            }
        }

        /// <summary>
        /// Only these five names count as meat for curing, packing and soaking.
        /// </summary>
        private static bool IsMeat(ShipItemFood f)
        {
            if (f == null)
            {
                return false;
            }
            string name = MindVittles.FoodName(f);
            return name == "pork" || name == "beef" || name == "lamb" || name == "chicken" || name == "sausage";
        }

        /// <summary>
        /// After the game unseals a crate, a cask that was closed with the hammer only reopens, so
        /// its pieces keep their clocks. Any other cask has its pieces salted and stamped packed by
        /// SaltPieces. A crate listed in _sealed has its pieces restored by UnsealPieces. Both
        /// coroutines run on the plugin instance a couple of frames later.
        /// </summary>
        public static void AfterUnseal(ShipItemCrate __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                if (IsCask(__instance))
                {
                    CaskState state;
                    if (_casks.TryGetValue(IdOf(__instance), out state) && state.closed)
                    {
                        Reopen(__instance, state);
                        return;
                    }
                    VittlesPlugin.Instance.StartCoroutine(SaltPieces(__instance));
                    return;
                }
                SealedCrate sealedCrate;
                if (_sealed.TryGetValue(IdOf(__instance), out sealedCrate))
                {
                    VittlesPlugin.Instance.StartCoroutine(UnsealPieces(__instance, sealedCrate));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After a factory-full cask is opened, marks every piece with a FoodState fully salted and
        /// dried. Each piece with an id gets a Packed clock dated today, so the 540-day limit
        /// counts from the opening.
        /// </summary>
        private static IEnumerator SaltPieces(ShipItemCrate c)
        {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            CrateInventory inventory = c != null ? c.GetComponent<CrateInventory>() : null;
            if (inventory == null)
            {
                yield break;
            }
            float today = Day();
            foreach (ShipItem item in inventory.containedItems)
            {
                FoodState state = item != null ? item.GetComponent<FoodState>() : null;
                if (state == null)
                {
                    continue;
                }
                state.salted = 1f;
                state.dried = 1f;
                int id = IdOf(item);
                if (id != 0)
                {
                    _clocks[id] = new Clock { state = State.Packed, packedDay = today };
                }
            }
        }

        /// <summary>
        /// Runs when an item goes into a crate, but only casks matter. A piece already Packed is
        /// left alone. Otherwise the piece must be meat, fully salted, and either fully dried or
        /// carrying an Out clock. It is then marked dried and packed.
        /// </summary>
        public static void AfterInsert(CrateInventory __instance, ShipItem item)
        {
            try
            {
                if (!IsCask(__instance))
                {
                    return;
                }
                ShipItemFood food = item as ShipItemFood;
                int id = IdOf(item);
                if (food == null || id == 0)
                {
                    return;
                }
                FoodState state = food.GetComponent<FoodState>();
                if (state == null)
                {
                    return;
                }
                Clock clock;
                _clocks.TryGetValue(id, out clock);
                if (clock != null && clock.state == State.Packed)
                {
                    return;
                }
                // A piece with an Out clock may be wet and still repack, so drying never blocks
                // putting a taken-out piece back.
                if (!IsMeat(food) || state.salted < 0.99f || (state.dried < 0.99f && (clock == null || clock.state != State.Out)))
                {
                    return;
                }
                float today = Day();
                float oldest = today;
                foreach (ShipItem other in __instance.containedItems)
                {
                    Clock otherClock;
                    int otherId = IdOf(other);
                    if (otherId != 0 && _clocks.TryGetValue(otherId, out otherClock) && otherClock.state == State.Packed)
                    {
                        oldest = Mathf.Min(oldest, otherClock.packedDay);
                    }
                }
                state.dried = 1f;
                // An Out piece takes the oldest packedDay among the Packed pieces in the cask, or
                // today if there are none, so putting meat back does not make the cask's contents
                // younger. Any other piece is dated today.
                _clocks[id] = new Clock { state = State.Packed, packedDay = clock != null && clock.state == State.Out ? oldest : today };
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs when an item leaves a cask; only Packed pieces matter. Age is measured from the
        /// oldest packedDay among this piece and those still inside. Past 540 days, or if the cask
        /// stood open over 30 days, a piece with a FoodState is fully spoiled and loses its clock.
        /// Otherwise it switches to Out with hours reset, which starts its 240-hour limit.
        /// </summary>
        public static void AfterWithdraw(CrateInventory __instance, ShipItem item)
        {
            try
            {
                if (!IsCask(__instance))
                {
                    return;
                }
                int id = IdOf(item);
                Clock clock;
                if (id == 0 || !_clocks.TryGetValue(id, out clock) || clock.state != State.Packed)
                {
                    return;
                }
                float oldest = clock.packedDay;
                foreach (ShipItem other in __instance.containedItems)
                {
                    Clock otherClock;
                    int otherId = IdOf(other);
                    if (otherId != 0 && _clocks.TryGetValue(otherId, out otherClock) && otherClock.state == State.Packed)
                    {
                        oldest = Mathf.Min(oldest, otherClock.packedDay);
                    }
                }
                FoodState state = item.GetComponent<FoodState>();
                // For example, if the oldest piece was packed on day 100 and this one leaves on
                // day 700, then 600 > 540 and the piece spoils.
                if (Day() - oldest > KeepsDays && state != null)
                {
                    state.spoiled = 1f;
                    _clocks.Remove(id);
                    VittlesPlugin.Note("That cask has gone off - it was packed over eighteen months ago.");
                    return;
                }
                CaskState caskState;
                if (_casks.TryGetValue(IdOf(__instance), out caskState) && caskState.openDays > OpenKeepsDays && state != null)
                {
                    state.spoiled = 1f;
                    _clocks.Remove(id);
                    VittlesPlugin.Note("That cask stood open over a month - its meat has gone off.");
                    return;
                }
                clock.state = State.Out;
                clock.hours = 0f;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Registers each food object once, by Unity instance id, in the list that Tick walks. Food
        /// that never runs OnLoad is never ticked.
        /// </summary>
        public static void BeforeFoodLoad(ShipItemFood __instance)
        {
            try
            {
                if (__instance != null && _foodIds.Add(__instance.GetInstanceID()))
                {
                    _foods.Add(__instance);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Advances everything by real seconds since the last call times the sun's timescale; for
        /// example, 2 s at timescale 30 gives 60. The first call after a load only sets _last, and
        /// a missing sun gives 0. It ages casks, starts Cured clocks for salted meat that has just
        /// dried, runs every clock, and then drops the finished clocks and the brine entries that
        /// are false.
        /// </summary>
        internal static void Tick()
        {
            float now = Time.time;
            float hours = _last < 0f ? 0f : (now - _last) * (Sun.sun != null ? Sun.sun.timescale : 0f);
            _last = now;
            if (hours <= 0f)
            {
                return;
            }
            try
            {
                TickCasks(hours);
            }
            catch (Exception)
            {
            }
            _done.Clear();
            // The loop walks backward, so RemoveAt does not shift entries that are still
            // unvisited.
            for (int i = _foods.Count - 1; i >= 0; i--)
            {
                ShipItemFood food = _foods[i];
                if (food == null)
                {
                    _foodIds.Remove(food.GetInstanceID());
                    _foods.RemoveAt(i);
                    continue;
                }
                // Unbought or inactive food keeps its clock without any hours added.
                if (!food.sold || !food.gameObject.activeInHierarchy)
                {
                    continue;
                }
                int id = IdOf(food);
                if (id == 0)
                {
                    continue;
                }
                Clock clock;
                if (!_clocks.TryGetValue(id, out clock))
                {
                    // Food on layer 26, or with amount 0.75 or more, does not start a clock.
                    if (food.gameObject.layer == 26 || food.amount >= 0.75f)
                    {
                        continue;
                    }
                    FoodState state = food.GetComponent<FoodState>();
                    if (state == null || state.salted < 0.99f || !IsMeat(food))
                    {
                        continue;
                    }
                    // Starting a cure takes two ticks. Salted meat is first seen wet and placed in
                    // _drying, and only when a later tick sees it dried does it get a Cured clock.
                    // A piece that is already dried when first seen gets no clock.
                    if (state.dried < 0.99f)
                    {
                        _drying.Add(id);
                        continue;
                    }
                    if (!_drying.Remove(id))
                    {
                        continue;
                    }
                    clock = new Clock { state = State.Cured };
                    _clocks[id] = clock;
                    VittlesPlugin.Note("The " + food.name + " is cured. Pack it into a cask within ten days, or it goes off.");
                }
                Run(food, id, clock, hours);
            }
            foreach (int id in _done)
            {
                _clocks.Remove(id);
            }
            // False brine entries are collected first and removed afterward, because a Dictionary
            // cannot change while it is being enumerated.
            _dryBrine.Clear();
            foreach (KeyValuePair<int, bool> pair in _brine)
            {
                if (!pair.Value)
                {
                    _dryBrine.Add(pair.Key);
                }
            }
            foreach (int id in _dryBrine)
            {
                _brine.Remove(id);
            }
        }

        /// <summary>
        /// Steps one piece's clock by dt hours. Packed pieces wait for AfterWithdraw. Soaking
        /// pieces are handled below. Out and Cured pieces spoil after 240 hours and are kept dried
        /// until then.
        /// </summary>
        private static void Run(ShipItemFood f, int key, Clock c, float dt)
        {
            if (c.state == State.Packed)
            {
                return;
            }
            FoodState state = f.GetComponent<FoodState>();
            if (state == null)
            {
                _done.Add(key);
                return;
            }
            if (c.state == State.Soaking)
            {
                CookableFood cookable = f.GetComponent<CookableFood>();
                StoveCookTrigger place = cookable != null ? cookable.GetCurrentCookTrigger() : null;
                // Only a trigger named SoakName counts. A piece anywhere else is put back into a
                // nearby pot by Reseat or drops to Out with hours reset.
                ShipItemSoup pot = place != null && place.name == SoakName ? place.GetComponentInParent<ShipItemSoup>() : null;
                if (pot == null)
                {
                    if (!Reseat(f))
                    {
                        c.state = State.Out;
                        c.hours = 0f;
                    }
                    return;
                }
                CookableFood potCookable = pot.GetComponent<CookableFood>();
                if (potCookable != null && potCookable.GetCurrentHeat() >= 0.5f)
                {
                    // The room check asks that water × 6, minus the food energy already in the
                    // pot, covers one bite. For example, 2 water gives 12, and with 5 energy
                    // inside, 7 remains, enough for a piece with 4 per bite. Without room, the
                    // piece stays in place and gains no soak hours while the pot is hot.
                    if (pot.currentWater * 6f - (pot.currentEnergy + pot.currentUncookedEnergy) >= f.GetEnergyPerBite())
                    {
                        // The piece is released from its trigger and inserted into the pot as
                        // food, and its clock is dropped.
                        SkilletItem.Release(cookable);
                        pot.InsertFood(f);
                        _done.Add(key);
                    }
                    return;
                }
                c.hours += dt;
                // When the soak is done, the meat is fully fresh: salted, dried and spoiled all go
                // to 0, and the pot's id is marked as brine until PotAlt tips it out.
                if (c.hours >= SoakHoursFor(f))
                {
                    state.salted = 0f;
                    state.dried = 0f;
                    state.spoiled = 0f;
                    _brine[IdOf(pot)] = true;
                    pot.UpdateLookText();
                    _done.Add(key);
                    VittlesPlugin.Note("The " + f.name + " has soaked: it is fresh again. The water is brine.");
                }
                return;
            }
            // Pieces on layer 26 keep their hours unchanged.
            if (f.gameObject.layer == 26)
            {
                return;
            }
            c.hours += dt;
            if (c.state == State.Out && c.hours >= OutHours)
            {
                state.spoiled = 1f;
                state.dried = 0f;
                _done.Add(key);
            }
            else if (c.state == State.Cured && c.hours >= CuredHours)
            {
                state.spoiled = 1f;
                state.dried = 0f;
                _done.Add(key);
            }
            else if (state.dried < 0.99f)
            {
                state.dried = 1f;
            }
        }

        /// <summary>
        /// Soak places per pot: 5 for a pot carrying a GRBoiler component, 3 for the big pot
        /// prefab, and 1 otherwise.
        /// </summary>
        private static int Places(ShipItemSoup pot)
        {
            if (pot.GetComponent("GRBoiler") != null)
            {
                return 5;
            }
            SaveablePrefab saveable = pot.GetComponent<SaveablePrefab>();
            return saveable != null && saveable.prefabIndex == VittlesPlugin.BigPot ? 3 : 1;
        }

        /// <summary>
        /// Returns the pot's soak triggers, found as direct children named SoakName. When make is
        /// true and there are none, it creates Places(pot) of them 0.05 above the floor of the mesh
        /// bounds, spread evenly on a circle whose radius is 45% of the smaller horizontal extent.
        /// A single place sits at the centre, and a unit-size box stands in when the pot has no
        /// mesh.
        /// </summary>
        private static List<StoveCookTrigger> SoakPlaces(ShipItemSoup pot, bool make)
        {
            List<StoveCookTrigger> places = new List<StoveCookTrigger>();
            foreach (Transform child in pot.transform)
            {
                if (child.name == SoakName)
                {
                    StoveCookTrigger trigger = child.GetComponent<StoveCookTrigger>();
                    if (trigger != null)
                    {
                        places.Add(trigger);
                    }
                }
            }
            if (places.Count > 0 || !make)
            {
                return places;
            }
            int count = Places(pot);
            MeshFilter filter = pot.GetComponent<MeshFilter>();
            Bounds bounds = filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.one * 0.3f);
            // For example, 3 places in a pot with extents 0.2 and 0.3 get radius 0.09 and sit at
            // 0°, 120° and 240°.
            float radius = count == 1 ? 0f : Mathf.Min(bounds.extents.x, bounds.extents.z) * 0.45f;
            float floor = bounds.min.y + 0.05f;
            for (int i = 0; i < count; i++)
            {
                GameObject go = new GameObject(SoakName);
                go.transform.SetParent(pot.transform, false);
                float angle = i * Mathf.PI * 2f / count;
                go.transform.localPosition = new Vector3(bounds.center.x + Mathf.Cos(angle) * radius, floor, bounds.center.z + Mathf.Sin(angle) * radius);
                StoveCookTrigger trigger = go.AddComponent<StoveCookTrigger>();
                trigger.stove = null;
                trigger.smoking = false;
                places.Add(trigger);
            }
            return places;
        }

        private static int Soaking(ShipItemSoup pot)
        {
            int count = 0;
            foreach (StoveCookTrigger place in SoakPlaces(pot, false))
            {
                if (place.currentFood != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// A pot is brine only while it is marked in _brine and still holds more than 0.001 water.
        /// Once the water is gone the pot reads as plain, though the mark stays until PotAlt
        /// removes it.
        /// </summary>
        internal static bool IsBrine(ShipItemSoup pot)
        {
            bool brine;
            return pot != null && _brine.TryGetValue(IdOf(pot), out brine) && brine && pot.currentWater > 0.001f;
        }

        /// <summary>
        /// Handles a click on a pot with meat in hand; it returns true when it takes the click, and
        /// result says whether the meat went in. The meat must be salted to at least 0.5 and
        /// uncooked (amount below 0.75). The pot must not be a skillet, must hold water but no food
        /// energy, and must not be heated. The meat then goes into the first free soak place, stood
        /// up if it is too long, and starts a Soaking clock.
        /// </summary>
        internal static bool PotClick(ShipItemSoup pot, PickupableItem held, ref bool result)
        {
            ShipItemFood food = held != null ? held.GetComponent<ShipItemFood>() : null;
            if (pot == null || food == null || !IsMeat(food) || pot.GetComponent<SkilletItem>() != null)
            {
                return false;
            }
            FoodState state = food.GetComponent<FoodState>();
            if (state == null || state.salted < 0.5f || food.amount >= 0.75f)
            {
                return false;
            }
            CookableFood potCookable = pot.GetComponent<CookableFood>();
            if (pot.currentWater <= 0.001f || pot.currentEnergy + pot.currentUncookedEnergy > 0.01f || (potCookable != null && potCookable.GetCurrentHeat() >= 0.5f))
            {
                return false;
            }
            // From here on, every path returns true, so the caller treats the click as handled
            // even when nothing is placed.
            result = false;
            if (!pot.sold || !food.sold)
            {
                return true;
            }
            StoveCookTrigger free = null;
            foreach (StoveCookTrigger place in SoakPlaces(pot, true))
            {
                if (place.currentFood == null)
                {
                    free = place;
                    break;
                }
            }
            if (free == null)
            {
                VittlesPlugin.Note("The pot is full - a pot soaks one piece, a big pot three, a copper boiler five.");
                return true;
            }
            CookableFood cookable = food.GetComponent<CookableFood>();
            if (cookable == null)
            {
                return true;
            }
            // A piece already in a cook trigger is taken out first, so it occupies only one place
            // at a time.
            if (cookable.isInTrigger())
            {
                cookable.TakeOutOfCooker();
            }
            Stand(free, food, pot);
            cookable.InsertIntoCookTrigger(free);
            int id = IdOf(food);
            if (id != 0)
            {
                _clocks[id] = new Clock { state = State.Soaking };
            }
            try
            {
                UISoundPlayer.instance.PlayLiquidPourSound();
            }
            catch (Exception)
            {
            }
            VittlesPlugin.Note("The " + food.name + " is soaking. " + (SoakHoursFor(food) > SoakHours ? "Two days" : "A day") + " off the fire and it is fresh again.");
            pot.UpdateLookText();
            result = true;
            return true;
        }

        /// <summary>
        /// Fits a piece into its soak place, measuring sizes from mesh bounds times world scale.
        /// The room is 80% of the pot's smaller horizontal width. A piece that fits lies flat on
        /// the floor. A longer piece has its long axis tilted 70 degrees up and is raised in the
        /// pot's local units, and the places are lined up across the pot instead of on the circle.
        /// Any error leaves the place as it was.
        /// </summary>
        private static void Stand(StoveCookTrigger place, ShipItemFood f, ShipItemSoup pot)
        {
            try
            {
                MeshFilter foodMesh = f.GetComponentInChildren<MeshFilter>();
                if (foodMesh == null || foodMesh.sharedMesh == null)
                {
                    return;
                }
                Vector3 size = Vector3.Scale(foodMesh.sharedMesh.bounds.size, foodMesh.transform.lossyScale);
                MeshFilter potMesh = pot.GetComponent<MeshFilter>();
                if (potMesh == null || potMesh.sharedMesh == null)
                {
                    return;
                }
                Bounds bounds = potMesh.sharedMesh.bounds;
                Vector3 scale = pot.transform.lossyScale;
                float room = Mathf.Min(bounds.size.x * Mathf.Abs(scale.x), bounds.size.z * Mathf.Abs(scale.z)) * 0.8f;
                bool alongX = size.x >= size.z;
                float length = alongX ? size.x : size.z;
                if (length <= room)
                {
                    place.transform.localRotation = Quaternion.identity;
                    Vector3 flat = place.transform.localPosition;
                    flat.y = bounds.min.y + 0.05f;
                    place.transform.localPosition = flat;
                    return;
                }
                // 1.2217305 is 70 degrees in radians, matching the tilt below. For example, a
                // piece 0.4 long in an unscaled pot rises 0.5 × 0.4 × 0.94 ≈ 0.19.
                float lift = 0.5f * length * Mathf.Sin(1.2217305f) / Mathf.Max(0.01f, Mathf.Abs(scale.y));
                place.transform.localRotation = alongX ? Quaternion.Euler(0f, 0f, 70f) : Quaternion.Euler(-70f, 0f, 0f);
                Vector3 at = place.transform.localPosition;
                at.y = bounds.min.y + 0.03f / Mathf.Max(0.01f, Mathf.Abs(scale.y)) + lift;
                List<StoveCookTrigger> places = SoakPlaces(pot, false);
                int slot = Mathf.Max(0, places.IndexOf(place));
                int count = Mathf.Max(1, places.Count);
                float across = Mathf.Max(0.01f, Mathf.Abs(alongX ? scale.x : scale.z));
                float radius = Mathf.Min(bounds.extents.x, bounds.extents.z) * 0.45f;
                // Tilted pieces are spaced by their thickness (at least 0.015) × 1.25 / sin 70°,
                // but the step shrinks so the whole row spans no more than twice the 45% radius.
                // Slots are centred; for example, 3 places with step 0.05 sit at +0.05, 0 and
                // −0.05.
                float gap = Mathf.Max(0.015f, size.y) * 1.25f / Mathf.Sin(1.2217305f) / across;
                float step = count > 1 ? Mathf.Min(gap, 2f * radius / (count - 1)) : 0f;
                float offset = ((count - 1) * 0.5f - slot) * step;
                if (alongX)
                {
                    at.x = bounds.center.x + offset;
                    at.z = bounds.center.z;
                }
                else
                {
                    at.x = bounds.center.x;
                    at.z = bounds.center.z + offset;
                }
                place.transform.localPosition = at;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Puts a soaking piece that lost its place into the nearest bought, non-skillet pot with
        /// water within 0.35 units, using that pot's first free soak place. It returns false when
        /// there is no such pot, no free place, or no CookableFood. Heat is not checked here; Run
        /// checks it on the next tick.
        /// </summary>
        private static bool Reseat(ShipItemFood f)
        {
            ShipItemSoup nearest = null;
            float best = 0.35f;
            foreach (ShipItemSoup pot in UnityEngine.Object.FindObjectsOfType<ShipItemSoup>())
            {
                if (pot == null || !pot.sold || pot.GetComponent<SkilletItem>() != null || pot.currentWater <= 0.001f)
                {
                    continue;
                }
                float distance = Vector3.Distance(pot.transform.position, f.transform.position);
                if (distance < best)
                {
                    best = distance;
                    nearest = pot;
                }
            }
            if (nearest == null)
            {
                return false;
            }
            foreach (StoveCookTrigger place in SoakPlaces(nearest, true))
            {
                if (place.currentFood == null)
                {
                    CookableFood cookable = f.GetComponent<CookableFood>();
                    if (cookable == null)
                    {
                        return false;
                    }
                    Stand(place, f, nearest);
                    cookable.InsertIntoCookTrigger(place);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When the pointed-at pot is bought, not held, and has a piece in a soak place, the first
        /// such piece is released and handed to the pointer instead of the pot. Its Soaking clock
        /// becomes Out with hours reset. A pickup already cancelled by an earlier prefix stays
        /// cancelled, and anything else goes through.
        /// </summary>
        public static bool BeforePickUp(GoPointer __instance, PickupableItem item, bool __runOriginal)
        {
            try
            {
                if (!__runOriginal || !Patches.PointedAt(__instance, item))
                {
                    return __runOriginal;
                }
                ShipItemSoup pot = item != null ? item.GetComponent<ShipItemSoup>() : null;
                if (pot == null || !pot.sold || pot.held != null)
                {
                    return true;
                }
                foreach (StoveCookTrigger place in SoakPlaces(pot, false))
                {
                    if (place.currentFood == null)
                    {
                        continue;
                    }
                    ShipItemFood food = place.currentFood.GetComponent<ShipItemFood>();
                    if (food == null)
                    {
                        continue;
                    }
                    SkilletItem.Release(place.currentFood);
                    int id = IdOf(food);
                    Clock clock;
                    if (id != 0 && _clocks.TryGetValue(id, out clock) && clock.state == State.Soaking)
                    {
                        clock.state = State.Out;
                        clock.hours = 0f;
                    }
                    pot.UpdateLookText();
                    VittlesPlugin.HandOver(__instance, food);
                    return false;
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// After a crate loads, a cask gets back the price stored on its CaskItem, so the value set
        /// in Cask survives saving. A price of 0 or less leaves the loaded value.
        /// </summary>
        public static void AfterCrateLoad(ShipItemCrate __instance)
        {
            try
            {
                CaskItem cask = __instance != null ? __instance.GetComponent<CaskItem>() : null;
                if (cask != null && cask.price > 0)
                {
                    __instance.value = cask.price;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets the hint text on a bought crate looked at with a bought hammer. An ordinary emptied
        /// crate offers to nail it shut or shows the refusal. Factory-full crates, and refusals
        /// with no reason, keep their text. A cask's hint follows its state: open with pieces
        /// offers to close, open and empty asks for meat, and closed or factory-full offers to pry.
        /// </summary>
        public static void AfterHammerLook(GoPointerButton lookedAtButton, ShipItemHammer __instance)
        {
            try
            {
                ShipItemCrate crate = lookedAtButton != null ? lookedAtButton.GetComponent<ShipItemCrate>() : null;
                if (crate == null || __instance == null || !__instance.sold || !crate.sold)
                {
                    return;
                }
                if (crate.GetComponent<CaskItem>() == null)
                {
                    if (crate.amount > 0f)
                    {
                        return;
                    }
                    List<ShipItemFood> foods;
                    string why;
                    if (SealableCrate(crate, out foods, out why))
                    {
                        crate.description = "R: nail the crate shut";
                    }
                    else if (why != null)
                    {
                        crate.description = why;
                    }
                    return;
                }
                CaskState state;
                _casks.TryGetValue(IdOf(crate), out state);
                // Open means no factory seal and no hammer closing; a cask with no stored state
                // counts as open.
                bool open = crate.amount <= 0f && (state == null || !state.closed);
                bool filled = Pieces(crate) > 0;
                crate.description = open && filled ? "\n\n\n\nhold R: nail the head back on" : open ? "pack meat in it first" : "\n\n\n\nhold R: pry the head off";
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Records the salt item's transform and local position before the game's SaltFood runs,
        /// and adds PutSaltBack to Application.onBeforeRender the first time. Every later salting
        /// only overwrites the recorded spot.
        /// </summary>
        public static void BeforeSaltFood(ShipItemSalt __instance)
        {
            try
            {
                if (__instance == null)
                {
                    return;
                }
                _saltT = __instance.transform;
                _saltAt = _saltT.localPosition;
                if (!_saltHooked)
                {
                    _saltHooked = true;
                    Application.onBeforeRender += PutSaltBack;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Runs before each render, but acts only once per recorded salting. It moves the salt back
        /// to its recorded local position and then forgets the transform, so later renders do
        /// nothing.
        /// </summary>
        private static void PutSaltBack()
        {
            if (_saltT == null)
            {
                return;
            }
            try
            {
                _saltT.localPosition = _saltAt;
            }
            catch (Exception)
            {
            }
            _saltT = null;
        }

        /// <summary>
        /// Beef soaks 48 hours, and every other food soaks 24; a null food gets 24.
        /// </summary>
        private static float SoakHoursFor(ShipItemFood f)
        {
            return f != null && MindVittles.FoodName(f) == "beef" ? BeefSoakHours : SoakHours;
        }

        /// <summary>
        /// Blocks eating raw salted beef (salted at least 0.5, amount below 0.75), while other
        /// foods eat normally. The note shows only when eatCooldown is 0 or below and then sets it
        /// to 1, so holding the key does not repeat it; the eat is cancelled either way.
        /// </summary>
        public static bool BeforeEat(ShipItemFood __instance)
        {
            try
            {
                if (__instance == null || !__instance.sold || __instance.amount >= 0.75f)
                {
                    return true;
                }
                FoodState state = __instance.GetComponent<FoodState>();
                if (state == null || state.salted < 0.5f || MindVittles.FoodName(__instance) != "beef")
                {
                    return true;
                }
                if (PlayerNeeds.instance != null && PlayerNeeds.instance.eatCooldown <= 0f)
                {
                    PlayerNeeds.instance.eatCooldown = 1f;
                    VittlesPlugin.Note("Salt beef is hard as wood. Soak it first, or cook it.");
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Patched onto both of the pot's drinking methods, so a brine pot cannot be drunk from. It
        /// uses the same cooldown-throttled note as BeforeEat.
        /// </summary>
        public static bool NotBrine(ShipItemSoup __instance)
        {
            if (!IsBrine(__instance))
            {
                return true;
            }
            if (PlayerNeeds.instance != null && PlayerNeeds.instance.eatCooldown <= 0f)
            {
                PlayerNeeds.instance.eatCooldown = 1f;
                VittlesPlugin.Note("That is brine from soaking salt meat. Tip it out.");
            }
            return false;
        }

        /// <summary>
        /// Called while the use key is held with a brine pot in hand. After more than 1.3 s of held
        /// time, it empties the water, clears the brine mark, and updates look text and mass. A gap
        /// of more than two frames between calls restarts the count, and setting −999 after a tip
        /// keeps the same hold from tipping again.
        /// </summary>
        internal static void PotAlt(ShipItemSoup pot)
        {
            if (!IsBrine(pot) || pot.held == null)
            {
                return;
            }
            if (_altFrame < Time.frameCount - 2)
            {
                _alt = 0f;
            }
            _altFrame = Time.frameCount;
            _alt += Time.deltaTime;
            if (_alt <= 1.3f)
            {
                return;
            }
            _alt = -999f;
            pot.currentWater = 0f;
            _brine.Remove(IdOf(pot));
            VittlesPlugin.Note("You tip the brine out of the pot.");
            try
            {
                pot.UpdateLookText();
                pot.itemRigidbodyC.UpdateMass();
                UISoundPlayer.instance.PlayLiquidPourSound();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Replaces the pot's look text with a soaking count, or, for a brine pot with no food in
        /// it, "pot of brine" with rounded water over capacity. Otherwise the pot keeps its text.
        /// </summary>
        internal static void Describe(ShipItemSoup pot)
        {
            int count = Soaking(pot);
            if (count > 0)
            {
                pot.lookText = "";
                pot.description = "pot of salt meat soaking\n" + count.ToString() + (count == 1 ? " piece" : " pieces");
                return;
            }
            if (IsBrine(pot) && pot.currentEnergy + pot.currentUncookedEnergy <= 0.01f)
            {
                pot.lookText = "";
                pot.description = "pot of brine\n" + Mathf.RoundToInt(pot.currentWater).ToString() + " / " + Mathf.RoundToInt(pot.GetCapacity()).ToString();
            }
        }

        /// <summary>
        /// Fills an info page for a pot that is soaking or holds brine; returning false leaves the
        /// page to others. Progress shows the most soak hours any piece has so far against the
        /// longest soak any piece needs. For example, a pork piece and a beef piece at 10 hours
        /// read "10 of 48 hours".
        /// </summary>
        internal static bool Page(ShipItemSoup pot, List<string> lines, ref string title)
        {
            int count = Soaking(pot);
            if (count <= 0 && !IsBrine(pot))
            {
                return false;
            }
            title = count > 0 ? "Salt meat soaking" : "Brine";
            if (count > 0)
            {
                float soaked = 0f;
                float needed = SoakHours;
                foreach (StoveCookTrigger place in SoakPlaces(pot, false))
                {
                    if (place.currentFood == null)
                    {
                        continue;
                    }
                    Clock clock;
                    if (_clocks.TryGetValue(IdOf(place.currentFood), out clock) && clock.state == State.Soaking)
                    {
                        soaked = Mathf.Max(soaked, clock.hours);
                    }
                    needed = Mathf.Max(needed, SoakHoursFor(place.currentFood.GetComponent<ShipItemFood>()));
                }
                lines.Add(count.ToString() + (count == 1 ? " piece" : " pieces") + " soaking: " + Mathf.RoundToInt(soaked).ToString() + " of " + needed.ToString() + " hours" + (needed > SoakHours ? " (beef soaks two days)" : "") + ". Off the fire it soaks; on a lit stove it boils into soup.");
                lines.Add("An empty hand on the pot takes a piece out. Soaked, it is fresh raw meat again and still has to be cooked.");
            }
            if (IsBrine(pot))
            {
                lines.Add("The water is brine - not fit to drink. Hold the use key with the pot in hand to tip it out.");
            }
            return true;
        }

        /// <summary>
        /// Writes the four tables into GameState.modData with invariant culture; when alive is
        /// given, ids not in it are skipped. Clocks are written as id=state,hours,packedDay and
        /// joined by ";", and true brine ids are joined by ",". Casks that are closed or have aged
        /// are written as id=closed,openDays, and sealed crates as
        /// id=day,spoil,dried,how,kind,food. A cask that is open with 0 days is simply not written.
        /// </summary>
        internal static void BeforeSave(HashSet<int> alive)
        {
            StringBuilder clocks = new StringBuilder();
            foreach (KeyValuePair<int, Clock> pair in _clocks)
            {
                if (alive != null && !alive.Contains(pair.Key))
                {
                    continue;
                }
                if (clocks.Length > 0)
                {
                    clocks.Append(';');
                }
                clocks.Append(pair.Key.ToString(Inv)).Append('=').Append((int)pair.Value.state).Append(',').Append(pair.Value.hours.ToString("0.##", Inv)).Append(',').Append(pair.Value.packedDay.ToString("0.##", Inv));
            }
            GameState.modData[Key] = clocks.ToString();
            List<string> brine = new List<string>();
            foreach (KeyValuePair<int, bool> pair in _brine)
            {
                if (pair.Value && (alive == null || alive.Contains(pair.Key)))
                {
                    brine.Add(pair.Key.ToString(Inv));
                }
            }
            GameState.modData[BrineKey] = string.Join(",", brine.ToArray());
            List<string> casks = new List<string>();
            foreach (KeyValuePair<int, CaskState> pair in _casks)
            {
                if (alive != null && !alive.Contains(pair.Key))
                {
                    continue;
                }
                if (pair.Value.closed || pair.Value.openDays > 0f)
                {
                    casks.Add(pair.Key.ToString(Inv) + "=" + (pair.Value.closed ? "1" : "0") + "," + pair.Value.openDays.ToString("0.###", Inv));
                }
            }
            GameState.modData[CaskKey] = string.Join(";", casks.ToArray());
            List<string> sealedCrates = new List<string>();
            foreach (KeyValuePair<int, SealedCrate> pair in _sealed)
            {
                if (alive != null && !alive.Contains(pair.Key))
                {
                    continue;
                }
                // Any ",", ";" or "=" in the food name becomes a space, so the entry still splits
                // into six fields on load.
                sealedCrates.Add(pair.Key.ToString(Inv) + "=" + pair.Value.day.ToString("0.###", Inv) + "," + pair.Value.spoil.ToString("0.####", Inv) + "," + pair.Value.dried.ToString("0.##", Inv) + "," + pair.Value.how.ToString(Inv) + "," + pair.Value.kind.ToString(Inv) + "," + pair.Value.food.Replace(",", " ").Replace(";", " ").Replace("=", " "));
            }
            GameState.modData[SealKey] = string.Join(";", sealedCrates.ToArray());
        }

        /// <summary>
        /// Rebuilds the tables from modData. It skips any entry whose "=" is missing or first, or
        /// whose id is not an integer. Clocks are skipped when their state is outside 1 to 4 or a
        /// number fails to parse. _last is reset so the first Tick adds no hours, and
        /// ResealAfterLoad then reapplies the sealed crates.
        /// </summary>
        internal static void AfterLoad()
        {
            _clocks.Clear();
            _brine.Clear();
            _last = -1f;
            string data;
            if (GameState.modData != null && GameState.modData.TryGetValue(Key, out data) && !string.IsNullOrEmpty(data))
            {
                foreach (string entry in data.Split(';'))
                {
                    int eq = entry.IndexOf('=');
                    int id;
                    if (eq <= 0 || !int.TryParse(entry.Substring(0, eq), NumberStyles.Integer, Inv, out id))
                    {
                        continue;
                    }
                    string[] parts = entry.Substring(eq + 1).Split(',');
                    int state;
                    float hours, packedDay;
                    if (parts.Length >= 3 && int.TryParse(parts[0], out state) && float.TryParse(parts[1], NumberStyles.Float, Inv, out hours) && float.TryParse(parts[2], NumberStyles.Float, Inv, out packedDay) && state >= 1 && state <= 4)
                    {
                        _clocks[id] = new Clock { state = (State)state, hours = hours, packedDay = packedDay };
                    }
                }
            }
            if (GameState.modData != null && GameState.modData.TryGetValue(BrineKey, out data) && !string.IsNullOrEmpty(data))
            {
                foreach (string entry in data.Split(','))
                {
                    int id;
                    if (int.TryParse(entry, NumberStyles.Integer, Inv, out id))
                    {
                        _brine[id] = true;
                    }
                }
            }
            _casks.Clear();
            if (GameState.modData != null && GameState.modData.TryGetValue(CaskKey, out data) && !string.IsNullOrEmpty(data))
            {
                foreach (string entry in data.Split(';'))
                {
                    int eq = entry.IndexOf('=');
                    int id;
                    if (eq <= 0 || !int.TryParse(entry.Substring(0, eq), NumberStyles.Integer, Inv, out id))
                    {
                        continue;
                    }
                    string[] parts = entry.Substring(eq + 1).Split(',');
                    if (parts.Length >= 2)
                    {
                        float openDays;
                        // A cask whose openDays fails to parse loads with 0 days.
                        float.TryParse(parts[1], NumberStyles.Float, Inv, out openDays);
                        _casks[id] = new CaskState { closed = parts[0] == "1", openDays = openDays };
                    }
                }
            }
            _sealed.Clear();
            if (GameState.modData != null && GameState.modData.TryGetValue(SealKey, out data) && !string.IsNullOrEmpty(data))
            {
                foreach (string entry in data.Split(';'))
                {
                    int eq = entry.IndexOf('=');
                    int id;
                    if (eq <= 0 || !int.TryParse(entry.Substring(0, eq), NumberStyles.Integer, Inv, out id))
                    {
                        continue;
                    }
                    string[] parts = entry.Substring(eq + 1).Split(',');
                    float day, spoil, dried;
                    int how, kind;
                    if (parts.Length >= 6 && float.TryParse(parts[0], NumberStyles.Float, Inv, out day) && float.TryParse(parts[1], NumberStyles.Float, Inv, out spoil) && float.TryParse(parts[2], NumberStyles.Float, Inv, out dried) && int.TryParse(parts[3], NumberStyles.Integer, Inv, out how) && int.TryParse(parts[4], NumberStyles.Integer, Inv, out kind))
                    {
                        _sealed[id] = new SealedCrate { day = day, spoil = spoil, dried = dried, how = how, kind = kind, food = parts[5] };
                    }
                }
            }
            try
            {
                ResealAfterLoad();
            }
            catch (Exception)
            {
            }
        }

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Indexed by cask kind: 0 pork, 1 beef, 2 empty.
        /// </summary>
        private static readonly string[] CaskName = new string[] { "cask of salt pork", "cask of salt beef", "re-sealable cask" };
        /// <summary>
        /// _casks holds each cask's hammer state and days open by cask id, and _sealed holds the
        /// record of each crate nailed shut by crate id.
        /// </summary>
        private static readonly Dictionary<int, CaskState> _casks = new Dictionary<int, CaskState>();
        private static readonly Dictionary<int, SealedCrate> _sealed = new Dictionary<int, SealedCrate>();
        /// <summary>
        /// _clocks is keyed by food id, and _brine marks pots whose water is brine. _drying holds
        /// ids of salted meat seen still wet, waiting to be seen dried.
        /// </summary>
        private static readonly Dictionary<int, Clock> _clocks = new Dictionary<int, Clock>();
        private static readonly Dictionary<int, bool> _brine = new Dictionary<int, bool>();
        private static readonly HashSet<int> _drying = new HashSet<int>();
        /// <summary>
        /// _foods is the list that Tick walks, and _foodIds holds the Unity instance ids already in
        /// it, so BeforeFoodLoad adds each object only once.
        /// </summary>
        private static readonly List<ShipItemFood> _foods = new List<ShipItemFood>();
        private static readonly HashSet<int> _foodIds = new HashSet<int>();
        /// <summary>
        /// Scratch lists reused by Tick so that removals happen after each loop.
        /// </summary>
        private static readonly List<int> _done = new List<int>();
        private static readonly List<int> _dryBrine = new List<int>();
        /// <summary>
        /// Time.time of Tick's last call; −1 means no call since the last load.
        /// </summary>
        private static float _last = -1f;
        /// <summary>
        /// Frame of PotAlt's last call. Starting far back makes the first call reset the held time.
        /// </summary>
        private static int _altFrame = -10;

        /// <summary>
        /// closed is the hammer's closing, separate from the factory seal, which is crate.amount
        /// above 0. openDays grows only while the cask is open with pieces inside.
        /// </summary>
        internal class CaskState
        {
            public bool closed;
            public float openDays;
        }

        /// <summary>
        /// day is the fractional day the crate was sealed, and spoil and dried are the averages
        /// over its pieces. how and kind tell ProtoOf how to find the food again, and food is the
        /// name used in labels.
        /// </summary>
        internal class SealedCrate
        {
            public float day;
            public float spoil;
            public float dried;
            public int how;
            public int kind;
            public string food;
        }

        /// <summary>
        /// hours counts up since the clock entered Out, Cured or Soaking. packedDay is read only in
        /// Packed.
        /// </summary>
        private class Clock
        {
            public State state;
            public float hours;
            public float packedDay;
        }

        /// <summary>
        /// Values start at 1, and AfterLoad accepts only 1 to 4. Out and Cured spoil after 240
        /// hours, Soaking counts toward fresh meat, and Packed ages by date inside a cask.
        /// </summary>
        private enum State
        {
            Out = 1,
            Cured = 2,
            Soaking = 3,
            Packed = 4,
        }
    }
}
