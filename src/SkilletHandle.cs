/*
 * A Harmony postfix runs after every soup cookable's position update. When that object is a
 * skillet on a stove trigger, Seat chooses a handle direction the first time it meets that trigger
 * and caches it on the skillet in the stove's local space. Later updates reapply the cached
 * direction, so the handle turns with the stove and StoveSeats can offset the seat.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    // Turns a skillet sitting on a stove so that its handle points a chosen way, after CookableFoodSoup.UpdatePosition has placed it. Every failure leaves the pose alone.
    internal static class SkilletHandle
    {
        // On a hearth the handle may swing at most this many degrees to either side of the hearth's front.
        private const float HearthArc = 45f;

        /// <summary>
        /// Priority.Last makes this postfix run after other postfixes, so it turns the final pose
        /// they leave.
        /// </summary>
        internal static void Arm(Harmony h)
        {
            h.Patch(AccessTools.Method(typeof(CookableFoodSoup), "UpdatePosition", null, null), null,
                new HarmonyMethod(typeof(SkilletHandle), "AfterUpdatePosition") { priority = Priority.Last });
        }

        public static void AfterUpdatePosition(CookableFoodSoup __instance)
        {
            try
            {
                SkilletItem skillet = __instance.GetComponent<SkilletItem>();
                if (skillet == null) { return; }
                StoveCookTrigger trigger = __instance.GetCurrentCookTrigger();
                if (trigger == null) { return; } // not on a stove
                Seat(__instance, skillet, trigger, false);
            }
            catch (Exception) { }
        }

        internal static void Seat(CookableFoodSoup ck, SkilletItem s, StoveCookTrigger ct, bool byHand)
        {
            Transform t = ck.transform;
            try
            {
                // A placement by hand first snaps the skillet to the trigger's pose before turning
                // it.
                if (byHand) { t.position = ct.transform.position; t.rotation = ct.transform.rotation; }
                Transform frame = ct.stove != null ? ct.stove.transform
                    : ct.transform.parent != null ? ct.transform.parent : ct.transform;
                Vector3 stoveUp = ct.transform.up;
                // The direction is chosen only when the trigger changes, so later camera moves do
                // not swing a seated handle.
                if (s.handleOn != ct)
                {
                    s.handleOn = ct;
                    s.handleLocal = frame.InverseTransformDirection(HandleWay(ct, frame, stoveUp));
                }
                // Flattening against the stove's up keeps the handle level; a result shorter than
                // 0.001 leaves the rotation untouched.
                Vector3 forward = Vector3.ProjectOnPlane(frame.TransformDirection(s.handleLocal), stoveUp);
                if (forward.sqrMagnitude >= 1e-06f)
                {
                    forward.Normalize();
                    // This puts the skillet's local −X along the handle. For example, handle
                    // (1,0,0) with up (0,1,0) gives a look direction of (0,0,−1) and a right axis
                    // of (−1,0,0).
                    t.rotation = Quaternion.LookRotation(Vector3.Cross(-forward, stoveUp), stoveUp);
                }
                Vector3 slip = StoveSeats.Shift(ct, s);
                if (slip != Vector3.zero) { t.position += slip; }
                StoveSeats.Told(ct, s, slip);
            }
            catch (Exception) { }
            // Kept in its own try block so recording still happens if turning or shifting threw.
            try { StoveSeats.Record(s, ct); } catch (Exception) { }
        }

        private static Vector3 HandleWay(StoveCookTrigger ct, Transform frame, Vector3 up)
        {
            // On a range's eye, the handle points sideways away from the stove centre. An eye at
            // local x −0.2 gets −frame.right, and x of exactly 0 counts as the right side.
            if (ct.stove != null && ct.stove.GetComponent("GRRange") != null
                && ct.gameObject.name.StartsWith("cook place eye"))
            {
                float local = frame.InverseTransformPoint(ct.transform.position).x;
                return frame.right * (local >= 0f ? 1f : -1f);
            }
            if (ct.gameObject.name == "cook place oven" && Bake.DoorOven())
            {
                Vector3 outward = Vector3.ProjectOnPlane(frame.forward, up);
                if (outward.sqrMagnitude > 1e-06f) { return outward.normalized; }
            }
            Camera cam = Camera.main; // the handle points toward the camera
            Vector3 d = cam != null
                ? cam.transform.position - ct.transform.position : frame.forward;
            d = Vector3.ProjectOnPlane(d, up);
            // A camera nearly straight above the trigger, less than 0.01 away horizontally, gives
            // no usable direction, so the stove's front is used.
            if (d.sqrMagnitude < 1e-4f) { d = Vector3.ProjectOnPlane(frame.forward, up); }
            d.Normalize();
            if (ct.stove != null && ct.stove.GetComponent("HearthItem") != null)
            {
                return WithinArc(d, frame.forward, up, HearthArc);
            }
            return d;
        }

        /// <summary>
        /// Clamps d to within deg of centre about up. With deg 45, a signed angle of 70 returns
        /// centre turned 45 the same way.
        /// </summary>
        private static Vector3 WithinArc(Vector3 d, Vector3 centre, Vector3 up, float deg)
        {
            centre = Vector3.ProjectOnPlane(centre, up);
            if (centre.sqrMagnitude < 1e-06f) { return d; }
            centre.Normalize();
            float ang = Vector3.SignedAngle(centre, d, up);
            if (Mathf.Abs(ang) <= deg) { return d; }
            return Quaternion.AngleAxis(Mathf.Sign(ang) * deg, up) * centre;
        }
    }
}
