using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    // A cooking pot's own words about what is inside it: the liquids it holds, or the dish
    // cooked in it, with how full it is. The label is rebuilt only when what is in the pot has
    // changed (a water + energy + cooked + drinks + spoilage key) or it has been held long
    // enough, so the description string is not rebuilt on every hover.
    internal static class Pots
    {
        // How long a built description is reused before it is built again.
        private const float LabelKeep = 0.5f;
        /// <summary>
        /// Keyed by the pot's Unity instance ID. Each pot has one entry, which is reused and
        /// overwritten in place.
        /// </summary>
        private static readonly Dictionary<int, Label> _labels = new Dictionary<int, Label>();

        private class Label
        {
            public string desc;
            public int w10, e10, c100, d10; // what the key compares
            public bool rotten;
            public float until; // how long the held description may stand
        }

        internal static void Arm(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(CookableFoodSoup), "Update"),
                postfix: new HarmonyMethod(typeof(Cooling), "AfterSoupUpdate"));
        }

        internal static void Describe(ShipItemSoup pot)
        {
            // Unsold pots, skillets and boilers keep whatever description they already have.
            if (pot == null || !pot.sold || pot.GetComponent<SkilletItem>() != null || pot.GetComponent("GRBoiler") != null) return;
            if (pot.currentSalted >= SailwindProvisions.Provisions.GrogMark || pot.currentWater <= 0.001f) return;
            if (Dry.IsDoughPot(pot) || Dry.RicePot(pot) || ColdPot.IsColdMix(pot)) return;

            float water = pot.currentWater;
            float solid = pot.currentEnergy + pot.currentUncookedEnergy;
            // These are rounded so tiny drifts do not count as a change. Water of 2.96 and 3.04
            // both key as 30, and the label is then rebuilt only once LabelKeep has passed.
            int w10 = Mathf.RoundToInt(water * 10f);
            int e10 = Mathf.RoundToInt(solid * 10f);
            int c100 = Mathf.RoundToInt(pot.GetCurrentCookedPercentage() * 100f);
            int d10 = Mathf.RoundToInt(MindVittles.DrinkUnits(pot) * 10f);
            bool rotten = pot.GetSpoiledPercentage() > 0.9f;
            int id = pot.GetInstanceID();
            Label lab;
            // A stored label is reused only while every part of the key matches and its time, in
            // game seconds, has not run out.
            if (_labels.TryGetValue(id, out lab) && lab.w10 == w10 && lab.e10 == e10 && lab.c100 == c100
                && lab.d10 == d10 && lab.rotten == rotten && UnityEngine.Time.time < lab.until)
            {
                pot.lookText = "";
                pot.description = lab.desc;
                return;
            }

            // What is in it: the dish's name when there is food in it, else whichever liquids it holds.
            string contents = N(water) + " / " + N(pot.GetCapacity());
            string desc;
            if (solid <= 0.01f)
            {
                desc = "pot of " + LiquidWords(pot) + "\n" + contents;
            }
            else
            {
                string dish = MindVittles.PotDishName(pot).ToLowerInvariant();
                desc = "pot of " + (rotten ? "rotten " : "") + dish + "\n" + contents
                    + (c100 < 100 ? ", " + c100.ToString(CultureInfo.InvariantCulture) + "% cooked" : "");
            }
            // A stale entry is overwritten in place rather than replaced.
            if (lab == null) { lab = new Label(); _labels[id] = lab; }
            lab.desc = desc;
            lab.w10 = w10; lab.e10 = e10; lab.c100 = c100; lab.d10 = d10; lab.rotten = rotten;
            lab.until = UnityEngine.Time.time + LabelKeep;
            pot.lookText = "";
            pot.description = desc;
        }

        // The liquids the pot's mixture reports, named in descending order, up to three joined.
        internal static string LiquidWords(ShipItemSoup pot)
        {
            Dictionary<string, float> d = MindVittles.Drinks(pot);
            float water = pot.currentWater;
            float named = 0f;
            var top = new List<KeyValuePair<string, float>>();
            // Liquids of 0.05 or less are neither named nor counted toward what is named.
            if (d != null) foreach (var kv in d) if (kv.Value > 0.05f) { named += kv.Value; top.Add(kv); }
            if (top.Count == 0) return "water";
            top.Sort((a, b) => b.Value.CompareTo(a.Value));
            var words = new List<string>();
            foreach (var kv in top) if (words.Count < 3) words.Add(kv.Key);
            string joined = words.Count == 1 ? words[0]
                : words.Count == 2 ? words[0] + " and " + words[1]
                : words[0] + ", " + words[1] + " and " + words[2];
            // Water is named first only when the liquids over 0.05 fall short of the water by more
            // than 0.05. With 5 water, 4.97 of named liquid reads as just the named ones.
            return named >= water - 0.05f ? joined : "water and " + joined;
        }

        // What a drink from THIS pot is worth per unit: water's hydration for water, each named
        // liquid's hydration for its share, split in proportion to what is in the pot.
        internal static float HydrationPerUnit(ShipItemSoup pot)
        {
            float hyd = Liquids.GetLiquidHydration(1f);
            Dictionary<string, float> d = MindVittles.Drinks(pot);
            if (d == null || pot.currentWater <= 0.001f) return hyd;
            float named = 0f, weighted = 0f;
            foreach (var kv in d)
            {
                int liq = LiquidIndexOf(kv.Key);
                // Names outside liquid indices 3 to 8 give 0 and are left to count as water.
                if (liq <= 0) continue;
                named += kv.Value;
                weighted += kv.Value * Liquids.GetLiquidHydration(liq);
            }
            if (named <= 0.01f) return hyd;
            // Whatever the named liquids do not account for is still water.
            float p = Mathf.Clamp01(named / pot.currentWater);
            return weighted / named * p + hyd * (1f - p);
        }

        internal static int LiquidIndexOf(string name)
        {
            for (int i = 3; i <= 8; i++) if (Liquids.GetLiquidName(i) == name) return i;
            return 0;
        }

        // A take is a whole number of units when there is at least one; a nearly-empty pot gives
        // up its dregs as one unit worth only what is left.
        internal static float Take(float room, float avail, out float worth)
        {
            worth = 1f;
            // The small addend keeps float error from flooring 2.99999 to 2. Room 5 with 2.4
            // available gives 2 whole units.
            float amt = Mathf.Floor(Mathf.Min(room, avail) + 0.0001f);
            if (amt >= 1f) return amt;
            // 0.3 left with room for a unit gives one unit worth 0.3. Dregs of 0.02 or less, or no
            // room for a whole unit, give nothing.
            if (avail > Dreg && avail < 1f && room >= 1f) { worth = avail; return 1f; }
            return 0f;
        }
        internal const float Dreg = 0.02f;

        private static string N(float v)
        {
            // A value within 0.05 of a whole number shows as the whole: 3.02 reads "3", 3.4 reads
            // "3.4".
            return v.ToString(Mathf.Abs(v - Mathf.Round(v)) < 0.05f ? "0" : "0.#",
                CultureInfo.InvariantCulture);
        }
    }
}
