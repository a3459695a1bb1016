/*
 * Registers Vittles' Harmony prefixes and postfixes on Sailwind types and on some installed mods,
 * and holds the patch bodies for the pan, the bowl, the jar, spilling, bites and saving. Arm
 * stores the Harmony instance and patches everything it can find, while ArmLate reuses that stored
 * instance for the hooks that need other mods, so Arm must run first. Most bodies look up a
 * SkilletItem, BowlItem, JarItem or SackItem on the patched object and return early when none is
 * there. Most prefixes answer by setting __result and returning false to skip the game's method.
 * The shared _nextBite time ties AfterDrink to BiteGap.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    /// <summary>
    /// Every Harmony patch Vittles applies to Sailwind and to the mods it works beside,
    /// and the patch methods that belong to the skillet, the bowl and the jar.
    /// </summary>
    static class Patches
    {
        /// <summary>
        /// Set by Arm and read by PH and ArmLate; it stays null until Arm has run.
        /// </summary>
        static Harmony _h;
        /// <summary>
        /// Seconds added to Time.time after a bite of stir-fry or a jar bite; BiteGap refuses
        /// further drinking until that time has passed.
        /// </summary>
        internal const float BiteSeconds = 2.55f;
        /// <summary>
        /// Time.time before which BiteGap blocks another bite; set only by AfterDrink, so it is
        /// shared by every bowl and jar.
        /// </summary>
        static float _nextBite;
        /// <summary>
        /// Private fields found by reflection once; each is null when the game has no such field,
        /// and every use checks for that first.
        /// </summary>
        static readonly FieldInfo FRotOffset = AccessTools.Field(typeof(ShipItemSoup), "heldRotationOffset");
        static readonly FieldInfo FDrinking = AccessTools.Field(typeof(ShipItemSoup), "drinking");
        static readonly FieldInfo FSpillTimer = AccessTools.Field(typeof(Mug), "spillTimer");

        // === arming ======================================================================

        static void P(Type t, string method, string prefix, string postfix, int prePri = -1, int postPri = -1)
            => PH(t, method, typeof(Patches), prefix, postfix, prePri, postPri);
        /// <summary>
        /// Patches one method by name with optional prefix and postfix from the holder type. A
        /// priority below zero keeps Harmony's default, and Harmony runs higher priorities earlier,
        /// so 800 goes first and 0 goes last. A missing method or a failed patch only logs, so one
        /// bad hook never stops the rest of Arm.
        /// </summary>
        static void PH(Type t, string method, Type holder, string prefix, string postfix, int prePri = -1, int postPri = -1)
        {
            // The patch bodies are found by name with HarmonyMethod, so a misspelt body name
            // throws here and is logged like a missing target.
            try
            {
                MethodBase m = AccessTools.Method(t, method);
                if (m == null) { VittlesPlugin.Log.LogWarning("Vittles: " + t.Name + "." + method + " was not found - that part is off."); return; }
                // The priority is set only when the body exists and a priority was given.
                HarmonyMethod pre = prefix != null ? new HarmonyMethod(holder, prefix) : null;   if (pre != null && prePri >= 0) pre.priority = prePri;
                HarmonyMethod post = postfix != null ? new HarmonyMethod(holder, postfix) : null; if (post != null && postPri >= 0) post.priority = postPri;
                _h.Patch(m, prefix: pre, postfix: post);
            }
            catch (Exception e) { VittlesPlugin.Log.LogError("Vittles: could not hook " + t.Name + "." + method + " - " + e.Message); }
        }

        /// <summary>
        /// Patch order matters wherever several bodies share a target, because Harmony sorts them
        /// by priority. For example, ShipItemBottle.Drink gets BeforeDrink at the default priority,
        /// NotDrunk and JarDrink at 800, and BiteGap at 200.
        /// </summary>
        internal static void Arm(Harmony h)
        {
            _h = h;

            // --- prefab names -------------------------------------------------------------
            P(typeof(PrefabsDirectory), "PopulateShipItems", "BeforePopulate", "AfterPopulate");

            // Vittles' BeforeItemsLoad runs before both the full game load and the boat's cached
            // item spawn, so it is in place before either one creates saved items.
            PH(typeof(SaveLoadManager), "LoadGame", typeof(VittlesPlugin), "BeforeItemsLoad", null, prePri: 800);
            PH(typeof(BoatLocalItems), "SpawnCachedItems", typeof(VittlesPlugin), "BeforeItemsLoad", null, prePri: 800);
            // CrateLoad's BeforeGameReads runs first on every path that reads the items for
            // storage: saving, caching a boat's items and caching them on sinking.
            PH(typeof(SaveLoadManager), "SaveGame", typeof(CrateLoad), "BeforeGameReads", null, prePri: 800);
            PH(typeof(BoatLocalItems), "CacheCurrentItems", typeof(CrateLoad), "BeforeGameReads", null, prePri: 800);
            PH(typeof(BoatLocalItems), "CacheItemsOnSinking", typeof(CrateLoad), "BeforeGameReads", null, prePri: 800);

            // --- the pan and the pot ------------------------------------------------------
            P(typeof(ShipItemSoup), "OnItemClick", "BeforeSoupClick", "AfterSoupClick", prePri: 800, postPri: 0);
            // A pan never takes water; the prefix answers for the game's FillWater.
            P(typeof(ShipItemSoup), "FillWater", "BeforeFillWater", null, prePri: 800);
            P(typeof(ShipItemSoup), "OnAltHeld", "BeforeSoupAltHeld", null, prePri: 800);
            // NotASkillet returning false skips the game's drinking and insertion code for any pot
            // that carries a SkilletItem.
            P(typeof(ShipItemSoup), "TryDrinkBottle", "NotASkillet", null, prePri: 800);
            P(typeof(ShipItemSoup), "DrinkOrSpill", "NotASkillet", null, prePri: 800);
            // DrinkOrSpill carries two prefixes from this class, so either a pan or a cold mix
            // stops it.
            P(typeof(ShipItemSoup), "DrinkOrSpill", "NotADryMix", null, prePri: 800);
            P(typeof(ShipItemSoup), "ExtraLateUpdate", null, "AfterSoupLateUpdate");
            P(typeof(ShipItemSoup), "UpdateSpoiled", "BeforeSoupSpoiled", "AfterSoupSpoiled");
            P(typeof(ShipItemSoup), "InsertFood", "NotASkillet", null, prePri: 800);
            // Look-text postfixes use priority 0 so they run after every other postfix and write
            // the last word on the text.
            P(typeof(ShipItemSoup), "UpdateLookText", null, "AfterSoupLook", -1, postPri: 0);
            // BeforeSoupCook takes over the whole cook step for pans.
            P(typeof(CookableFoodSoup), "Cook", "BeforeSoupCook", null, prePri: 800);
            P(typeof(CookableFoodSoup), "UpdateSoupParticles", null, "AfterSoupParticles");

            // --- the bowl ---------------------------------------------------------------
            P(typeof(ShipItemBottle), "OnItemClick", "BeforeBottleClick", "AfterBottleClick", prePri: 800, postPri: 0);
            P(typeof(ShipItemBottle), "FillBottle", "BeforeFillBottle", null, prePri: 800);
            // The prefix stores the bottle's amount and health before drinking, and the postfix
            // compares them afterwards to tell whether a bite was taken.
            P(typeof(ShipItemBottle), "Drink", "BeforeDrink", "AfterDrink");
            P(typeof(ShipItemBottle), "UpdateLookText", null, "AfterBottleLook", -1, postPri: 0);
            P(typeof(ShipItemKettle), "PourTea", "BeforePourTea", null, prePri: 800);
            // These three prefixes give the mod's own liquid indices their name, hydration and
            // alcohol before the game looks them up.
            P(typeof(Liquids), "GetLiquidName", "BeforeLiquidName", null);
            P(typeof(Liquids), "GetLiquidHydration", "BeforeLiquidHydration", null);
            P(typeof(Liquids), "GetLiquidAlcohol", "BeforeLiquidAlcohol", null);

            // The jar and bowl spill rules apply before the game's spill, and the mug's spill
            // timer and particles are cleared after its update.
            P(typeof(Mug), "Spill", "BeforeMugSpill", null);
            P(typeof(Mug), "Update", null, "AfterMugUpdate");

            // Priority 0 lets this postfix change "drink" to "eat" after other mods have written
            // the hold text.
            P(typeof(LookUI), "ShowHoldText", null, "AfterHoldText", -1, postPri: 0);

            // --- save and load ----------------------------------------------------------
            P(typeof(SaveablePrefab), "PrepareSaveData", null, "AfterPrepareSave", -1, postPri: 0);
            // The load postfix runs at 800 so the pan and bowl are rebuilt before postfixes at
            // lower priority.
            P(typeof(SaveablePrefab), "Load", null, "AfterLoad", -1, postPri: 800);

            // --- misc --------------------------------------------------------------------
            P(typeof(ShipItemKnife), "CutFood", "BeforeCut", null, prePri: 800);
            // BeforePickUp at 800 can swap the item being picked up, so the prefixes at 600 (Dry's
            // and BakePickUp) see the swapped item.
            P(typeof(GoPointer), "PickUpItem", "BeforePickUp", null, prePri: 800);
            P(typeof(BoatDamageWaterButton), "OnItemClick", "BeforeBail", null, prePri: 800);

            // --- cooked food --------------------------------------------------------------
            PH(typeof(SaveablePrefab), "PrepareSaveData", typeof(VFoods), null, "AfterPrepareSave", -1, postPri: 0);
            PH(typeof(SaveablePrefab), "Load", typeof(VFoods), null, "AfterPrefabLoad", -1, postPri: 800);
            // VFoods' cut check runs at 600, after BeforeCut at 800.
            PH(typeof(ShipItemKnife), "CutFood", typeof(VFoods), "BeforeCutFood", null, prePri: 600);
            PH(typeof(ShipItemFood), "EatFood", typeof(VFoods), "BeforeEatFood", null, prePri: 800);
            PH(typeof(CookableFood), "UpdateMaterial", typeof(VFoods), null, "AfterUpdateMaterial");

            // --- drinking, dough and rice ------------------------------------------------
            PH(typeof(ShipItemBottle), "Drink", typeof(Dry), "NotDrunk", null, prePri: 800);
            PH(typeof(ShipItemBottle), "Drink", typeof(Patches), "JarDrink", null, prePri: 800);
            PH(typeof(ShipItemBottle), "Drink", typeof(Patches), "BiteGap", null, prePri: 200);
            PH(typeof(ShipItemSoup), "DrinkOrSpill", typeof(Dry), "NotDoughSpill", null, prePri: 800);
            PH(typeof(ShipItemSoup), "TryDrinkBottle", typeof(Dry), "NotDough", null, prePri: 800);
            PH(typeof(SoupSpill), "UpdateLiquidColor", typeof(Dry), null, "AfterLiquidColor");
            PH(typeof(GoPointer), "PickUpItem", typeof(Dry), "BeforePickUp", null, prePri: 600);
            PH(typeof(CookableFoodSoup), "Cook", typeof(Dry), "BeforeRiceCook", null, prePri: 600);

            // --- the bread ----------------------------------------------------------------
            PH(typeof(GoPointer), "PickUpItem", typeof(Patches), "BakePickUp", null, prePri: 600);
            PH(typeof(CookableFood), "InsertIntoCookTrigger", typeof(Bake), "BeforeInsert", null, prePri: 800);

            // --- crates -------------------------------------------------------------------
            PH(typeof(SaveablePrefab), "Load", typeof(Crates), null, "AfterLoad");
            PH(typeof(ShipItemCrate), "UnsealCrate", typeof(Crates), null, "AfterUnseal");

            // Each of these modules patches through its own Arm. Each runs in its own try, so a
            // failure in one only logs a warning and the modules after it still run.
            try { SaltMeat.Arm(h); }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: salt meat could not start - " + e.Message); }
            try { CrateKeeping.Arm(h); }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: crate food could not start - " + e.Message); }
            try { Hens.Arm(h); }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: the hens could not start - " + e.Message); }
            try { Drinks.Arm(h); }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: drinks in the cooking could not start - " + e.Message); }
            try { Pots.Arm(h); }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: the pot's label, its pouring and the cooling clock could not start - " + e.Message); }

            // --- mod data -----------------------------------------------------------------
            PH(typeof(ShipItemSoup), "InsertFood", typeof(MindVittles), null, "AfterInsertFood");
            PH(typeof(SaveLoadManager), "SaveModData", typeof(MindVittles), "BeforeSaveModData", null);
            PH(typeof(SaveLoadManager), "LoadModData", typeof(MindVittles), null, "AfterLoadModData");
            // Priority 0 puts this postfix after all others on MainButtonDown.
            PH(typeof(GoPointer), "MainButtonDown", typeof(MindVittles), null, "AfterMainButtonDown", -1, postPri: 0);
        }

        /// <summary>
        /// The patches that depend on other mods, armed once those mods are loaded. A mod
        /// that is not installed leaves its type null and its part is skipped.
        /// </summary>
        internal static void ArmLate()
        {
            // SoupMug and Bake patch through the Harmony instance that Arm stored.
            SoupMug.Arm(_h);
            Bake.Arm(_h);
            try
            {
                // ModType returns null when the mod is absent, and then nothing is patched.
                Type gp = VittlesPlugin.ModType("BetterStoves.GalleyRangePlugin");
                System.Reflection.MethodBase ladle = gp != null ? AccessTools.Method(gp, "Ladle") : null;
                if (ladle != null)
                {
                    // Two separate Patch calls put Dry's ladle prefix at 800 ahead of MindVittles'
                    // prefix and add MindVittles' postfix.
                    _h.Patch(ladle, prefix: new HarmonyMethod(typeof(Dry), "BeforeLadle") { priority = 800 });
                    _h.Patch(ladle, prefix: new HarmonyMethod(typeof(MindVittles), "BeforeLadle"), postfix: new HarmonyMethod(typeof(MindVittles), "AfterLadle"));
                    VittlesPlugin.Log.LogInfo("Vittles: Better Stoves found - ladling from a copper boiler carries what went into the soup.");
                }
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: could not hook Better Stoves' ladle - " + e.Message); }

            // The rain collector is kept away from the mod's bowls, jars and sacks.
            try
            {
                // This section is the last in ArmLate, so returning early here skips nothing else.
                Type rc = VittlesPlugin.ModType("ISA_RainCollector.Plugin");
                if (rc == null) return;
                System.Reflection.MethodBase m = AccessTools.Method(rc, "BarrelRainCollection");
                // The mod is present but its method is not, so only an info line is logged.
                if (m == null) { VittlesPlugin.Log.LogInfo("Vittles: ISA_RainCollector found, its rain collection not - bowls may be named in its log in the rain."); return; }
                var pre = new HarmonyMethod(typeof(Patches), "BeforeRainCollect") { priority = 800 };
                _h.Patch(m, prefix: pre);
                VittlesPlugin.Log.LogInfo("Vittles: ISA_RainCollector found - its rain collection leaves the bowls alone.");
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: could not hook ISA_RainCollector - " + e.Message); }
        }

        // === this mod's own work ==========================================================

        /// <summary>Rain collection skips a bowl, a jar or a sack.</summary>
        public static bool BeforeRainCollect(ShipItemBottle container)
        {
            // Returning false skips the rain collector's method for that container. A null
            // container returns true, so the collector's own code handles it.
            return container == null || (container.GetComponent<BowlItem>() == null && container.GetComponent<JarItem>() == null && container.GetComponent<SackItem>() == null);
        }

        /// <summary>Picking up a pan that is grilling something takes the food out of it
        /// instead.</summary>
        public static void BeforePickUp(GoPointer __instance, ref PickupableItem item)
        {
            // Exceptions are swallowed, so the pickup then goes on with the item unchanged.
            try
            {
                // Only acts when the pointer is really aimed at this item and the item is a sold
                // pan that has food grilling in it.
                if (item == null || !PointedAt(__instance, item)) return;
                SkilletItem sk = item.GetComponent<SkilletItem>();
                if (sk == null || !sk.Soup.sold) return;
                CookableFood f = sk.Grilling;
                ShipItem rep = f != null ? f.GetComponent<ShipItem>() : null;
                if (rep == null) return;
                // The food is released from the pan before the swap, and the pan's look text is
                // refreshed to show it is gone.
                SkilletItem.Release(f);
                sk.Soup.UpdateLookText();
                // Item is a ref argument, so the game's PickUpItem receives the food's ShipItem
                // instead of the pan.
                item = rep;
            }
            catch (Exception) { }
        }

        /// <summary>Picking up a pan whose bake is done and off the heat hands over one
        /// piece of it instead of the pan.</summary>
        public static bool BakePickUp(GoPointer __instance, PickupableItem item, bool __runOriginal)
        {
            // A bake is taken one piece at a time, and only from a sold pan that is not held, has
            // at least one kind loaded and has progress of at least 1.
            try
            {
                // If an earlier prefix already cancelled the pickup, that answer is passed on
                // unchanged.
                if (!__runOriginal || !PointedAt(__instance, item)) return __runOriginal;
                SkilletItem pan = item != null ? item.GetComponent<SkilletItem>() : null;
                Bake.Load load = pan != null ? Bake.LoadOf(pan.Soup) : null;
                if (pan == null || !pan.Soup.sold || pan.Soup.held != null || load == null || load.kinds.Count == 0 || load.progress < 1f) return true;
                // While the pan is still on a cook trigger the normal pickup goes ahead, so the
                // pan itself is lifted.
                if (pan.Cooker != null && pan.Cooker.GetCurrentCookTrigger() != null) return true;
                ShipItemFood piece = Bake.TakePiece(pan, default(Vector3));
                if (piece == null) return true;
                // The piece is given to the pointer, and returning false stops the game from also
                // picking up the pan.
                VittlesPlugin.HandOver(__instance, piece);
                return false;
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (bread out): " + e.Message); return true; }
        }

        /// <summary>Whether the pointer is aimed at this item. A failed read lets the caller
        /// go on.</summary>
        internal static bool PointedAt(GoPointer p, PickupableItem item)
        {
            // A null pointer or item gives false. A failed reflection read gives true, so the
            // caller is not blocked.
            try
            {
                if (p == null || item == null) return false;
                GoPointerButton b = Traverse.Create(p).Field("pointedAtButton").GetValue<GoPointerButton>();
                // A match counts when the pointed button is the item itself or sits on the same
                // GameObject.
                return b != null && (b == item || b.gameObject == item.gameObject);
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Clicking the bail button while holding a bowl, sack or jar reports false and does not
        /// bail; any other held item, or none, goes to the game.
        /// </summary>
        public static bool BeforeBail(PickupableItem heldItem, ref bool __result)
        {
            if (heldItem == null || (heldItem.GetComponent<BowlItem>() == null && heldItem.GetComponent<SackItem>() == null && heldItem.GetComponent<JarItem>() == null)) return true;
            __result = false;
            Note("Bail with a bucket or a bottle.");
            return false;
        }

        // === prefab names =================================================================

        static void Note(string s) => VittlesPlugin.Note(s);
        /// <summary>
        /// Pass-throughs to VittlesPlugin around PopulateShipItems.
        /// </summary>
        public static void BeforePopulate(PrefabsDirectory __instance) => VittlesPlugin.BeforePopulate(__instance);
        public static void AfterPopulate(PrefabsDirectory __instance) => VittlesPlugin.AfterPopulate(__instance);

        // === the pot and the pan ==========================================================

        public static bool BeforeSoupClick(ShipItemSoup __instance, PickupableItem heldItem, ref bool __result, out Snap __state)
        {
            // __state stays null on every path that leaves the pot and the held item alone, so
            // AfterSoupClick checks nothing for those.
            __state = null;
            try
            {
                // heldPan is true when the held item is itself a pot that carries a SkilletItem.
                if (__instance == null || heldItem == null) return true;
                SkilletItem pan = __instance.GetComponent<SkilletItem>();
                BowlItem bowl = heldItem.GetComponent<BowlItem>();
                ShipItemSoup heldSoup = heldItem.GetComponent<ShipItemSoup>();
                bool heldPan = heldSoup != null && heldSoup.GetComponent<SkilletItem>() != null;

                // raw sea biscuit has to be crumbled before it goes in
                ShipItemFood cracker = heldItem.GetComponent<ShipItemFood>();
                // Runs only when both the held food and this pot are sold and the pot's
                // currentSalted is below GrogMark. A food kind of 3 is refused with the crumble
                // note; a failed kind lookup leaves k at -1 and lets the click go on.
                if (cracker != null && cracker.sold && __instance.sold && __instance.currentSalted < SailwindProvisions.Provisions.GrogMark)
                {
                    int k = -1; try { k = SailwindProvisions.Provisions.FoodKindOf(cracker.gameObject); } catch (Exception) { }
                    if (k == 3) { __result = false; Note("Crumble the sea biscuit first: hold the knife and click it on a table."); return false; }
                }

                // This branch covers a plain pot with no bowl or pan involved. Each handler in
                // turn may claim the click, and the first one that does ends it, so this order
                // decides which wins.
                if (pan == null && bowl == null && !heldPan)
                {
                    if (Dry.PourIntoPot(__instance, heldItem.GetComponent<ShipItemBottle>())) { __result = false; return false; }
                    if (Dry.IsDoughPot(__instance))
                    {
                        ShipItemBottle c = heldItem.GetComponent<ShipItemBottle>();
                        // A dough pot accepts only a bottle with health above 0.001 whose amount
                        // rounds to 1; anything else is refused with the note.
                        if (c == null || !(c.health > 0.001f) || Mathf.RoundToInt(c.amount) != 1) { __result = false; Note("That pot holds dough - only water and flour go in. Take the dough out, or tip it out."); return false; }
                    }
                    if (Jars.PotClick(__instance, heldItem, ref __result)) return false;
                    if (SaltMeat.PotClick(__instance, heldItem, ref __result)) return false;
                    // A mug takes soup only when SoupMug is active, the pot is sold, the mug
                    // accepts soup and the pot holds some.
                    ShipItemBottle mug = SoupMug.On ? heldItem.GetComponent<ShipItemBottle>() : null;
                    if (mug != null && __instance.sold && SoupMug.TakesSoup(mug) && SoupMug.HasSoup(__instance)) { __result = false; SoupMug.Fill(__instance, mug); return false; }

                    ShipItemBottle spirit = heldItem.GetComponent<ShipItemBottle>();
                    if (__instance.sold && Drinks.Pours(spirit)) { __result = false; Drinks.PourIntoPot(__instance, spirit); return false; }

                    // ColdPot gets the last chance at the held food before the game's click runs.
                    if (ColdPot.Click(__instance, heldItem.GetComponent<ShipItemFood>())) { __result = false; return false; }
                    return true;
                }
                // The snapshot is taken only on the pan or bowl path, before anything changes, so
                // AfterSoupClick can compare against it.
                __state = Snap.Take(__instance, heldItem);

                // An unsold pot or pan is left entirely to the game.
                if (!__instance.sold) return true;

                if (pan != null)
                {
                    HangableItem hang = __instance.GetComponent<HangableItem>();
                    // A hanging pan takes nothing until it is taken down.
                    if (hang != null && hang.IsHanging()) { __result = false; Note("Take the " + pan.Pan + " down first."); return false; }
                }

                if (bowl != null)
                {
                    // Holding a bowl never reaches the game's click. A bowl of dry goods pours
                    // into the pan or pot (a baking sheet refuses it); otherwise the bowl is
                    // served from the pan or filled with soup from the pot.
                    __result = false;
                    if (Dry.HoldsDry(bowl.Bottle))
                    {
                        if (pan != null && pan.sheet) Note("The baking sheet is for dough.");
                        else if (pan != null) Dry.PourIntoPan(pan, bowl.Bottle);
                        else Dry.PourIntoPot(__instance, bowl.Bottle);
                        bowl.Refresh(true);
                        return false;
                    }
                    if (pan != null) pan.Serve(bowl); else bowl.FillSoup(__instance);
                    return false;
                }
                // One pan cannot be clicked into another, and a pot does not fill a held pan.
                if (heldPan) { __result = false; Note(pan != null ? "One pan does not go in another." : "A " + PanOf(heldItem) + " is not filled from a pot - serve soup with a bowl or a mug."); return false; }
                // Past the checks above, this pot must be a pan: the plain-pot case returned in
                // the first branch, and the bowl and held-pan cases returned above. That is why
                // pan is used here without a null check.
                ShipItemFood addition = heldItem.GetComponent<ShipItemFood>();
                // Whatever pan.Take returns is reported back to the game as the click's result.
                if (addition != null) { __result = pan.Take(addition); return false; }
                ShipItemBottle other = heldItem.GetComponent<ShipItemBottle>();
                if (other != null)
                {
                    __result = false;
                    // A bottle of dry goods pours into a pan but not onto a baking sheet. Jars,
                    // drinks that Drinks.Pours accepts, and other non-empty bottles follow in that
                    // order.
                    if (Dry.HoldsDry(other))
                    {
                        if (pan.sheet) Note("The baking sheet is for dough.");
                        else Dry.PourIntoPan(pan, other);
                        return false;
                    }
                    if (Jars.PanClick(pan, other)) return false;
                    if (Drinks.Pours(other)) Drinks.Splash(pan, other);
                    else if (other.health > 0f) Note("A " + pan.Pan + " takes no water - soup is made in a pot. A splash of beer, cider or wine may go into a stir-fry.");
                    return false;
                }
                // A kettle is refused with a note; any other held item goes to the game's click.
                if (heldItem.GetComponent<ShipItemKettle>() != null) { __result = false; Note("A " + pan.Pan + " takes no water or tea."); return false; }
                return true;
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (pot click): " + e.Message); return true; }
        }
        /// <summary>
        /// Check compares against the snapshot taken by the prefix; it is skipped when no snapshot
        /// was taken.
        /// </summary>
        public static void AfterSoupClick(Snap __state) { if (__state != null) __state.Check(); }

        /// <summary>
        /// Falls back to the word "skillet" when there is no SkilletItem.
        /// </summary>
        static string PanOf(UnityEngine.Component c)
        { SkilletItem s = c != null ? c.GetComponent<SkilletItem>() : null; return s != null ? s.Pan : "skillet"; }

        public static bool BeforeFillWater(ShipItemSoup __instance, float unitsOfLiquid, ref float __result)
        {
            if (__instance == null || __instance.GetComponent<SkilletItem>() == null) return true;
            // For a pan the game's fill is skipped and the whole amount offered is returned as the
            // result.
            __result = unitsOfLiquid; Note("A " + PanOf(__instance) + " takes no water - soup is made in a pot.");
            return false;
        }

        /// <summary>A held pan is tilted by the alt button instead of drinking from it; a
        /// cold mix, a dough pot and a salting pot get their own alt action.</summary>
        public static bool BeforeSoupAltHeld(ShipItemSoup __instance)
        {
            try
            {
                SkilletItem pan = __instance != null ? __instance.GetComponent<SkilletItem>() : null;
                // For a pan the alt button tilts it and the game's alt action is skipped. In every
                // other case the mod's own alt action runs and then the game's runs too.
                if (pan != null) { pan.OnAlt(); PanTilt(__instance); return false; }
                if (ColdPot.IsColdMix(__instance))
                {
                    ColdPot cp = __instance.GetComponent<ColdPot>();
                    if (cp != null) cp.OnAlt();
                }
                else if (Dry.IsDoughPot(__instance)) Dry.OnAlt(__instance);
                else SaltMeat.PotAlt(__instance);
            }
            catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Eases the held rotation offset toward -maxRot at rate rotRate per second and sets
        /// drinking so the game keeps the tilt pose. Example: offset 0, maxRot 40, deltaTime times
        /// rotRate 0.1 gives -4 this frame.
        /// </summary>
        static void PanTilt(ShipItemSoup p)
        {
            if (p == null || !p.sold || FRotOffset == null) return;
            float cur = (float)FRotOffset.GetValue(p);
            FRotOffset.SetValue(p, Mathf.Lerp(cur, -p.maxRot, Time.deltaTime * p.rotRate));
            if (FDrinking != null) FDrinking.SetValue(p, true);
        }

        public static bool NotASkillet(ShipItemSoup __instance)
            => __instance == null || __instance.GetComponent<SkilletItem>() == null;

        /// <summary>
        /// Returns false for a cold mix, which skips DrinkOrSpill for it.
        /// </summary>
        public static bool NotADryMix(ShipItemSoup __instance) => !ColdPot.IsColdMix(__instance);

        // === spoiling and looks ===========================================================

        public static void BeforeSoupSpoiled(ShipItemSoup __instance, out float __state)
            => __state = __instance != null ? __instance.currentSpoiled : 0f;

        public static void AfterSoupSpoiled(ShipItemSoup __instance, float __state)
        {
            try
            {
                // Acts only when the game's update actually raised the spoil value.
                if (__instance == null || __instance.currentSpoiled <= __state) return;
                CookableFood f = __instance.GetComponent<CookableFood>();
                // Food at heat 0.3 or more gets its spoil value restored to the old one, so it
                // does not spoil while hot.
                if (f != null && f.GetCurrentHeat() >= 0.3f) { __instance.currentSpoiled = __state; return; }   // safety net
                SkilletItem sk = __instance.GetComponent<SkilletItem>();
                ColdPot cp = sk == null ? __instance.GetComponent<ColdPot>() : null;
                // A pan's preservation is used first; a ColdPot counts only when there is no pan;
                // with neither, slow is 1 and preserved is false.
                bool preserved = sk != null ? sk.PreservedNow : (cp != null && cp.PreservedNow);
                float slow = sk != null ? sk.PreservedBy : (cp != null ? cp.PreservedBy : 1f);
                // Only the increase is divided by slow, which is never taken below 1. Example: 0.2
                // before, 0.5 after, slow 3 gives 0.2 + 0.3 / 3 = 0.3.
                if (preserved)
                    __instance.currentSpoiled = __state + (__instance.currentSpoiled - __state) / Mathf.Max(1f, slow);
            }
            catch (Exception) { }
        }

        /// <summary>A cold mix gets its ColdPot component once Sailwind has run its late
        /// update.</summary>
        public static void AfterSoupLateUpdate(ShipItemSoup __instance)
        {
            try
            {
                // The component is added only once; later frames find it already there.
                if (ColdPot.IsColdMix(__instance) && __instance.GetComponent<ColdPot>() == null)
                    __instance.gameObject.AddComponent<ColdPot>();
            }
            catch (Exception) { }
        }

        public static void AfterSoupLook(ShipItemSoup __instance)
        {
            try
            {
                // The first matching kind writes its description and the rest are skipped. Only a
                // pan is described when unsold.
                SkilletItem p = __instance != null ? __instance.GetComponent<SkilletItem>() : null;
                if (p != null) p.Describe();
                else if (Dry.IsDoughPot(__instance) && __instance.sold) Dry.Describe(__instance);
                else if (Dry.RicePot(__instance) && __instance.sold) Dry.DescribeRice(__instance);
                else if (ColdPot.IsColdMix(__instance) && __instance.sold) ColdPot.Describe(__instance);
                else if (__instance != null && __instance.sold) { Pots.Describe(__instance); SaltMeat.Describe(__instance); }
            }
            catch (Exception) { }
        }

        // === while it is on the heat ======================================================

        public static bool BeforeSoupCook(CookableFoodSoup __instance, float addedHeat)
        {
            // For a pan the game's cook step is skipped, even when CookStep throws.
            SkilletItem pan = __instance != null ? __instance.GetComponent<SkilletItem>() : null;
            if (pan == null) return true;
            try { pan.CookStep(__instance, addedHeat); }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (cook): " + e.Message); }
            return false;
        }

        /// <summary>Runs after Sailwind's own particle update; a pan drives its own
        /// particles.</summary>
        public static void AfterSoupParticles(CookableFoodSoup __instance)
        {
            // The pan's particles are set after the game's update has run, so the pan decides what
            // is shown.
            try { SkilletItem pan = __instance != null ? __instance.GetComponent<SkilletItem>() : null; if (pan != null) pan.Particles(__instance.GetComponent<ParticleSystem>()); }
            catch (Exception) { }
        }

        // === the bowl =====================================================================

        public static bool BeforeBottleClick(ShipItemBottle __instance, PickupableItem heldItem, ref bool __result, out Snap __state)
        {
            // As with the pot click, __state is set only when a bowl or a pan is involved.
            __state = null;
            try
            {
                if (__instance == null || heldItem == null) return true;
                BowlItem bowl = __instance.GetComponent<BowlItem>();
                BowlItem heldBowl = heldItem.GetComponent<BowlItem>();
                ShipItemSoup heldSoup = heldItem.GetComponent<ShipItemSoup>();
                bool heldPan = heldSoup != null && heldSoup.GetComponent<SkilletItem>() != null;

                // With no bowl and no pan, the click goes to drink pouring, then dry pouring, then
                // jars, and otherwise to the game.
                if (bowl == null && heldBowl == null && !heldPan)
                {
                    // Clicking a bottle while holding a sold pot pours a drink that Drinks.Pours
                    // accepts into that pot.
                    if (heldSoup != null && heldSoup.sold && Drinks.Pours(__instance)) { __result = false; Drinks.PourIntoPot(heldSoup, __instance); return false; }
                    if (heldSoup != null && Dry.PourIntoPot(heldSoup, __instance)) { __result = false; return false; }
                    if (Jars.BottleClick(__instance, heldItem, ref __result)) return false;
                    return true;
                }
                __state = Snap.Take(__instance, heldItem);
                // From here the game's click never runs and its result is false unless a jar
                // handler changes it.
                __result = false;

                // A bowl scoops from a sack, whether the bowl is the one held or the one clicked.
                if (heldBowl != null && Dry.IsSack(__instance)) { Dry.Scoop(heldBowl, __instance); return false; }
                if (bowl != null && Dry.IsSack(heldItem)) { Dry.Scoop(bowl, heldItem.GetComponent<ShipItemBottle>()); return false; }
                if (Jars.BottleClick(__instance, heldItem, ref __result)) return false;
                // Any other bowl or pan pairing only gets a note.
                Note(heldPan ? "A " + PanOf(heldSoup) + " takes no water or drink. Serve its stir-fry with a bowl: hold the bowl and click the " + PanOf(heldSoup) + "." : "A bowl is for soup and stir-fry: fill it from a pot, a skillet or a wok.");
                return false;
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (bottle click): " + e.Message); return true; }
        }
        public static void AfterBottleClick(Snap __state) { if (__state != null) __state.Check(); }

        /// <summary>A bowl, a jar and the mod's own liquids are never filled this way.</summary>
        public static bool BeforeFillBottle(ShipItemBottle __instance, float liquidIndex, float unitsOfLiquid, ref float __result)
        {
            // liquidIndex is a float, so it is rounded before it is compared with the mod's liquid
            // indices.
            int l = Mathf.RoundToInt(liquidIndex);
            // The fill is refused for a bowl, a jar, the stir-fry, soup or jar liquids, or when
            // Dry disallows it; the full amount is then returned and the game's fill skipped.
            if ((__instance != null && __instance.GetComponent<BowlItem>() != null) || l == VittlesPlugin.LiquidStirFry || l == VittlesPlugin.LiquidSoup || l == Jars.Liquid || (__instance != null && __instance.GetComponent<JarItem>() != null) || (__instance != null && !Dry.FillAllowed(__instance, liquidIndex))) { __result = unitsOfLiquid; return false; }
            return true;
        }

        public static bool BeforePourTea(ShipItemBottle targetMug)
        {
            // Pouring tea into a bowl is refused; any other target goes to the game.
            if (targetMug == null || targetMug.GetComponent<BowlItem>() == null) return true;
            Note("Tea goes in a mug - a bowl is for soup and stir-fry.");
            return false;
        }

        /// <summary>
        /// x holds the amount, which the code reads as the liquid index, and y holds the health; a
        /// null bottle stores zero.
        /// </summary>
        public static void BeforeDrink(ShipItemBottle __instance, out Vector2 __state)
            => __state = __instance != null ? new Vector2(__instance.amount, __instance.health) : Vector2.zero;

        public static void AfterDrink(ShipItemBottle __instance, Vector2 __state)
        {
            try
            {
                if (__instance == null) return;
                // A jar always returns here. Its bite timer starts only when it held bites and its
                // health fell by more than 0.01.
                if (__instance.GetComponent<JarItem>() != null)
                {
                    bool bites = Jars.HoldsBites(__instance);
                    Jars.AfterDrink(__instance, __state.y);
                    if (bites && __instance.health < __state.y - 0.01f) _nextBite = Time.time + BiteSeconds;
                    return;
                }
                BowlItem bowl = __instance.GetComponent<BowlItem>();
                if (bowl == null) return;
                // Only soup or stir-fry in a bowl counts. Example: health 5 before and 4.5 after
                // is a bite, while a drop of 0.01 or less is not.
                int was = Mathf.RoundToInt(__state.x);
                if (was != VittlesPlugin.LiquidStirFry && was != VittlesPlugin.LiquidSoup) return;
                if (__instance.health >= __state.y - 0.01f) return;
                // Only stir-fry starts the bite gap; soup can be drunk again at once, but both are
                // passed to Eaten.
                if (was == VittlesPlugin.LiquidStirFry) _nextBite = Time.time + BiteSeconds;
                bowl.Eaten(was);
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (eat): " + e.Message); }
        }

        public static void AfterBottleLook(ShipItemBottle __instance)
        {
            try
            {
                if (__instance == null) return;
                BowlItem bowl = __instance.GetComponent<BowlItem>();
                // A bowl, then a sack, then a jar writes its own description; only the first one
                // found is used.
                if (bowl != null) { bowl.Describe(); return; }
                SackItem sack = __instance.GetComponent<SackItem>();
                if (sack != null) { sack.Describe(); return; }
                JarItem jar = __instance.GetComponent<JarItem>();
                if (jar != null) jar.Describe();
            }
            catch (Exception) { }
        }

        public static bool BeforeLiquidName(float liquidIndexAsAmount, ref string __result)
        {
            // Each of these three prefixes rounds the float index before matching, as the game
            // passes the index as a float.
            int i = Mathf.RoundToInt(liquidIndexAsAmount);
            if (i == VittlesPlugin.LiquidStirFry) { __result = "stir-fry"; return false; }
            if (i == VittlesPlugin.LiquidSoup) { __result = "soup"; return false; }
            if (Dry.IsDry(i)) { __result = Dry.Name(i); return false; }
            if (i == Jars.Liquid) { __result = "preserves"; return false; }
            return true;
        }

        public static bool BeforeLiquidHydration(float liquidIndexAsAmount, ref int __result)
        {
            int i = Mathf.RoundToInt(liquidIndexAsAmount);
            // Stir-fry, dry goods and jar contents give no hydration; soup gives 8; any other
            // index goes to the game's own value.
            if (i == VittlesPlugin.LiquidStirFry || Dry.IsDry(i)) { __result = 0; return false; }
            if (i == VittlesPlugin.LiquidSoup) { __result = 8; return false; }
            if (i == Jars.Liquid) { __result = 0; return false; }          // a jar is a food, not something to drink
            return true;
        }

        public static bool BeforeLiquidAlcohol(float liquidIndexAsAmount, ref int __result)
        {
            int i = Mathf.RoundToInt(liquidIndexAsAmount);
            // None of the mod's liquids carry alcohol.
            if (i == VittlesPlugin.LiquidStirFry || i == VittlesPlugin.LiquidSoup || Dry.IsDry(i) || i == Jars.Liquid) { __result = 0; return false; }
            return true;
        }

        // === spilling =====================================================================

        /// <summary>A jar never spills. A bowl of soup spills only when tipped over; a bowl of
        /// stir-fry spills only when tipped over and neither held nor stowed, and then marks
        /// the food as spilt.</summary>
        public static bool BeforeMugSpill(Mug __instance)
        {
            try
            {
                // Returning false skips the game's spill for a jar every time.
                if (__instance != null && __instance.GetComponent<JarItem>() != null) return false;   // a jar is never poured
                BowlItem bowl = __instance != null ? __instance.GetComponent<BowlItem>() : null;
                if (bowl == null) return true;
                int f = bowl.Liquid;
                // transform.up.y below 0.25 means the bowl is tilted more than about 75 degrees
                // from upright, and only then does the game's spill run.
                if (f == VittlesPlugin.LiquidSoup) return __instance.transform.up.y < 0.25f;
                if (f == VittlesPlugin.LiquidStirFry)
                {
                    ShipItemBottle bottle = bowl.Bottle;
                    // A held or stowed bowl of stir-fry never spills, since a slot index of 0 or
                    // more means it is in the inventory.
                    if (bottle != null && (bottle.held != null || bottle.GetCurrentInventorySlot() >= 0)) return false;   // held or stowed
                    if (__instance.transform.up.y >= 0.25f) return false;
                    // The flag is read and cleared on the next AfterMugUpdate.
                    bowl.SpiltFood = true;
                    return true;
                }
                // A bowl holding any other liquid follows the same tilt rule as soup.
                return __instance.transform.up.y < 0.25f;
            }
            catch (Exception) { return true; }
        }

        /// <summary>A bowl of stir-fry, or one whose food was just spilt, shows no spill
        /// particles and keeps no spill timer; a spill of food is also silenced.</summary>
        public static void AfterMugUpdate(Mug __instance)
        {
            try
            {
                BowlItem b = __instance != null ? __instance.GetComponent<BowlItem>() : null;
                // Acts for a bowl of stir-fry, or for any bowl whose food was just spilt.
                if (b == null || (b.Liquid != VittlesPlugin.LiquidStirFry && !b.SpiltFood)) return;
                bool spilled = b.SpiltFood;
                // The flag is cleared at once, so the sound is silenced for one update only.
                b.SpiltFood = false;

                // The timer is reset to 0 only when it is positive, and only when the reflected
                // field exists.
                if (FSpillTimer != null && (float)FSpillTimer.GetValue(__instance) > 0f) FSpillTimer.SetValue(__instance, 0f);
                if (__instance.spillParticles != null) { var em = __instance.spillParticles.emission; if (em.enabled) em.enabled = false; }
                // Only a food spill silences the audio; a bowl of stir-fry that was not spilt
                // keeps its sound volume.
                if (spilled) { var au = __instance.GetComponent<AudioSource>(); if (au != null) au.volume = 0f; }
            }
            catch (Exception) { }
        }

        // === the hold text ================================================================

        /// <summary>"drink" reads "eat" for a bowl of stir-fry and a jar that holds bites.</summary>
        public static void AfterHoldText(PickupableItem item, TextMesh ___controlsText)
        {
            try
            {
                // Acts only when the text is exactly "drink". A bowl is judged by its liquid and
                // anything else by whether it is a jar that holds bites.
                if (item == null || ___controlsText == null || ___controlsText.text != "drink") return;
                BowlItem b = item.GetComponent<BowlItem>();
                if (b != null ? b.Liquid == VittlesPlugin.LiquidStirFry : (item.GetComponent<JarItem>() != null && Jars.HoldsBites(item)))
                    ___controlsText.text = "eat";
            }
            catch (Exception) { }
        }

        // === bites ========================================================================

        public static bool BiteGap(ShipItemBottle __instance)
        {
            // Returning false skips ShipItemBottle.Drink. Anything that is not a bowl of stir-fry
            // or a jar holding bites always gets true.
            try
            {
                if (__instance == null) return true;
                BowlItem b = __instance.GetComponent<BowlItem>();
                if (!(b != null ? b.Liquid == VittlesPlugin.LiquidStirFry : (__instance.GetComponent<JarItem>() != null && Jars.HoldsBites(__instance)))) return true;
                // While this same jar is waiting to be released, each call within WaitGap of the
                // last one renews WaitSeen and refuses the drink. The first call after a longer
                // gap clears the wait.
                if (Jars.WaitRelease != null && Jars.WaitRelease == __instance)
                {
                    if (Time.time - Jars.WaitSeen <= Jars.WaitGap) { Jars.WaitSeen = Time.time; return false; }
                    Jars.WaitRelease = null;
                }
                // Otherwise the bite is allowed only once the gap started in AfterDrink has
                // passed.
                return Time.time >= _nextBite;
            }
            catch (Exception) { return true; }
        }

        /// <summary>The jar's drink is handled by Jars.BeforeDrink.</summary>
        public static bool JarDrink(ShipItemBottle __instance)
        {
            // Anything that is not a jar runs the game's Drink; for a jar, Jars.BeforeDrink's
            // answer decides, and an exception lets it run.
            try { return __instance == null || __instance.GetComponent<JarItem>() == null || Jars.BeforeDrink(__instance); }
            catch (Exception) { return true; }
        }

        // === save and load ================================================================

        /// <summary>A pan saves its packed state in the item health; a bowl saves itself.</summary>
        public static void AfterPrepareSave(SaveablePrefab __instance, SavePrefabData __result)
        {
            try
            {
                if (__instance == null || __result == null) return;
                SkilletItem pan = __instance.GetComponent<SkilletItem>();
                if (pan != null)
                {
                    // The pan's packed state replaces whatever item health the game wrote, and a
                    // bowl is not checked after a pan.
                    __result.itemHealth = pan.Packed();
                    return;
                }
                BowlItem bowl = __instance.GetComponent<BowlItem>();
                if (bowl != null) bowl.Save(__result);
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (save): " + e.Message); }
        }

        /// <summary>A pan is emptied and unpacked from the saved item health; a bowl loads
        /// itself.</summary>
        public static void AfterLoad(SaveablePrefab __instance, SavePrefabData data)
        {
            try
            {
                if (__instance == null || data == null) return;
                SkilletItem pan = __instance.GetComponent<SkilletItem>();
                if (pan != null)
                {
                    // The pan's water and health are zeroed before Unpacked reads the saved value,
                    // so none of the game's loaded amounts remain.
                    pan.Soup.currentWater = 0f;
                    pan.Soup.health = 0f;
                    pan.Unpacked(data.itemHealth);
                    return;
                }
                BowlItem b = __instance.GetComponent<BowlItem>();
                if (b != null) b.Load(data);
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (load): " + e.Message); }
        }

        // === cutting ======================================================================

        /// <summary>Food in a pan is not cut there: take it out and cut it on a table.</summary>
        public static bool BeforeCut(FoodState food)
        {
            try
            {
                CookableFood c = food != null ? food.GetComponent<CookableFood>() : null;
                StoveCookTrigger ct = c != null ? c.GetCurrentCookTrigger() : null;
                // Food sitting on a cook trigger whose parent carries a SkilletItem is not cut;
                // false skips the knife's CutFood.
                if (ct != null && ct.transform.parent != null && ct.transform.parent.GetComponent<SkilletItem>() != null)
                {
                    Note("Take it out of the " + PanOf(ct.transform.parent) + " and cut it on a table.");
                    return false;
                }
            }
            catch (Exception) { }
            // Food not in a pan, or a failed check, lets the cut go ahead.
            return true;
        }
    }
}
