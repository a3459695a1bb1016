/*
 * Finishes the cooking of the pot or pan the player looks at, for testing. CookLookedAt finds a
 * pointer, picks a target from what it points at or from nearest its aim, and checks the target
 * sits on a cook place. It then hands off to CookPan or CookPot, which change the cooking state
 * and return one sentence. That sentence is both shown as a note and logged with the place kind,
 * cooked percentage and heat.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    // Testing aids.
    internal static class TestTools
    {
        // Cooks the pot or pan the player looks at through, on the cook
        // place it is on, and says what was done.
        internal static void CookLookedAt()
        {
            // Target returns null for a null pointer, so having no pointer and having nothing in
            // view give the same note.
            var s = Target(Pointer());
            if (s == null)
            {
                VittlesPlugin.Note("Look at a pot, a copper boiler, a skillet, a wok or a baking pan first.");
                VittlesPlugin.Log.LogInfo("Vittles (testing): cook now - no pot or pan in view.");
                return;
            }
            var ck = s.GetComponent<CookableFoodSoup>();
            var sk = s.GetComponent<SkilletItem>();
            // A target without a SkilletItem is named a pot in every message.
            var pan = sk != null ? sk.Pan : "pot";
            if (ck == null || ck.GetCurrentCookTrigger() == null)
            {
                VittlesPlugin.Note("Set the " + pan + " on a stove, in an oven or on the gridiron first.");
                VittlesPlugin.Log.LogInfo("Vittles (testing): cook now - the " + pan + " '" + s.name + "' is on no cook place.");
                return;
            }
            var says = sk != null ? CookPan(sk, s, ck) : CookPot(s, ck);
            // The look text is refreshed so the new state shows at once; any error there is
            // ignored.
            try { s.UpdateLookText(); } catch (Exception) { }
            VittlesPlugin.Note(says);
            // A null place kind from Bake.PlaceKind is logged as a stove.
            VittlesPlugin.Log.LogInfo("Vittles (testing): cook now on '" + s.name + "' ("
                + (Bake.PlaceKind(ck) ?? "stove") + ") - " + says + " Cooked "
                + Mathf.RoundToInt(s.GetCurrentCookedPercentage() * 100f) + "%, heat "
                + ck.GetCurrentHeat().ToString("0.00") + ".");
        }

        // A pan: a dough load is baked, a grilled piece is finished, and
        // anything else in it is cooked - or baked, where the place bakes
        // the mix - through.
        private static string CookPan(SkilletItem sk, ShipItemSoup s, CookableFoodSoup ck)
        {
            var loaf = Bake.LoadOf(s);
            // The checks run in order and each returns early: a dough load first, then a grilled
            // piece, then the mix.
            if (loaf != null && loaf.kinds.Count > 0)
            {
                if (loaf.progress < 1f) loaf.progress = 1f;
                loaf.saidDone = true;
                sk.RefreshLoad();
                return "The dough in the " + sk.Pan + " is baked. Take it out before it burns.";
            }
            var fried = sk.Grilling;
            if (fried != null)
            {
                var food = fried.GetComponent<ShipItemFood>();
                // The amount is only raised, never lowered: 0.8 becomes 1.2, while 1.5 stays 1.5.
                if (food != null && food.amount < 1.2f) food.amount = 1.2f;
                fried.UpdateMaterial();
                return "The piece in the " + sk.Pan + " is grilled.";
            }
            // Energy at or below 0.0001 counts as empty, and nothing is cooked or marked.
            if (sk.Energy <= 0.0001f) return "The " + sk.Pan + " is empty.";
            s.Cook(s.currentUncookedEnergy);
            sk.overcook = 0f;
            if (!sk.Heated) MindVittles.SetHeated(s);
            // Whether this place bakes the mix decides both the baked mark and the closing
            // sentence.
            var baked = Bake.BakesMix(sk, Bake.PlaceKind(ck));
            if (baked && !MindVittles.Baked(s)) MindVittles.SetBaked(s);
            ck.SetHeat(Mathf.Max(ck.GetCurrentHeat(), 1.25f));
            if (!baked) return "The " + sk.Pan + " is cooked through.";
            return "The " + sk.Pan + " is baked through.";
        }

        // A pot: brought to the boil, and what is in it cooked.
        private static string CookPot(ShipItemSoup s, CookableFoodSoup ck)
        {
            // The heat is set to 2 before cooking. The cook amount is then derived from the
            // uncooked energy: 0.11 gives 0.11 / 0.022 + 1 = 6.
            ck.SetHeat(2f);
            var uncooked = s.currentUncookedEnergy;
            if (uncooked > 0.0001f) ck.Cook(uncooked / 0.022f + 1f, false);
            ck.SetHeat(Mathf.Max(ck.GetCurrentHeat(), 1.25f));
            // More than 0.01 left uncooked is reported as still cooking. A remainder between
            // 0.0001 and 0.01 counts as cooked through.
            if (s.currentUncookedEnergy > 0.01f) return "The pot is boiling. What is in it cooks at its own pace.";
            return uncooked > 0.0001f ? "The pot is boiling, and what is in it is cooked through." : "The pot is boiling.";
        }

        // The player's pointer: the camera rig's own, else any active one.
        private static GoPointer Pointer()
        {
            try
            {
                // Errors while reading the rig are ignored, so the search falls through to any
                // active pointer.
                if (Refs.ovrCameraRig != null)
                {
                    var own = Refs.ovrCameraRig.GetComponentInChildren<GoPointer>(false);
                    if (own != null) return own;
                }
            }
            catch (Exception) { }
            foreach (var p in UnityEngine.Object.FindObjectsOfType<GoPointer>())
                if (p != null && p.isActiveAndEnabled) return p;
            return null;
        }

        // The bought pot or pan the pointer points at, or failing that the
        // one nearest its aim, within three metres and twenty degrees.
        private static ShipItemSoup Target(GoPointer p)
        {
            if (p == null) return null;
            var traverse = Traverse.Create(p);
            try
            {
                // The pointed-at button is read through reflection. It counts only if it, or a
                // parent, carries a sold pot or pan.
                var b = traverse.Field("pointedAtButton").GetValue<GoPointerButton>();
                if (b != null)
                {
                    var s = b.GetComponent<ShipItemSoup>();
                    if (s == null) s = b.GetComponentInParent<ShipItemSoup>();
                    if (s != null && s.sold) return s;
                }
            }
            catch (Exception) { }
            var origin = p.transform;
            var best = (ShipItemSoup)null;
            // Starting at 20 means only targets strictly under 20 degrees qualify. After that,
            // each narrower angle replaces the best.
            var bestAngle = 20f;
            foreach (var o in Resources.FindObjectsOfTypeAll<ShipItemSoup>())
            {
                // FindObjectsOfTypeAll also returns objects outside any scene, so those are
                // skipped.
                if (o == null || !o.sold || !o.gameObject.scene.IsValid()) continue;
                var to = o.transform.position - origin.position;
                var d = to.magnitude;
                // Only targets between 5 centimetres and 3 metres from the pointer are considered.
                if (d > 3f || d < 0.05f) continue;
                var a = Vector3.Angle(origin.forward, to);
                if (a >= bestAngle) continue;
                bestAngle = a;
                best = o;
            }
            return best;
        }
    }
}
