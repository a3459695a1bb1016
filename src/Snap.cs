/*
 * Take must run before a click moves food between two vessels, and Check after it. Take records
 * each soup vessel's seven food values and each bottle's amount and health. If any recorded vessel
 * ends up in a state it cannot hold, Check writes all recorded values back, refreshes those items
 * and tells the player.
 */
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    // Records two vessels before a click moves food between them; if the move
    // leaves a skillet or a bowl holding something it cannot hold, both are
    // put back as they were.
    internal class Snap
    {
        /// <summary>
        /// Slot 1 belongs to the first vessel found and slot 2 to the next; each array follows
        /// Read's field order.
        /// </summary>
        private ShipItemSoup _p1, _p2; private float[] _v1, _v2;
        /// <summary>
        /// Each Vector2 packs a bottle's amount as x and its health as y.
        /// </summary>
        private ShipItemBottle _b1, _b2; private Vector2 _w1, _w2;

        internal static Snap Take(Component a, Component b)
        {
            var s = new Snap();
            s.Add(a); s.Add(b);
            return s;
        }

        private void Add(Component c)
        {
            // A null component records nothing, so Check treats its slots as empty.
            if (c == null) return;
            var p = c.GetComponent<ShipItemSoup>();
            if (p != null) { if (_p1 == null) { _p1 = p; _v1 = Read(p); } else { _p2 = p; _v2 = Read(p); } }
            var b = c.GetComponent<ShipItemBottle>();
            if (b != null) { if (_b1 == null) { _b1 = b; _w1 = new Vector2(b.amount, b.health); } else { _b2 = b; _w2 = new Vector2(b.amount, b.health); } }
        }

        /// <summary>
        /// Read and Write must list the seven fields in the same order, because Write restores them
        /// by index.
        /// </summary>
        private static float[] Read(ShipItemSoup p) { return new float[] { p.currentWater, p.currentEnergy, p.currentUncookedEnergy, p.currentSpoiled, p.currentVitamins, p.currentProtein, p.currentSalted }; }
        private static void Write(ShipItemSoup p, float[] v)
        { p.currentWater = v[0]; p.currentEnergy = v[1]; p.currentUncookedEnergy = v[2]; p.currentSpoiled = v[3]; p.currentVitamins = v[4]; p.currentProtein = v[5]; p.currentSalted = v[6]; }

        /// <summary>
        /// A soup vessel is bad only when it is a skillet holding water above a tiny tolerance, or
        /// salt at or above the grog mark.
        /// </summary>
        private static bool Bad(ShipItemSoup p)
        { return p != null && p.GetComponent<SkilletItem>() != null && (p.currentWater > 0.0001f || p.currentSalted >= SailwindProvisions.Provisions.GrogMark); }

        private static bool Bad(ShipItemBottle b)
        {
            // A bottle whose health is zero or below never counts as bad.
            if (b == null || b.health <= 0f) return false;
            // The amount is rounded to an int before the comparisons, so 3.0001 is treated as 3.
            int k = Mathf.RoundToInt(b.amount);
            bool soup = k == VittlesPlugin.LiquidStirFry || k == VittlesPlugin.LiquidSoup;
            // A bowl accepts only soup, stir fry or dry goods; any other bottle rejects soup and
            // stir fry, and takes dry goods only if it is a sack.
            if (b.GetComponent<BowlItem>() != null)
                return !soup && !Dry.IsDry(k);
            return soup || (Dry.IsDry(k) && !Dry.IsSack(b));
        }

        internal void Check()
        {
            // A failure in the check or the restore is logged as a warning and not thrown to the
            // caller.
            try
            {
                // One bad vessel is enough to restore every recorded slot.
                if (!Bad(_p1) && !Bad(_p2) && !Bad(_b1) && !Bad(_b2)) return;
                if (_p1 != null) Write(_p1, _v1);
                if (_p2 != null) Write(_p2, _v2);
                if (_b1 != null) { _b1.amount = _w1.x; _b1.health = _w1.y; }
                if (_b2 != null) { _b2.amount = _w2.x; _b2.health = _w2.y; }
                // Each item has its own catch, so one failed refresh still lets the others update.
                foreach (var s in new ShipItem[] { _p1, _p2, _b1, _b2 })
                    if (s != null) { try { s.UpdateLookText(); s.itemRigidbodyC.UpdateMass(); } catch (System.Exception) { } }
                VittlesPlugin.Log.LogInfo("Vittles: a click put something into a skillet or a bowl that it cannot hold (another mod's handling) - both vessels put back as they were.");
                VittlesPlugin.Note("That does not go in there.");
            }
            catch (System.Exception ex) { VittlesPlugin.Log.LogWarning("Vittles (guard): " + ex.Message); }
        }
    }
}
