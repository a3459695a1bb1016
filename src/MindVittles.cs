using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Vittles
{
    // Mind Vittles: the game keeps only totals in a pot (energy, water, protein...), so what went
    // into each vessel is written down here, by the vessel's save id - the food names with their
    // energy, the named drinks with their units, whether a mix was warmed or baked, and the cure
    // still to come in a bowl or a jar. Dishes reads the shares to name a dish, and the Victualling
    // Book shows a dish's page from them. The records and every other module's state go into the
    // save's mod data just before the game writes it, and come back right after it is read.
    internal static class MindVittles
    {
        private const string Key = "Vittles.vessels";
        private const int HeatedFlag = 1, BakedFlag = 2, FreshFlag = 4;

        // food name -> energy, and drink name -> units, per vessel id
        private static readonly Dictionary<int, Dictionary<string, float>> _mix = new Dictionary<int, Dictionary<string, float>>();
        private static readonly Dictionary<int, Dictionary<string, float>> _drinks = new Dictionary<int, Dictionary<string, float>>();
        private static readonly Dictionary<int, int> _flags = new Dictionary<int, int>();
        // x: how far the cure has gone (0..1), y: the food per unit still to come from it
        private static readonly Dictionary<int, Vector2> _cure = new Dictionary<int, Vector2>();

        // Callers cache what they read off the records and compare this, so every change to a mix,
        // its drinks or its flags moves it on. The cure does not: it changes every frame, and
        // nothing cached depends on it.
        internal static int Version;
        // Moved on by every load, so a pan sees each load once.
        internal static int LoadSerial;
        // The save just loaded was written before these records were kept.
        internal static bool LegacyLoad;

        // The names the shared foods count as, by kind: the whole foods 0-3 and their cut pieces
        // 4-7 (a wedge of cabbage is cabbage, a pile of peas is peas).
        private static readonly string[] SharedWhole = { "cabbage", "peas", "lime", "sea biscuit" };

        // --- the record of each vessel ---------------------------------------------------

        internal static int IdOf(Component vessel)
        {
            if (vessel == null) return 0;
            SaveablePrefab sp = vessel.GetComponent<SaveablePrefab>();
            if (sp != null && sp.instanceId != 0) return sp.instanceId;
            // A vessel with no save id is kept for this session under a key a save id does not
            // take, and is never written to the save.
            return int.MinValue | (vessel.gameObject.GetInstanceID() & 0x3FFFFFFF);
        }

        internal static void Record(ShipItemSoup pot, string food, float energy)
        {
            int id = IdOf(pot);
            if (id == 0 || string.IsNullOrEmpty(food) || !(energy > 0f)) return;
            Add(Table(_mix, id), food, energy);
            Version++;
        }

        // Each food's share of the recorded energy, the largest first; empty when nothing is known.
        internal static List<KeyValuePair<string, float>> SharesOf(Component vessel)
        {
            var l = new List<KeyValuePair<string, float>>();
            Dictionary<string, float> m;
            if (!_mix.TryGetValue(IdOf(vessel), out m)) return l;
            float total = Sum(m);
            if (total <= 0f) return l;
            foreach (var kv in m) if (kv.Value > 0f) l.Add(new KeyValuePair<string, float>(kv.Key, kv.Value / total));
            // Equal shares go by name, so the order does not change from one reading to the next.
            l.Sort((a, b) => { int c = b.Value.CompareTo(a.Value); return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key); });
            return l;
        }

        internal static float EnergyOf(Component vessel)
        {
            Dictionary<string, float> m;
            return _mix.TryGetValue(IdOf(vessel), out m) ? Sum(m) : 0f;
        }

        // Forgets what went in, with the flags and the cure; the drinks go with ClearDrinks.
        internal static void Clear(Component vessel)
        {
            int id = IdOf(vessel);
            bool had = _mix.Remove(id) | _flags.Remove(id);
            _cure.Remove(id);
            if (had) Version++;
        }

        internal static void ScaleMix(ShipItemSoup pot, float keep)
        {
            Scale(_mix, IdOf(pot), keep);
            Version++;
        }

        // A share of one vessel's food and drink moves into another: the source keeps the rest, and
        // the target blends it with what it has, or starts over with it when it was empty.
        internal static void Transfer(Component from, Component to, float share, bool fresh)
        {
            int a = IdOf(from), b = IdOf(to);
            if (a == 0 || b == 0 || a == b) return;
            share = Mathf.Clamp01(share);
            if (fresh)
            {
                _mix.Remove(b);
                _drinks.Remove(b);
            }
            Move(_mix, a, b, share);
            Move(_drinks, a, b, share);
            Version++;
        }

        // --- drinks ----------------------------------------------------------------------

        internal static void AddDrink(ShipItemSoup pot, string drink, float amount)
        {
            int id = IdOf(pot);
            if (id == 0 || string.IsNullOrEmpty(drink) || !(amount > 0f)) return;
            Add(Table(_drinks, id), drink, amount);
            Version++;
        }

        internal static Dictionary<string, float> Drinks(Component vessel)
        {
            Dictionary<string, float> d;
            return _drinks.TryGetValue(IdOf(vessel), out d) ? d : null;
        }

        internal static float DrinkUnits(Component vessel)
        {
            Dictionary<string, float> d = Drinks(vessel);
            return d != null ? Sum(d) : 0f;
        }

        internal static void ScaleDrinks(ShipItemSoup pot, float factor)
        {
            Scale(_drinks, IdOf(pot), factor);
            Version++;
        }

        internal static void ClearDrinks(ShipItemSoup pot)
        {
            if (_drinks.Remove(IdOf(pot))) Version++;
        }

        // --- flags and curing ------------------------------------------------------------

        internal static bool Heated(ShipItemSoup pot) { return HasFlag(pot, HeatedFlag); }
        internal static void SetHeated(ShipItemSoup pot) { SetFlag(pot, HeatedFlag); }
        internal static bool Baked(ShipItemSoup pot) { return HasFlag(pot, BakedFlag); }
        internal static void SetBaked(ShipItemSoup pot) { SetFlag(pot, BakedFlag); }
        // A mix begun since the records were kept: freshly cut, not carried over from an old save.
        internal static bool Fresh(ShipItemSoup pot) { return HasFlag(pot, FreshFlag); }
        internal static void MarkFresh(ShipItemSoup pot) { SetFlag(pot, FreshFlag); }

        // True while the vessel's food is still curing under lime.
        internal static bool CureOf(Component vessel, out float cure, out float raw)
        {
            Vector2 c;
            bool curing = _cure.TryGetValue(IdOf(vessel), out c);
            cure = curing ? c.x : 1f;
            raw = curing ? c.y : 0f;
            return curing;
        }

        // A cure that is done, or has nothing left to give, is no cure at all.
        internal static void SetCure(Component vessel, float cure, float raw)
        {
            int id = IdOf(vessel);
            if (id == 0) return;
            if (cure >= 0.999f || raw <= 0.0001f) _cure.Remove(id);
            else _cure[id] = new Vector2(Mathf.Clamp01(cure), raw);
        }

        // The cure goes on for the hours given, evenly over what is left of Dishes.CureHours, as a
        // pot's does (Dishes.CureAmount); returns the food per unit it gave.
        internal static float CureOn(Component vessel, float hours)
        {
            int id = IdOf(vessel);
            Vector2 c;
            if (hours <= 0f || !_cure.TryGetValue(id, out c)) return 0f;
            float step = hours / Dishes.CureHours;
            float left = 1f - c.x;
            if (step >= left - 0.001f)
            {
                _cure.Remove(id);
                return c.y;
            }
            float gained = c.y * step / left;
            _cure[id] = new Vector2(c.x + step, c.y - gained);
            return gained;
        }

        // --- names -----------------------------------------------------------------------

        // The whole food a piece counts as in a dish.
        internal static string FoodName(ShipItem food)
        {
            if (ReferenceEquals(food, null)) return "";
            string own = VFoods.Ingredient(food.gameObject);
            if (own != null) return own;
            int shared = SailwindProvisions.Provisions.FoodKindOf(food.gameObject);
            if (shared >= 0 && shared < 8) return SharedWhole[shared % 4];
            // The object's own name: a food just put into a pot is already being destroyed, and
            // its object keeps the name to the end of the frame.
            string n = (food.gameObject.name ?? "").Replace("(Clone)", "").Trim().ToLowerInvariant();
            // The game's item names begin with their number: "64 potato slice".
            int sp = n.IndexOf(' ');
            if (sp > 0 && char.IsDigit(n[0])) n = n.Substring(sp + 1);
            // A cured piece is still its meat or fish.
            if (n.StartsWith("salted ")) n = n.Substring(7);
            else if (n.StartsWith("salt ")) n = n.Substring(5);
            if (n.EndsWith(" slices")) n = n.Substring(0, n.Length - 7);
            else if (n.EndsWith(" slice")) n = n.Substring(0, n.Length - 6);
            n = n.Trim();
            // The game's lamb chop, and a slice of it, is the lamb every dish asks for.
            return n == "lamb chop" ? "lamb" : n;
        }

        internal static string PotDishName(ShipItemSoup pot)
        {
            Dishes.Dish d = Dishes.Recognise(pot, Dishes.Method.Pot);
            return d != null ? d.name : "soup";
        }

        internal static string MugDish(ShipItemBottle mug)
        {
            Dishes.Dish d = Dishes.Recognise(mug, Dishes.Method.Pot);
            return d != null ? d.name.ToLowerInvariant() : "soup";
        }

        // --- the game's hooks --------------------------------------------------------------

        // Food put into a pot by the game's own way. A pan adds its food itself (SkilletItem), and
        // the game's insert is stopped there.
        public static void AfterInsertFood(ShipItemSoup __instance, object[] __args)
        {
            try
            {
                ShipItemFood food = __args != null && __args.Length > 0 ? __args[0] as ShipItemFood : null;
                // The food is read as it was put in: the game destroys it in the insert.
                if (__instance == null || ReferenceEquals(food, null) || __instance.GetComponent<SkilletItem>() != null) return;
                Vector2 ae = food.GetActualAndPotentialEnergy();
                float energy = ae.x + ae.y;
                if (energy <= 0f) return;
                // Into a pot that held no food: whatever was written of an earlier dish goes.
                if (__instance.currentEnergy + __instance.currentUncookedEnergy - energy <= 0.01f) Clear(__instance);
                Record(__instance, FoodName(food), energy);
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (mind vittles): " + e.Message); }
        }

        public static void BeforeSaveModData(SaveLoadManager __instance)
        {
            if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
            HashSet<int> alive = Alive(__instance);
            Try("the vessels", () => GameState.modData[Key] = Write(alive));
            Try("the bread", () => Bake.BeforeSave(alive));
            Try("the flour", () => Dry.BeforeSave(alive));
            Try("the hens", () => Hens.BeforeSave(alive));
            Try("the jars", () => Jars.BeforeSave(alive));
            Try("the salt meat", () => SaltMeat.BeforeSave(alive));
        }

        public static void AfterLoadModData()
        {
            string data = null;
            bool has = GameState.modData != null && GameState.modData.TryGetValue(Key, out data);
            Try("the vessels", () => Read(data));
            LegacyLoad = !has;
            LoadSerial++;
            Version++;
            Try("the bread", Bake.AfterLoad);
            Try("the flour", Dry.AfterLoad);
            Try("the hens", Hens.AfterLoad);
            Try("the jars", Jars.AfterLoad);
            Try("the salt meat", SaltMeat.AfterLoad);
            Try("the recipes", Recipes.Upgrade);
        }

        // The Vittles key held and use pressed on a dish: the book opens at its page (with a full
        // hand, OpenAt says to put it down), and the press does nothing else.
        public static void AfterMainButtonDown(GoPointer __instance, ref bool __result)
        {
            try
            {
                if (!__result || __instance == null || VittlesPlugin.CheckVittles == null || !VittlesPlugin.CheckVittles.Value) return;
                if (VittlesPlugin.VittlesKey == null || !Input.GetKey(VittlesPlugin.VittlesKey.Value)) return;
                Component dish = DishAt(__instance.GetPointedAtItem());
                if (dish == null) return;
                VictuallingBook.OpenAt(dish);
                __result = false;
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (mind vittles): " + e.Message); }
        }

        // A pot, a boiler or a pan; a bowl; and the jar and the coop, whose pages Jars and Hens write.
        private static Component DishAt(GoPointerButton pointed)
        {
            if (pointed == null) return null;
            Component c = pointed.GetComponent<ShipItemSoup>();
            if (c == null) c = pointed.GetComponent<BowlItem>();
            if (c == null) c = pointed.GetComponent<JarItem>();
            if (c == null) c = pointed.GetComponent<CoopItem>();
            return c;
        }

        // The stove mod's ladle moves soup between a copper boiler and another vessel on its own;
        // the levels of everything it may touch are read before, and the record follows the soup
        // from the one that lost to the one that gained.
        private static readonly List<KeyValuePair<Component, float>> _ladle = new List<KeyValuePair<Component, float>>();

        public static void BeforeLadle(ShipItemSoup pot)
        {
            _ladle.Clear();
            try
            {
                var seen = new HashSet<Component>();
                Action<Component> note = c => { if (c != null && seen.Add(c)) _ladle.Add(new KeyValuePair<Component, float>(c, Level(c))); };
                note(pot);
                GoPointer pointer = UnityEngine.Object.FindObjectOfType<GoPointer>();
                PickupableItem held = pointer != null ? pointer.GetHeldItem() : null;
                if (held != null)
                {
                    Component hv = held.GetComponent<ShipItemSoup>();
                    note(hv != null ? hv : held.GetComponent<ShipItemBottle>());
                }
                foreach (ShipItemSoup s in UnityEngine.Object.FindObjectsOfType<ShipItemSoup>())
                    if (s != null && s.GetComponent("GRBoiler") != null) note(s);
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (ladle): " + e.Message); }
        }

        public static void AfterLadle(ShipItemSoup pot)
        {
            try
            {
                Component from = null, to = null;
                float lost = 0.001f, gained = 0.001f, fromWas = 0f, toWas = 0f;
                foreach (var kv in _ladle)
                {
                    if (kv.Key == null) continue;
                    float d = Level(kv.Key) - kv.Value;
                    if (-d > lost) { lost = -d; from = kv.Key; fromWas = kv.Value; }
                    if (d > gained) { gained = d; to = kv.Key; toWas = kv.Value; }
                }
                if (from == null) return;
                float share = lost / fromWas;
                if (to != null) Transfer(from, to, share, toWas <= 0.001f);
                else
                {
                    ShipItemSoup s = from.GetComponent<ShipItemSoup>();
                    ScaleMix(s, 1f - share);
                    ScaleDrinks(s, 1f - share);
                }
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (ladle): " + e.Message); }
            finally { _ladle.Clear(); }
        }

        private static float Level(Component c)
        {
            ShipItemSoup s = c.GetComponent<ShipItemSoup>();
            if (s != null) return s.currentWater;
            ShipItemBottle b = c.GetComponent<ShipItemBottle>();
            return b != null ? b.health : 0f;
        }

        // --- the dish's page -----------------------------------------------------------------

        internal static bool KeepFrom(Component dish, string name)
        {
            try
            {
                Dishes.Method m;
                float food, prot, vit, thirst;
                string unit;
                if (!Serving(dish, out m, out food, out prot, out vit, out thirst, out unit)) return false;
                return Recipes.Keep(name, dish, m, food, prot, vit);
            }
            catch (Exception e)
            {
                VittlesPlugin.Log.LogWarning("Vittles (mind vittles): " + e.Message);
                return false;
            }
        }

        internal static void PageFor(Component dish, out string title, out List<string> lines, out bool canKeep)
        {
            title = "";
            lines = new List<string>();
            canKeep = false;
            try
            {
                if (dish == null) return;
                CoopItem coop = dish.GetComponent<CoopItem>();
                if (coop != null) { Hens.Page(coop, lines, out title); return; }
                JarItem jar = dish.GetComponent<JarItem>();
                if (jar != null)
                {
                    Jars.Page(jar, lines, out title);
                    canKeep = Jars.Of(jar) != null && SharesOf(jar).Count > 0;
                    return;
                }
                BowlItem bowl = dish.GetComponent<BowlItem>();
                ShipItemSoup pot = dish.GetComponent<ShipItemSoup>();
                if (bowl != null) canKeep = BowlPage(bowl, ref title, lines);
                else if (pot != null && pot.GetComponent<SkilletItem>() != null) canKeep = PanPage(pot.GetComponent<SkilletItem>(), ref title, lines);
                else if (pot != null) canKeep = PotPage(pot, ref title, lines);
                else title = Cap(dish.name);
            }
            catch (Exception e)
            {
                lines.Add("(Mind Vittles could not read it: " + e.Message + ")");
                VittlesPlugin.Log.LogWarning("Vittles (mind vittles): " + e.Message);
            }
            if (string.IsNullOrEmpty(title)) title = "A dish";
            if (lines.Count == 0) lines.Add("Nothing in it.");
        }

        private static bool PotPage(ShipItemSoup pot, ref string title, List<string> lines)
        {
            bool boiler = pot.GetComponent("GRBoiler") != null;
            string vessel = boiler ? "Copper boiler" : "Pot";
            if (SaltMeat.Page(pot, lines, ref title)) return false;
            if (Dry.IsDoughPot(pot))
            {
                title = "Dough";
                Dry.Page(pot, lines);
                return false;
            }
            float food = pot.currentEnergy + pot.currentUncookedEnergy;
            if (pot.currentSalted >= SailwindProvisions.Provisions.GrogMark)
            {
                // The grog keeps the game's own words.
                title = vessel + " of grog";
                lines.Add(Words(pot.description));
                return false;
            }
            if (food <= 0.01f)
            {
                title = pot.currentWater > 0.001f ? vessel + " of " + Pots.LiquidWords(pot) : vessel;
                if (pot.currentWater <= 0.001f) lines.Add("Empty. Fill it with water (or beer, cider or wine) and put food in for a soup; dry, off the fire, it mixes slices cold.");
                else
                {
                    lines.Add(N(pot.currentWater) + " of " + N(pot.GetCapacity()) + " - no food in it yet.");
                    lines.Add("Each sip: thirst +" + N(Pots.HydrationPerUnit(pot)) + ".");
                }
                return false;
            }
            bool mix = ColdPot.IsColdMix(pot);
            bool warm = ColdPot.Warm(pot);
            Dishes.Method m = !mix ? Dishes.Method.Pot : warm ? Dishes.Method.Pan : Dishes.Method.Cold;
            Dishes.Dish d = Dishes.Recognise(pot, m);
            title = !mix ? Cap(PotDishName(pot)) : d != null ? d.name : warm ? "Warm mix" : "Cold mix";
            lines.Add(vessel + ", " + (mix ? N(food) + " of food" : N(pot.currentWater) + " of " + N(pot.GetCapacity()) + " - " + Pots.LiquidWords(pot)) + ".");
            Contents(pot, lines);
            float cooked = pot.GetCurrentCookedPercentage();
            if (mix && !warm) lines.Add("A cold mix: it is eaten as it stands" + Dishes.CuringWords(pot) + ". Set on the fire, it becomes a warm mix.");
            else lines.Add("Cooked " + Pct(cooked) + (mix ? ", a warm mix." : "."));
            ColdPot cp = pot.GetComponent<ColdPot>();
            Keeping(pot.GetSpoiledPercentage(), Hot(pot), cp != null && cp.PreservedNow ? cp.PreservedBy : 1f, lines);
            Gives(pot, lines);
            lines.AddRange(Dishes.Explain(pot, m));
            return SharesOf(pot).Count > 0;
        }

        private static bool PanPage(SkilletItem sk, ref string title, List<string> lines)
        {
            ShipItemSoup p = sk.Soup;
            title = Cap(sk.Pan);
            if (Bake.HasLoad(p) || sk.Grilling != null || sk.Energy <= 0.01f)
            {
                // Dough, a grilling piece or nothing: the pan's own words say it.
                sk.Describe();
                if (sk.Energy <= 0.01f && !Bake.HasLoad(p) && sk.Grilling == null) lines.Add("Empty. Put cut food in it: cold it is a mixing bowl, on the fire a stir-fry; in an oven it bakes.");
                else lines.Add(Words(p.description));
                return false;
            }
            bool cold = !sk.Heated;
            title = Cap(sk.DishWord());
            lines.Add(Cap(sk.Pan) + ", " + N(sk.Energy) + " of " + N(VittlesPlugin.Holds.Value) + " of food.");
            Contents(p, lines);
            if (cold) lines.Add("A cold mix: it is eaten as it stands" + Dishes.CuringWords(p) + ". On the fire it becomes a stir-fry.");
            else
            {
                float burn = sk.Burn;
                lines.Add((sk.Method == Dishes.Method.Oven ? "Baked " : "Cooked ") + Pct(p.GetCurrentCookedPercentage())
                    + (burn >= 0.99f ? ", burnt." : burn > 0f ? ", burning (" + Pct(burn) + ")." : "."));
            }
            Keeping(p.GetSpoiledPercentage(), Hot(p), sk.PreservedNow ? sk.PreservedBy : 1f, lines);
            Gives(sk, lines);
            lines.AddRange(Dishes.Explain(p, sk.Method));
            return SharesOf(p).Count > 0;
        }

        private static bool BowlPage(BowlItem bowl, ref string title, List<string> lines)
        {
            ShipItemBottle b = bowl.Bottle;
            int liq = bowl.Liquid;
            title = "Bowl";
            if (b == null || b.health <= 0f || (liq != VittlesPlugin.LiquidStirFry && liq != VittlesPlugin.LiquidSoup))
            {
                lines.Add("Empty. Hold it and click a pot of soup, or a pan or pot of a dish, to serve into it.");
                return false;
            }
            Dishes.Method m = BowlMethod(bowl);
            Dishes.Dish d = Dishes.Recognise(bowl, m);
            title = d != null ? d.name : liq == VittlesPlugin.LiquidSoup ? "Soup" : bowl.cold ? "Cold mix" : bowl.pie != 0 ? Cap(Pies.OwnWord(bowl)) : "Stir-fry";
            lines.Add("Bowl, " + N(b.health) + " of " + N(b.GetCapacity()) + (liq == VittlesPlugin.LiquidSoup ? " sips." : " bites."));
            Contents(bowl, lines);
            float cure, raw;
            if (liq == VittlesPlugin.LiquidStirFry && bowl.cold) lines.Add("A cold mix" + (CureOf(bowl, out cure, out raw) ? Dishes.CuringWords(cure) : "") + ".");
            else if (liq == VittlesPlugin.LiquidStirFry) lines.Add(bowl.look >= 2 ? "Burnt." : bowl.look == 0 ? "Raw." : "Cooked.");
            bool preserved = liq == VittlesPlugin.LiquidStirFry && bowl.cold && Dishes.Preserver(bowl) != null;
            Keeping(bowl.spoil, bowl.heat > Cooling.Hot, preserved ? Dishes.KeepsOf(bowl) : 1f, lines);
            Gives(bowl, lines);
            lines.AddRange(Dishes.Explain(bowl, m));
            return SharesOf(bowl).Count > 0;
        }

        private static Dishes.Method BowlMethod(BowlItem bowl)
        {
            return bowl.Liquid == VittlesPlugin.LiquidSoup ? Dishes.Method.Pot : bowl.cold ? Dishes.Method.Cold : bowl.pie != 0 ? Dishes.Method.Oven : Dishes.Method.Pan;
        }

        // What went in and the drink in it.
        private static void Contents(Component v, List<string> lines)
        {
            var shares = SharesOf(v);
            if (shares.Count == 0) lines.Add("What went into it was not written down.");
            else
            {
                var parts = new List<string>();
                foreach (var kv in shares) parts.Add(kv.Key + " " + Mathf.RoundToInt(kv.Value * 100f) + "%");
                lines.Add("What went in: " + string.Join(", ", parts.ToArray()) + ".");
            }
            Dictionary<string, float> d = Drinks(v);
            if (d == null) return;
            var drinks = new List<string>();
            // The same cut as the pot's own words and the kept recipe.
            foreach (var kv in d) if (kv.Value > 0.05f) drinks.Add(kv.Key + " " + N(kv.Value));
            if (drinks.Count > 0) lines.Add("Drink in it: " + string.Join(", ", drinks.ToArray()) + ".");
        }

        // How fresh it is and how long it keeps: a dish off the fire goes off over a day at the
        // bowl's and the jar's pace, and a preserver slows it.
        private static void Keeping(float spoil, bool hot, float slow, List<string> lines)
        {
            if (spoil > 0.9f) { lines.Add("ROTTEN - it will do you harm."); return; }
            string fresh = spoil < 0.05f ? "Fresh" : Pct(spoil) + " gone off";
            if (hot) lines.Add(fresh + ", and still hot: it does not go off until it cools.");
            else lines.Add(fresh + ": rotten in about " + TimeText.Span(Mathf.Max(1f, (0.9f - spoil) * 24f * Mathf.Max(1f, slow))) + ".");
        }

        private static bool Hot(ShipItemSoup pot)
        {
            CookableFood cf = pot.GetComponent<CookableFood>();
            return cf != null && cf.GetCurrentHeat() >= Cooling.Hot;
        }

        private static void Gives(Component dish, List<string> lines)
        {
            Dishes.Method m;
            float food, prot, vit, thirst;
            string unit;
            if (!Serving(dish, out m, out food, out prot, out vit, out thirst, out unit)) return;
            lines.Add("Each " + unit + ": hunger +" + N(food) + ", protein +" + N(prot) + ", vitamins +" + N(vit)
                + (Mathf.Abs(thirst) < 0.05f ? "." : ", thirst " + (thirst > 0f ? "+" : "-") + N(Mathf.Abs(thirst)) + (thirst < 0f ? " (the salt)." : ".")));
        }

        // What one serving gives, reckoned as the serving itself is (BowlItem, SkilletItem.Serve):
        // a sip of soup for each unit of water, a bite of a mix for each BiteEnergy of its food.
        private static bool Serving(Component dish, out Dishes.Method m, out float food, out float prot, out float vit, out float thirst, out string unit)
        {
            m = Dishes.Method.Pot; food = prot = vit = thirst = 0f; unit = "sip";
            if (dish == null) return false;
            JarItem jar = dish.GetComponent<JarItem>();
            if (jar != null)
            {
                Jars.Content c = Jars.Of(jar);
                if (c == null) return false;
                m = c.soup ? Dishes.Method.Pot : (Dishes.Method)Mathf.Clamp(c.method, 0, 4);
                food = c.food; prot = c.prot; vit = c.vit;
                thirst = c.soup ? 8f : -c.salt;
                unit = c.soup ? "sip" : "bite";
                return true;
            }
            BowlItem bowl = dish.GetComponent<BowlItem>();
            if (bowl != null)
            {
                int liq = bowl.Liquid;
                if (liq != VittlesPlugin.LiquidStirFry && liq != VittlesPlugin.LiquidSoup) return false;
                m = BowlMethod(bowl);
                food = bowl.foodPerUnit; prot = bowl.protPerUnit; vit = bowl.vitPerUnit;
                thirst = liq == VittlesPlugin.LiquidSoup ? Liquids.GetLiquidHydration(VittlesPlugin.LiquidSoup) : -bowl.saltPerUnit;
                unit = liq == VittlesPlugin.LiquidSoup ? "sip" : "bite";
                return true;
            }
            ShipItemSoup p = dish.GetComponent<ShipItemSoup>();
            if (p == null) return false;
            float e = p.currentEnergy + p.currentUncookedEnergy;
            if (e <= 0.01f) return false;
            float cooked = p.GetCurrentCookedPercentage();
            SkilletItem sk = p.GetComponent<SkilletItem>();
            float mult;
            if (sk == null && !ColdPot.IsColdMix(p))
            {
                if (p.currentWater <= 0.001f) return false;
                mult = Mathf.Lerp(1f, 1.25f, cooked) + Dishes.Extra(p, Dishes.Method.Pot, cooked);
                food = p.currentEnergy / p.currentWater * 1.5f * mult;
                vit = p.currentVitamins / p.currentWater * mult;
                prot = p.currentProtein / p.currentWater * mult;
                thirst = Pots.HydrationPerUnit(p);
                return true;
            }
            if (sk != null)
            {
                m = sk.Method;
                mult = m == Dishes.Method.Cold ? 1f + Dishes.Extra(p, m, cooked)
                    : (Mathf.Lerp(1f, VittlesPlugin.Bonus.Value, cooked) + Dishes.Extra(p, m, cooked)) * (1f - sk.Burn);
            }
            else
            {
                m = ColdPot.Warm(p) ? Dishes.Method.Pan : Dishes.Method.Cold;
                mult = 1f + Dishes.Extra(p, m, cooked);
            }
            float bite = Mathf.Min(1f, Mathf.Max(0.5f, VittlesPlugin.BiteEnergy.Value) / e);
            food = p.currentEnergy * bite * 1.5f * mult;
            vit = p.currentVitamins * bite * mult;
            prot = p.currentProtein * bite * mult;
            thirst = -p.currentSalted * bite;
            unit = "bite";
            return true;
        }

        // --- the save ----------------------------------------------------------------------

        private static HashSet<int> Alive(SaveLoadManager mgr)
        {
            try
            {
                if (mgr == null) mgr = SaveLoadManager.instance;
                List<SaveablePrefab> all = mgr != null ? mgr.GetCurrentPrefabs() : null;
                if (all == null) return null;
                var ids = new HashSet<int>();
                foreach (SaveablePrefab p in all) if (p != null && p.instanceId != 0) ids.Add(p.instanceId);
                return ids;
            }
            catch (Exception) { return null; }
        }

        // "id|flags|cure|raw|food^energy~...|drink^units~..." for each vessel, joined by ';'.
        private static string Write(HashSet<int> alive)
        {
            var ids = new SortedSet<int>();
            foreach (int id in _mix.Keys) ids.Add(id);
            foreach (int id in _drinks.Keys) ids.Add(id);
            foreach (int id in _flags.Keys) ids.Add(id);
            foreach (int id in _cure.Keys) ids.Add(id);
            var sb = new StringBuilder();
            foreach (int id in ids)
            {
                // Ids below zero are the session's own keys, never a save's.
                if (id <= 0 || (alive != null && !alive.Contains(id))) continue;
                int flags;
                Vector2 cure;
                Dictionary<string, float> mix, drinks;
                _flags.TryGetValue(id, out flags);
                bool curing = _cure.TryGetValue(id, out cure);
                _mix.TryGetValue(id, out mix);
                _drinks.TryGetValue(id, out drinks);
                if (sb.Length > 0) sb.Append(';');
                sb.Append(id.ToString(CultureInfo.InvariantCulture)).Append('|').Append(flags.ToString(CultureInfo.InvariantCulture)).Append('|')
                  .Append(curing ? F(cure.x) : "1").Append('|').Append(curing ? F(cure.y) : "0").Append('|')
                  .Append(Pairs(mix)).Append('|').Append(Pairs(drinks));
            }
            return sb.ToString();
        }

        private static void Read(string data)
        {
            _mix.Clear();
            _drinks.Clear();
            _flags.Clear();
            _cure.Clear();
            if (string.IsNullOrEmpty(data)) return;
            foreach (string entry in data.Split(';'))
            {
                string[] f = entry.Split('|');
                int id, flags;
                // A damaged entry loses only itself.
                if (f.Length < 6 || !int.TryParse(f[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id == 0) continue;
                if (int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out flags) && flags != 0) _flags[id] = flags;
                float cure = P(f[2]), raw = P(f[3]);
                if (cure < 0.999f && raw > 0.0001f) _cure[id] = new Vector2(cure, raw);
                ReadPairs(f[4], _mix, id);
                ReadPairs(f[5], _drinks, id);
            }
        }

        private static string Pairs(Dictionary<string, float> d)
        {
            if (d == null) return "";
            var p = new List<string>();
            foreach (var kv in d) if (kv.Value > 0f) p.Add(Clean(kv.Key) + "^" + F(kv.Value));
            return string.Join("~", p.ToArray());
        }

        private static void ReadPairs(string s, Dictionary<int, Dictionary<string, float>> all, int id)
        {
            if (string.IsNullOrEmpty(s)) return;
            foreach (string p in s.Split('~'))
            {
                int hat = p.LastIndexOf('^');
                float v = hat > 0 ? P(p.Substring(hat + 1)) : 0f;
                if (v > 0f) Add(Table(all, id), p.Substring(0, hat), v);
            }
        }

        // The separators of the save text cannot be in a name.
        private static string Clean(string s) { return s.Replace(";", " ").Replace("|", " ").Replace("~", " ").Replace("^", " "); }
        private static string F(float v) { return v.ToString("0.####", CultureInfo.InvariantCulture); }
        private static float P(string s) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f; }

        // One module that fails to save or load does not stop the others.
        private static void Try(string what, Action a)
        {
            try { a(); }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: saving or loading " + what + " failed - " + e.Message); }
        }

        // --- small helpers ---------------------------------------------------------------------

        private static Dictionary<string, float> Table(Dictionary<int, Dictionary<string, float>> all, int id)
        {
            Dictionary<string, float> d;
            if (!all.TryGetValue(id, out d)) { d = new Dictionary<string, float>(); all[id] = d; }
            return d;
        }

        private static void Add(Dictionary<string, float> d, string name, float v)
        {
            float had;
            d.TryGetValue(name, out had);
            d[name] = had + v;
        }

        private static float Sum(Dictionary<string, float> d)
        {
            float s = 0f;
            foreach (var kv in d) if (kv.Value > 0f) s += kv.Value;
            return s;
        }

        private static void Scale(Dictionary<int, Dictionary<string, float>> all, int id, float keep)
        {
            Dictionary<string, float> d;
            if (!all.TryGetValue(id, out d)) return;
            keep = Mathf.Clamp01(keep);
            foreach (string k in new List<string>(d.Keys)) d[k] *= keep;
            // Dust left by many small takings is no record.
            if (Sum(d) <= 0.0001f) all.Remove(id);
        }

        private static void Move(Dictionary<int, Dictionary<string, float>> all, int a, int b, float share)
        {
            Dictionary<string, float> src;
            if (!all.TryGetValue(a, out src) || src.Count == 0 || share <= 0f) return;
            Dictionary<string, float> dst = Table(all, b);
            foreach (var kv in src) if (kv.Value > 0f) Add(dst, kv.Key, kv.Value * share);
            Scale(all, a, 1f - share);
        }

        private static bool HasFlag(ShipItemSoup pot, int flag)
        {
            int f;
            return _flags.TryGetValue(IdOf(pot), out f) && (f & flag) != 0;
        }

        private static void SetFlag(ShipItemSoup pot, int flag)
        {
            int id = IdOf(pot), f;
            if (id == 0) return;
            _flags.TryGetValue(id, out f);
            if ((f & flag) != 0) return;
            _flags[id] = f | flag;
            Version++;
        }

        // The game's own words on one line, without the look text's markup.
        private static string Words(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            bool tag = false;
            foreach (char ch in s)
            {
                if (ch == '<') tag = true;
                else if (ch == '>') tag = false;
                else if (!tag) sb.Append(ch == '\n' ? ' ' : ch);
            }
            return sb.ToString().Trim();
        }

        private static string Cap(string s) { return string.IsNullOrEmpty(s) ? "" : char.ToUpperInvariant(s[0]) + s.Substring(1); }
        private static string Pct(float v) { return (Mathf.Clamp01(v) * 100f).ToString("0", CultureInfo.InvariantCulture) + "%"; }
        private static string N(float v) { return v.ToString("0.#", CultureInfo.InvariantCulture); }
    }
}
