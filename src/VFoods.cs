/*
 * Adds new foods to the game by copying one of its food prefabs for each kind and dressing the
 * copy with a generated or bundled shape, its own materials, nutrition, slicing and collider. The
 * donor is found by name in the game's PrefabsDirectory and cached. Template builds one inactive
 * pattern per kind from it, which Spawn and cutting copy, and PutFoods places each pattern in the
 * directory at NumberBase + kind so saves can point at it, unless something else already sits at
 * that number. After each save the kind and a coconut's drink count are written as a mark in
 * extraValue4; after each load the mark says which kind to check or, for a food saved under its
 * donor's number, which kind to dress it as. Hooks around cutting, eating and material updates cut
 * foods into their own pieces, let the coconut be drunk four times and switch the egg between its
 * shell and fried shapes. Nothing can be built until the game's directory exists; lookups made
 * before then return nothing and are tried again later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using SailwindProvisions;

namespace Vittles
{
    // The mod's own foods: dough, rice ball, coconut, beef, egg and the bread
    // shapes, each made from one of the game's foods and dressed as its own.
    // Each kind saves under its own number (NumberBase + kind) in the game's
    // item list:
    //   32730 dough ball      32731 dough half      32732 dough piece
    //   32733 cooked rice     32734 coconut         32735 coconut flesh
    //   32736 beef            32737 beef slice      32738 egg
    //   32739 salted loaf     32740 baguette        32741 bun
    //   32742 salted baguette 32743 rice cake
    // A save also carries a mark in extraValue4: SaveMark + kind, plus a tenth
    // for each drink taken from a coconut. A save from before the numbers is
    // found by that mark on its donor's number and dressed at load. Where
    // another mod holds a number, it is not taken and the kind saves under
    // its donor's number with the mark.
    internal static class VFoods
    {
        /// <summary>
        /// Inactive parent of every pattern and plain copy, kept across scene loads, so the copies
        /// never show or act in the world; whichever of Template or NumberedFood needs it first
        /// creates it.
        /// </summary>
        private static GameObject _holder;
        /// <summary>
        /// Counters that cap two load messages at three lines each per run: _loaded for foods
        /// dressed from a donor's number, _strangers for a number that came back holding something
        /// else.
        /// </summary>
        private static int _loaded, _strangers;

        /// <summary>
        /// One row of the Kinds table. piece and of link a whole to what it is cut into and back
        /// again: the coconut (4) has piece 5 and pieces 4, and the coconut flesh (5) has of 4, so
        /// cutting a coconut gives four flesh, each with a quarter of the coconut's nutrition.
        /// </summary>
        internal struct Kind
        {
            public string name;        // the item's name
            public string ingredient;  // what it counts as in recipes: "dough", "cooked rice", "coconut", "beef", ...
            public string donor;       // the game's food it is made from (part of its item name); "" = the donor of the kind it is cut from
            /// <summary>
            /// Tried first by FindFood and kept only if that item passes FoodDonorOk and its name
            /// contains donor; otherwise the whole list is searched.
            /// </summary>
            public int hint;           // the donor's likely item index, or -1
            public int piece;          // the kind made by cutting this one, or -1
            /// <summary>
            /// Read only for rows whose piece is set; other rows leave it at 0, and every reader
            /// raises it to at least 1.
            /// </summary>
            public int pieces;         // how many you get
            public int of;             // the kind this is cut from, or -1
        }
        // Order is save-affecting and fixed: the save mark carries the kind's
        // index, so NEVER reorder or insert.
        internal static readonly Kind[] Kinds = new Kind[]
        {
            new Kind { name = "dough ball", ingredient = "dough", donor = "bread", hint = 43, piece = 1, pieces = 2, of = -1 },
            new Kind { name = "dough half", ingredient = "dough", donor = "baguette", hint = -1, piece = 2, pieces = 2, of = 0 },
            new Kind { name = "dough piece", ingredient = "dough", donor = "bun", hint = -1, piece = -1, of = 1 },
            new Kind { name = "rice ball", ingredient = "cooked rice", donor = "bun", hint = -1, piece = -1, of = -1 },
            new Kind { name = "coconut", ingredient = "coconut", donor = "orange", hint = 147, piece = 5, pieces = 4, of = -1 },
            new Kind { name = "coconut flesh", ingredient = "coconut", donor = "", hint = -1, piece = -1, of = 4 },
            new Kind { name = "beef", ingredient = "beef", donor = "lamb", hint = -1, piece = 7, pieces = 4, of = -1 },
            new Kind { name = "beef slice", ingredient = "beef", donor = "", hint = -1, piece = -1, of = 6 },
            new Kind { name = "egg", ingredient = "egg", donor = "bun", hint = -1, piece = -1, of = -1 },
            new Kind { name = "bread", ingredient = "bread", donor = "bread", hint = 43, piece = -1, of = -1 },
            new Kind { name = "baguette", ingredient = "baguette", donor = "baguette", hint = -1, piece = -1, of = -1 },
            new Kind { name = "bun", ingredient = "bun", donor = "bun", hint = -1, piece = -1, of = -1 },
            new Kind { name = "baguette", ingredient = "baguette", donor = "baguette", hint = -1, piece = -1, of = -1 },
            new Kind { name = "rice cake", ingredient = "rice cake", donor = "rice cake", hint = -1, piece = -1, of = -1 },
        };

        /// <summary>
        /// False until the first PutFoods finishes, so the first fill is logged as news and any
        /// later fill as numbers found empty again.
        /// </summary>
        private static bool _putOnce;
        /// <summary>
        /// Caps the warnings from KeepNumbers at three per run.
        /// </summary>
        private static int _keepNotes;
        /// <summary>
        /// Base of the value written to extraValue4, to which the kind and a tenth per coconut
        /// drink are added: a coconut with three drinks saves 7800 + 4 + 0.3 = 7804.3, and any
        /// other marked food saves a whole number from 7800 to 7813.
        /// </summary>
        internal const float SaveMark = 7800f;
        // The first save number of the mod's band; kind k saves as NumberBase + k.
        internal const int NumberBase = 32730;
        /// <summary>
        /// Number(Egg) is 32730 + 8 = 32738, so the order of Kinds fixes every save number.
        /// </summary>
        internal static int Number(int kind) { return NumberBase + kind; }

        // Kind order. Save-affecting and fixed - never reorder:
        internal const int Ball = 0, Half = 1, Small = 2, RiceSmall = 3, Coconut = 4, Hunk = 5,
            Beef = 6, BeefSlice = 7, Egg = 8, SaltedLoaf = 9, Baguette = 10, Bun = 11, SaltedBaguette = 12,
            RiceCake = 13;
        /// <summary>
        /// 32730 + 14 - 1 = 32743, the rice cake's number.
        /// </summary>
        internal static int NumberLast { get { return NumberBase + Kinds.Length - 1; } }

        // The egg's cooked and shell shapes, and the scrambled egg's shape and mats.
        private static Mesh _fried, _shell, _scrambled;
        /// <summary>
        /// Built once by ScrambledMats and returned to every later caller.
        /// </summary>
        private static Material[] _scrambledMats;
        internal const float ScrambledSize = 0.032f;

        /// <summary>
        /// The rice ball counts here too, so it gets the dough's volume-based inventory scale in
        /// Dress and the dough's message when it cannot be cut further.
        /// </summary>
        internal static bool IsDough(int k) { return k == Ball || k == Half || k == Small || k == RiceSmall; }
        /// <summary>
        /// Used to fill _donor with -2, so that "not yet looked up" can be told apart from -1,
        /// "looked up and none found".
        /// </summary>
        private static int[] NewArray(int n, int value)
        {
            var a = new int[n];
            for (int i = 0; i < n; i++) a[i] = value;
            return a;
        }

        // The game's food each kind is made from (-1 if it has none), looked
        // up once and remembered (-2 = not yet looked up). A kind cut off
        // another mod food uses that food's donor's own slice, if it has one.
        private static readonly int[] _donor = NewArray(Kinds.Length, -2);
        /// <summary>
        /// Resolves and caches the directory index of a kind's donor. While the game's directory is
        /// not there yet the answer is -1 and nothing is cached, so a later call looks again; once
        /// found or not found, the result holds for the run. A kind cut from a mod food, with an
        /// empty donor, takes its whole's donor and then that donor's slice prefab: coconut flesh
        /// looks up the coconut's donor and uses its slice if that slice is usable, else the donor
        /// itself.
        /// </summary>
        internal static int Donor(int kind)
        {
            if (kind < 0 || kind >= Kinds.Length) return -1;
            if (_donor[kind] != -2) return _donor[kind];
            GameObject[] dir = (PrefabsDirectory.instance != null) ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return -1;       // retried later
            Kind k = Kinds[kind];
            int i = -1;
            if (k.of >= 0 && string.IsNullOrEmpty(k.donor))
            {
                // cut off a mod food: its donor's slice, else that donor itself
                int d = Donor(k.of);
                // No donor for the whole means no donor for the piece, and this is remembered so
                // the recursion is not repeated.
                if (d < 0) { _donor[kind] = -1; return -1; }
                FoodState fs = dir[d].GetComponent<FoodState>();
                // A missing FoodState counts as slice index 0, which the next line treats as no
                // slice.
                int slice = (fs != null) ? fs.slicePrefabIndex : 0;
                // The slice index must be positive, inside the directory and pass FoodDonorOk;
                // otherwise the whole's donor is used as it is.
                i = (slice > 0 && slice < dir.Length && Provisions.FoodDonorOk(dir[slice])) ? slice : d;
            }
            else i = FindFood(dir, k.donor, k.hint);
            // no rice cake in the game: made from the bun's donor
            if (i < 0 && kind == RiceCake) i = Donor(Bun);
            // A failure is cached as -1 here, so the warning below is written once per kind.
            _donor[kind] = i;
            if (i < 0) VittlesPlugin.Log.LogWarning("Vittles: no food named '" + k.donor + "' among the game's items - the " + k.name + " cannot be made.");
            return i;
        }

        // A game food by (part of) its name: the hinted index if it fits,
        // else the shortest matching name, a slice only when the name asks.
        internal static int FindFood(GameObject[] dir, string name, int hint)
        {
            // Returns -1 when there is no directory or no name to look for.
            if (dir == null || string.IsNullOrEmpty(name)) return -1;
            // The hint wins only when it is in range, passes FoodDonorOk and its name contains the
            // wanted text, ignoring case.
            if (hint >= 0 && hint < dir.Length && Provisions.FoodDonorOk(dir[hint]) && dir[hint].name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0) return hint;
            int best = -1, bestLen = int.MaxValue;
            // Slice items are skipped unless the wanted name itself contains "slice", so asking
            // for "lamb" gives a whole lamb food rather than a lamb slice.
            bool wantSlice = name.IndexOf("slice", StringComparison.OrdinalIgnoreCase) >= 0;
            // The scan stops at index 32000, below NumberBase, so the mod's own numbers are never
            // picked as a donor.
            for (int i = 0; i < dir.Length && i < 32000; i++)
            {
                GameObject go = dir[i];
                if (!Provisions.FoodDonorOk(go)) continue;
                string n = go.name;
                if (n.IndexOf(name, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (!wantSlice && n.IndexOf("slice", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                // Of all matches the shortest name wins; on equal length the earlier index stays,
                // because only a strictly shorter name replaces it.
                if (n.Length >= bestLen) continue;
                best = i; bestLen = n.Length;
            }
            return best;
        }

        // +++++++ a dressed food to copy ++++++++++++++++++++++++++++++++++

        // One per kind, built on first need and kept in a mod-owned, inactive holder.
        private static readonly GameObject[] _templates = new GameObject[Kinds.Length];
        /// <summary>
        /// Set before a build is tried and cleared only on success, so a kind whose build throws or
        /// cannot be dressed is not tried again this run.
        /// </summary>
        private static readonly bool[] _failed = new bool[Kinds.Length];
        // Our own meshes back to their kind.
        private static readonly Dictionary<Mesh, int> _byMesh = new Dictionary<Mesh, int>();
        // A plain copy of the donor put at a kind's number when the kind
        // itself could not be made (null = none made).
        private static readonly GameObject[] _plain = new GameObject[Kinds.Length];
        // Said once: nothing at all to put at a kind's number.
        private static readonly bool[] _noFood = new bool[Kinds.Length];
        // A save number held by ANOTHER mod's item: not taken, so the kind
        // saves under its donor's number with the mark.
        private static readonly bool[] _refused = new bool[Kinds.Length];
        /// <summary>
        /// Shape cache for MeshFor, one entry per kind; a null entry is built again on the next
        /// call.
        /// </summary>
        private static readonly Mesh[] _meshes = new Mesh[Kinds.Length];

        // One food per kind: instantiate the game's own food and dress it.
        internal static GameObject Template(int kind)
        {
            // Returns the cached pattern for a kind, building it on the first call as a copy of
            // the donor prefab under the inactive holder, renamed and passed through Dress.
            // Returns null for a bad index, for a kind that already failed, or when the donor is
            // not found yet; in that last case _failed is not set, so a later call tries again
            // once the directory is ready.
            if (kind < 0 || kind >= Kinds.Length) return null;
            if (_templates[kind] != null) return _templates[kind];
            if (_failed[kind]) return null;
            int donorIndex = Donor(kind);
            if (donorIndex < 0) return null;
            _failed[kind] = true;          // tried once only
            try
            {
                if (_holder == null)
                {
                    _holder = new GameObject("Vittles foods (patterns)");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                // Instantiated under the inactive holder with local placement, so the copy stays
                // inactive through its parent and never appears in the world.
                GameObject go = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[donorIndex], _holder.transform, false);
                // Kinds 9 and 12 carry the item names "bread" and "baguette", so these two
                // patterns get their own object names to set them apart from the plain bread and
                // baguette kinds.
                go.name = ((kind == SaltedBaguette) ? "salted baguette" : (kind == SaltedLoaf) ? "salted bread" : Kinds[kind].name) + " (Vittles)";
                // A copy that cannot be dressed is destroyed and the kind stays marked as failed.
                if (!Dress(go, kind, false)) { UnityEngine.Object.Destroy(go); VittlesPlugin.Log.LogWarning("Vittles: the " + Kinds[kind].name + " could not be dressed - none can be made this run."); return null; }
                _templates[kind] = go;
                _failed[kind] = false;
                ShipItemFood f = go.GetComponent<ShipItemFood>();
                // The log reads the nutrition back from the dressed copy, so it shows the values
                // Dress wrote, including a piece's share.
                VittlesPlugin.Log.LogInfo("Vittles: the " + Kinds[kind].name + " made from the game's '" + PrefabsDirectory.instance.directory[donorIndex].name + "' (item " + donorIndex + ") - energy a bite " + f.GetEnergyPerBite().ToString("0.##") + ", protein " + f.GetProtein().ToString("0.##") + ", vitamins " + f.GetVitamins().ToString("0.##") + ", worth " + f.value + ".");
                return go;
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: making the " + Kinds[kind].name + " - " + e.Message + "\n" + e.StackTrace); return null; }
        }

        // The kind a food is, by its mark, or -1.
        internal static int KindOf(GameObject go)
        {
            // Only the VFoodMark component counts: a food is a mod kind when it carries a mark
            // whose kind lies inside the table, whatever its name or shape.
            if (go == null) return -1;
            VFoodMark mark = go.GetComponent<VFoodMark>();
            if (mark != null && mark.kind >= 0 && mark.kind < Kinds.Length) return mark.kind;
            return -1;
        }

        // ++++ +++++++ make one +++++++++++++++++++++++++++++++++++++++++++
        internal static string Ingredient(GameObject go) // the recipe it is worth
        {
            // Null for any food without a mark, so a caller can tell a game food from a mod food
            // by the result.
            int k = KindOf(go);
            return (k >= 0) ? Kinds[k].ingredient : null;
        }
        /// <summary>
        /// Makes one live food of a kind at a given place: an active copy of the pattern (the copy
        /// has no inactive parent), marked sold, registered for saving and given its current look.
        /// Returns null when the pattern cannot be built or has no ShipItemFood, and in that case
        /// the half-made copy is destroyed.
        /// </summary>
        internal static ShipItemFood Spawn(int kind, Vector3 at, Quaternion rot)
        {
            GameObject template = Template(kind);
            if (template == null) return null;
            GameObject go = GameObject.Instantiate(template, at, rot);
            ShipItemFood food = go.GetComponent<ShipItemFood>();
            if (food == null) { UnityEngine.Object.Destroy(go); return null; }
            food.sold = true;
            SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
            if (sp != null) sp.RegisterToSave();
            // A failure to refresh the material is ignored, so the food is still returned.
            try { CookableFood cf = go.GetComponent<CookableFood>(); if (cf != null) cf.UpdateMaterial(); } catch (Exception) { }
            return food;
        }

        // ++++ +++++++ dress a food as a kind +++++++++++++++++++++++++++++
        // Shape, mats, mark, numbers, slicing and collider. awoke: a live
        // food (from a save), whose raw look is set and refreshed too.
        internal static bool Dress(GameObject go, int kind, bool awoke)
        {
            // Turns a copy of the donor into the kind in this order: shape and materials, the
            // mark, hidden extra parts, nutrition, bite shapes, name, mass and value, inventory
            // size, spoiling and slicing, cooked looks, and the collider. It returns false before
            // touching the food when the donor, the directory, a needed component, the shape or
            // the materials are missing. A piece whose whole cannot be built returns false after
            // its shape, materials and mark are already set.
            int donorIndex = Donor(kind);
            GameObject[] dir = (PrefabsDirectory.instance != null) ? PrefabsDirectory.instance.directory : null;
            if (go == null || donorIndex < 0 || dir == null) return false;
            GameObject donor = dir[donorIndex];
            ShipItemFood food = go.GetComponent<ShipItemFood>();
            ShipItemFood donorFood = donor.GetComponent<ShipItemFood>();
            MeshFilter mf = go.GetComponent<MeshFilter>();
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (food == null || donorFood == null || mf == null || mr == null) return false;
            Mesh mesh = MeshFor(kind, donor);
            Material[] mats = Mats(kind, donor.GetComponent<MeshRenderer>().sharedMaterial);
            if (mesh == null || mats == null) return false;
            mf.sharedMesh = mesh;
            // The renderer keeps only the raw material; the cooked, burnt, rotten and dried ones
            // are handed to CookableFood further down.
            mr.sharedMaterials = new Material[] { mats[0] };
            (go.GetComponent<VFoodMark>() ?? go.AddComponent<VFoodMark>()).kind = kind;

            // the donor's extra parts are hidden
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Child renderers, inactive ones included, are switched off, so only the new shape
                // on the root shows.
                if (r != null && r.gameObject != go) r.enabled = false;
            }

            // Traverse reads and writes the foods' fields by name; every value starts from the
            // donor's own numbers.
            Traverse self = Traverse.Create(food);
            Traverse from = Traverse.Create(donorFood);
            float energy = from.Field("energyPerBite").GetValue<float>();
            float rawMult = from.Field("rawEnergyMult").GetValue<float>();
            float protein = from.Field("protein").GetValue<float>();
            float vitamins = from.Field("vitamins").GetValue<float>();
            FoodState donorState = donor.GetComponent<FoodState>();
            // A donor without a FoodState gives 100 as the spoil time.
            float spoil = (donorState != null) ? donorState.spoilDuration : 100f;
            float value = donorFood.value;
            float mass = donorFood.mass;
            // Kinds not named here (dough half, dough piece, coconut flesh, beef slice) keep the
            // donor's numbers until the piece step below replaces them. For the dough ball the
            // donor's value drops to 60 percent, so a donor worth 14 gives 8.4, rounded to 8
            // below.
            switch (kind)
            {
                case Ball:
                    rawMult = 0.25f; vitamins = 0f; spoil = 48f; value *= 0.6f;
                    break;
                case RiceSmall:
                    energy = 1.8f; rawMult = 0.25f; protein = 0f; vitamins = 0f; spoil = 48f; value = 1f; mass = 0.08f;
                    break;
                case Coconut:
                    energy = Mathf.Max(energy, 20f); rawMult = 1f; vitamins = 6f; protein = 1f; spoil = 1440f; value = 20f; mass = 1.2f;
                    break;
                case Beef:
                    energy = 60f; rawMult = 0.2f; protein = 50f; vitamins = 0f; spoil = 30f; value = 47f; mass = 1.5f;
                    break;
                case Egg:
                    energy = 6f; rawMult = 0.5f; protein = 6f; vitamins = 1f; spoil = 504f; value = 3f; mass = 0.06f;
                    break;
                case SaltedLoaf:
                    // The bread kinds scale from BreadEnergy, the energy of the dough ball's
                    // donor. With its fallback of 18, the salted loaf gets 15.3, the baguette 9,
                    // the bun 4.5 and the salted baguette 7.65.
                    energy = BreadEnergy() * 0.85f;
                    break;
                case Baguette:
                    // BreadValue scales the same way: a fallback value of 14 gives a baguette
                    // worth 7.
                    energy = BreadEnergy() * 0.5f; value = BreadValue() * 0.5f;
                    break;
                case Bun:
                    energy = BreadEnergy() * 0.25f; value = BreadValue() * 0.25f;
                    break;
                case SaltedBaguette:
                    energy = BreadEnergy() * 0.5f * 0.85f; value = BreadValue() * 0.5f;
                    break;
                case RiceCake:
                    // rawMult is only raised, to at least 0.9, and the donor's spoil time and mass
                    // are kept.
                    energy = 4.5f; rawMult = Mathf.Max(rawMult, 0.9f); protein = 0f; vitamins = 0f; value = 3f;
                    break;
            }
            // a piece is its share of the whole it is cut from
            int of = Kinds[kind].of;
            // A piece takes its numbers from its whole's dressed pattern, built first through
            // Template(of), divided by the whole's piece count; rawMult and spoil time are copied,
            // not divided. Beef at energy 60, protein 50, value 47 and mass 1.5, cut into 4, gives
            // a beef slice energy 15, protein 12.5, mass 0.375 and value 11.75, floored to 11
            // below.
            if (of >= 0)
            {
                GameObject whole = Template(of);
                ShipItemFood wholeFood = (whole != null) ? whole.GetComponent<ShipItemFood>() : null;
                if (wholeFood == null) return false;
                Traverse wt = Traverse.Create(wholeFood);
                float count = Mathf.Max(1, Kinds[of].pieces);
                float share = 1f / count;
                energy = wt.Field("energyPerBite").GetValue<float>() * share;
                rawMult = wt.Field("rawEnergyMult").GetValue<float>();
                protein = wt.Field("protein").GetValue<float>() * share;
                vitamins = wt.Field("vitamins").GetValue<float>() * share;
                FoodState wholeState = whole.GetComponent<FoodState>();
                if (wholeState != null) spoil = wholeState.spoilDuration;
                // Coconut flesh spoils in 24 whatever its whole's spoil time, while the whole
                // coconut keeps 1440.
                if (kind == Hunk) spoil = 24f;
                value = wholeFood.value / count;
                mass = wholeFood.mass / count;
            }
            self.Field("energyPerBite").SetValue(energy);
            self.Field("rawEnergyMult").SetValue(rawMult);
            self.Field("protein").SetValue(protein);
            self.Field("vitamins").SetValue(vitamins);
            Mesh[] eaten = from.Field("eatenMeshes").GetValue<Mesh[]>();
            // Every bite stage gets the kind's own shape, so eating never switches to the donor's
            // bitten shapes; the array keeps the donor's length but has at least three entries.
            Mesh[] ours = new Mesh[Mathf.Max(3, (eaten != null) ? eaten.Length : 0)];
            for (int i = 0; i < ours.Length; i++) ours[i] = mesh;
            // After this the name, mass and value are set: a piece's value is floored and may
            // reach 0, while a whole's value is rounded and is at least 1.
            self.Field("eatenMeshes").SetValue(ours);
            food.name = Kinds[kind].name;
            food.mass = mass;
            food.value = (of >= 0) ? Mathf.Max(0, Mathf.FloorToInt(value)) : Mathf.Max(1, Mathf.RoundToInt(value));

            // held at the donor's size in the inventory
            Mesh donorMesh = donor.GetComponent<MeshFilter>().sharedMesh;
            float donorSide = (donorMesh != null) ? Provisions.MaxSide(donorMesh.bounds.size) : 0f;
            float ourSide = Provisions.MaxSide(mesh.bounds.size);
            if (donorSide > 0.001f && ourSide > 0.001f && !Same(kind))
                food.inventoryScale = donorFood.inventoryScale * donorSide / ourSide;
            // Dough kinds, the rice ball included, are then rescaled by the cube root of the
            // volume ratio, which replaces the side-based scale just set: a donor box eight times
            // this box in volume gives twice the donor's scale.
            if (IsDough(kind) && donorMesh != null)
            {
                Vector3 ds = donorMesh.bounds.size;
                Vector3 os = mesh.bounds.size;
                float donorVolume = ds.x * ds.y * ds.z;
                float ourVolume = os.x * os.y * os.z;
                if (donorVolume > 1e-09f && ourVolume > 1e-09f)
                    food.inventoryScale = donorFood.inventoryScale * Mathf.Pow(donorVolume / ourVolume, 0.33333334f);
            }

            FoodState state = go.GetComponent<FoodState>();
            if (state != null)
            {
                // For slicing, a kind with a piece points the game at the piece's donor index (or
                // at its own donor when that index is not positive) and at the piece count, so the
                // game sees it as cuttable while BeforeCutFood makes the actual pieces. A kind
                // with the donor's shape and no piece keeps the donor's own slice and count, so
                // the game cuts it its own way; every other kind gets 0, no slice.
                int piece = Kinds[kind].piece;
                int pieceDonor = (piece >= 0) ? Donor(piece) : -1;
                bool keepDonorSlice = piece < 0 && Same(kind) && donorState != null && donorState.slicePrefabIndex > 0;
                state.spoilDuration = spoil;
                state.slicePrefabIndex = (pieceDonor > 0) ? pieceDonor : (piece >= 0) ? donorIndex : keepDonorSlice ? donorState.slicePrefabIndex : 0;
                state.slicesCount = (piece >= 0) ? Mathf.Max(1, Kinds[kind].pieces) : keepDonorSlice ? donorState.slicesCount : 0;
            }

            // The cooked-state materials follow the order Mats builds: raw, cooked, burnt, rotten,
            // dried.
            CookableFood cook = go.GetComponent<CookableFood>();
            if (cook != null)
            {
                Traverse ct = Traverse.Create(cook);
                ct.Field("cookedMaterial").SetValue(mats[1]);
                ct.Field("burntMaterial").SetValue(mats[2]);
                ct.Field("spoiledMaterial").SetValue(mats[3]);
                ct.Field("driedMaterial").SetValue(mats[4]);
                // Only for a live food dressed at load are the raw and blended looks replaced (the
                // blended one as its own copy) and the current look redrawn at once.
                if (awoke)
                {
                    ct.Field("rawMaterial").SetValue(mats[0]);
                    ct.Field("blendedMaterial").SetValue(new Material(mats[0]));
                    try { cook.UpdateMaterial(); } catch (Exception) { }
                }
            }

            // the collider: one box on the new shape, else fitted ones
            Bounds bounds = mesh.bounds;
            var subs = new List<GameObject>();
            foreach (Transform t in go.transform)
            {
                if (t != null && t.CompareTag("ItemSubcollider")) subs.Add(t.gameObject);
            }
            foreach (GameObject sub in subs) UnityEngine.Object.DestroyImmediate(sub);
            Collider[] cols = go.GetComponents<Collider>();
            // The trigger and enabled state are read from the first collider before it may be
            // destroyed, so an added box keeps them; with no collider at all the box is enabled
            // and not a trigger.
            bool trigger = cols.Length != 0 && cols[0] != null && cols[0].isTrigger;
            bool enabled = cols.Length == 0 || cols[0] == null || cols[0].enabled;
            BoxCollider box = go.GetComponent<BoxCollider>();
            bool added = false;
            if (box == null)
            {
                box = go.AddComponent<BoxCollider>();
                added = true;
                box.isTrigger = trigger;
                box.enabled = enabled;
            }
            // The box, found or added, covers the mesh bounds exactly, and every other collider on
            // the root is then destroyed.
            box.center = bounds.center;
            box.size = bounds.size;
            foreach (Collider c in cols)
            {
                if (c != null && c != box)
                {
                    try { UnityEngine.Object.DestroyImmediate(c); } catch (Exception) { }
                }
            }
            // If more than one collider is still left, a box added here is removed again and
            // Provisions.FitColliders fits colliders to the shape instead.
            if (go.GetComponents<Collider>().Length > 1)
            {
                if (added)
                {
                    try { UnityEngine.Object.DestroyImmediate(box); } catch (Exception) { }
                }
                Provisions.FitColliders(go, bounds, mesh);
            }
            if (awoke)
            {
                // A live food's LOD bounds are recomputed for the new shape.
                LODGroup lod = go.GetComponent<LODGroup>();
                if (lod != null) lod.RecalculateBounds();
            }
            return true;
        }

        // Kinds that keep their donor's own shape.
        private static bool Same(int kind) { return kind >= SaltedLoaf || kind == Beef || kind == BeefSlice; }

        /// <summary>
        /// Energy per bite of the dough ball's donor, read from the game's prefab and not from a
        /// dressed pattern; 18 when that donor or its food is missing or the lookup throws.
        /// </summary>
        internal static float BreadEnergy()
        {
            try
            {
                int d = Donor(Ball);
                ShipItemFood f = (d >= 0) ? PrefabsDirectory.instance.directory[d].GetComponent<ShipItemFood>() : null;
                return (f != null) ? f.GetEnergyPerBite() : 18f;
            }
            catch (Exception) { return 18f; }
        }
        /// <summary>
        /// Value of the dough ball's donor, with 14 as the fallback in the same cases as
        /// BreadEnergy.
        /// </summary>
        private static float BreadValue()
        {
            try
            {
                int d = Donor(Ball);
                ShipItemFood f = (d >= 0) ? PrefabsDirectory.instance.directory[d].GetComponent<ShipItemFood>() : null;
                return (f != null) ? f.value : 14f;
            }
            catch (Exception) { return 14f; }
        }

        // ========== saving and loading ==========
        private static readonly HashSet<Mesh> _ownBeef = new HashSet<Mesh>();
        /// <summary>
        /// Material cache for Mats, holding one five-entry set per kind once built.
        /// </summary>
        private static readonly Material[][] _mats = new Material[Kinds.Length][];

        /// <summary>
        /// Runs after a saveable object has written its save data. For a marked food it writes the
        /// mark into extraValue4 and sets the saved index: the kind's own number when NumberHeld is
        /// true, else the donor's index. Any exception is dropped so that saving goes on.
        /// </summary>
        internal static void AfterPrepareSave(SaveablePrefab __instance, SavePrefabData __result)
        {
            try
            {
                if (__instance == null || __result == null || __instance.GetComponent<ShipItemFood>() == null) return;
                GameObject go = __instance.gameObject; int kind = KindOf(go);
                if (kind < 0) return;
                int coconutSips = 0;
                // Only the coconut carries drinks, clamped to 0..4, so the mark gains at most 0.4
                // and never reaches the next kind: three drinks give 7804.3.
                if (kind == Coconut) { CoconutState cs = __instance.GetComponent<CoconutState>(); coconutSips = (cs != null) ? Mathf.Clamp(cs.sips, 0, 4) : 0; }
                // the drinks taken go on the mark
                __result.extraValue4 = SaveMark + kind + coconutSips * 0.1f;
                // saved under its own number where it holds it, else its donor's
                int number = NumberHeld(kind) ? Number(kind) : Donor(kind);
                // With no donor found the number is -1 and the saved index stays as written. The
                // object's own prefabIndex changes along with the data, so the two agree from now
                // on.
                if (number >= 0 && __result.prefabIndex != number)
                {
                    __result.prefabIndex = number;
                    __instance.prefabIndex = number;
                }
            }
            catch (Exception) { }
        }

        // A loaded food with the mark: under its own number it is already
        // the kind; under its donor's number (an older save) it is dressed.
        internal static void AfterPrefabLoad(SaveablePrefab __instance, SavePrefabData data)
        {
            // Runs after a saved object is loaded from its data. It reads the kind back from the
            // mark, then either checks a food saved under the kind's own number or dresses one
            // saved under the donor's number, and finally restores the coconut's drinks.
            try
            {
                if (__instance == null || data == null) return;
                float mk = data.extraValue4 - SaveMark;
                // The mark must lie within a quarter of a kind of the band, from 7799.75 to
                // 7813.25, so values outside it are ignored.
                if (mk < -0.25f || mk > Kinds.Length - 0.75f) return;
                // Only foods count, and soups are skipped.
                if (__instance.GetComponent<ShipItemFood>() == null || __instance.GetComponent<ShipItemSoup>() != null) return;
                // Rounding drops the drinks: 7804.3 gives mk 4.3 and kind 4.
                int kind = Mathf.RoundToInt(mk);
                if (kind < 0 || kind >= Kinds.Length) return;
                // A food saved under the kind's own number must come back already marked as that
                // kind; otherwise the number holds something else this run, and the food is left
                // untouched with a warning, at most three times.
                bool numbered = data.prefabIndex == Number(kind);
                if (numbered)
                {
                    // our number on something that is not this kind: left as it is
                    if (KindOf(__instance.gameObject) != kind)
                    {
                        if (_strangers++ < 3) VittlesPlugin.Log.LogWarning("Vittles: a saved " + Kinds[kind].name + " (save number " + Number(kind) + ") came back as '" + __instance.gameObject.name + "' - that number does not hold the " + Kinds[kind].name + " this run.");
                        return;
                    }
                }
                else
                {
                    // saved the old way: only on the kind's own donor
                    if (Donor(kind) != data.prefabIndex) return;
                    // Dressing uses awoke, so the loaded food's raw look is redrawn; afterwards
                    // the food moves to its own number when the kind holds it, and the next save
                    // uses that number.
                    if (!Dress(__instance.gameObject, kind, true)) return;
                    if (NumberHeld(kind)) __instance.prefabIndex = Number(kind);
                }
                // the drinks taken back off the mark
                int sips = Mathf.Clamp(Mathf.RoundToInt((mk - kind) * 10f), 0, 4);
                // Drinks come from the tenths: (4.3 - 4) x 10 rounds to 3, and the rounding
                // absorbs the float error in 7804.3. A coconut with drinks gets a CoconutState if
                // it has none, and the 24 spoil time that an opened coconut has.
                if (kind == Coconut && sips > 0) { CoconutState cs = __instance.GetComponent<CoconutState>(); if (cs == null) cs = __instance.gameObject.AddComponent<CoconutState>(); cs.sips = sips; FoodState cst = __instance.GetComponent<FoodState>(); if (cst != null) cst.spoilDuration = 24f; }
                if (!numbered)
                {
                    // Logged only for the first three foods dressed this way in a run.
                    if (_loaded++ < 3) VittlesPlugin.Log.LogInfo("Vittles: a " + Kinds[kind].name + " loaded from an older save (saved as the game's '" + PrefabsDirectory.instance.directory[data.prefabIndex].name + "' with Vittles' mark)" + (NumberHeld(kind) ? " - it saves under its own number " + Number(kind) + " from now on." : "."));
                }
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (loading a food): " + e.Message); }
        }

        // Whether the kind's save number holds the kind itself.
        internal static bool NumberHeld(int kind)
        {
            // True only when the kind was not refused and the directory entry at its number is
            // this kind's pattern or any object marked as this kind. A plain donor copy there
            // carries no mark, so the answer is false and the kind keeps saving under its donor's
            // number.
            if (kind < 0 || kind >= Kinds.Length || _refused[kind]) return false;
            int index = Number(kind);
            var dir = (PrefabsDirectory.instance != null) ? PrefabsDirectory.instance.directory : null;
            GameObject held = (dir != null && index < dir.Length) ? dir[index] : null;
            return held != null && (held == _templates[kind] || KindOf(held) == kind);
        }

        // ====== the foods' numbers in the game's item list ======
        // The kind's pattern, else a plain copy of its donor so a save under
        // that number still loads.
        private static GameObject NumberedFood(int kind)
        {
            // What PutFoods places at a kind's number: the dressed pattern, else a cached plain
            // copy of the donor under the holder, made once with the donor's name, so a save under
            // that number still loads as the donor's food. Returns null when there is neither a
            // pattern nor a donor.
            GameObject template = Template(kind);
            if (template != null) return template;
            if (_plain[kind] != null) return _plain[kind];
            int donorIndex = Donor(kind);
            GameObject[] dir = (PrefabsDirectory.instance != null) ? PrefabsDirectory.instance.directory : null;
            if (donorIndex < 0 || dir == null || donorIndex >= dir.Length || dir[donorIndex] == null) return null;
            try
            {
                if (_holder == null)
                {
                    _holder = new GameObject("Vittles foods (patterns)");
                    _holder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_holder);
                }
                GameObject go = UnityEngine.Object.Instantiate(dir[donorIndex], _holder.transform, false);
                go.name = dir[donorIndex].name;
                _plain[kind] = go;
                VittlesPlugin.Log.LogWarning("Vittles: the " + Kinds[kind].name + " could not be made - its save number holds a plain " + dir[donorIndex].name + " this run.");
                return go;
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: a plain stand-in for the " + Kinds[kind].name + " - " + e.Message); return null; }
        }

        // Puts each kind at its number where the number is empty; a number
        // held by another mod is left alone. True when the game's item
        // table must be rebuilt.
        internal static bool PutFoods(PrefabsDirectory dir)
        {
            // Goes through every kind and fills its number if that directory entry is empty or
            // past the end. It then sets the index the pattern saves under: its own number when
            // the entry holds the mod's object, the donor's when the kind was refused or the entry
            // holds something not marked as this kind. Returns true when the shipItems table was
            // too short to take a new entry, so the caller must rebuild it.
            if (dir == null || dir.directory == null) return false;
            bool rebuild = false;
            List<string> put = null;
            for (int kind = 0; kind < Kinds.Length; kind++)
            {
                int number = Number(kind);
                // An entry past the end of the directory counts as empty.
                GameObject held = (number < dir.directory.Length) ? dir.directory[number] : null;
                if (held == null)
                {
                    GameObject food = NumberedFood(kind);
                    if (food == null)
                    {
                        // A kind with nothing to place is reported once and skipped quietly on
                        // later calls.
                        if (_noFood[kind]) continue;
                        _noFood[kind] = true;
                        VittlesPlugin.Log.LogError("Vittles: no " + Kinds[kind].name + " (not even the game's food it is made from) to put at save number " + number + " - a save holding one will not load. Tell Dana.");
                        continue;
                    }
                    // Array.Resize works on the directory's field through ref, so the game's own
                    // array is replaced by a longer one; entries between the old end and this
                    // number stay null.
                    if (dir.directory.Length <= number) Array.Resize(ref dir.directory, number + 1);
                    dir.directory[number] = food;
                    held = food;
                    // The shipItems entry is filled directly when that array is long enough;
                    // otherwise rebuild is set.
                    if (dir.shipItems != null && dir.shipItems.Length > number) dir.shipItems[number] = food.GetComponent<ShipItem>();
                    else rebuild = true;
                    if (put == null) put = new List<string>();
                    put.Add(number + " " + Kinds[kind].name);
                }
                // The pattern if built, else the plain copy; either may be null.
                GameObject ours = _templates[kind] ?? _plain[kind];
                SaveablePrefab sp = (ours != null) ? ours.GetComponent<SaveablePrefab>() : null;
                if (held == ours)
                {
                    // The mod's object at the number saves under it, unless the kind was refused
                    // earlier, in which case it keeps the donor's index.
                    if (sp != null) sp.prefabIndex = _refused[kind] ? Donor(kind) : number;
                }
                else if (KindOf(held) != kind)
                {
                    // An entry holding anything not marked as this kind stays in place; the kind
                    // is refused for the rest of the run and saves under its donor's number with
                    // the mark.
                    if (sp != null) sp.prefabIndex = Donor(kind);
                    if (!_refused[kind])
                    {
                        _refused[kind] = true;
                        VittlesPlugin.Log.LogError("Vittles: save number " + number + " is held by '" + held.name + "' (another mod) - NOT taking it; the " + Kinds[kind].name + " is saved the old way, as the game's food with a mark. Tell Dana.");
                    }
                }
            }
            if (put != null)
            {
                if (!_putOnce) VittlesPlugin.Log.LogInfo("Vittles: its foods are in the game's item list under their own save numbers: " + string.Join(", ", put.ToArray()) + ".");
                else VittlesPlugin.Log.LogWarning("Vittles: these save numbers had gone empty in the game's item list (another mod replaced the list) - put back: " + string.Join(", ", put.ToArray()) + ".");
            }
            _putOnce = true;
            return rebuild;
        }

        /// <summary>
        /// Runs PutFoods on the game's live directory and rebuilds its item table when PutFoods
        /// asks for it. It can be called again and again, since numbers already filled are left
        /// alone; exceptions are logged at most three times.
        /// </summary>
        internal static void KeepNumbers()
        {
            try
            {
                PrefabsDirectory dir = PrefabsDirectory.instance;
                if (dir == null || dir.directory == null) return;
                if (PutFoods(dir)) VittlesPlugin.RebuildItems(dir);
            }
            catch (Exception e)
            {
                if (_keepNotes++ < 3) VittlesPlugin.Log.LogWarning("Vittles (keeping the foods' numbers): " + e.Message);
            }
        }

        // ++++ cutting ++++++++++++++++++++++++++++++++++++++++++++++++++++
        // A mod food is cut into its own pieces, laid in a row on top of it;
        // a kind with the donor's shape and a slice of its own cuts the game's way.
        internal static bool BeforeCutFood(FoodState food, bool __runOriginal)
        {
            // Replaces the game's cutting for mod foods. As a Harmony prefix it returns true to
            // let the game cut and false to skip it, and a skip already chosen by another prefix,
            // seen in __runOriginal, is kept. Game foods, and kinds with the donor's shape, no
            // piece and a slice of their own, are cut by the game. A kind without a piece shows a
            // note and is not cut. Otherwise copies of the piece's pattern are laid in a row on
            // top of the food and the whole is destroyed.
            try
            {
                if (!__runOriginal) return false;
                if (food == null) return true;
                int kind = KindOf(food.gameObject);
                if (kind < 0) return true;
                int piece = Kinds[kind].piece;
                if (piece < 0 && Same(kind) && food.slicePrefabIndex != 0) return true;
                if (piece < 0)
                {
                    VittlesPlugin.Note(IsDough(kind) ? "That is as small as dough is cut." : "That will not cut.");
                    return false;
                }
                ShipItemFood item = food.GetComponent<ShipItemFood>();
                GameObject template = Template(piece);
                if (item == null || template == null)
                {
                    VittlesPlugin.Note("That will not cut.");
                    return false;
                }
                Mesh pieceMesh = template.GetComponent<MeshFilter>().sharedMesh;
                int count = Mathf.Max(1, Kinds[kind].pieces);
                Transform tr = food.transform;
                // The row runs along the food's right axis flattened to the ground, or along its
                // forward axis if right points nearly straight up, or along world right if both
                // are near vertical.
                Vector3 along = Vector3.ProjectOnPlane(tr.right, Vector3.up);
                if (along.sqrMagnitude < 0.0001f) along = Vector3.ProjectOnPlane(tr.forward, Vector3.up);
                along = (along.sqrMagnitude > 1e-06f) ? along.normalized : Vector3.right;
                Renderer rend = food.GetComponent<Renderer>();
                // The pieces start above the top of the food's rendered bounds, or above its
                // position when it has no renderer.
                float top = (rend != null) ? rend.bounds.max.y : tr.position.y;
                // The step is the piece's larger flat side plus 0.01, and the row is centred: 4
                // pieces with a step of 0.05 sit at -0.075, -0.025, 0.025 and 0.075 along the row.
                float step = Mathf.Max(pieceMesh.bounds.size.x, pieceMesh.bounds.size.z) + 0.01f;
                float offset = -0.5f * step * (count - 1);
                // Each piece stands upright, facing across the row.
                Quaternion rot = Quaternion.LookRotation(Vector3.Cross(along, Vector3.up), Vector3.up);
                var made = new List<GameObject>(count);
                try
                {
                    for (int i = 0; i < count; i++, offset += step)
                    {
                        // Lifted by half the piece's height plus 0.01, so each piece starts clear
                        // of the food.
                        Vector3 at = new Vector3(tr.position.x, top + 0.01f + 0.5f * pieceMesh.bounds.size.y, tr.position.z) + along * offset;
                        GameObject go = UnityEngine.Object.Instantiate(template, at, rot);
                        made.Add(go);
                        ShipItemFood pf = go.GetComponent<ShipItemFood>();
                        FoodState ps = go.GetComponent<FoodState>();
                        // Each piece is marked sold and gets the whole's full amount, not a share
                        // of it; its smoked, salted, dried and spoiled state are copied too.
                        if (pf != null)
                        {
                            pf.sold = true;
                            pf.amount = item.amount;
                        }
                        if (ps != null)
                        {
                            ps.smoked = food.smoked;
                            ps.salted = food.salted;
                            ps.dried = food.dried;
                            ps.spoiled = food.spoiled;
                        }
                        SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
                        // Registered for saving and given its current look, as Spawn does.
                        if (sp != null) sp.RegisterToSave();
                        try { CookableFood cf = go.GetComponent<CookableFood>(); if (cf != null) cf.UpdateMaterial(); } catch (Exception) { }
                    }
                }
                catch (Exception)
                {
                    // no half cut: the pieces made so far go again
                    foreach (GameObject go in made)
                    {
                        if (go == null) continue;
                        // A piece is removed through DestroyItem when it has a ShipItem, and by
                        // plain Destroy otherwise or if that throws. The exception is then
                        // rethrown to the outer catch, which logs it and leaves the whole food in
                        // place.
                        ShipItem si = go.GetComponent<ShipItem>();
                        try
                        {
                            if (si != null) si.DestroyItem();
                            else UnityEngine.Object.Destroy(go);
                        }
                        catch (Exception) { UnityEngine.Object.Destroy(go); }
                    }
                    throw;
                }
                item.DestroyItem();
                // The whole is destroyed only after every piece was made, and false keeps the
                // game's own cutting from running.
                return false;
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (cutting): " + e.Message); return false; }
        }

        // ++++ the coconut's water: four drinks before it must be cut +++++
        internal static bool BeforeEatFood(ShipItemFood __instance)
        {
            // Turns eating a coconut into drinking from it. Other foods return true and are eaten
            // the game's way, and any exception also returns true. Each drink sets a 0.5 cooldown,
            // shows feedback, plays the drink sound when it can, adds the hydration of one unit of
            // liquid and 0.5 vitamins, and takes away 3 food when the coconut is more than 0.9
            // spoiled. After four drinks it only shows a note.
            try
            {
                if (__instance == null || KindOf(__instance.gameObject) != Coconut) return true;
                // While the player's eat cooldown runs, false stops both a drink and the game's
                // eating.
                if (PlayerNeeds.instance.eatCooldown > 0f) return false;
                CoconutState cs = __instance.GetComponent<CoconutState>() ?? __instance.gameObject.AddComponent<CoconutState>();
                FoodState state = __instance.GetComponent<FoodState>();
                if (cs.sips >= 4)
                {
                    PlayerNeeds.instance.eatCooldown = 0.6f;
                    VittlesPlugin.Note("Its water is drunk. Cut the coconut with a knife for its flesh.");
                    return false;
                }
                PlayerNeeds.instance.eatCooldown = 0.5f;
                PlayerNeedsUI.instance.ShowFeedback();
                try { Refs.playerMouthCol.PlayDrinkSound(); } catch (Exception) { }
                PlayerNeeds.water += Liquids.GetLiquidHydration(1f);
                PlayerNeeds.vitamins += 0.5f;
                if (state != null && state.spoiled > 0.9f) PlayerNeeds.food -= 3f;
                // opened: it spoils within a day
                if (cs.sips == 0 && state != null) state.spoilDuration = 24f;
                cs.sips++;
                // The fourth drink shows the note at once; later tries get the note from the
                // branch above.
                if (cs.sips >= 4) VittlesPlugin.Note("The coconut's water is drunk. Cut it with a knife for its flesh.");
                return false;
            }
            catch (Exception) { return true; }
        }

        // ++++ the egg: its shell raw, the fried shape once cooked enough ++
        internal static void AfterUpdateMaterial(CookableFood __instance)
        {
            // Runs after a cookable food redraws its look. For the egg it swaps the shape by the
            // food's amount: 0.75 or more shows the fried shape, less shows the shell. _fried is
            // null until the egg has been built, and until then nothing changes.
            try
            {
                if (__instance == null || _fried == null) return;
                MeshFilter mf = __instance.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) return;
                if (KindOf(__instance.gameObject) != Egg) return;
                ShipItemFood food = __instance.GetComponent<ShipItemFood>();
                if (food == null) return;
                Mesh want = (food.amount >= 0.75f) ? _fried : _shell;
                if (mf.sharedMesh != want && want != null) mf.sharedMesh = want;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Building the egg pattern runs MeshFor for the egg, which sets _fried; the result stays
        /// null if that build failed.
        /// </summary>
        internal static Mesh FriedMesh
        {
            get
            {
                if (_fried == null) Template(Egg);
                return _fried;
            }
        }

        /// <summary>
        /// Built once; a failed build is logged and tried again on the next get. The dome has
        /// radius 0.016 and height 0.015, stretched 1.2 by 0.9 with a lump of 0.42, far lumpier
        /// than the dough shapes.
        /// </summary>
        internal static Mesh ScrambledMesh
        {
            get
            {
                if (_scrambled != null) return _scrambled;
                try { _scrambled = Dome("scrambled egg", 0.016f, 0.015f, 1.2f, 0.9f, 0.42f, 77); }
                catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: the scrambled egg's shape - " + e.Message); }
                return _scrambled;
            }
        }

        // raw, cooked, burnt, rotten
        internal static Material[] ScrambledMats()
        {
            // Four materials for the scrambled egg, in the order raw, cooked, burnt, rotten, with
            // no dried entry. They copy the egg's cooked material when the egg pattern and its
            // materials exist, so they share its shader and settings; otherwise they start from
            // the Standard shader. Built once and cached.
            if (_scrambledMats != null) return _scrambledMats;
            Material basis = null;
            try
            {
                Template(Egg);
                Material[] eggMats = _mats[Egg];
                if (eggMats != null && eggMats.Length > 1) basis = eggMats[1];
            }
            catch (Exception) { }
            Texture2D cooked = ScrambledTex();
            Texture2D raw = RawEggTex();
            Func<string, Color, float, Texture2D, Material> make = (state, tint, gloss, tex) =>
            {
                Material m = (basis != null) ? new Material(basis) : new Material(Shader.Find("Standard"));
                m.name = "vittles scrambled egg " + state;
                m.mainTexture = tex;
                m.mainTextureScale = Vector2.one;
                m.mainTextureOffset = Vector2.zero;
                if (m.HasProperty("_Color")) m.color = tint;
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
                if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
                return m;
            };
            _scrambledMats = new Material[]
            {
                make("raw", Color.white, 0.86f, raw),
                make("cooked", Color.white, 0.28f, cooked),
                make("burnt", new Color(0.46f, 0.34f, 0.17f), 0.2f, cooked),
                make("rotten", new Color(0.56f, 0.56f, 0.43f), 0.1f, cooked),
            };
            return _scrambledMats;
        }

        // ========== shapes ==========
        private static Mesh MeshFor(int kind, GameObject donor)
        {
            // Builds each kind's shape once. Dough and rice get generated domes and ovals; the
            // coconut and its flesh get the bundle's meshes reworked when VittlesPlugin.MeshCopy
            // finds them, generated shapes otherwise; the egg gets its shell and, alongside, its
            // fried shape; every other kind uses the donor's own mesh. A throw is logged and
            // leaves null, which the next call builds again.
            if (_meshes[kind] != null) return _meshes[kind];
            Mesh mesh = null;
            try
            {
                switch (kind)
                {
                    case Ball:
                        mesh = Dome("dough ball", 0.062f, 0.072f, 1f, 1f, 0.05f, 11);
                        break;
                    case Half:
                        mesh = Dome("dough half", 0.04f, 0.05f, 1.55f, 0.9f, 0.04f, 23);
                        break;
                    case Small:
                        mesh = Dome("dough piece", 0.03f, 0.034f, 1f, 1f, 0.06f, 37);
                        break;
                    case RiceSmall:
                        mesh = Oval("cooked rice", 0.034f, 0.032f);
                        break;
                    case Coconut:
                        {
                            Mesh shell = VittlesPlugin.MeshCopy("coconut");
                            mesh = (shell != null) ? WrapAlong(shell) : Oval("coconut", 0.06f, 0.055f);
                            break;
                        }
                    case Hunk:
                        {
                            Mesh hunk = VittlesPlugin.MeshCopy("coconut_hunk");
                            mesh = (hunk != null) ? OnePiece(hunk) : HunkMesh();
                            break;
                        }
                    case Egg:
                        mesh = VittlesPlugin.MeshCopy("egg") ?? EggMesh();
                        // The egg's raw shape is kept as _shell and its fried shape is built next
                        // to it, so AfterUpdateMaterial can switch between them.
                        _shell = mesh;
                        _fried = FriedEggMesh();
                        break;
                    default:
                        {
                            MeshFilter mf = (donor != null) ? donor.GetComponent<MeshFilter>() : null;
                            if (mf != null) mesh = mf.sharedMesh;
                            // Beef and beef slice swap the lamb shape for the bundle's beef copy
                            // when OwnBeef finds one.
                            if ((kind == Beef || kind == BeefSlice) && mesh != null)
                            {
                                Mesh beef = OwnBeef(mesh);
                                if (beef != null) mesh = beef;
                            }
                            break;
                        }
                }
                // Only new shapes go through Provisions.Centre; kinds that keep the donor's mesh
                // skip it.
                if (mesh != null && !Same(kind)) Provisions.Centre(mesh);
            }
            catch (Exception e)
            {
                VittlesPlugin.Log.LogWarning("Vittles: the shape of the " + Kinds[kind].name + " - " + e.Message);
                mesh = null;
            }
            _meshes[kind] = mesh;
            // _byMesh maps each new shape back to its kind; a donor's mesh stays out of it, since
            // the game's own food uses that same mesh.
            if (mesh != null && !Same(kind)) _byMesh[mesh] = kind;
            // The fried egg shape is also centred and mapped to the egg each time MeshFor builds
            // the egg.
            if (kind == Egg && _fried != null)
            {
                Provisions.Centre(_fried);
                _byMesh[_fried] = Egg;
            }
            return mesh;
        }

        // The bundle's beef copy of the game's lamb shape, if it has one.
        private static Mesh OwnBeef(Mesh game)
        {
            // Only the game's lamb_chop and lamb_slice shapes have a beef copy name, and the copy
            // is used only when both its picture and its mesh are in the bundle. A mesh found this
            // way goes into _ownBeef, so Mats picks the matching beef picture for it. The outcome
            // is logged either way.
            string copy = (game.name == "lamb_chop") ? "vbeef_chop" : (game.name == "lamb_slice") ? "vbeef_slice" : null;
            Mesh ours = (copy != null && VittlesPlugin.TextureOf(BeefPicture(copy)) != null) ? VittlesPlugin.MeshOf(copy) : null;
            VittlesPlugin.Log.LogInfo("Vittles: the beef on the game's '" + game.name + "' shape - " + ((ours != null) ? "our marbled copy '" + copy + "'." : "no copy of it in the bundle: the plain paint."));
            if (ours != null) _ownBeef.Add(ours);
            return ours;
        }

        /// <summary>
        /// Picture name for a beef mesh name: vbeef_chop gives beef_chop, anything else gives
        /// beef_slice.
        /// </summary>
        private static string BeefPicture(string piece)
        {
            return (piece == "vbeef_chop") ? "beef_chop" : "beef_slice";
        }

        // A lumpy dome: radius R, height H, stretched by ax/az.
        private static Mesh Dome(string name, float R, float H, float ax, float az, float lump, int seed)
        {
            // Profile points run from the bottom centre (0, 0) to the top centre (0, H). Point 1
            // sits at 0.92 R and 2 percent of H, giving a flat base; the points between follow R
            // cos(a - 0.12) and H sin(a), a quarter circle shifted slightly outward, so point 10
            // is at about 0.26 R and 0.99 H.
            Vector2[] profile = new Vector2[12];
            for (int i = 0; i < 12; i++)
            {
                float f = i / 11f;
                if (i == 0) profile[i] = new Vector2(0f, 0f);
                else if (i == 11) profile[i] = new Vector2(0f, H);
                else
                {
                    float a = f * Mathf.PI * 0.5f;
                    float r = (i == 1) ? R * 0.92f : R * Mathf.Cos(Mathf.Max(0f, a - 0.12f));
                    float y = (i == 1) ? H * 0.02f : H * Mathf.Sin(a);
                    profile[i] = new Vector2(Mathf.Max(0.001f, r), y);
                }
            }
            // Seeded random phases, so the same seed gives the same lumps every run.
            var rnd = new System.Random(seed);
            float p1 = (float)rnd.NextDouble() * 6f;
            float p2 = (float)rnd.NextDouble() * 6f;
            // Radius factor by angle th and height y: the polar radius of an ellipse with
            // half-axes ax and az (ax at th 0, az at a quarter turn, so the dough half is 1.55 by
            // 0.9), times a lump of three waves around that also shifts with height, plus a
            // half-strength ripple of five waves.
            Func<float, float, float> radius = (th, y) =>
            {
                float c = Mathf.Cos(th);
                float s = Mathf.Sin(th);
                return 1f / Mathf.Sqrt(c * c / (ax * ax) + s * s / (az * az)) * (1f + lump * Mathf.Sin(3f * th + p1 + y * 30f) + lump * 0.5f * Mathf.Sin(5f * th + p2));
            };
            // The UVs wrap the texture twice around and run up by height fraction, from 0 at the
            // base to 1 at the top.
            return Provisions.Lathe(name, 28, profile, radius, (ring, u, p) => new Vector2(u * 2f, p.y / Mathf.Max(0.001f, H)));
        }

        /// <summary>
        /// A closed oval along y: 14 profile points on a half circle from (0, -L) to (0, L) with
        /// radius R sin a, pinned to 0 at both ends, plus a three-lobed wobble of 4 percent around.
        /// </summary>
        private static Mesh Oval(string name, float L, float R)
        {
            Vector2[] profile = new Vector2[14];
            for (int i = 0; i < 14; i++)
            {
                float a = Mathf.PI * i / 13f;
                float r = (i == 0 || i == 13) ? 0f : R * Mathf.Sin(a);
                profile[i] = new Vector2(r, -L * Mathf.Cos(a));
            }
            return Provisions.Lathe(name, 20, profile, (th, y) => 1f + 0.04f * Mathf.Sin(3f * th), (ring, u, p) => new Vector2(u, ring / 13f));
        }

        /// <summary>
        /// Egg shell of half-length 0.0285 and radius up to 0.0215, with the radius multiplied by 1
        /// - 0.14 cos a, so the -y end is narrower and the +y end wider than a plain ellipse.
        /// </summary>
        private static Mesh EggMesh()
        {
            Vector2[] profile = new Vector2[16];
            for (int i = 0; i < 16; i++)
            {
                float a = Mathf.PI * i / 15f;
                float y = -0.0285f * Mathf.Cos(a);
                float r = (i == 0 || i == 15) ? 0f : 0.0215f * Mathf.Sin(a) * (1f - 0.14f * Mathf.Cos(a));
                profile[i] = new Vector2(r, y);
            }
            return Provisions.Lathe("egg", 20, profile, null, (ring, u, p) => new Vector2(u, ring / 15f));
        }

        // A flat white with a domed yolk.
        private static Mesh FriedEggMesh()
        {
            // A flat fried egg: a white disc of 24 rim points, fanned from a slightly raised
            // centre, each rim point at 0.045 plus up to 0.008 random plus a wave of up to 0.004,
            // with a yolk dome of four rings on top. The UVs project x and z onto the texture over
            // a span of 0.11 centred at 0.5, so the yolk's edge at 0.018 lands near 0.16 from the
            // middle, where FriedTex's yolk ends.
            var mk = new Provisions.Mk();
            var rnd = new System.Random(61);
            float[] rim = new float[24];
            for (int i = 0; i < 24; i++) rim[i] = 0.045f + 0.008f * (float)rnd.NextDouble() + 0.004f * Mathf.Sin(i * 0.9f);
            int centre = mk.Add(new Vector3(0f, 0.004f, 0f), Vector3.up, new Vector2(0.5f, 0.5f));
            int[] edge = new int[24];
            for (int i = 0; i < 24; i++)
            {
                float a = i * Mathf.PI * 2f / 24f;
                Vector3 p = new Vector3(Mathf.Cos(a) * rim[i], 0.0015f, Mathf.Sin(a) * rim[i]);
                edge[i] = mk.Add(p, Vector3.up, new Vector2(0.5f + p.x / 0.11f, 0.5f + p.z / 0.11f));
            }
            for (int i = 0; i < 24; i++) mk.Tri(centre, edge[(i + 1) % 24], edge[i]);
            int[] last = null;
            // Yolk ring n sits at n quarters of a quarter turn, with radius 0.018 sin and height
            // 0.0045 + 0.01 cos, so ring 4 is the widest and lowest. The first ring is closed by a
            // fan to a top point at 0.0145, and each later ring by quads to the ring before.
            for (int ringNo = 1; ringNo <= 4; ringNo++)
            {
                float a = ringNo / 4f * Mathf.PI * 0.5f;
                float r = 0.018f * Mathf.Sin(a);
                float y = 0.0045f + 0.01f * Mathf.Cos(a);
                int[] ring = new int[24];
                for (int i = 0; i < 24; i++)
                {
                    float b = i * Mathf.PI * 2f / 24f;
                    Vector3 p = new Vector3(Mathf.Cos(b) * r, y, Mathf.Sin(b) * r);
                    // Yolk normals point outward from (0, 0.0045, 0), the centre of the dome.
                    ring[i] = mk.Add(p, (p - new Vector3(0f, 0.0045f, 0f)).normalized, new Vector2(0.5f + p.x / 0.11f, 0.5f + p.z / 0.11f));
                }
                if (last == null)
                {
                    int top = mk.Add(new Vector3(0f, 0.0145f, 0f), Vector3.up, new Vector2(0.5f, 0.5f));
                    for (int i = 0; i < 24; i++) mk.Tri(top, ring[(i + 1) % 24], ring[i]);
                }
                else
                {
                    for (int i = 0; i < 24; i++) mk.Quad(last[i], last[(i + 1) % 24], ring[(i + 1) % 24], ring[i]);
                }
                last = ring;
            }
            return mk.Mesh("fried egg");
        }

        // A curved wedge of coconut flesh, shown from both sides.
        private static Mesh HunkMesh()
        {
            // A wedge of a ring: 0.7 radians of arc in 6 segments, outer radius 0.066, inner
            // radius 0.048, 0.04 deep in z. The circle's centre is 0.048 below the origin, so the
            // top of the inner surface sits at y 0. The outer faces use v 0.95 to 0.99, inside
            // HunkTex's brown band, while the inner and side faces use lower, white rows. The
            // finished mesh goes through TwoSided.
            var mk = new Provisions.Mk();
            Func<float, float, float, Vector3> at = (r, a, z) => new Vector3(Mathf.Sin(a) * r, Mathf.Cos(a) * r - 0.048f, z);
            for (int i = 0; i < 6; i++)
            {
                float a0 = -0.35f + 0.7f * i / 6f;
                float a1 = -0.35f + 0.7f * (i + 1) / 6f;
                Vector3 o00 = at(0.066f, a0, -0.02f);
                Vector3 o10 = at(0.066f, a1, -0.02f);
                Vector3 o11 = at(0.066f, a1, 0.02f);
                Vector3 o01 = at(0.066f, a0, 0.02f);
                // One normal per segment, pointing outward from the circle's centre at the
                // segment's first angle.
                Vector3 n = (o00 + new Vector3(0f, 0.048f, 0f)).normalized;
                mk.Quad(mk.Add(o00, n, new Vector2(0.1f, 0.95f)), mk.Add(o10, n, new Vector2(0.9f, 0.95f)), mk.Add(o11, n, new Vector2(0.9f, 0.99f)), mk.Add(o01, n, new Vector2(0.1f, 0.99f)));
                Vector3 i00 = at(0.048f, a0, -0.02f);
                Vector3 i10 = at(0.048f, a1, -0.02f);
                Vector3 i11 = at(0.048f, a1, 0.02f);
                Vector3 i01 = at(0.048f, a0, 0.02f);
                mk.Quad(mk.Add(i00, -n, new Vector2(0.1f, 0.3f)), mk.Add(i01, -n, new Vector2(0.1f, 0.4f)), mk.Add(i11, -n, new Vector2(0.9f, 0.4f)), mk.Add(i10, -n, new Vector2(0.9f, 0.3f)));
                mk.Quad(mk.Add(i00, Vector3.back, new Vector2(0.2f, 0.2f)), mk.Add(i10, Vector3.back, new Vector2(0.8f, 0.2f)), mk.Add(o10, Vector3.back, new Vector2(0.8f, 0.6f)), mk.Add(o00, Vector3.back, new Vector2(0.2f, 0.6f)));
                mk.Quad(mk.Add(i01, Vector3.forward, new Vector2(0.2f, 0.2f)), mk.Add(o01, Vector3.forward, new Vector2(0.2f, 0.6f)), mk.Add(o11, Vector3.forward, new Vector2(0.8f, 0.6f)), mk.Add(i11, Vector3.forward, new Vector2(0.8f, 0.2f)));
            }
            // the two cut ends
            float[] ends = new float[] { -0.35f, 0.35f };
            foreach (float a in ends)
            {
                // The end faces at -0.35 and 0.35 get normals along the arc, pointing away from
                // the wedge.
                Vector3 n = new Vector3(Mathf.Sign(a) * Mathf.Cos(a), -Mathf.Sin(Mathf.Abs(a)), 0f);
                mk.Quad(mk.Add(at(0.048f, a, -0.02f), n, new Vector2(0.2f, 0.2f)), mk.Add(at(0.066f, a, -0.02f), n, new Vector2(0.2f, 0.6f)), mk.Add(at(0.066f, a, 0.02f), n, new Vector2(0.8f, 0.6f)), mk.Add(at(0.048f, a, 0.02f), n, new Vector2(0.8f, 0.2f)));
            }
            return TwoSided(mk.Mesh("coconut flesh"));
        }

        // New UVs wrapped around the long (x) axis, one vertex per corner.
        private static Mesh WrapAlong(Mesh m)
        {
            // Gives every triangle corner its own vertex, so each triangle can carry its own UVs:
            // u is the angle around the x axis in turns, from atan2(z, y) divided by a full turn,
            // and v is the position along x scaled to 0..1. Normals are copied when the mesh has
            // one per vertex and recomputed otherwise; an empty mesh is returned unchanged.
            Vector3[] verts = m.vertices;
            Vector3[] normals = m.normals;
            int[] tris = m.triangles;
            if (verts == null || tris == null || verts.Length == 0 || tris.Length == 0) return m;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            float minX = float.MaxValue, maxX = float.MinValue;
            foreach (Vector3 v in verts)
            {
                minX = Mathf.Min(minX, v.x);
                maxX = Mathf.Max(maxX, v.x);
            }
            // At least 0.0001, so a mesh flat in x gives v of 0 rather than a division by zero.
            float length = Mathf.Max(0.0001f, maxX - minX);
            var outVerts = new Vector3[tris.Length];
            var outNormals = new Vector3[tris.Length];
            var outUv = new Vector2[tris.Length];
            var outTris = new int[tris.Length];
            var around = new float[3];
            for (int t = 0; t < tris.Length; t += 3)
            {
                for (int c = 0; c < 3; c++)
                {
                    Vector3 v = verts[tris[t + c]];
                    around[c] = Mathf.Repeat(Mathf.Atan2(v.z, v.y) / 6.2831855f, 1f);
                }
                // A triangle whose corners span more than half a turn crosses the seam, and its
                // corners below 0.5 are lifted by one: corners at 0.95, 0.02 and 0.98 become 0.95,
                // 1.02 and 0.98 instead of spanning the whole texture.
                float hi = Mathf.Max(around[0], Mathf.Max(around[1], around[2]));
                float lo = Mathf.Min(around[0], Mathf.Min(around[1], around[2]));
                for (int c = 0; c < 3; c++)
                {
                    // a triangle across the seam stays whole
                    if (hi - lo > 0.5f && around[c] < 0.5f) around[c]++;
                    int o = t + c;
                    int vi = tris[t + c];
                    outVerts[o] = verts[vi];
                    outNormals[o] = hasNormals ? normals[vi] : Vector3.zero;
                    outUv[o] = new Vector2(around[c], (verts[vi].x - minX) / length);
                    outTris[o] = o;
                }
            }
            Mesh mesh = new Mesh { name = m.name };
            // Above 65000 indices the mesh switches to 32-bit indices; each corner is its own
            // vertex, so the vertex count equals the index count.
            if (tris.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = outVerts;
            mesh.uv = outUv;
            mesh.triangles = outTris;
            if (hasNormals) mesh.normals = outNormals;
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // The sub-meshes joined into one, the second (the rind) on the
        // texture's top band.
        private static Mesh OnePiece(Mesh m)
        {
            // Joins all sub-meshes into one, with one vertex per corner and the UV x scaled by 12.
            // Sub-mesh 1, the rind, is pinned to v 0.95, HunkTex's brown band, while the others
            // fold their UV y through PingPong into 0.05..0.85, the white part. Missing UVs fall
            // back to the vertex x and z, and a mesh with fewer than two sub-meshes is returned as
            // it is.
            if (m == null || m.subMeshCount < 2) return m;
            Vector3[] verts = m.vertices;
            Vector3[] normals = m.normals;
            Vector2[] uvs = m.uv;
            bool hasNormals = normals != null && normals.Length == verts.Length;
            bool hasUv = uvs != null && uvs.Length == verts.Length;
            var outVerts = new List<Vector3>();
            var outNormals = new List<Vector3>();
            var outUv = new List<Vector2>();
            var outTris = new List<int>();
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                bool rind = sub == 1;
                foreach (int vi in m.GetTriangles(sub))
                {
                    Vector2 uv = hasUv ? uvs[vi] : new Vector2(verts[vi].x, verts[vi].z);
                    outTris.Add(outVerts.Count);
                    outVerts.Add(verts[vi]);
                    outNormals.Add(hasNormals ? normals[vi] : Vector3.zero);
                    outUv.Add(rind ? new Vector2(uv.x * 12f, 0.95f) : new Vector2(uv.x * 12f, 0.05f + 0.8f * Mathf.PingPong(uv.y * 12f + 0.5f, 1f)));
                }
            }
            Mesh mesh = new Mesh { name = m.name };
            if (outTris.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(outVerts);
            mesh.SetUVs(0, outUv);
            mesh.SetTriangles(outTris, 0);
            if (hasNormals) mesh.SetNormals(outNormals);
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Doubles the mesh: the second copy of every vertex has the same position and UV, and its
        /// triangles run in reverse order, so after normals are recomputed the two copies face
        /// opposite ways and the shape shows from both sides.
        /// </summary>
        private static Mesh TwoSided(Mesh m)
        {
            if (m == null) return null;
            Vector3[] verts = m.vertices;
            Vector2[] uvs = m.uv;
            int[] tris = m.triangles;
            int n = verts.Length;
            var outVerts = new Vector3[n * 2];
            var outUv = new Vector2[n * 2];
            var outTris = new int[tris.Length * 2];
            for (int i = 0; i < n; i++)
            {
                outVerts[i] = outVerts[i + n] = verts[i];
                // Without exactly one UV per vertex, the UVs stay at zero.
                if (uvs != null && uvs.Length == n) outUv[i] = outUv[i + n] = uvs[i];
            }
            for (int t = 0; t < tris.Length; t += 3)
            {
                outTris[t] = tris[t];
                outTris[t + 1] = tris[t + 1];
                outTris[t + 2] = tris[t + 2];
                outTris[tris.Length + t] = tris[t + 2] + n;
                outTris[tris.Length + t + 1] = tris[t + 1] + n;
                outTris[tris.Length + t + 2] = tris[t] + n;
            }
            Mesh mesh = new Mesh { name = m.name, vertices = outVerts, uv = outUv, triangles = outTris };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ========== looks: raw, cooked, burnt, rotten, dried ==========
        private static Material[] Mats(int kind, Material donorMat)
        {
            // Builds each kind's five materials once, in the order raw, cooked, burnt, rotten,
            // dried. Kinds that keep the donor's shape, except the beef ones, reuse the donor's
            // raw material and the four others from the donor's CookableFood, each falling back to
            // the raw one when missing.
            float gloss;
            if (_mats[kind] != null) return _mats[kind];
            // a kind with the donor's shape keeps the donor's own mats
            if (Same(kind) && kind != Beef && kind != BeefSlice)
            {
                CookableFood donorCook = null;
                try { donorCook = PrefabsDirectory.instance.directory[Donor(kind)].GetComponent<CookableFood>(); } catch (Exception) { }
                Traverse tc = (donorCook != null) ? Traverse.Create(donorCook) : null;
                Func<string, Material> field = f =>
                {
                    Material p = (tc != null) ? tc.Field(f).GetValue<Material>() : null;
                    return p ?? donorMat;
                };
                _mats[kind] = new Material[] { donorMat, field("cookedMaterial"), field("burntMaterial"), field("spoiledMaterial"), field("driedMaterial") };
                return _mats[kind];
            }
            Texture2D tex;
            Texture2D cookedTex = null;
            Color cookedTint, driedTint;
            // Every other kind gets a texture, a gloss and cooked and dried tints; only the egg
            // also has a separate cooked texture, the fried one.
            switch (kind)
            {
                case RiceSmall:
                    // The rice uses VittlesPlugin.DryTexture(Dry.Rice) when that returns a texture,
                    // else the generated RiceTex.
                    tex = VittlesPlugin.DryTexture(Dry.Rice) ?? RiceTex();
                    gloss = 0.22f;
                    cookedTint = Color.white;
                    driedTint = new Color(0.96f, 0.94f, 0.9f);
                    break;
                case Coconut:
                    tex = CoconutTex();
                    gloss = 0.05f;
                    cookedTint = new Color(0.7f, 0.6f, 0.5f);
                    driedTint = Color.white;
                    break;
                case Hunk:
                    tex = HunkTex();
                    gloss = 0.25f;
                    cookedTint = new Color(0.92f, 0.78f, 0.58f);
                    driedTint = new Color(0.95f, 0.93f, 0.85f);
                    break;
                case Beef:
                case BeefSlice:
                    {
                        Mesh m = _meshes[kind];
                        // Beef on the bundle's beef shape takes the matching bundle picture;
                        // otherwise, or when that picture is missing, it gets the generated
                        // BeefTex.
                        tex = (m != null && _ownBeef.Contains(m)) ? VittlesPlugin.TextureOf(kind == Beef ? "beef_chop" : "beef_slice") : null;
                        if (tex == null) tex = BeefTex();
                        gloss = 0.32f;
                        cookedTint = new Color(0.62f, 0.42f, 0.3f);
                        driedTint = new Color(0.6f, 0.4f, 0.35f);
                        break;
                    }
                case Egg:
                    tex = ShellTex();
                    cookedTex = FriedTex();
                    gloss = 0.22f;
                    cookedTint = Color.white;
                    driedTint = Color.white;
                    break;
                default:
                    tex = DoughTex();
                    gloss = 0.06f;
                    cookedTint = new Color(0.86f, 0.62f, 0.34f);
                    driedTint = new Color(0.94f, 0.9f, 0.78f);
                    break;
            }
            // The donor's shader is kept when its material has a main texture slot; otherwise
            // Standard is used.
            Shader shader = (donorMat != null && donorMat.shader != null && donorMat.HasProperty("_MainTex")) ? donorMat.shader : Shader.Find("Standard");
            Func<string, Color, Texture2D, Material> make = (state, tint, t) =>
            {
                // A material with the donor's shader copies the donor's material and then clears
                // every extra map and its keyword, so only the new texture, tint and gloss show.
                Material q = (donorMat != null && shader == donorMat.shader) ? new Material(donorMat) : new Material(shader);
                q.name = "vittles " + Kinds[kind].name + " " + state;
                q.mainTexture = t;
                q.mainTextureScale = Vector2.one;
                q.mainTextureOffset = Vector2.zero;
                if (q.HasProperty("_Color")) q.color = tint;
                foreach (string map in new string[] { "_BumpMap", "_MetallicGlossMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_ParallaxMap", "_EmissionMap", "_SpecGlossMap" })
                {
                    if (q.HasProperty(map)) q.SetTexture(map, null);
                }
                q.DisableKeyword("_NORMALMAP");
                q.DisableKeyword("_METALLICGLOSSMAP");
                q.DisableKeyword("_DETAIL_MULX2");
                q.DisableKeyword("_PARALLAXMAP");
                q.DisableKeyword("_EMISSION");
                if (q.HasProperty("_Glossiness")) q.SetFloat("_Glossiness", gloss);
                if (q.HasProperty("_Metallic")) q.SetFloat("_Metallic", 0f);
                return q;
            };
            // Cooked and burnt use the cooked texture (the fried one, for the egg), while rotten
            // and dried keep the raw texture under a tint.
            Texture2D cookTex = cookedTex ?? tex;
            _mats[kind] = new Material[]
            {
                make("raw", Color.white, tex),
                make("cooked", cookedTint, cookTex),
                make("burnt", new Color(0.22f, 0.17f, 0.13f), cookTex),
                make("rotten", new Color(0.45f, 0.43f, 0.3f), tex),
                make("dried", driedTint, tex),
            };
            return _mats[kind];
        }

        // ========== textures ==========
        // Smooth value noise, s x s, from a cells x cells grid (wraps).
        private static float[] Noise(int s, int cells, int seed)
        {
            // Value noise: random values in -1..1 on a cells x cells grid, blended to s x s pixels
            // along a smoothstep curve, wrapping so the texture tiles. With s 64 and cells 4 each
            // cell spans 16 pixels, and pixel x 24 gives gx 1.5, halfway between grid columns 1
            // and 2.
            var rnd = new System.Random(seed);
            float[] grid = new float[cells * cells];
            for (int i = 0; i < grid.Length; i++) grid[i] = (float)rnd.NextDouble() * 2f - 1f;
            float[] result = new float[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float gx = (float)(x * cells) / s;
                    float gy = (float)(y * cells) / s;
                    int x0 = (int)gx;
                    int y0 = (int)gy;
                    float fx = gx - x0;
                    float fy = gy - y0;
                    fx = fx * fx * (3f - 2f * fx);
                    fy = fy * fy * (3f - 2f * fy);
                    // Modulo wraps the last column and row onto the first.
                    int x1 = (x0 + 1) % cells;
                    int y1 = (y0 + 1) % cells;
                    result[y * s + x] = Mathf.Lerp(Mathf.Lerp(grid[y0 * cells + x0], grid[y0 * cells + x1], fx), Mathf.Lerp(grid[y1 * cells + x0], grid[y1 * cells + x1], fx), fy);
                }
            }
            return result;
        }

        /// <summary>
        /// Rounds a 0..255 colour value to a byte and clamps it: 262.4 gives 255 and -3 gives 0.
        /// </summary>
        private static byte B(float v) { return (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255); }

        /// <summary>
        /// Cream dough: broad noise, fine noise and per-pixel grain shift all three channels
        /// together, blue the least, and about 4 percent of pixels are pulled 60 percent toward
        /// near-white. Colours are held as 0..255 values in Color until B turns them into bytes.
        /// </summary>
        private static Texture2D DoughTex()
        {
            float[] broad = Noise(64, 4, 1101);
            float[] fine = Noise(64, 16, 1102);
            var rnd = new System.Random(1103);
            var px = new Color32[4096];
            for (int i = 0; i < px.Length; i++)
            {
                float n = broad[i] * 8f + fine[i] * 4f + ((float)rnd.NextDouble() - 0.5f) * 4f;
                Color c = new Color(226f + n, 212f + n * 0.95f, 178f + n * 0.8f);
                if (rnd.NextDouble() < 0.04) c = Color.Lerp(c, new Color(246f, 242f, 230f), 0.6f);
                px[i] = new Color32(B(c.r), B(c.g), B(c.b), 255);
            }
            return Provisions.FoodTex("dough", 64, 64, px, false);
        }

        /// <summary>
        /// Off-white rice with noise and grain; every pixel where (column / 3 + row / 2) mod 4 is 0
        /// is darkened by 5 percent, giving diagonal bands.
        /// </summary>
        private static Texture2D RiceTex()
        {
            float[] noise = Noise(64, 6, 1111);
            var rnd = new System.Random(1112);
            var px = new Color32[4096];
            for (int i = 0; i < px.Length; i++)
            {
                float n = noise[i] * 6f + ((float)rnd.NextDouble() - 0.5f) * 10f;
                Color c = new Color(232f + n, 230f + n, 220f + n * 0.9f);
                if ((i % 64 / 3 + i / 64 / 2) % 4 == 0) c *= 0.95f;
                px[i] = new Color32(B(c.r), B(c.g), B(c.b), 255);
            }
            return Provisions.FoodTex("rice dough", 64, 64, px, false);
        }

        /// <summary>
        /// Coconut husk: a sine of the column, bent by noise and by a slow wave down the rows,
        /// makes fibres; raising it to the power 2.2 keeps most pixels near the dark brown, with
        /// only the fibre crests lighter.
        /// </summary>
        private static Texture2D CoconutTex()
        {
            float[] noise = Noise(128, 5, 1121);
            var rnd = new System.Random(1122);
            var px = new Color32[16384];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    int i = y * 128 + x;
                    float fibre = Mathf.Sin(x * 1.6689712f + noise[i] * 6f + Mathf.Sin(y * 0.11f) * 2f) * 0.5f + 0.5f;
                    float n = noise[i] * 10f + ((float)rnd.NextDouble() - 0.5f) * 14f;
                    Color c = Color.Lerp(new Color(70f, 44f, 26f), new Color(118f, 82f, 50f), Mathf.Pow(fibre, 2.2f));
                    c = new Color(c.r + n, c.g + n * 0.8f, c.b + n * 0.6f);
                    px[i] = new Color32(B(c.r), B(c.g), B(c.b), 255);
                }
            }
            return Provisions.FoodTex("coconut", 128, 128, px, false);
        }

        private static Texture2D HunkTex()
        {
            float[] noise = Noise(64, 5, 1131);
            var rnd = new System.Random(1132);
            var px = new Color32[4096];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    int i = y * 64 + x;
                    // Rows at or above 57.6, that is 58 to 63, the top tenth, are the brown rind
                    // and the rest is white flesh; the rind faces of HunkMesh and OnePiece use v
                    // 0.95 and above.
                    float n = noise[i] * 5f + ((float)rnd.NextDouble() - 0.5f) * 4f;
                    // the top band is the brown rind
                    Color c = (y >= 57.6f) ? new Color(112f + n, 78f + n, 50f + n) : new Color(242f + n, 238f + n, 226f + n);
                    px[i] = new Color32(B(c.r), B(c.g), B(c.b), 255);
                }
            }
            return Provisions.FoodTex("coconut flesh", 64, 64, px, true);
        }

        /// <summary>
        /// Red meat with noise; where the combined fine and broad noise is near zero (under 0.07 in
        /// size) a fat vein is blended in, fully pale at 0 and 60 percent meat at the vein's edge.
        /// </summary>
        private static Texture2D BeefTex()
        {
            float[] broad = Noise(128, 6, 1141);
            float[] fine = Noise(128, 18, 1142);
            var rnd = new System.Random(1143);
            var px = new Color32[16384];
            for (int i = 0; i < px.Length; i++)
            {
                float n = broad[i] * 12f + ((float)rnd.NextDouble() - 0.5f) * 8f;
                Color c = new Color(118f + n, 22f + n * 0.3f, 24f + n * 0.3f);
                float vein = Mathf.Abs(fine[i] * 1.4f + broad[i] * 0.5f);
                if (vein < 0.07f) c = Color.Lerp(new Color(232f, 216f, 200f), c, vein / 0.07f * 0.6f);
                px[i] = new Color32(B(c.r), B(c.g), B(c.b), 255);
            }
            return Provisions.FoodTex("beef", 128, 128, px, false);
        }

        /// <summary>
        /// Brown shell tone with noise, with about 2 percent of pixels darkened to 88 percent as
        /// specks.
        /// </summary>
        private static Texture2D ShellTex()
        {
            float[] noise = Noise(64, 4, 1151);
            var rnd = new System.Random(1152);
            var px = new Color32[4096];
            for (int i = 0; i < px.Length; i++)
            {
                float n = noise[i] * 7f + ((float)rnd.NextDouble() - 0.5f) * 4f;
                Color c = new Color(214f + n, 178f + n * 0.9f, 138f + n * 0.8f);
                if (rnd.NextDouble() < 0.02) c *= 0.88f;
                px[i] = new Color32(B(c.r), B(c.g), B(c.b), 255);
            }
            return Provisions.FoodTex("egg shell", 64, 64, px, false);
        }

        private static Texture2D FriedTex()
        {
            var rnd = new System.Random(1161);
            var px = new Color32[4096];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x + 0.5f) / 64f - 0.5f;
                    float dy = (y + 0.5f) / 64f - 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / 0.5f;
                    // The distance from the centre is scaled so the middle of each edge is at 1.
                    // The yolk lies inside 0.34 and the white outside it, browning from 0.75
                    // outward; InverseLerp clamps, so the corners beyond 1 are fully brown.
                    float n = ((float)rnd.NextDouble() - 0.5f) * 4f;
                    // yolk in the middle, the white browning at its edge
                    Color c = (r < 0.34f) ? new Color(232f + n, 168f + n, 40f) : Color.Lerp(new Color(244f + n, 240f + n, 228f + n), new Color(206f, 160f, 102f), Mathf.InverseLerp(0.75f, 1f, r));
                    px[y * 64 + x] = new Color32(B(c.r), B(c.g), B(c.b), 255);
                }
            }
            return Provisions.FoodTex("fried egg", 64, 64, px, true);
        }

        /// <summary>
        /// Yellow scrambled egg with pale curds wherever the curd noise, mapped to 0..1, passes
        /// 0.68, turning fully pale from 0.85.
        /// </summary>
        private static Texture2D ScrambledTex()
        {
            float[] broad = Noise(64, 5, 1171);
            float[] curds = Noise(64, 12, 1172);
            var rnd = new System.Random(1173);
            var px = new Color32[4096];
            for (int i = 0; i < px.Length; i++)
            {
                float n = broad[i] * 10f + ((float)rnd.NextDouble() - 0.5f) * 6f;
                Color c = new Color(236f + n, 192f + n * 0.9f, 72f + n * 0.6f);
                float w = curds[i] * 0.5f + 0.5f;
                if (w > 0.68f) c = Color.Lerp(c, new Color(246f, 240f, 216f), Mathf.InverseLerp(0.68f, 0.85f, w));
                px[i] = new Color32(B(c.r), B(c.g), B(c.b), 255);
            }
            return Provisions.FoodTex("scrambled egg", 64, 64, px, true);
        }

        /// <summary>
        /// Raw egg by row fraction v: the white brightens from 0 to 0.45, then the yolk blends in
        /// between 0.58 and 0.72 along a smoothstep, so rows past 0.72 are all yolk.
        /// </summary>
        private static Texture2D RawEggTex()
        {
            float[] noise = Noise(64, 4, 1181);
            var rnd = new System.Random(1183);
            var px = new Color32[4096];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    int i = y * 64 + x;
                    float v = y / 63f;
                    float n = noise[i] * 6f + ((float)rnd.NextDouble() - 0.5f) * 3f;
                    Color white = Color.Lerp(new Color(214f, 218f, 204f), new Color(244f, 243f, 236f), Mathf.InverseLerp(0f, 0.45f, v));
                    Color yolk = new Color(242f + n, 176f + n, 38f + n * 0.5f);
                    Color c = Color.Lerp(white, yolk, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.58f, 0.72f, v)));
                    px[i] = new Color32(B(c.r + n * 0.3f), B(c.g + n * 0.3f), B(c.b + n * 0.2f), 255);
                }
            }
            return Provisions.FoodTex("raw egg", 64, 64, px, true);
        }
    }
}
