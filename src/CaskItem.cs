using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    // One cask: an inventory crate carrying its kind and its price. Once a second it
    // refreshes the crate's look-at text and frees a sold cask that was nailed down.
    public class CaskItem : MonoBehaviour
    {
        public int kind;
        public int price;

        private float _next;

        private void Update()
        {
            // _next starts at zero, so the first Update runs at once. After that it runs at most
            // once per second of game time.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            try
            {
                var crate = GetComponent<ShipItemCrate>();
                // Without a crate this returns, but _next is already set, so the next check waits
                // a second.
                if (crate == null) return;
                crate.UpdateLookText();
                if (crate.nailed && crate.sold)
                {
                    // Casks are never nailed down: a sold cask that came nailed is freed.
                    crate.nailed = false;
                    VittlesPlugin.Log.LogInfo("Vittles: a " + crate.name
                        + " nailed down came loose - casks are never nailed down.");
                }
            }
            catch (Exception) { }
        }
    }
}
