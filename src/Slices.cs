/*
 * Works out which foods can go into a stir-fry as slices and gives each a key and a small id.
 * Build scans the game's prefab directory for foods whose FoodState names a slice prefab that is
 * itself a food, and records each slice with the whole food it comes from and how many it gives.
 * Keys are plain prefab indexes for game slices, or offsets from FarmKey and VKey for the two sets
 * of added foods. IdOf and PrefabOfId turn keys into ids from 1 to 63 and back. Build must run
 * first, or game slices get no ids, no fallback and no protein.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vittles
{
    /// <summary>Which foods go into a stir-fry as slices, and the small ids they are saved under.</summary>
    internal static class Slices
    {
        /// <summary>
        /// Ids 1 to 39 are game slices, ids from 40 are the VFoods kinds, and ids 56 to 63 are farm
        /// kinds 0 to 7; farm kind 5, for example, has key 1000005 and id 61.
        /// </summary>
        internal const int FarmKey = 1000000;
        private const int FarmIdBase = 56;
        internal const int VKey = 2000000;
        private const int VIdBase = 40;

        private static readonly HashSet<int> _set = new HashSet<int>();
        private static readonly Dictionary<int, int> _whole = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> _count = new Dictionary<int, int>();
        private static readonly List<int> _ids = new List<int>();
        /// <summary>
        /// Holds the last count logged, so the log line appears again only when the count changes.
        /// </summary>
        private static int _logged = -1;
        private static Dictionary<string, int> _byName;

        // Every prefab some whole food is cut into, with the whole it came from and how many it gives.
        internal static void Build(PrefabsDirectory dir)
        {
            _set.Clear();
            _whole.Clear();
            _count.Clear();
            _ids.Clear();
            GameObject[] all = dir.directory;
            for (int i = 0; i < all.Length && i < VittlesPlugin.MAX_ITEMS; i++)
            {
                GameObject prefab = all[i];
                if (prefab == null) continue;
                FoodState state = prefab.GetComponent<FoodState>();
                if (state == null) continue;
                int slice = state.slicePrefabIndex;
                // Add returns false for a slice already seen, so the first whole food found in
                // directory order keeps it.
                if (slice > 0 && slice < all.Length && all[slice] != null && all[slice].GetComponent<ShipItemFood>() != null && _set.Add(slice))
                {
                    _whole[slice] = i;
                    _count[slice] = Mathf.Max(1, state.slicesCount);
                }
            }
            _ids.AddRange(_set);
            // Sorting by prefab index means the same directory always gives the same ids.
            _ids.Sort();
            if (_ids.Count != _logged)
            {
                _logged = _ids.Count;
                VittlesPlugin.Log.LogInfo("Vittles: " + _ids.Count + " kinds of slice can go into a stir-fry.");
            }
        }

        internal static bool IsFarm(int key)
        {
            return key >= FarmKey && key < FarmKey + 8;
        }

        internal static bool IsV(int key)
        {
            return key >= VKey && key < VKey + VFoods.Kinds.Length;
        }

        internal static int KeyOf(ShipItem food)
        {
            if (food == null) return -1;
            int own = VFoods.KindOf(food.gameObject);
            // Own foods are checked first, then farm foods, then the saved prefab index; -1 when
            // none applies.
            if (own >= 0) return VKey + own;
            int farm = SailwindProvisions.Provisions.FoodKindOf(food.gameObject);
            if (farm >= 0) return FarmKey + farm;
            SaveablePrefab saveable = food.GetComponent<SaveablePrefab>();
            if (saveable == null) return -1;
            return saveable.prefabIndex;
        }

        internal static bool IsSlice(int key)
        {
            if (IsFarm(key))
            {
                int farm = key - FarmKey;
                // Only farm kinds 4 to 7 count as slices.
                return farm == 4 || farm == 5 || farm == 6 || farm == 7;
            }
            if (IsV(key))
            {
                int own = key - VKey;
                return VFoods.IsDough(own) || own == VFoods.Hunk || own == VFoods.BeefSlice || own == VFoods.Egg;
            }
            return _set.Contains(key);
        }

        internal static bool IsJuice(int key)
        {
            return key == FarmKey + SailwindProvisions.Provisions.LimeSlice;
        }

        internal static int IdOf(int prefab)
        {
            if (IsFarm(prefab)) return FarmIdBase + (prefab - FarmKey);
            if (IsV(prefab)) return VIdBase + (prefab - VKey);
            int index = _ids.IndexOf(prefab);
            // The slice at list index 0 gets id 1; from list index 39 on it gets 0, as ids from 40
            // belong to other foods.
            if (index < 0 || index >= 39) return 0;
            return index + 1;
        }

        internal static int PrefabOfId(int id)
        {
            // The farm range is checked first, and the VFoods range stops below FarmIdBase, so the
            // two never overlap.
            if (id >= FarmIdBase && id <= 63) return FarmKey + (id - FarmIdBase);
            if (id >= VIdBase && id < VIdBase + VFoods.Kinds.Length && id < FarmIdBase) return VKey + (id - VIdBase);
            // Id 0 or one past the list maps to 0, meaning nothing.
            if (id < 1 || id > _ids.Count) return 0;
            return _ids[id - 1];
        }

        internal static int Fallback()
        {
            // The game slice with the lowest prefab index, or 0 before Build has found any.
            if (_ids.Count <= 0) return 0;
            return _ids[0];
        }

        internal static int KeyOfName(string name)
        {
            // Built on first use and built again on each call while it is still empty.
            if (_byName == null || _byName.Count == 0)
            {
                _byName = new Dictionary<string, int>();
                try
                {
                    GameObject[] all = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
                    if (all != null)
                    {
                        foreach (int id in _ids)
                        {
                            ShipItem item = id < all.Length && all[id] != null ? all[id].GetComponent<ShipItem>() : null;
                            if (item != null)
                            {
                                string foodName = MindVittles.FoodName(item);
                                // Among game slices, the first id with a given name keeps it.
                                if (!_byName.ContainsKey(foodName)) _byName[foodName] = id;
                            }
                        }
                    }
                    foreach (int farm in new int[] { 4, 5, 6, 7 })
                    {
                        GameObject template = SailwindProvisions.Provisions.FoodTemplate(farm);
                        ShipItem item = template != null ? template.GetComponent<ShipItem>() : null;
                        // Farm foods and the fixed names below overwrite any game slice of the
                        // same name.
                        if (item != null) _byName[MindVittles.FoodName(item)] = FarmKey + farm;
                    }
                    _byName["dough"] = VKey + VFoods.Small;
                    _byName["rice dough"] = VKey + VFoods.RiceSmall;
                    // Both rice names lead to the same small rice kind.
                    _byName["cooked rice"] = VKey + VFoods.RiceSmall;
                    _byName["coconut"] = VKey + VFoods.Hunk;
                    _byName["beef"] = VKey + VFoods.BeefSlice;
                    _byName["egg"] = VKey + VFoods.Egg;
                }
                catch (Exception) { }
            }
            // A null name is looked up as the empty string; 0 when the name is unknown.
            return _byName.TryGetValue(name ?? "", out var key) ? key : 0;
        }

        // The protein one slice carries: its whole food's, shared between the slices it's cut into.
        internal static float ProteinShare(int slice)
        {
            try
            {
                // Only game slices carry protein here; farm and VFoods kinds give 0.
                if (IsFarm(slice) || IsV(slice)) return 0f;
                if (!_whole.TryGetValue(slice, out var whole)) return 0f;
                GameObject prefab = PrefabsDirectory.instance.directory[whole];
                ShipItemFood food = prefab != null ? prefab.GetComponent<ShipItemFood>() : null;
                // A whole food of protein 12 cut into 4 slices gives 3 per slice; the count is at
                // least 1, so it never divides by zero.
                return food != null ? food.GetProtein() / _count[slice] : 0f;
            }
            catch (Exception)
            {
                return 0f;
            }
        }
    }
}
