/*
 * Treats a dry pot holding only food as a cold mix, from the first slice put in through cooking,
 * curing and tipping out. Click puts a slice into such a pot and attaches this component. Each
 * frame the component marks the mix heated once the pot's cookable reaches half heat, cures
 * leftover raw food once a second while the mix stays cold, re-reads whether the dish preserves,
 * and redraws a heap of slices inside the pot. Describe builds the pot's name line from the dish
 * it is recognised as, and caches it per pot. Holding alt over a held pot tips the mix out through
 * Empty; once the pot is no longer a cold mix, the component removes itself and its heap.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Vittles
{
    // A pot of food and nothing else - no water - is a cold mix. Cold green beans, or peas with beans
    // or beans with carrot, are all finished as they stand, and stay what they are while they cook.
    // Heat one over the fire and it cooks into a warm mix, and keeps that name once taken off the heat.
    internal class ColdPot : MonoBehaviour
    {
        private ShipItemSoup _pot;
        /// <summary>
        /// The child object that carries the drawn slices; made by Refresh, destroyed by Gone and
        /// OnDestroy.
        /// </summary>
        private Transform _heap;
        private float _next;
        /// <summary>
        /// Time since the last cure step, scaled by the game clock's timescale; it builds up every
        /// frame and is spent and zeroed once a second.
        /// </summary>
        private float _cureHours;
        private float _nextCure;
        /// <summary>
        /// Seconds alt has been held; set to -999 after tipping so the same hold cannot tip again.
        /// </summary>
        private float _alt;
        /// <summary>
        /// What the heap was last built from; empty at first, so the first Refresh always builds.
        /// </summary>
        private string _sig = "";
        /// <summary>
        /// Starts well behind any frame count, so the first OnAlt call zeroes the count.
        /// </summary>
        private int _altFrame = -10;
        private float _nextPreserved;
        internal bool PreservedNow;
        // How long the pot's preserving dish makes it keep; 1 while it preserves nothing.
        internal float PreservedBy = 1f;
        /// <summary>
        /// Running values passed by reference to Dishes.CureAmount, carried from one cure step to
        /// the next.
        /// </summary>
        private float _cureClock;
        private float _cureRaw;

        // A pot of food and nothing else cooks as a cold mix on the heat - never the food-and-water
        // warm mix, which is what the pot becomes once it holds water too.
        internal static bool IsColdMix(ShipItemSoup p)
        {
            // Any water above 0.0001 ends a cold mix, as does salting at or above 7700 or a
            // skillet; it also needs more than 0.01 of food, cooked or raw, so an emptied pot
            // fails here.
            return p != null && p.currentWater <= 0.0001f && p.currentEnergy + p.currentUncookedEnergy > 0.01f
                && p.currentSalted < SailwindProvisions.Provisions.GrogMark && p.GetComponent<SkilletItem>() == null;
        }

        // Slices put into a dry pot. They are finished foods going into a finished mix, and they
        // stay what they are while it cooks - cold until it is heated, warm after.
        internal static bool Click(ShipItemSoup pot, ShipItemFood food)
        {
            // Returns false when the click is not handled here; true means it was dealt with,
            // including when the pot was full.
            if (pot == null || food == null || !pot.sold || !food.sold) return false;
            if (pot.currentWater > 0.0001f || pot.currentSalted >= SailwindProvisions.Provisions.GrogMark || pot.GetComponent<SkilletItem>() != null) return false;
            if (!Slices.IsSlice(Slices.KeyOf(food))) return false;
            Vector2 pa = food.GetActualAndPotentialEnergy();
            float inPot = pot.currentEnergy + pot.currentUncookedEnergy;
            float slice = pa.x + pa.y;
            // Room is six food per unit of capacity; with capacity 2 (room 12) and 10 food already
            // in, a slice worth 2.5 gives 12.5, above 12.01, and is refused.
            float room = pot.GetCapacity() * 6f;
            if (inPot + slice > room + 0.01f)
            {
                VittlesPlugin.Note("The pot is full.");
                return true;
            }
            pot.InsertFood(food);
            // The slice is already in the pot, so a failing sound player is ignored.
            try { UISoundPlayer.instance.PlayUISound(UISounds.foodPop, 0.7f, 1.15f); } catch (Exception) { }
            // At most one ColdPot is ever attached to a pot.
            if (pot.GetComponent<ColdPot>() == null) pot.gameObject.AddComponent<ColdPot>();
            pot.UpdateLookText();
            return true;
        }

        // Describe is asked again every frame the player looks at a pot, and naming a dish walks every
        // recipe - so the line is rebuilt only when the pot's contents or the dish book have changed,
        // or after half a second.
        // Keyed by the pot's instance id rather than the object itself.
        private static readonly Dictionary<int, Label> _labels = new Dictionary<int, Label>();
        /// <summary>
        /// The cached line, together with every value it was built from and the time it expires.
        /// </summary>
        private class Label { public string desc; public bool rotten; public int id, ver; public float water, food, salted, until; }
        internal static void Describe(ShipItemSoup pot)
        {
            pot.lookText = "";
            // The instance id keys the cache, while the MindVittles id and version are stored and
            // compared, so a change in either one forces a rebuild.
            int key = pot.GetInstanceID(), id = MindVittles.IdOf(pot), ver = MindVittles.Version;
            float f = pot.currentEnergy + pot.currentUncookedEnergy;
            bool rot = pot.GetSpoiledPercentage() > 0.9f;
            Label hit;
            // Every stored value must match exactly and the half second must not have run out, or
            // else the line is rebuilt below.
            if (_labels.TryGetValue(key, out hit) && hit.id == id && hit.ver == ver && hit.water == pot.currentWater
                && hit.food == f && hit.salted == pot.currentSalted && hit.rotten == rot && Time.time < hit.until)
            { pot.description = hit.desc; return; }

            bool heated = Warm(pot);
            Dishes.Dish d = Dishes.Recognise(pot, heated ? Dishes.Method.Pot : Dishes.Method.Cold);
            string mix = d != null ? d.name.ToLowerInvariant() : (heated ? "warm mix" : "cold mix");
            // Curing words are added only while the mix is still cold.
            string n = (rot ? "rotten " + mix : mix) + (heated ? "" : Dishes.CuringWords(pot));
            // With 7.6 food in a capacity-2 pot this reads "pot of cold mix" over "8 / 12".
            pot.description = "pot of " + n + "\n" + Mathf.RoundToInt(f) + " / " + Mathf.RoundToInt(pot.GetCapacity() * 6f);

            // Past 256 pots the whole cache is dropped at once, not one entry at a time.
            if (hit == null) { if (_labels.Count > 256) _labels.Clear(); hit = new Label(); _labels[key] = hit; }
            hit.id = id; hit.ver = ver; hit.water = pot.currentWater; hit.food = f; hit.salted = pot.currentSalted; hit.rotten = rot;
            hit.desc = pot.description;
            hit.until = Time.time + 0.5f;
        }

        // A mix counts as warm once it has been heated.
        internal static bool Warm(ShipItemSoup p) { return MindVittles.Heated(p); }

        private void Start()
        {
            _pot = GetComponent<ShipItemSoup>();
        }

        // Gone once the pot is no cold mix any more; otherwise warmed by the heat, cured while it
        // stands, and its heap redrawn a few times a second.
        void Update()
        {
            try
            {
                if (_pot == null) { UnityEngine.Object.Destroy(this); return; }
                if (!IsColdMix(_pot)) { Gone(); return; }
                // Hot enough: it becomes a warm mix.
                CookableFood cf = GetComponent<CookableFood>();
                // This only ever sets the mix as heated; nothing in Update turns it back to cold.
                if (!Warm(_pot) && cf != null && cf.GetCurrentHeat() >= 0.5f)
                {
                    MindVittles.SetHeated(_pot);
                    _pot.UpdateLookText();
                }
                // A cold mix still holding raw food cures it once a second, if it is a curing dish.
                if (_pot.sold && !Warm(_pot) && _pot.currentUncookedEnergy > 0.0001f)
                {
                    _cureHours += Time.deltaTime * Sun.sun.timescale;
                    if (Time.time >= _nextCure)
                    {
                        _nextCure = Time.time + 1f;
                        if (Dishes.Curing(_pot)) _pot.Cook(Dishes.CureAmount(_pot.currentUncookedEnergy, ref _cureClock, ref _cureRaw, _cureHours));
                        // Zeroed even when the dish does not cure, so that time is never counted
                        // later.
                        _cureHours = 0f;
                    }
                }
                if (Time.time >= _nextPreserved)
                {
                    _nextPreserved = Time.time + 1f;
                    // A warm mix never preserves, and PreservedBy falls back to 1 whenever nothing
                    // preserves.
                    PreservedNow = !Warm(_pot) && Dishes.Preserver(_pot) != null;
                    PreservedBy = PreservedNow ? Dishes.KeepsOf(_pot) : 1f;
                }
                // The heap is redrawn at most every 0.4 seconds.
                if (Time.time < _next) return;
                _next = Time.time + 0.4f;
                Refresh();
            }
            catch (Exception) { }
        }

        private void Gone()
        {
            if (_heap != null) UnityEngine.Object.Destroy(_heap.gameObject);
            UnityEngine.Object.Destroy(this);
        }

        private void OnDestroy()
        {
            // Also clears the heap when the component is removed some other way than Gone.
            if (_heap != null) UnityEngine.Object.Destroy(_heap.gameObject);
        }

        private void Refresh()
        {
            float e = _pot.currentEnergy + _pot.currentUncookedEnergy;
            // One piece per 1.1 food, rounded up and held between 2 and 40: 7.6 food gives 7
            // pieces, 0.5 food gives 2.
            int count = Mathf.Clamp(Mathf.CeilToInt(e / 1.1f), 2, 40);
            // Rotten, meaning over 90% spoiled, wins over cooked (85% or more); anything else
            // counts as raw.
            int state = _pot.GetSpoiledPercentage() > 0.9f ? 3 : _pot.GetCurrentCookedPercentage() >= 0.85f ? 1 : 0;
            int[] kinds = Kinds(_pot);
            bool heated = Warm(_pot);
            // The heap is rebuilt only when the count, state, first three kinds, heat or cabbage
            // share (in twentieths) changes.
            string sig = count + "|" + state + "|" + kinds[0] + "," + kinds[1] + "," + kinds[2] + "|" + (heated ? 1 : 0)
                + "|" + Mathf.RoundToInt(Ribbons.CabbageShare(_pot) * 20f);
            if (sig == _sig && _heap != null) return;
            _sig = sig;

            MeshFilter mf = GetComponent<MeshFilter>();
            if (mf == null || mf.sharedMesh == null) return;
            Bounds b = mf.sharedMesh.bounds;
            // The heap's radius comes from the smaller horizontal half-size of the pot's mesh, so
            // it fits an oval pot too.
            float wall = Mathf.Min(b.extents.x, b.extents.z) * 0.8f;
            float bottom = b.min.y + 0.01f;

            if (_heap == null)
            {
                // Created once, on the pot's layer and parented without changing its local
                // placement.
                GameObject hg = new GameObject("cold mix");
                hg.layer = gameObject.layer;
                hg.transform.SetParent(transform, false);
                _heap = hg.transform;
                _heap.localPosition = new Vector3(b.center.x, 0f, b.center.z);
            }

            // The square root of how full the pot is: a quarter full (3 of 12) gives 0.5, so the
            // height passed is 0.01 + 0.0175 = 0.0275.
            float level = Mathf.Sqrt(Mathf.Clamp01(e / Mathf.Max(1f, _pot.GetCapacity() * 6f)));
            Heap.Build(_heap, kinds, count, state, wall * 0.75f, 0.01f + 0.035f * level, bottom, y => wall,
                0.022f, GetInstanceID(), 0f, heated, _pot, e);
        }

        internal static int[] Kinds(Component vessel)
        {
            // Up to three slice keys, in the order SharesOf gives them, with non-slices and juices
            // skipped; any places left over stay 0.
            var result = new int[3];
            int n = 0;
            foreach (var s in MindVittles.SharesOf(vessel))
            {
                if (n >= 3) break;
                int key = Slices.KeyOfName(s.Key);
                if (key > 0 && !Slices.IsJuice(key)) result[n++] = key;
            }
            return result;
        }

        // Called each frame the alt key is held over a held pot: after 1.3 seconds of holding it
        // tips the mix out of the pot.
        internal void OnAlt()
        {
            // A gap of more than two frames starts the count over.
            if (_pot == null || !_pot.sold || _pot.held == null) return;
            // A gap of more than two frames means alt was let go.
            if (_altFrame < Time.frameCount - 2) _alt = 0f;
            _altFrame = Time.frameCount;
            _alt += Time.deltaTime;
            if (_alt <= 1.3f) return;
            _alt = -999f;
            // Read before Empty so that the message names what was tipped out.
            bool warm = Warm(_pot);
            Empty(_pot);
            VittlesPlugin.Note(warm ? "You tip the warm mix out of the pot." : "You tip the cold mix out of the pot.");
            try { UISoundPlayer.instance.PlayLiquidPourSound(); } catch (Exception) { }
        }

        // Clears everything the game reads as being in the pot - the food, its ways and drinks, and water.
        internal static void Empty(ShipItemSoup p)
        {
            // With the food zeroed the pot fails IsColdMix, so the next Update removes this
            // component and its heap.
            p.currentWater = 0f; p.currentEnergy = 0f; p.currentUncookedEnergy = 0f;
            p.currentSpoiled = 0f; p.currentVitamins = 0f; p.currentProtein = 0f;
            p.currentSalted = 0f;
            MindVittles.Clear(p);
            MindVittles.ClearDrinks(p);
            // The mass is updated only after every amount is cleared.
            try { p.UpdateLookText(); p.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
        }
    }
}
