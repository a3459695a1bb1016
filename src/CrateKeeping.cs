/*
 * Slows spoiling for food in certain crates through two Harmony hooks set up by Arm. Two frames
 * after a plain crate is unsealed, a coroutine clears the dryness of each food it holds. Around
 * every FoodState update the prefix saves the spoiled value and the postfix divides any rise by
 * SlowFor's factor: 20 for fish in a closed cask, 5 for food of the crate's own prefab in its
 * opened plain crate, and 1 otherwise. Crates are found by saved id through a map rebuilt at most
 * every two seconds, and fish checks are cached per food.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Vittles
{
    // Food from a plain crate keeps longer. Opening a plain crate clears the dryness of every piece
    // it holds, and a piece of the crate's own kind lying in its opened crate spoils five times
    // slower. Fish in a closed cask spoils twenty times slower. Smoked crates, crates of another
    // kind and meat with its own way keep the game's own behaviour.
    internal static class CrateKeeping
    {
        internal const float OpenCrateSlow = 5f;
        internal const float ClosedCaskSlow = 20f;
        private static int _said;

        // Two hooks: opening a crate freshens its food, and each food's update has its spoiling
        // scaled down afterwards while it lies in a crate that keeps it.
        internal static void Arm(Harmony h)
        {
            // Each hook is tried on its own; one that fails to attach only logs a warning.
            Patch(h, typeof(ShipItemCrate), "UnsealCrate", null, "AfterUnseal");
            Patch(h, typeof(FoodState), "Update", "BeforeFoodUpdate", "AfterFoodUpdate");
            VittlesPlugin.Log.LogInfo("Vittles: food from a plain crate comes out fresh and keeps " + OpenCrateSlow + " times as long in its opened crate; smoked crates as the game makes them.");
        }

        private static void Patch(Harmony h, System.Type t, string m, string pre, string post)
        {
            try
            {
                var method = AccessTools.Method(t, m);
                if (method == null) { VittlesPlugin.Log.LogWarning("Vittles: " + t.Name + "." + m + " not found - crate food as the game has it."); return; }
                h.Patch(method,
                    pre != null ? new HarmonyMethod(typeof(CrateKeeping), pre) : null,
                    post != null ? new HarmonyMethod(typeof(CrateKeeping), post) : null);
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: could not hook " + t.Name + "." + m + " - " + e.Message); }
        }

        // A crate the mod keeps food plain in: not smoked, not meat with its own way, not one of the
        // mod's own crate kinds, and holding a food that is not fish.
        private static bool PlainGameCrate(ShipItemCrate c)
        {
            if (c == null || c.smokedFood) return false;
            if (SaltMeat.HasOwnWay(c)) return false;
            try { if (Crates.KindIn(c) >= 0) return false; } catch (Exception) { }
            if (c.health >= 999f) return false;
            GameObject g = c.GetContainedPrefab();
            if (g == null || g.GetComponent<FoodState>() == null) return false;
            // Fish keeps only in its own closed cask, never in a plain crate.
            var food = g.GetComponent<ShipItemFood>();
            // A prefab with no ShipItemFood counts as plain.
            return food == null || !Dishes.IsFish(MindVittles.FoodName(food));
        }

        // The crate's pieces are freshened a couple of frames after it is opened, once they are all there.
        public static void AfterUnseal(ShipItemCrate __instance)
        {
            try { if (PlainGameCrate(__instance)) VittlesPlugin.Instance.StartCoroutine(Freshen(__instance)); }
            catch (Exception) { }
        }

        private static IEnumerator Freshen(ShipItemCrate c)
        {
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            // The crate may have gone during the two frames, so it is checked again.
            var ci = c != null ? c.GetComponent<CrateInventory>() : null;
            if (ci == null) yield break;
            int n = 0;
            foreach (var piece in ci.containedItems)
            {
                var fs = piece != null ? piece.GetComponent<FoodState>() : null;
                if (fs == null) continue;
                fs.dried = 0f;
                n++;
                // The material is refreshed so that the piece looks fresh as well.
                try { var cf = piece.GetComponent<CookableFood>(); if (cf != null) cf.UpdateMaterial(); } catch (Exception) { }
            }
            // Only the first six openings are logged.
            if (_said++ < 6) VittlesPlugin.Log.LogInfo("Vittles: '" + c.name + "' opened - its " + n + " piece(s) fresh, not dried; they keep " + OpenCrateSlow + " times as long while they lie in it.");
        }

        private static float SlowFor(FoodState fs)
        {
            // Only pieces on layer 26 are slowed, the same test the prefix uses.
            if (fs == null || fs.gameObject.layer != 26) return 1f;
            var sp = fs.GetComponent<SaveablePrefab>();
            // An id of 0 means the piece is in no crate.
            if (sp == null || sp.currentCrateId == 0) return 1f;
            ShipItemCrate c = CrateOf(sp.currentCrateId);
            // A crate with an amount above zero gives no slowing, whether it is a cask or not.
            if (c == null || c.amount > 0f) return 1f;
            if (SaltMeat.IsClosedCask(c))
            {
                // Fish keeps long in its own cask; whatever else a cask may hold keeps the game's own
                if (!IsFishPiece(sp.instanceId, fs)) return 1f;
                return ClosedCaskSlow;
            }
            if (!PlainGameCrate(c)) return 1f; // smoked, or a kind the game is to keep
            GameObject cp = c.GetContainedPrefab();
            SaveablePrefab csp = cp != null ? cp.GetComponent<SaveablePrefab>() : null;
            // Pieces are matched to the crate by prefab index.
            if (csp == null || csp.prefabIndex != sp.prefabIndex) return 1f; // not the crate's own kind of food
            return OpenCrateSlow;
        }

        // Whether a food is fish, settled once per food rather than read again every update; the
        // cache is cleared once it grows past 4000 entries.
        private static bool IsFishPiece(int id, FoodState fs)
        {
            if (_fish.TryGetValue(id, out bool f)) return f;
            f = Dishes.IsFish(MindVittles.FoodName(fs.GetComponent<ShipItemFood>()));
            if (_fish.Count > 4000) _fish.Clear();
            _fish[id] = f;
            return f;
        }

        // The crates of the scene by their saved id, rebuilt when one is not where it was last
        // met - at most every two seconds.
        private static readonly Dictionary<int, ShipItemCrate> _byId = new Dictionary<int, ShipItemCrate>();
        private static ShipItemCrate CrateOf(int id)
        {
            // A destroyed crate fails Unity's null test here and falls through to a rebuild.
            if (_byId.TryGetValue(id, out ShipItemCrate a) && a != null) return a;
            // Within two seconds of the last rebuild a miss returns null, so a piece's crate can
            // go unfound for up to that long.
            if (Time.unscaledTime - _mapTime < 2f) return null;
            _mapTime = Time.unscaledTime;
            _byId.Clear();
            foreach (var x in UnityEngine.Object.FindObjectsOfType<ShipItemCrate>())
            {
                var sp = x != null ? x.GetComponent<SaveablePrefab>() : null;
                if (sp != null && sp.instanceId != 0) _byId[sp.instanceId] = x;
            }
            return _byId.TryGetValue(id, out a) ? a : null;
        }
        private static float _mapTime = -10f;
        private static readonly Dictionary<int, bool> _fish = new Dictionary<int, bool>();

        public static void BeforeFoodUpdate(FoodState __instance, out float __state)
        {
            // -1 tells the postfix to skip this piece.
            __state = __instance != null && __instance.gameObject.layer == 26 ? __instance.spoiled : -1f;
        }

        public static void AfterFoodUpdate(FoodState __instance, float __state)
        {
            if (__state < 0f || __instance == null) return;
            try
            {
                // Only a rise is slowed: 0.40 rising to 0.41 with a factor of 5 is set back to
                // 0.402.
                float delta = __instance.spoiled - __state;
                if (delta <= 0f) return;
                float slow = SlowFor(__instance);
                if (slow <= 1f) return;
                __instance.spoiled = __state + delta / slow;
            }
            catch (Exception) { }
        }
    }
}
