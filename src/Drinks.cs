using System;
using HarmonyLib;
using SailwindProvisions;
using UnityEngine;

namespace Vittles
{
    // Broth and drinks in a cooking pot. An open bottle of cooking drink may be poured into a
    // soup pot until it is full; the pot keeps the per-drink mix (MindVittles.AddDrink).
    // Drinking from the pot gives the mix's alcohol and hydration and, when the pot carries
    // food, a share of the food; the mix is then scaled to what is left (MindVittles.ScaleDrinks).
    // A splash of cooking drink can also go over the food in the stir-fry pan.
    internal static class Drinks
    {
        // Gallons of splash a stir-fry takes before any more would make it soup.
        internal const float SplashMax = 3f;

        // Can this liquid go in a soup pot?
        internal static bool IsCookingDrink(int liq)
        {
            return liq >= 3 && liq <= 8;
        }
        private static int LiquidOf(float amount) { return Mathf.RoundToInt(amount); }

        internal static void Arm(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(ShipItemSoup), "AllowOnItemClick"),
                postfix: new HarmonyMethod(typeof(Drinks), nameof(AfterPotAllowClick)));
            h.Patch(AccessTools.Method(typeof(ShipItemSoup), "DrinkOrSpill"),
                prefix: new HarmonyMethod(typeof(Drinks), nameof(BeforePotDrink)),
                postfix: new HarmonyMethod(typeof(Drinks), nameof(AfterPotDrink)));
        }

        // A cooking pot: a soup pot (not the stir-fry pan), on the ship, not grog.
        private static bool PotTakes(ShipItemSoup pot)
        {
            return pot != null && pot.sold && pot.GetComponent<SkilletItem>() == null
                && pot.currentSalted < Provisions.GrogMark;
        }

        // A full, open bottle of cooking drink at hand - not a bowl, and not provisions cargo.
        internal static bool Pours(ShipItemBottle b)
        {
            return b != null && b.sold && b.health > 0f
                && IsCookingDrink(LiquidOf(b.amount))
                && b.GetComponent<BowlItem>() == null
                && !Provisions.IsCargo(b);
        }

        internal static void PourIntoPot(ShipItemSoup pot, ShipItemBottle from)
        {
            if (!PotTakes(pot))
            {
                VittlesPlugin.Note(pot != null && pot.currentSalted >= Provisions.GrogMark
                    ? "That pot holds grog: nothing else goes in. Tip it out first."
                    : "That does not take a drink.");
                return;
            }
            // Whole gallons only, and never more than the bottle holds or the pot has room for.
            // With capacity 10, water 7.5 and a bottle at 3.4, the room floors to 2, so 2 are
            // poured.
            float amt = Mathf.Floor(Mathf.Min(from.health, Mathf.Floor(pot.GetCapacity() - pot.currentWater)));
            if (amt < 1f)
            {
                VittlesPlugin.Note("The pot is full."); return;
            }
            // Checked before anything changes, so a refused loan leaves the bottle, the pot and
            // the mix as they were.
            if (!Provisions.LoanOk(from)) return;
            string name = Liquids.GetLiquidName(from.amount);
            from.health -= amt;
            if (from.health <= 0.001f) from.EmptyBottle();
            // An empty pot starts a fresh mix, so drinks recorded before it emptied are not
            // counted again.
            if (pot.currentWater <= 0.001f) MindVittles.ClearDrinks(pot);
            pot.currentWater += amt;
            MindVittles.AddDrink(pot, name, amt);
            VittlesPlugin.Log.LogInfo("Vittles (drink): " + amt + " of " + name + " into a pot (record "
                + MindVittles.IdOf(pot) + "): " + Pots.LiquidWords(pot) + ", "
                + pot.currentWater + " / " + pot.GetCapacity() + ".");
            try { from.UpdateLookText(); from.itemRigidbodyC.UpdateMass(); pot.UpdateLookText(); pot.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            try { UISoundPlayer.instance.PlayLiquidPourSound(); } catch (Exception) { }
            VittlesPlugin.Note("You pour " + amt + " of " + name + " into the pot (" + pot.currentWater + " / "
                + pot.GetCapacity() + ").");
        }

        // A splash of cooking drink over the food, in the stir-fry pan, up to SplashMax gallons.
        internal static void Splash(SkilletItem sk, ShipItemBottle from)
        {
            if (sk.Energy <= 0.01f) { VittlesPlugin.Note("A splash goes into a stir-fry - put the cut food in the " + sk.Pan + " first."); return; }
            float used = MindVittles.DrinkUnits(sk.Soup);
            // The splash is capped by what the pan already has. With 1.5 already used, floor(1.5)
            // lets 1 more in.
            float amt = Mathf.Floor(SplashMax - used);
            if (amt < 1f) { VittlesPlugin.Note("The stir-fry has had its splash - any more and it would be soup."); return; }
            amt = Mathf.Min(amt, Mathf.Floor(from.health));
            if (amt < 1f) return;
            if (!Provisions.LoanOk(from)) return;
            string name = Liquids.GetLiquidName(from.amount);
            from.health -= amt;
            if (from.health <= 0.001f) from.EmptyBottle();
            MindVittles.AddDrink(sk.Soup, name, amt);
            try { from.UpdateLookText(); from.itemRigidbodyC.UpdateMass(); sk.Soup.UpdateLookText(); } catch (Exception) { }
            try { UISoundPlayer.instance.PlayLiquidPourSound(); } catch (Exception) { }
            VittlesPlugin.Note("A splash of " + name + " sizzles into the stir-fry.");
        }

        // A cooking pot with a pourable bottle of cooking drink looked at takes the click.
        public static void AfterPotAllowClick(ShipItemSoup __instance, GoPointerButton lookedAtButton, ref bool __result)
        {
            try
            {
                // A click the game already allows is left alone. This only adds pots that a bottle
                // can pour into.
                if (__result || lookedAtButton == null || !PotTakes(__instance)) return;
                ShipItemBottle b = lookedAtButton.GetComponent<ShipItemBottle>();
                if (Pours(b)) __result = true;
            }
            catch (Exception) { }
        }

        // Before a pot is drunk or spilled: its water, whether it is spilled, how cooked it is,
        // its food, and the share of the food a drink gives (none when spilled).
        public static void BeforePotDrink(ShipItemSoup __instance, bool spillOut, out float[] __state)
        {
            // A null state makes AfterPotDrink return at once, for grog, the pan, or an empty pot.
            __state = null;
            try
            {
                if (__instance == null || __instance.currentWater <= 0f || __instance.currentSalted >= Provisions.GrogMark
                    || __instance.GetComponent<SkilletItem>() != null) return;
                float pct = __instance.GetCurrentCookedPercentage();
                __state = new[] {
                    __instance.currentWater, spillOut ? 1f : 0f, pct,
                    __instance.currentEnergy, __instance.currentVitamins, __instance.currentProtein,
                    spillOut ? 0f : Dishes.Extra(__instance, Dishes.Method.Pot, pct) };
            }
            catch (Exception) { __state = null; }
        }

        // After the count goes down: the drunk share of the mix's alcohol and hydration, and of
        // the food the pot carried, goes to the player; the mix is then scaled to what is left.
        public static void AfterPotDrink(ShipItemSoup __instance, float[] __state)
        {
            try
            {
                if (__instance == null || __state == null || __state[0] <= 0f) return;
                float drunk = __state[0] - __instance.currentWater;      // gallons sipped or wrung out
                if (drunk <= 0f) return;                                 // an empty mouthful moves nothing
                // __state[1] is 0 for a drink, so the mix and food below count only when the pot
                // is drunk, never when it is spilled.
                bool drinking = __state[1] < 0.5f;
                var mix = MindVittles.Drinks(__instance);                // the per-drink mix
                if (mix != null && drinking)
                {
                    // Calculated on the liquids' own alcohol and hydration; hydration is counted
                    // relative to plain water.
                    float alc = 0f, tot = 0f, hyd = 0f;
                    foreach (var kv in mix)
                    {
                        int i = Pots.LiquidIndexOf(kv.Key);
                        // Names with no index above 0 add nothing to alcohol, hydration or the
                        // total.
                        if (i <= 0) continue;
                        alc += kv.Value * Liquids.GetLiquidAlcohol(i);
                        tot += kv.Value;
                        hyd += kv.Value * Liquids.GetLiquidHydration(i);
                    }
                    // This is alcohol per gallon of the pot, times the gallons drunk, lessened by
                    // cooking. With alc 2 over 10 gallons, 1 drunk and 50% cooked, it adds 0.1.
                    PlayerNeeds.alcohol += alc / __state[0] * drunk * (1f - Mathf.Clamp01(__state[2]));
                    if (tot > 0.01f && __instance.GetSpoiledPercentage() <= 0.9f)
                        PlayerNeeds.water += (hyd / tot - Liquids.GetLiquidHydration(1f))
                            * Mathf.Clamp01(tot / __state[0]) * drunk;
                }
                float share = __state[6];
                if (drinking && share > 0f && __instance.GetSpoiledPercentage() <= 0.9f)
                {
                    float portionShare = drunk / __state[0];
                    // Food is weighted 1.5 here, while vitamins and protein are not.
                    PlayerNeeds.food += __state[3] * portionShare * 1.5f * share;
                    PlayerNeeds.vitamins += __state[4] * portionShare * share;
                    PlayerNeeds.protein += __state[5] * portionShare * share;
                }
                // The mix shrinks in step with the water. Going from 10 to 6 gallons scales every
                // drink by 0.6, and an emptied pot scales it to 0.
                MindVittles.ScaleDrinks(__instance, __instance.currentWater / __state[0]);
            }
            catch (Exception) { }
        }
    }
}
