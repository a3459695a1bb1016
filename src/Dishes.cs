using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Vittles
{
    // named dishes: a table of dishes recognised from the shares of a vessel's ingredients.
    //   One at a time only - the match whose own ingredients make up the largest share.
    internal static class Dishes
    {
        // A named dish is worth a little more than its parts - ingredients still dominate, the name is the extra.
        internal const float NamedBonus = 0.1f;
        internal const float HeartyBonus = 0.05f; // and a little more for lasting: meat or fish, a starch, and a vegetable or fruit together
        internal const float FlavourBonus = 0.05f; // and a little for a dish with drink in it
        /// <summary>
        /// This is compared with a summed share, so 0.015 is 1.5% of the vessel's shares.
        /// </summary>
        const float Present = 0.015f;  // a share at least this big counts as present
        const float HeartyShare = 0.05f; // each part of a hearty meal needs at least this share

        static readonly HashSet<string> Fish = new HashSet<string>
        {
            "blackfin","blue bubbler","eel","firefish","gold albacore","north fish","salmon","shimmertail",
            "sunspot fish","swamp snapper","templefish","trout","tuna"
        };
        static readonly HashSet<string> Meat = new HashSet<string> { "pork", "lamb", "chicken", "sausage", "beef" };
        static readonly HashSet<string> Cheese = new HashSet<string> { "cheese", "goat cheese" };
        static readonly HashSet<string> Starch = new HashSet<string> { "potato", "sweet potato", "bread", "baguette", "bun", "sea biscuit", "rice", "oatmeal", "flour", "dough", "rice dough", "cooked rice", "rice cake" };
        static readonly HashSet<string> Veg = new HashSet<string> { "carrot", "cucumber", "cabbage", "peas" };       // peas are a vegetable, not a starch
        static readonly HashSet<string> Fruit = new HashSet<string> { "apple", "banana", "orange", "lime", "mango", "dates", "figs", "coconut" };

        internal const float PreservedKeeps = 2f;   // lime, salt or a vinegar: keeps twice as long
        internal const float SpicesKeep = 1.25f;    // spices: keeps a quarter longer
        internal const float CureHours = 1f;

        internal class Dish
        {
            internal string name;
            internal Method method;
            internal System.Func<string, bool>[] needs;  // each must be present in the dish
            internal System.Func<string, bool> own;      // the ingredients that make up the dish
            internal bool cured;
            internal bool thick;                          // only when thick and without cider
            internal bool thin;                           // only when thin, or with cider
            internal bool salted;                         // only with a preserver in it
            internal System.Func<float> least;            // at least this much food of its own in the pot
        }
        internal enum Method { Pot, Pan, Cold, Oven, Jar }

        static System.Func<string, bool> Any(params string[] names) { var s = new HashSet<string>(names); return f => s.Contains(f); }
        /// <summary>
        /// Lime is left out so it can't serve as Plum duff's fruit. Hearty still counts it through
        /// Fruit.
        /// </summary>
        static bool IsFruit(string f) => Fruit.Contains(f) && f != "lime"; // a fruit, not a preserver
        /// <summary>
        /// Any name ending in " fish" counts as well as the listed ones.
        /// </summary>
        internal static bool IsFish(string f) => Fish.Contains(f) || f.EndsWith(" fish");

        // what counts as meat (fish is separate)
        internal static bool IsMeat(string f) => Meat.Contains(f) || f.StartsWith("salted ");

        /// <summary>
        /// Any name containing "mushroom" counts too.
        /// </summary>
        static bool IsVegOrFruit(string f) => Veg.Contains(f) || Fruit.Contains(f) || f.Contains("mushroom");

        // the food worth of n eggs, a little under it
        static System.Func<float> EggsWorth(int n) => () =>
        {
            // The value is (actual + potential) energy of one egg, times n, times 0.9. At 10 per
            // egg, EggsWorth(2) gives 18. If the egg item can't be read it gives 0, and Match then
            // drops the bulk test.
            try { var v = VFoods.Template(VFoods.Egg).GetComponent<ShipItemFood>().GetActualAndPotentialEnergy(); return (v.x + v.y) * n * 0.9f; }
            catch (Exception) { return 0f; }                  // eggs without their item: not known
        };

        // the vessel's own food
        static float Total(Component vessel) { var s = vessel != null ? vessel.GetComponent<ShipItemSoup>() : null; return s != null ? s.currentEnergy + s.currentUncookedEnergy : 0f; }
        // thick: no water, or enough oatmeal for the water in it
        static bool Thick(Component vessel) { var s = vessel != null ? vessel.GetComponent<ShipItemSoup>() : null; if (s == null || s.currentWater <= 0.001f) return true; float oats = 0f; foreach (var c in MindVittles.SharesOf(vessel)) if (c.Key == "oatmeal") oats += c.Value; return oats * (s.currentEnergy + s.currentUncookedEnergy) / 1.8f * 2f >= s.currentWater - 0.01f; }
        static bool HasCider(Component vessel)
        {
            var m = MindVittles.Drinks(vessel);
            if (m == null) return false;
            // The cider name is looked up once and kept in _cider, which Preserver shares. "cider"
            // is used only if the lookup throws.
            if (_cider == null) { try { _cider = Liquids.GetLiquidName(8f); } catch (Exception) { _cider = "cider"; } }
            // Cider counts only above 0.05.
            foreach (var kv in m) if (kv.Value > 0.05f && kv.Key == _cider) return true;
            return false;
        }

        // the summed share of the entries that pass the test
        static float
        ShareOf(List<KeyValuePair<string, float>> sh, System.Func<string, bool> which) { float s = 0f; foreach (var kv in sh) { if (which(kv.Key)) s += kv.Value; } return s; }

        // the dish a vessel is; a cold dish counts only with a preserver in it
        internal static Dish Recognise(Component vessel, Dishes.Method m)
        {
            var hit = Match(vessel, m);
            // Pot, pan, oven and jar matches are returned as found. A cold match without a
            // preserver is dropped.
            if (hit == null || m != Dishes.Method.Cold || Preserver(vessel) != null) return hit;
            return null;
        }

        // how much longer a preserved food keeps: twice for lime, salt or a vinegar, a quarter longer for spices
        internal static float Keeps(string preserver) => preserver == null ? 1f : preserver.Contains("spice") ? SpicesKeep : PreservedKeeps;
        /// <summary>
        /// With no preserver the rate is 1, the plain keep.
        /// </summary>
        internal static float KeepsOf(Component vessel) => Keeps(Preserver(vessel));

        // the vessel's preserver, whatever it is: lime, salt, a vinegar, cider or spices
        internal static string Preserver(Component vessel)
        {
            if (vessel == null) return null;
            string spice = null;
            foreach (var kv in MindVittles.SharesOf(vessel))
            {
                // Lime or a vinegar returns as soon as it is met. A spice is only noted, since it
                // keeps least (1.25 against 2), and it is returned last, when nothing else
                // preserves.
                if (kv.Key == "lime" || kv.Key.Contains("vinegar")) return kv.Key;
                if (spice == null && kv.Key.Contains("spice")) spice = kv.Key;
            }
            var soup = vessel.GetComponent<ShipItemSoup>();
            // Salt counts only between 0.01 and 7700.
            if (soup != null && soup.currentSalted > 0.01f && soup.currentSalted < SailwindProvisions.Provisions.GrogMark) return "salt";
            var bowl = vessel.GetComponent<BowlItem>();                  // salt shared into a bowl of food
            if (bowl != null && bowl.saltPerUnit > 0.01f) return "salt";
            var jarSalt = vessel.GetComponent<JarItem>() != null ? Jars.Of(vessel) : null; // the salt in a jar
            if (jarSalt != null && jarSalt.salt > 0.01f) return "salt";
            var mixD = MindVittles.Drinks(vessel);
            if (mixD != null)
            {
                if (_cider == null) { try { _cider = Liquids.GetLiquidName(8f); } catch (Exception) { _cider = "cider"; } }
                // The drink's own name is returned. Keeps gives it the full 2, since the name
                // holds no "spice".
                foreach (var kv in mixD) if (kv.Value > 0.05f && (kv.Key == _cider || kv.Key.Contains("vinegar"))) return kv.Key;
            }
            return spice;
        }

        // the dish a vessel's food is, among the named ones
        static Dish Match(Component vessel, Dishes.Method m)
        {
            var sh = MindVittles.SharesOf(vessel);
            if (sh.Count == 0) return null; // nothing in the vessel is no dish
            // Because bestS starts at 0 and the half-share rule applies below, a winner always has
            // at least 0.4999 of the shares.
            Dish best = null; float bestS = 0f;
            foreach (var dish in All)
            {
                if (dish.method != m) continue;
                if (dish.thick && (!Thick(vessel) || HasCider(vessel))) continue; // only a thick pot without cider is a thick dish
                if (dish.thin && Thick(vessel) && !HasCider(vessel)) continue; // only a thin pot, or one with cider, is a thin dish
                if (dish.salted && Preserver(vessel) == null) continue; // a preserved food needs a way to keep
                // For example, an own share of 0.6 of 30 food is 18, which is enough against
                // EggsWorth(2) at 18. A least of 0 or below skips the test.
                // A bowl or jar holds bites served from a pot or pan, never the bulk: the pot or pan
                // that cooked it is held to that test, not the bowl or jar.
                if (dish.least != null && vessel.GetComponent<ShipItemSoup>() != null) { float leastB = dish.least(); if (leastB > 0f && ShareOf(sh, dish.own) * Total(vessel) < leastB) continue; } // needs bulk: at least some of it in the pot
                bool ok = true;
                foreach (var need in dish.needs)
                {
                    float s = ShareOf(sh, need);
                    // A need whose share equals the spice share counts at any positive amount, so
                    // a pinch of "spices" satisfies Pilaf or Khichri.
                    bool tie = s > 0f && Mathf.Abs(s - ShareOf(sh, f => f.Contains("spice"))) < 1e-6f;
                    if (s < Present && !tie) { ok = false; break; }
                }
                if (!ok) continue;
                float own = ShareOf(sh, dish.own);
                // The limit is 0.4999 rather than 0.5, so an exact half that rounds a hair under
                // still counts.
                if (own < 0.4999f) continue; // the parts must make up at least half the dish
                // The comparison is strict, so on equal shares the earlier dish in All wins.
                if (own > bestS) { best = dish; bestS = own; }
            }
            return best;
        }
        static string _cider;

        // a hearty meal: meat or fish, a starch, and a vegetable or fruit together
        internal static bool Hearty(Component vessel)
        {
            var sh = MindVittles.SharesOf(vessel);
            // Each group needs 5% of the shares. Lime counts here as a fruit.
            return ShareOf(sh, f => IsMeat(f) || IsFish(f)) >= HeartyShare && ShareOf(sh, Starch.Contains) >= HeartyShare && ShareOf(sh, IsVegOrFruit) >= HeartyShare;
        }
        /// <summary>
        /// Any drink above 0.01 units gives flavour.
        /// </summary>
        internal static bool Flavoured(Component vessel) => MindVittles.DrinkUnits(vessel) > 0.01f;

        // the extra the dish is worth beyond its ingredients: a bit each for a name, a hearty mix and flavouring with drink
        internal static float Extra(Component vessel, Dishes.Method m, float done)
        {
            var dish = Recognise(vessel, m);
            float named = (Hearty(vessel) ? HeartyBonus : 0f) + (Flavoured(vessel) ? FlavourBonus : 0f);
            // For example, a hearty Ceviche half cured (done 0.5) gives 0.05 + 0.1 × 0.5 = 0.1. A
            // cold dish's hearty and flavour parts never wait on done.
            if (m == Dishes.Method.Cold) return named + (dish != null ? NamedBonus * (dish.cured ? UnityEngine.Mathf.Clamp01(done) : 1f) : 0f); // a cured dish's name counts as the cure goes; the rest in full
            // For example, a named, hearty, flavoured pot at done 0.5 gives (0.1 + 0.05 + 0.05) ×
            // 0.5 = 0.1. Done is clamped to 0..1.
            return (named + (dish != null ? NamedBonus : 0f)) * UnityEngine.Mathf.Clamp01(done); // the cooked kind: as the cook finishes it
        }

        internal static List<string> Explain(Component vessel, Dishes.Method m)
        {
            var lines = new List<string>();
            var dish = Recognise(vessel, m);
            if (dish != null) lines.Add("<b>" + dish.name + "</b>, a named dish: +" + NamedBonus.ToString("0.0#", CultureInfo.InvariantCulture) + (dish.cured ? " once the lime has cured the fish" : m == Dishes.Method.Cold ? "" : " as it cooks"));
            if (Hearty(vessel)) lines.Add("A hearty meal (meat or fish, a starch, a vegetable or fruit): +" + HeartyBonus.ToString("0.0#", CultureInfo.InvariantCulture));
            if (Flavoured(vessel)) lines.Add("Flavour from the drink in it: +" + FlavourBonus.ToString("0.0#", CultureInfo.InvariantCulture));
            if (m == Dishes.Method.Cold) // the preserver keeps a cold dish longer
            {
                string preserver = Preserver(vessel);
                // A keep below 2 can only be the spice rate.
                if (preserver != null) lines.Add("Kept by its " + preserver + ": " + (Keeps(preserver) < PreservedKeeps ? "keeps a quarter longer (lime, salt or cider keep it twice as long)." : "keeps twice as long."));
                else
                {
                    // Match skips the preserver rule, so the dish the food would be can still be
                    // named.
                    var unpreserved = Match(vessel, m);
                    lines.Add(unpreserved != null ? unpreserved.name + " needs a preserver (lime, salt or cider) to be a named dish, and to keep twice as long." : "No preserver (lime, salt or cider): it keeps as raw food does.");
                }
            }
            return lines;
        }

        // how much of the raw food cures in the given hours; something new in starts the cure again
        internal static float CureAmount(float raw, ref float clock, ref float lastRaw, float hours)
        {
            // With nothing raw or no time passed, nothing cures. The raw amount is still recorded
            // so the next call can spot an addition.
            if (raw <= 0.0001f || hours <= 0f) { lastRaw = Mathf.Max(0f, raw); return 0f; }
            // A raw amount more than 0.01 above what was left means something was added, and the
            // cure starts over.
            if (raw > lastRaw + 0.01f) clock = 0f;   // something new in - a new cure
            float rawLeft = 1f - clock;
            clock = clock + hours;
            // The remaining raw cures evenly over what is left of one hour of clock. Raw 10 at
            // clock 0 over 0.25 h cures 2.5, and the next 0.25 h cures 7.5 × 0.25 / 0.75 = 2.5.
            // Once the clock reaches 1, all that is left cures.
            float cured = rawLeft <= hours ? raw : raw * hours / rawLeft;
            lastRaw = raw - cured;
            return cured;
        }

        // a cold dish under cure: fish and enough lime to cure it
        internal static bool Curing(Component vessel)
        {
            var sh = MindVittles.SharesOf(vessel);
            float fish = ShareOf(sh, IsFish), lime = ShareOf(sh, f => f == "lime");
            // Lime must reach 1.5% and a tenth of the fish share, so fish at 0.5 needs lime at
            // 0.05.
            return fish >= Present && lime >= Mathf.Max(Present, fish * 0.1f);
        }

        // the cure percentage words, nothing when the dish isn't curing under lime
        internal static string CuringWords(ShipItemSoup cold)
        {
            if (cold == null || cold.currentUncookedEnergy <= 0.0001f || !Curing(cold)) return "";
            float p = cold.GetCurrentCookedPercentage();
            // At 99.9% or more the cure counts as done.
            return p < 0.999f ? CuringWords(p) : "";            // cured: the words are dropped
        }
        /// <summary>
        /// A value of 0.456 reads " (curing 46%)". Values are clamped to 0..100%.
        /// </summary>
        internal static string CuringWords(float cured) => " (curing " + (Mathf.Clamp01(cured) * 100f).ToString("0", CultureInfo.InvariantCulture) + "%)";

        /// <summary>
        /// Order settles ties in Match. Figgy dowdy comes before Plum duff, so dates, dough and
        /// spices alone make Figgy dowdy. Burgoo and Skillygalee are kept apart by thick and thin.
        /// </summary>
        internal static readonly Dish[] All =
        {
            new Dish { name = "Pease soup",    method = Method.Pot, needs = new[] { Any("peas"), Any("pork") }, own = Any("peas","pork") },
            new Dish { name = "Lobscouse",     method = Method.Pot, needs = new[] { Any("pork","lamb"), Any("sea biscuit"), Any("potato") }, own = Any("pork","lamb","sea biscuit","potato","carrot") },
            new Dish { name = "Ship's chowder",method = Method.Pot, needs = new[] { IsFish, Any("sea biscuit"), Any("potato") }, own = f => IsFish(f) || f=="sea biscuit" || f=="potato" },
            new Dish { name = "Bubble and squeak", method = Method.Pan, needs = new[] { Any("pork"), Any("cabbage") }, own = Any("pork","cabbage") },
            new Dish { name = "Cracker hash",  method = Method.Pan, needs = new[] { Any("sea biscuit"), Any("pork","sausage") }, own = Any("sea biscuit","pork","sausage") },
            new Dish { name = "Salmagundi",    method = Method.Cold, needs = new[] { f => IsMeat(f) || IsFish(f), f => Cheese.Contains(f), Any("cucumber","cabbage") }, own = f => IsMeat(f) || IsFish(f) || Cheese.Contains(f) || f=="cucumber" || f=="cabbage" || f=="egg" || f=="eggs" },
            new Dish { name = "Ceviche",       method = Method.Cold, needs = new[] { IsFish, Any("lime") }, own = f => IsFish(f) || f=="lime" || f=="cucumber", cured = true },
            new Dish { name = "Burgoo",        method = Method.Pot, needs = new[] { Any("oatmeal") }, own = Any("oatmeal"), thick = true },
            new Dish { name = "Skillygalee",   method = Method.Pot, needs = new[] { Any("oatmeal") }, own = Any("oatmeal"), thin = true },
            new Dish { name = "Fried fish",    method = Method.Pan, needs = new[] { IsFish, Any("flour") }, own = f => IsFish(f) || f=="flour" },
            new Dish { name = "Dandyfunk",     method = Method.Oven, needs = new[] { Any("sea biscuit"), IsMeat }, own = f => f=="sea biscuit" || IsMeat(f) },
            new Dish { name = "Sea pie",       method = Method.Oven, needs = new[] { IsMeat, Any("peas"), Any("dough") }, own = f => IsMeat(f) || f=="peas" || f=="dough" || f=="egg" },
            new Dish { name = "Shepherd's pie",method = Method.Oven, needs = new[] { IsMeat, Any("potato") }, own = f => IsMeat(f) || f=="potato" || f=="peas" || f=="carrot" },
            new Dish { name = "Figgy dowdy",   method = Method.Oven, needs = new[] { Any("dates","date"), Any("dough") }, own = Any("dates","date","dough","spices") },
            new Dish { name = "Plum duff",     method = Method.Oven, needs = new[] { IsFruit, Any("dough") }, own = f => IsFruit(f) || f=="dough" || f=="spices" },
            new Dish { name = "Pease pudding", method = Method.Oven, needs = new[] { Any("flour"), Any("peas"), Any("pork") }, own = Any("flour","peas","pork") },
            // rice and cooked rice count as one
            new Dish { name = "Congee",        method = Method.Pot, needs = new[] { Any("rice","cooked rice"), IsFish, Any("coconut","coconut flesh") }, own = f => f=="rice" || f=="cooked rice" || IsFish(f) || f=="coconut" || f=="coconut flesh" },
            new Dish { name = "Pilaf",         method = Method.Pan, needs = new[] { Any("rice","cooked rice"), Any("lamb"), Any("dates","date"), Any("spices") }, own = Any("rice","cooked rice","lamb","dates","date","spices") },
            new Dish { name = "Khichri",       method = Method.Pan, needs = new[] { Any("rice","cooked rice"), Any("peas"), Any("spices") }, own = Any("rice","cooked rice","peas","spices") },
            new Dish { name = "Sauerkraut",    method = Method.Jar, needs = new[] { Any("cabbage") }, own = Any("cabbage"), salted = true }, // needs a preserver, such as salt
            new Dish { name = "Scrambled eggs",method = Method.Pan, needs = new[] { Any("egg", "eggs") }, own = Any("egg","eggs"), least = EggsWorth(2) }
        };
    }
}
