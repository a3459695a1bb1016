/*
 * The maker's shared provisions, compiled into each plug-in that uses them: four new foods
 * (cabbage, a sack of dried peas, lime, sea biscuit) and the pieces they are cut into, grog, and
 * the small mesh and texture helpers the plug-ins build their own things with.
 *
 * Each food is a copy of one of the game's foods, renamed, given its own numbers and tint, and
 * put into the game's item list at its own save number (FoodBase + kind), so a save can point at
 * it and a copy knows its kind by that number. A whole food's FoodState points at its piece's save
 * number, so the knife cuts it the way it cuts the game's own foods.
 *
 * Grog: rum poured into water is watered rum (one part to three); a slice of lime in a mug,
 * bottle or bucket, or a whole lime in a barrel, makes it grog. In a pot: water three-quarters
 * full, then rum, then a slice of lime for every ten units. A pot of it is marked by its salted
 * value: GrogMark plus the lime slices in it, which the plug-ins read as "holds grog".
 */
using System;
using System.Collections.Generic;
using AlsatraShared;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SailwindProvisions
{
    public static class Provisions
    {
        // The save numbers: kind k at FoodBase + k. The plug-in's own foods end at 32743 and its
        // item list reaches 32751, so the eight kinds take the last eight numbers.
        public const int FoodBase = 32744;
        public const int FoodLast = FoodBase + 7;
        // Kinds 0-3 are whole foods, and kind k + 4 is what kind k is cut into.
        public const int Lime = 2, LimeSlice = 6;
        private const int Pieces = 4;

        // A pot holds grog (or watered rum on its way to it) when its salted value is at least
        // this; the plug-ins' own code reads the same number.
        public const float GrogMark = 7700f;
        // Liquid indices for the two drinks, above the plug-in's own 16-23.
        public const int WateredRum = 24, Grog = 25;
        // A vessel this big or bigger is a barrel: it takes a whole lime.
        private const float BarrelSize = 30f;

        private struct Food
        {
            public string name;
            public string[] donors;   // the game's foods it may be made from, best first
            public float energy, rawMult, protein, vitamins, spoil, value, mass;
            public int pieces;        // what cutting gives (whole foods only)
            public Color tint;
        }

        // The whole foods; their pieces take a share of these numbers. Spoil times are in hours.
        private static readonly Food[] Foods =
        {
            new Food { name = "cabbage", donors = new[] { "cabbage", "potato", "carrot" }, energy = 12f, rawMult = 0.7f,
                protein = 1f, vitamins = 10f, spoil = 720f, value = 6f, mass = 1f, pieces = 4, tint = new Color(0.55f, 0.78f, 0.42f) },
            new Food { name = "sack of dried peas", donors = new[] { "peas", "potato", "carrot" }, energy = 30f, rawMult = 0.2f,
                protein = 12f, vitamins = 2f, spoil = 4320f, value = 10f, mass = 2f, pieces = 4, tint = new Color(0.66f, 0.72f, 0.38f) },
            new Food { name = "lime", donors = new[] { "lime", "orange", "apple" }, energy = 3f, rawMult = 1f,
                protein = 0f, vitamins = 16f, spoil = 1008f, value = 4f, mass = 0.1f, pieces = 4, tint = new Color(0.55f, 0.82f, 0.25f) },
            // Sea biscuit keeps for a very long time: a year.
            new Food { name = "sea biscuit", donors = new[] { "biscuit", "bread", "bun" }, energy = 20f, rawMult = 1f,
                protein = 2f, vitamins = 0f, spoil = 8760f, value = 5f, mass = 0.15f, pieces = 3, tint = new Color(0.88f, 0.78f, 0.58f) },
        };
        // The piece names carry the words the plug-ins look for: wedge, pile, slice, crumble.
        private static readonly string[] PieceNames = { "cabbage wedge", "pile of peas", "lime slice", "sea biscuit crumbles" };

        private static ManualLogSource _log;
        private static string _mod = "Provisions";
        private static bool _verbose;
        private static PrefabsDirectory _dir;
        private static GameObject _holder;
        private static readonly GameObject[] _templates = new GameObject[8];
        private static readonly bool[] _failed = new bool[8];
        private static readonly HashSet<int> _warned = new HashSet<int>();
        private static bool _putOnce;
        private static int _rum = -2;

        // A note for the player, shown once the game can show notes.
        public static string PendingNote;

        // ------------------------------------------------------------------ start

        public static void Arm(Harmony h, ManualLogSource log, string modName, bool verbose)
        {
            _log = log;
            _mod = modName;
            _verbose = verbose;
            P(h, typeof(Liquids), "GetLiquidName", nameof(BeforeLiquidName), null);
            P(h, typeof(Liquids), "GetLiquidHydration", nameof(BeforeLiquidHydration), null);
            P(h, typeof(Liquids), "GetLiquidAlcohol", nameof(BeforeLiquidAlcohol), null);
            P(h, typeof(ShipItemBottle), "AllowOnItemClick", null, nameof(AfterBottleAllow));
            P(h, typeof(ShipItemFood), "AllowOnItemClick", null, nameof(AfterFoodAllow));
            P(h, typeof(ShipItemBottle), "OnItemClick", nameof(BeforeBottleClick), null);
            P(h, typeof(ShipItemSoup), "OnItemClick", nameof(BeforePotClick), null);
            P(h, typeof(ShipItemBottle), "Drink", nameof(BeforeDrink), nameof(AfterDrink));
            P(h, typeof(ShipItemSoup), "DrinkOrSpill", nameof(BeforePotDrink), nameof(AfterPotDrink));
            Info("the new foods and grog are armed (save numbers " + FoodBase + "-" + FoodLast + ").");
        }

        private static void P(Harmony h, Type type, string method, string prefix, string postfix)
        {
            h.Patch(AccessTools.Method(type, method),
                prefix: prefix != null ? new HarmonyMethod(typeof(Provisions), prefix) : null,
                postfix: postfix != null ? new HarmonyMethod(typeof(Provisions), postfix) : null);
        }

        private static void Info(string text) { if (_log != null) _log.LogInfo(_mod + ": " + text); }
        private static void Warn(string text) { if (_log != null) _log.LogWarning(_mod + ": " + text); }

        private static void Note(string text)
        {
            try { if (NotificationUi.instance != null) NotificationUi.instance.ShowNotification(text, 4f); } catch (Exception) { }
        }

        // ------------------------------------------------------------------ the foods

        // A game food that a new food can be copied from.
        public static bool FoodDonorOk(GameObject go)
        {
            if (go == null || go.GetComponent<ShipItemFood>() == null || go.GetComponent<FoodState>() == null) return false;
            MeshFilter mf = go.GetComponent<MeshFilter>();
            return mf != null && mf.sharedMesh != null && go.GetComponent<MeshRenderer>() != null;
        }

        // The pattern of a kind, built on first need once the game's item list exists; null for
        // any other number or when it cannot be made.
        public static GameObject FoodTemplate(int kind)
        {
            if (kind < 0 || kind >= _templates.Length) return null;
            // A whole is made first: it makes its piece as it goes, and points its cut at it.
            if (kind >= Pieces && _templates[kind] == null && _templates[kind - Pieces] == null) FoodTemplate(kind - Pieces);
            if (_templates[kind] != null || _failed[kind]) return _templates[kind];
            PrefabsDirectory dir = _dir != null ? _dir : PrefabsDirectory.instance;
            if (dir == null || dir.directory == null) return null;   // tried again later
            _failed[kind] = true;
            try { _templates[kind] = Build(dir.directory, kind); }
            catch (Exception e) { Warn("making the " + NameOf(kind) + " - " + e.Message); }
            _failed[kind] = _templates[kind] == null;
            return _templates[kind];
        }

        // The kind of a food (a pattern or any copy of one, by its save number), or -1.
        public static int FoodKindOf(GameObject go)
        {
            if (go == null) return -1;
            SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
            if (sp == null || sp.prefabIndex < FoodBase || sp.prefabIndex > FoodLast) return -1;
            return sp.prefabIndex - FoodBase;
        }

        private static string NameOf(int kind) { return kind < Pieces ? Foods[kind].name : PieceNames[kind - Pieces]; }

        private static GameObject Build(GameObject[] dir, int kind)
        {
            bool piece = kind >= Pieces;
            Food f = Foods[piece ? kind - Pieces : kind];
            int donor = FindDonor(dir, f.donors);
            if (donor < 0) { Warn("no food among the game's items to make the " + NameOf(kind) + " from."); return null; }
            if (piece)
            {
                // A piece is made from its donor's own slice where the game has one.
                FoodState ds = dir[donor].GetComponent<FoodState>();
                int s = ds != null ? ds.slicePrefabIndex : 0;
                if (s > 0 && s < dir.Length && FoodDonorOk(dir[s])) donor = s;
            }
            float energy = f.energy, protein = f.protein, vitamins = f.vitamins, value = f.value, mass = f.mass;
            if (piece)
            {
                // A piece is its share of the whole, so the whole must be made first.
                if (FoodTemplate(kind - Pieces) == null) return null;
                energy /= f.pieces; protein /= f.pieces; vitamins /= f.pieces; value /= f.pieces; mass /= f.pieces;
            }
            if (_holder == null)
            {
                // An inactive parent keeps the patterns out of the world.
                _holder = new GameObject(_mod + " provisions (patterns)");
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
            }
            GameObject go = UnityEngine.Object.Instantiate(dir[donor], _holder.transform, false);
            go.name = NameOf(kind);
            // A cargo mark on the donor would make the copies trade goods.
            Good good = go.GetComponent<Good>();
            if (good != null) UnityEngine.Object.DestroyImmediate(good);
            ShipItemFood food = go.GetComponent<ShipItemFood>();
            Traverse t = Traverse.Create(food);
            t.Field("energyPerBite").SetValue(energy);
            t.Field("rawEnergyMult").SetValue(f.rawMult);
            t.Field("protein").SetValue(protein);
            t.Field("vitamins").SetValue(vitamins);
            food.name = NameOf(kind);
            food.value = Mathf.Max(1, Mathf.RoundToInt(value));
            food.mass = mass;
            SaveablePrefab sp = go.GetComponent<SaveablePrefab>() ?? go.AddComponent<SaveablePrefab>();
            sp.prefabIndex = FoodBase + kind;
            FoodState state = go.GetComponent<FoodState>();
            state.spoilDuration = f.spoil;
            state.slicePrefabIndex = 0;
            state.slicesCount = 0;
            Tint(go, f.tint, NameOf(kind));
            if (!piece)
            {
                // Stored before the piece is made, since the piece reads the whole's numbers.
                _templates[kind] = go;
                if (FoodTemplate(kind + Pieces) != null)
                {
                    state.slicePrefabIndex = FoodBase + kind + Pieces;
                    state.slicesCount = f.pieces;
                }
            }
            if (_verbose) Info("the " + NameOf(kind) + " made from the game's '" + dir[donor].name + "' (item " + donor + ").");
            return go;
        }

        // The first name in the list that some game food carries; among its foods the shortest name.
        private static int FindDonor(GameObject[] dir, string[] names)
        {
            foreach (string name in names)
            {
                int best = -1, bestLen = int.MaxValue;
                // The game's own items lie below 32000; above are the mods' own.
                for (int i = 0; i < dir.Length && i < 32000; i++)
                {
                    GameObject go = dir[i];
                    if (!FoodDonorOk(go)) continue;
                    string n = go.name.ToLowerInvariant();
                    if (!n.Contains(name) || n.Contains("slice") || n.Length >= bestLen) continue;
                    best = i; bestLen = n.Length;
                }
                if (best >= 0) return best;
            }
            return -1;
        }

        // The food's own colour over the donor's look, raw and as the renderer shows it.
        private static void Tint(GameObject go, Color tint, string name)
        {
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            if (mr == null || mr.sharedMaterial == null) return;
            Material m = TextureLook.SigMat(new Material(mr.sharedMaterial) { name = name, color = tint }, "Provisions|" + name);
            mr.sharedMaterial = m;
            CookableFood cook = go.GetComponent<CookableFood>();
            if (cook != null) Traverse.Create(cook).Field("rawMaterial").SetValue(m);
        }

        // Puts every kind at its save number; true when an empty slot was filled.
        public static bool PutFoods(PrefabsDirectory dir)
        {
            if (dir == null || dir.directory == null) return false;
            _dir = dir;
            bool changed = false;
            for (int k = 0; k < _templates.Length; k++)
            {
                GameObject t = FoodTemplate(k);
                if (t == null) continue;
                int n = FoodBase + k;
                if (dir.directory.Length <= n) Array.Resize(ref dir.directory, n + 1);
                GameObject held = dir.directory[n];
                if (held == t) continue;
                if (held != null)
                {
                    if (_warned.Add(n)) Warn("save number " + n + " is held by '" + held.name + "' - the " + NameOf(k) + " is not put there.");
                    continue;
                }
                dir.directory[n] = t;
                changed = true;
            }
            if (changed && !_putOnce) Info("the new foods are in the game's item list at " + FoodBase + "-" + FoodLast + ".");
            _putOnce |= changed;
            return changed;
        }

        // Every three seconds: a waiting note, and the save numbers kept.
        public static void KeepFoods()
        {
            if (PendingNote != null && NotificationUi.instance != null)
            {
                Note(PendingNote);
                PendingNote = null;
            }
            KeepFoodsNow();
        }

        // Puts back any kind whose save number has gone empty (another mod replaced the list).
        public static void KeepFoodsNow()
        {
            try
            {
                PrefabsDirectory dir = PrefabsDirectory.instance;
                if (dir == null || dir.directory == null) return;
                for (int k = 0; k < _templates.Length; k++)
                {
                    GameObject t = _templates[k];
                    int n = FoodBase + k;
                    if (t == null) continue;
                    if (dir.directory.Length <= n) Array.Resize(ref dir.directory, n + 1);
                    if (dir.directory[n] != null) continue;
                    dir.directory[n] = t;
                    if (dir.shipItems != null && dir.shipItems.Length > n) dir.shipItems[n] = t.GetComponent<ShipItem>();
                    Warn("save number " + n + " had gone empty in the game's item list - the " + NameOf(k) + " is put back.");
                }
            }
            catch (Exception e) { Warn("keeping the foods - " + e.Message); }
        }

        // Trade cargo (a delivery, or a shop's stock not yet bought); the crew's own stores are not.
        public static bool IsCargo(ShipItem item)
        {
            if (item == null) return false;
            if (!item.sold) return true;
            Good good = item.GetComponent<Good>();
            return good != null && good.GetMissionIndex() >= 0;
        }

        // A bottle may be poured from unless it is cargo, which is not the crew's to use.
        public static bool LoanOk(ShipItemBottle bottle)
        {
            if (!IsCargo(bottle)) return true;
            Note("That is cargo for delivery - it is not yours to pour.");
            return false;
        }

        // ------------------------------------------------------------------ grog

        private static int Liquid(float amount) { return Mathf.RoundToInt(amount); }

        // The game's rum, found by its name once (-1 when it has none).
        private static int Rum()
        {
            if (_rum != -2) return _rum;
            _rum = -1;
            for (int i = 1; i <= 15 && _rum < 0; i++)
            {
                try { if (string.Equals(Liquids.GetLiquidName(i), "rum", StringComparison.OrdinalIgnoreCase)) _rum = i; }
                catch (Exception) { }
            }
            return _rum;
        }

        private static bool HoldsRum(ShipItemBottle b)
        {
            return b != null && b.sold && b.health > 0.01f && Rum() > 0 && Liquid(b.amount) == Rum();
        }

        private static int LimeKind(PickupableItem item)
        {
            ShipItemFood f = item != null ? item.GetComponent<ShipItemFood>() : null;
            int k = f != null && f.sold ? FoodKindOf(f.gameObject) : -1;
            return k == Lime || k == LimeSlice ? k : -1;
        }

        private static bool Marked(ShipItemSoup pot) { return pot != null && pot.currentSalted >= GrogMark; }

        // Slices of lime a pot of grog needs: one for every ten units.
        private static int LimesNeeded(ShipItemSoup pot) { return Mathf.Max(1, Mathf.CeilToInt(pot.currentWater / 10f - 0.001f)); }

        private static bool PotIsGrog(ShipItemSoup pot) { return Marked(pot) && pot.currentSalted - GrogMark >= LimesNeeded(pot) - 0.01f; }

        // A clean pot of water, three-quarters full or more, ready for its rum.
        private static bool TakesRum(ShipItemSoup pot)
        {
            return pot != null && pot.sold && !Marked(pot) && pot.currentEnergy + pot.currentUncookedEnergy <= 0.01f
                && pot.currentSalted <= 0.01f && pot.currentWater < pot.GetCapacity() - 0.01f;
        }

        // The rum's drink shared out: one part in four.
        private static int QuarterRum()
        {
            try { return Rum() > 0 ? Mathf.CeilToInt(Liquids.GetLiquidAlcohol(Rum()) / 4f) : 0; }
            catch (Exception) { return 0; }
        }

        private static bool BeforeLiquidName(float liquidIndexAsAmount, ref string __result)
        {
            int i = Liquid(liquidIndexAsAmount);
            if (i == WateredRum) { __result = "watered rum"; return false; }
            if (i == Grog) { __result = "grog"; return false; }
            return true;
        }

        // Nearly as good as water for thirst.
        private static bool BeforeLiquidHydration(float liquidIndexAsAmount, ref int __result)
        {
            int i = Liquid(liquidIndexAsAmount);
            if (i != WateredRum && i != Grog) return true;
            __result = Mathf.RoundToInt(Liquids.GetLiquidHydration(1f) * 0.9f);
            return false;
        }

        private static bool BeforeLiquidAlcohol(float liquidIndexAsAmount, ref int __result)
        {
            int i = Liquid(liquidIndexAsAmount);
            if (i != WateredRum && i != Grog) return true;
            __result = QuarterRum();
            return false;
        }

        // Held rum may be poured into water or a pot; a held lime may go into watered rum.
        private static void AfterBottleAllow(ShipItemBottle __instance, GoPointerButton lookedAtButton, ref bool __result)
        {
            try
            {
                if (__result || lookedAtButton == null || !HoldsRum(__instance)) return;
                ShipItemBottle b = lookedAtButton.GetComponent<ShipItemBottle>();
                if ((b != null && Liquid(b.amount) == 1 && b.health > 0f) || TakesRum(lookedAtButton.GetComponent<ShipItemSoup>())) __result = true;
            }
            catch (Exception) { }
        }

        private static void AfterFoodAllow(ShipItemFood __instance, GoPointerButton lookedAtButton, ref bool __result)
        {
            try
            {
                if (__result || lookedAtButton == null || LimeKind(__instance) < 0) return;
                ShipItemBottle b = lookedAtButton.GetComponent<ShipItemBottle>();
                if ((b != null && Liquid(b.amount) == WateredRum) || Marked(lookedAtButton.GetComponent<ShipItemSoup>())) __result = true;
            }
            catch (Exception) { }
        }

        // A bottle clicked with rum (into its water) or with lime (into its watered rum).
        private static bool BeforeBottleClick(ShipItemBottle __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                if (__instance == null || heldItem == null || !__instance.sold) return true;
                ShipItemBottle rum = heldItem.GetComponent<ShipItemBottle>();
                if (HoldsRum(rum) && Liquid(__instance.amount) == 1 && __instance.health > 0f)
                {
                    __result = false;
                    if (!LoanOk(rum)) return false;
                    // One part rum to three of water, as far as the room allows.
                    float amt = Mathf.Min(rum.health, __instance.GetCapacity() - __instance.health, __instance.health / 3f);
                    if (amt < 0.05f) { Note("No room for the rum: pour off a little water first."); return false; }
                    rum.health -= amt;
                    if (rum.health <= 0.001f) rum.EmptyBottle();
                    __instance.health += amt;
                    __instance.amount = WateredRum;
                    Refresh(rum); Refresh(__instance);
                    Note("Watered rum. A slice of lime makes it grog" + (__instance.GetCapacity() >= BarrelSize ? " - a whole lime, in a barrel." : "."));
                    return false;
                }
                int lime = LimeKind(heldItem);
                if (lime < 0 || Liquid(__instance.amount) != WateredRum) return true;
                __result = false;
                bool barrel = __instance.GetCapacity() >= BarrelSize;
                if (barrel != (lime == Lime))
                {
                    Note(barrel ? "A barrel takes a whole lime." : "Cut the lime first: a slice goes into a mug, bottle or bucket.");
                    return false;
                }
                ((ShipItem)heldItem).DestroyItem();
                __instance.amount = Grog;
                Refresh(__instance);
                Note("Grog.");
                return false;
            }
            catch (Exception e) { Warn("grog - " + e.Message); return true; }
        }

        // A pot clicked with rum (into its water) or with a slice of lime (into its watered rum).
        private static bool BeforePotClick(ShipItemSoup __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                if (__instance == null || heldItem == null || !__instance.sold) return true;
                ShipItemBottle rum = heldItem.GetComponent<ShipItemBottle>();
                if (HoldsRum(rum) && TakesRum(__instance))
                {
                    __result = false;
                    if (!LoanOk(rum)) return false;
                    float cap = __instance.GetCapacity();
                    if (__instance.currentWater < cap * 0.75f - 0.01f)
                    {
                        Note("Fill the pot three-quarters with water first, then the rum.");
                        return false;
                    }
                    float amt = Mathf.Min(rum.health, cap - __instance.currentWater, __instance.currentWater / 3f);
                    rum.health -= amt;
                    if (rum.health <= 0.001f) rum.EmptyBottle();
                    __instance.currentWater += amt;
                    __instance.currentSalted = GrogMark;
                    Refresh(rum); Refresh(__instance);
                    int need = LimesNeeded(__instance);
                    Note("Watered rum. Now " + need + (need == 1 ? " slice" : " slices") + " of lime makes it grog.");
                    return false;
                }
                int lime = LimeKind(heldItem);
                if (lime < 0 || !Marked(__instance)) return true;
                __result = false;
                if (PotIsGrog(__instance)) { Note("That pot is grog already."); return false; }
                if (lime == Lime) { Note("Cut the lime first: a pot takes it by the slice."); return false; }
                ((ShipItem)heldItem).DestroyItem();
                __instance.currentSalted += 1f;
                Refresh(__instance);
                int left = LimesNeeded(__instance) - Mathf.RoundToInt(__instance.currentSalted - GrogMark);
                Note(left <= 0 ? "The pot is grog." : left + " more " + (left == 1 ? "slice" : "slices") + " of lime.");
                return false;
            }
            catch (Exception e) { Warn("grog - " + e.Message); return true; }
        }

        private static void Refresh(ShipItem item)
        {
            try { item.UpdateLookText(); if (item.itemRigidbodyC != null) item.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
        }

        // A sip of grog gives a vitamin; its thirst and drink come through the liquid's numbers.
        private static void BeforeDrink(ShipItemBottle __instance, out Vector2 __state)
        {
            __state = __instance != null ? new Vector2(__instance.amount, __instance.health) : Vector2.zero;
        }

        private static void AfterDrink(ShipItemBottle __instance, Vector2 __state)
        {
            if (__instance == null || Liquid(__state.x) != Grog || __instance.health >= __state.y - 0.001f) return;
            PlayerNeeds.vitamins += 1f;
        }

        // A sip from a pot of rum: its share of the drink, and a vitamin when it is grog. The game
        // drinks the pot's salt with its water, so the mark is set back after each sip; an emptied
        // pot loses it.
        private static void BeforePotDrink(ShipItemSoup __instance, out Vector2 __state)
        {
            __state = Marked(__instance) ? new Vector2(__instance.currentWater, __instance.currentSalted) : new Vector2(-1f, 0f);
        }

        private static void AfterPotDrink(ShipItemSoup __instance, bool spillOut, Vector2 __state)
        {
            if (__instance == null || __state.x < 0f) return;
            float drunk = __state.x - __instance.currentWater;
            if (!spillOut && drunk > 0f)
            {
                PlayerNeeds.alcohol += QuarterRum() * drunk;
                // The game counts a pot's sip as water; rum and water is a little less.
                PlayerNeeds.water += (Liquids.GetLiquidHydration(Grog) - Liquids.GetLiquidHydration(1f)) * drunk;
                if (__state.y - GrogMark >= Mathf.Max(1, Mathf.CeilToInt(__state.x / 10f - 0.001f)) - 0.01f)
                    PlayerNeeds.vitamins += 1f;
            }
            __instance.currentSalted = __instance.currentWater <= 0.001f ? 0f : __state.y;
        }

        // ------------------------------------------------------------------ helpers

        private static readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>();

        // A picture from pixels, made once per name. noTile: it is not repeated across a surface.
        public static Texture2D FoodTex(string name, int w, int h, Color32[] pixels, bool noTile)
        {
            if (_textures.TryGetValue(name, out Texture2D made) && made != null) return made;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, true)
            {
                name = name,
                wrapMode = noTile ? TextureWrapMode.Clamp : TextureWrapMode.Repeat,
                filterMode = FilterMode.Trilinear
            };
            t.SetPixels32(pixels);
            t.Apply(true, false);
            t = t.Sig("FoodTex|" + name);
            _textures[name] = t;
            return t;
        }

        public static float MaxSide(Vector3 v)
        {
            return Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));
        }

        // Moves the vertices so that the middle of the bounds sits at the origin.
        public static void Centre(Mesh mesh)
        {
            if (mesh == null) return;
            mesh.RecalculateBounds();
            Vector3 c = mesh.bounds.center;
            Vector3[] v = mesh.vertices;
            for (int i = 0; i < v.Length; i++) v[i] -= c;
            mesh.vertices = v;
            mesh.RecalculateBounds();
        }

        // Sizes the object's own colliders to a new shape: boxes to its bounds, mesh colliders to it.
        public static void FitColliders(GameObject go, Bounds bounds, Mesh mesh)
        {
            if (go == null) return;
            foreach (BoxCollider box in go.GetComponents<BoxCollider>())
            {
                box.center = bounds.center;
                box.size = bounds.size;
            }
            foreach (MeshCollider mc in go.GetComponents<MeshCollider>())
                if (mesh != null) mc.sharedMesh = mesh;
        }

        // A shape turned about the y axis. Each profile point (radius, height) becomes a ring of
        // segments + 1 vertices (the first and last meet at the seam); radius(angle, height)
        // scales a ring's radius around, and uv(ring, u, position) gives each vertex its UV, with
        // u running 0 to 1 around.
        public static Mesh Lathe(string name, int segments, Vector2[] profile, Func<float, float, float> radius,
            Func<int, float, Vector3, Vector2> uv)
        {
            int rings = profile.Length, across = segments + 1;
            var vertices = new Vector3[rings * across];
            var normals = new Vector3[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            for (int r = 0; r < rings; r++)
            {
                // The normal is the profile's outward side: a profile climbing the outside faces
                // out, one running out along the bottom faces down.
                Vector2 along = profile[Mathf.Min(r + 1, rings - 1)] - profile[Mathf.Max(r - 1, 0)];
                Vector2 side = new Vector2(along.y, -along.x);
                for (int j = 0; j < across; j++)
                {
                    float u = (float)j / segments;
                    float th = u * Mathf.PI * 2f;
                    float rad = profile[r].x * (radius != null ? radius(th, profile[r].y) : 1f);
                    var p = new Vector3(Mathf.Cos(th) * rad, profile[r].y, Mathf.Sin(th) * rad);
                    int i = r * across + j;
                    vertices[i] = p;
                    normals[i] = new Vector3(Mathf.Cos(th) * side.x, side.y, Mathf.Sin(th) * side.x).normalized;
                    uvs[i] = uv != null ? uv(r, u, p) : new Vector2(u, rings > 1 ? (float)r / (rings - 1) : 0f);
                }
            }
            var tris = new int[(rings - 1) * segments * 6];
            int t = 0;
            for (int r = 0; r + 1 < rings; r++)
                for (int j = 0; j < segments; j++)
                {
                    int a = r * across + j, b = a + 1, c = a + across, d = c + 1;
                    tris[t++] = a; tris[t++] = c; tris[t++] = b;
                    tris[t++] = b; tris[t++] = c; tris[t++] = d;
                }
            var mesh = new Mesh { name = name };
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateBounds();
            return mesh;
        }

        // A mesh built a vertex and a triangle at a time.
        public class Mk
        {
            private readonly List<Vector3> _positions = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _triangles = new List<int>();

            public int Add(Vector3 position, Vector3 normal, Vector2 uv)
            {
                _positions.Add(position);
                _normals.Add(normal);
                _uvs.Add(uv);
                return _positions.Count - 1;
            }

            public void Tri(int a, int b, int c)
            {
                _triangles.Add(a); _triangles.Add(b); _triangles.Add(c);
            }

            public void Quad(int a, int b, int c, int d)
            {
                Tri(a, b, c);
                Tri(a, c, d);
            }

            public Mesh Mesh(string name)
            {
                var mesh = new Mesh { name = name };
                if (_positions.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.vertices = _positions.ToArray();
                mesh.normals = _normals.ToArray();
                mesh.uv = _uvs.ToArray();
                mesh.triangles = _triangles.ToArray();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
