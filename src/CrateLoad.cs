using System.Collections.Generic;
using UnityEngine;

namespace Vittles
{
    // keeps saved things in the crate they were saved in across a load.
    //   The game reads a crate's contents once, at the start of the load, so a thing whose crate turns up
    //   afterwards is put back into it then. A thing that is in a hand or an inventory slot, or whose crate
    //   never comes back, is let out of the crate and handles as any other, with a line in the log.
    internal static class CrateLoad
    {
        const float WaitSeconds = 120f;     // how long a thing whose crate is nowhere to be found waits
        const float ActiveSeconds = 150f;   // the check keeps looking for a while after the load comes up, then stops
        static readonly Dictionary<SaveablePrefab, float> _waiting = new Dictionary<SaveablePrefab, float>();
        static float _activeUntil = -1f;
        static bool _wake;

        /// <summary>
        /// Runs only when a save manager exists and no load is under way. A failure is logged as a
        /// warning and is not passed on.
        /// </summary>
        public static void BeforeGameReads()
        {
            try
            {
                if (SaveLoadManager.instance != null && !GameState.currentlyLoading) Belong(null);
            }
            catch (System.Exception e) { VittlesPlugin.Log.LogWarning("Vittles (crates): " + e.Message); }
        }

        // gives every crate's contents the crate's own parent object; with a dictionary given, also
        //   collects the crates by their instance id.
        static void Belong(Dictionary<int, CrateInventory> crates)
        {
            foreach (var crate in Object.FindObjectsOfType<CrateInventory>())
            {
                var cp = crate != null ? crate.GetComponent<SaveablePrefab>() : null;
                if (cp == null || cp.instanceId == 0) continue;
                if (crates != null) crates[cp.instanceId] = crate;
                int here = cp.GetParentObject();
                // A crate whose own parent is below -1 leaves its contents as they are. A parent
                // of -1 or more is copied to them.
                if (here < -1 || crate.containedItems == null) continue;
                foreach (var item in crate.containedItems)
                {
                    var sp = item != null ? item.GetComponent<SaveablePrefab>() : null;
                    // Only things whose parent is -1 or more are moved, and only when it differs,
                    // so a repeated call changes nothing.
                    if (sp != null && sp.GetParentObject() != here && sp.GetParentObject() >= -1)
                        sp.SetParentObject(here);
                }
            }
        }

        // arms the check for a while after a load
        internal static void Wake() { _wake = true; }
        internal static void Tick()
        {
            // Nothing is done during a load or outside play. A pending wake waits until then.
            if (SaveLoadManager.instance == null || GameState.currentlyLoading || !GameState.playing) return;
            if (_wake) { _wake = false; _activeUntil = Time.time + ActiveSeconds; }
            // Past the window the check keeps running while anything still waits, until the list
            // is empty.
            if (Time.time > _activeUntil && _waiting.Count == 0) return;
            var crates = new Dictionary<int, CrateInventory>();
            Belong(crates);
            int restored = 0, returned = 0;
            string restoredInto = null;
            var saved = new HashSet<SaveablePrefab>();
            foreach (var p in new List<SaveablePrefab>(SaveLoadManager.instance.GetCurrentPrefabs()))
            {
                // A crate id of 0 or less means not in a crate. LetOut sets 0, so a released thing
                // is not handled here again.
                if (p == null || p.currentCrateId <= 0) continue;
                var item = p.GetComponent<ShipItem>();
                if (item == null) continue;
                CrateInventory crate;
                bool found = crates.TryGetValue(p.currentCrateId, out crate);
                // Already inside its crate, it stays out of the saved set, so any wait it had is
                // dropped below.
                if (found && crate.containedItems != null && crate.containedItems.Contains(item)) continue;
                bool hold = item.held != null || item.GetCurrentInventorySlot() >= 0;
                saved.Add(p);
                if (found && !hold)
                {
                    crate.InsertItem(item);
                    restored++; restoredInto = crate.name;
                    _waiting.Remove(p);
                }
                else
                {
                    // The first tick that sees a thing starts its clock. One first seen at 10 s,
                    // still without its crate, is let out on the first tick after 130 s.
                    if (!_waiting.TryGetValue(p, out float since)) { _waiting[p] = since = Time.time; }
                    // A thing in a hand or a slot is let out at once, whether or not its crate is
                    // there.
                    if (hold || Time.time - since > WaitSeconds)
                    {
                        LetOut(item, p);
                        returned++; _waiting.Remove(p);
                    }
                }
            }
            // The keys are copied because a Dictionary can't lose entries while it is enumerated.
            // Destroyed things and those no longer needing attention are dropped.
            foreach (var p in new List<SaveablePrefab>(_waiting.Keys))
                if (p == null || !saved.Contains(p)) _waiting.Remove(p);
            // Only the last crate's name is reported when several took things back.
            if (restored > 0) VittlesPlugin.Log.LogInfo("Vittles: " + restored + " thing(s) put back in their crate ('" + restoredInto + "') - it came back after them on the load (a crate on a boat loads with the boat's things; the game looks for it only once).");
            if (returned > 0) VittlesPlugin.Log.LogInfo("Vittles: " + returned + " thing(s) let out of a crate they were no longer in (in your hand or pockets, or their crate never came back) - they fall and handle as any other now.");
        }

        static void LetOut(ShipItem it, SaveablePrefab p)
        {
            p.currentCrateId = 0;
            var rb = it.GetItemRigidbody();
            if (rb != null) { rb.attached = false; rb.disableCol = false; rb.inStove = false; }
            it.transform.localScale = Vector3.one;
            // The children are switched too, inactive ones included.
            if (it.gameObject.layer == 26) // back to the normal layer, in it and in its parts
            {
                it.gameObject.layer = 2;
                foreach (var tf in it.GetComponentsInChildren<Transform>(true)) tf.gameObject.layer = 2;
            }
        }
    }
}
