/*
 * Keeps a book of named dish recipes as one delimited text entry in the save's mod data, parsed
 * lazily and cached. All reparses only when the stored string is not the very instance last parsed
 * or written, and seeds default recipes when there is no entry. Keep and Delete change the cached
 * list and call Save, which rewrites the entry and records the new string so the next All reuses
 * the list. Upgrade runs its one-time additions and note rewrites only when a book entry exists,
 * and marks each with a flag key in the same mod data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Vittles
{
    // ==================================================================== dish recipes
    //
    // A dish holds mixed foods and named liquids in one pot, and that is all the pot
    // knows; what they make together (a soup, a stew, a mash of food and drink) is a
    // RECIPE, written down. The book is seeded with a few sea-cook recipes and grows
    // as dishes are kept under a name: what is in them, their energy, what the foods
    // serve and what their drinks are. The book is one text entry in the save's mod
    // data, rewritten when it is changed.
    internal static class Recipes
    {
        /// <summary>
        /// The mod-data key holding the whole serialized book; the one-time upgrade flags are
        /// sibling keys built on the same prefix.
        /// </summary>
        private const string Key = "Vittles.recipes";

        internal class Recipe
        {
            internal string name;
            internal Dishes.Method method;
            internal List<KeyValuePair<string, float>> shares = new List<KeyValuePair<string, float>>();
            internal List<KeyValuePair<string, float>> drinks = new List<KeyValuePair<string, float>>();
            internal float energy;
            /// <summary>
            /// -1 is written and read back as "-1", so "not given" survives a save.
            /// </summary>
            internal float food;   // -1 when not given
            internal float prot;
            internal float vit;
            internal string note;
        }

        /// <summary>
        /// The exact string instance the cached list was built from, or last written by Save; All
        /// compares it by reference, not by content.
        /// </summary>
        private static string _parsedFrom;
        private static List<Recipe> _list;

        /// <summary>
        /// Turns every separator the format uses (record ';', field '|', pair '~', value '^') into
        /// a harmless character, so a name or note cannot split a record; null becomes "".
        /// </summary>
        private static string Clean(string s) { return (s ?? "").Replace("|", "/").Replace(";", ",").Replace("~", "-").Replace("^", "-").Trim(); }
        /// <summary>
        /// Up to three decimals in invariant culture: 2.5 gives "2.5", 1/3 gives "0.333", -1 gives
        /// "-1".
        /// </summary>
        private static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Unparseable text reads as 0 rather than failing, so a damaged number only zeroes that
        /// field.
        /// </summary>
        private static float P(string s) { float v; return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f; }

        internal static List<Recipe> All
        {
            get
            {
                string cur = null;
                if (GameState.modData != null) GameState.modData.TryGetValue(Key, out cur);
                // With no entry, cur and _parsedFrom are both null, so the seeded list is reused
                // rather than rebuilt; it is not written to mod data until a change calls Save.
                if (_list != null && ReferenceEquals(cur, _parsedFrom)) return _list;
                _parsedFrom = cur;
                // A present but empty entry is read as an empty book, not reseeded.
                _list = cur == null ? Defaults() : Read(cur);
                return _list;
            }
        }

        private static void Save()
        {
            // Creates the mod-data table if the save has none yet, so the write below cannot fail
            // on null.
            if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
            var sb = new StringBuilder();
            foreach (Recipe r in _list)
            {
                // Records are joined by ';' and each has nine '|' fields in the order Read
                // expects: name, method number, shares, drinks, energy, food, prot, vit, note.
                if (sb.Length > 0) sb.Append(';');
                sb.Append(Clean(r.name)).Append('|').Append((int)r.method).Append('|');
                sb.Append(Pairs(r.shares)).Append('|').Append(Pairs(r.drinks)).Append('|');
                sb.Append(F(r.energy)).Append('|').Append(F(r.food)).Append('|').Append(F(r.prot)).Append('|').Append(F(r.vit)).Append('|').Append(Clean(r.note));
            }
            string w = sb.ToString();
            GameState.modData[Key] = w;
            // Storing the written instance lets All see its own write as unchanged and keep the
            // in-memory list.
            _parsedFrom = w;
        }

        private static string Pairs(List<KeyValuePair<string, float>> l)
        {
            var p = new List<string>();
            // Each pair becomes key^value and pairs join with '~', for example "pork^2~peas^1";
            // Clean has already turned ';' into ',', and commas in a key become spaces here.
            foreach (var kv in l) p.Add(Clean(kv.Key).Replace(",", " ").Replace("^", " ") + "^" + F(kv.Value));
            return String.Join("~", p.ToArray());
        }

        private static List<KeyValuePair<string, float>> ReadPairs(string s)
        {
            var l = new List<KeyValuePair<string, float>>();
            if (string.IsNullOrEmpty(s)) return l;
            foreach (string p in s.Split('~'))
            {
                // The last '^' is taken as the split so the value is always the text after it; a
                // missing '^' or an empty key drops that pair.
                int hat = p.LastIndexOf('^');
                if (hat > 0) l.Add(new KeyValuePair<string, float>(p.Substring(0, hat), P(p.Substring(hat + 1))));
            }
            return l;
        }

        private static List<Recipe> Read(string s)
        {
            var l = new List<Recipe>();
            if (string.IsNullOrEmpty(s)) return l;
            foreach (string line in s.Split(';'))
            {
                string[] f = line.Split('|');
                // Lines with fewer than nine fields or an empty name, such as an empty trailing
                // piece, are skipped rather than aborting the whole book.
                if (f.Length < 9 || f[0].Length == 0) continue;
                int m; int.TryParse(f[1], out m);
                // An unparseable method reads as 0 and any number is clamped into 0..4, so a bad
                // value still maps to a method.
                var r = new Recipe { name = f[0], method = (Dishes.Method)Mathf.Clamp(m, 0, 4) };
                r.shares = ReadPairs(f[2]); r.drinks = ReadPairs(f[3]);
                r.energy = P(f[4]); r.food = P(f[5]); r.prot = P(f[6]); r.vit = P(f[7]);
                r.note = f.Length > 8 ? f[8] : "";
                l.Add(r);
            }
            return l;
        }

        private const string SalmagundiNote = "slices of meat or fish (smoked is the old way), cheese, cucumber and cabbage, with a preserver - lime, salt or cider";
        private const string SalmagundiOld = "smoked meat slices, cheese, cucumber and cabbage, with a preserver - lime, salt or cider";

        private static List<Recipe> Defaults()
        {
            var l = new List<Recipe>();
            // Seeded recipes carry no energy and -1 for food, protein and vitamins, marking them
            // as hand-written rather than kept from a real dish.
            Action<string, Dishes.Method, string> add = (n, m, what) => l.Add(new Recipe { name = n, method = m, note = what, food = -1, prot = -1, vit = -1 });
            add("Pease soup", Dishes.Method.Pot, "peas and salted pork, in water or beer");
            add("Lobscouse", Dishes.Method.Pot, "salted pork or lamb, sea biscuit, potato and carrot");
            add("Ship's chowder", Dishes.Method.Pot, "fish, sea biscuit and potato");
            add("Bubble and squeak", Dishes.Method.Pan, "pork and cabbage");
            add("Cracker hash", Dishes.Method.Pan, "sea biscuit crumbles and salted pork or sausage");
            add("Salmagundi", Dishes.Method.Cold, SalmagundiNote);
            add("Ceviche", Dishes.Method.Cold, "raw fish slices, lime and cucumber - the lime cures the fish in about an hour");
            AddLater(l);
            // The seeded list already holds Shepherd's pie through AddLater, so this flag makes
            // Upgrade's step that adds it a no-op for books started from defaults.
            if (GameState.modData != null) GameState.modData["Vittles.recipes.1.0.58"] = "1";
            return l;
        }

        // The further hand-written recipes: name, way of cooking and note.
        private static readonly string[][] Later = new[]
        {
            new[] { "Burgoo", "0", "oatmeal in water, thick: a unit of oatmeal to two of water or less (a sack pours two units - three pours into a pot of ten water)" },
            new[] { "Skillygalee", "0", "a thin gruel: oatmeal in plenty of water - more than two of water to a unit of oatmeal (one pour of the sack into a pot of ten water) - or oatmeal in cider" },
            new[] { "Fried fish", "1", "fish slices and flour" },
            new[] { "Dandyfunk", "3", "sea biscuit crumbles and meat slices, baked in a skillet in the oven" },
            new[] { "Sea pie", "3", "meat slices, peas and dough, baked in a skillet in the oven" },
            new[] { "Shepherd's pie", "3", "meat slices and potato slices, peas and carrot if you have them, baked in a skillet in the oven - a pie with a potato top" },
            new[] { "Plum duff", "3", "fruit slices and dough, with spices if you have them, baked in a skillet in the oven" },
            new[] { "Pease pudding", "3", "flour, peas and salted pork, baked in a skillet in the oven" },
            new[] { "Figgy dowdy", "3", "dates (whole - they are small) and dough, baked in a skillet in the oven" },
            new[] { "Congee", "0", "cooked rice, fish and coconut in water (cook the rice first, then drop the ball in)" },
            new[] { "Pilaf", "1", "rice, lamb slices, dates (whole) and a pinch of spices" },
            new[] { "Khichri", "1", "rice, a pile of peas and a pinch of spices" },
            new[] { "Sauerkraut", "4", "cabbage with salt (or salted cabbage) in water, sealed in a jar three days - then it keeps about three months sealed, a month opened" },
        };

        // Adds each of the further recipes the book does not hold yet.
        private static void AddLater(List<Recipe> l)
        {
            // Matching is by exact name, so a recipe already in the book, including one a player
            // kept under the same name, is not added twice.
            foreach (var defn in Later)
                if (!l.Exists(r => r.name == defn[0]))
                    l.Add(new Recipe { name = defn[0], method = (Dishes.Method)int.Parse(defn[1]), note = defn[2], food = -1, prot = -1, vit = -1 });
        }

        // Recipes added after a save was first made are added once - and the notes of the
        // recipes already in the book are brought up to their final form once, then kept.
        internal static void Upgrade()
        {
            // Any exception during upgrade is swallowed, leaving the book as it stood at that
            // point.
            try
            {
                Dictionary<string, string> d = GameState.modData;
                string raw;
                if (d == null || !d.TryGetValue(Key, out raw)) return; // no book yet: All seeds it
                // Adding the later recipes is idempotent by name; the book is saved and the flag
                // set so this runs once per save.
                if (!d.ContainsKey("Vittles.recipes.1.1")) { AddLater(All); Save(); d["Vittles.recipes.1.1"] = "1"; }
                if (!d.ContainsKey("Vittles.recipes.1.0.44"))
                {
                    List<Recipe> all = All;
                    bool changed = false;
                    foreach (var defn in Later)
                        foreach (Recipe r in all)
                            if (r.name == defn[0] && r.energy <= 0.001f && r.note != defn[2]) { r.note = defn[2]; changed = true; }
                    if (changed) Save();
                    d["Vittles.recipes.1.0.44"] = "1";
                }
                if (!d.ContainsKey("Vittles.recipes.1.0.58"))
                {
                    List<Recipe> all = All;
                    // Shepherd's pie is appended only if no recipe of that name exists; the flag
                    // is set either way.
                    if (!all.Exists(r => r.name == "Shepherd's pie"))
                        foreach (var defn in Later)
                            if (defn[0] == "Shepherd's pie") { all.Add(new Recipe { name = defn[0], method = (Dishes.Method)int.Parse(defn[1]), note = defn[2], food = -1, prot = -1, vit = -1 }); Save(); }
                    d["Vittles.recipes.1.0.58"] = "1";
                }
                List<Recipe> book = All;
                bool renoted = false;
                foreach (Recipe r in book)
                    if (r.name == "Salmagundi" && r.energy <= 0.001f && r.note == SalmagundiOld) { r.note = SalmagundiNote; renoted = true; }
                if (renoted) Save();
            }
            catch (Exception) { }
        }

        // Remember the dish in the vessel as `name`, keeping what is in it now, and
        // how it is given out. Returns false when there is nothing of a dish in it.
        internal static bool Keep(string name, UnityEngine.Component vessel, Dishes.Method method,
            float food, float prot, float vit)
        {
            List<KeyValuePair<string, float>> shares = MindVittles.SharesOf(vessel);
            // Nothing is saved when the vessel holds no food shares, so a pot of only liquids
            // cannot be kept as a recipe.
            if (shares.Count == 0) return false;
            List<Recipe> all = All;
            // The name is cleaned of separator characters; if nothing is left, a generic name is
            // used. Duplicate names are not checked.
            var r = new Recipe { name = Clean(name).Length > 0 ? Clean(name) : "A dish of my own",
                method = method, food = food, prot = prot, vit = vit, note = "" };
            r.shares.AddRange(shares);
            r.energy = MindVittles.EnergyOf(vessel);
            Dictionary<string, float> d = MindVittles.Drinks(vessel);
            // Drinks of 0.05 units or less are left out, the same trace threshold LiquidWords
            // uses.
            if (d != null) foreach (var kv in d) if (kv.Value > 0.05f) r.drinks.Add(kv);
            all.Add(r);
            Save();
            return true;
        }

        internal static void Delete(int i)
        {
            List<Recipe> all = All;
            // An out-of-range index is ignored, so a stale list position removes nothing.
            if (i < 0 || i >= all.Count) return;
            all.RemoveAt(i);
            Save();
        }

        // --- what each way of cooking does, in plain words. -------------------------

        internal static string MethodText(Dishes.Method m)
        {
            switch (m)
            {
                case Dishes.Method.Jar: return "Preserved: fill a jar from a pot, a pan or a bowl and seal it in a pot of boiling water. Sealed, it keeps twenty times as long.";
                case Dishes.Method.Oven: return "Baked: put the slices (and dough or flour) in a skillet and the skillet in an oven - the Brick Galley's or the Camboose's (open its oven door and click the skillet into the oven) - or on the Brodie's gridiron, until it is cooked. Serve it into bowls.";
                case Dishes.Method.Pan: return "A stir-fry: cut the food on a table and put the slices in a skillet or wok on the fire; take it off when it is cooked, before it burns.";
                case Dishes.Method.Pot: return "A soup, cooked in a pot or a copper boiler: water (or beer, cider or wine) first, then the food, on the fire until it is cooked.";
                // Cold, and any method value not listed above, gets the cold-mix text.
                default: return "A cold mix: cut the food on a table and put the slices in a skillet, wok or dry pot that is NOT on the fire, then serve it into bowls. A preserver (lime, salt or cider) keeps it twice as long.";
            }
        }
    }
}
