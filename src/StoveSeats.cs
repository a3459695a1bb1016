using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    // Where a pan sits on a stove, and what may sit beside it.
    //
    //   - On the Brodie's eyes a pan is set a little back towards the
    //     stove's front.
    //   - On the Alankh, the Emerald & Holloway and the Aestrin a pan is
    //     lifted (or lowered) for its place, and on the Aestrin also
    //     drawn in towards the stove's middle. A food is refused a place
    //     where it would overlap a pan on another place of the same
    //     stove, and is put on the nearest free place that has room
    //     instead. The flame under a seated pan is shortened.
    //   - Everywhere else the game's own place is kept.
    //
    // A seated pan's seat is kept in the stove's frame and put back
    // before every render if something moved it.
    internal static class StoveSeats
    {
        // Lift on the Alankh: inner places, outer places, and how far
        // out from the stove's middle a place counts as outer.
        private const float AlankhInner = 0.036f;
        private const float AlankhOuter = 0.054f;
        private const float AlankhOuterFrom = 0.3f;

        // Lift on the Emerald & Holloway grill and the Aestrin plate,
        // and how far in towards the middle the Aestrin draws a pan.
        private const float EmeraldLift = -0.007f;
        private const float AestrinLift = 0.013f;
        private const float AestrinIn = 0.03f;

        // How far back a pan sits on the Brodie's eyes.
        private const float BrodieBack = 0.03f;
        /// <summary>
        /// Brodie's other places and hearths are matched first, so neither is ever taken for a
        /// stock stove by its prefab index or name. Only BrodieEye and the three stock kinds get a
        /// shift.
        /// </summary>
        private enum Place { Plain, BrodieEye, BrodieOther, Hearth, Alankh, EmeraldGrill, AestrinPlate }

        // The footprint radii of a pan and a wok; any other food is
        // measured from its mesh. Overlap is how far two footprints may
        // reach into each other.
        private static bool _toldMissed;
        private static bool _toldMoved;
        private const float PanR = 0.171f;
        private const float WokR = 0.182f;
        private const float Overlap = 0.01f;

        /// <summary>
        /// Set while this class moves a food to another place itself, so BeforeInsert lets that
        /// inner insert through instead of checking it again.
        /// </summary>
        private static bool _moving;

        private static Place PlaceOf(StoveCookTrigger ct)
        {
            // A place's kind is worked out once per cook trigger and kept under its instance ID.
            var key = ct.GetInstanceID();
            Place p;
            if (_places.TryGetValue(key, out p)) return p;
            p = Place.Plain;
            if (ct.stove != null)
            {
                // A missing stove name becomes an empty string, so the name checks below never
                // throw.
                var sn = ct.stove.name ?? "";
                var n = No(ct);
                // The Brodie and the hearth are found by component name and checked before the
                // stock stoves. The order matters.
                if (ct.stove.GetComponent("GRRange") != null)
                    p = ct.gameObject.name.StartsWith("cook place eye") ? Place.BrodieEye : Place.BrodieOther;
                else if (ct.stove.GetComponent("HearthItem") != null)
                    p = Place.Hearth;
                else if (n == 107 || sn.IndexOf("stove_small_A", StringComparison.OrdinalIgnoreCase) >= 0)
                    p = Place.Alankh;
                else if (n == 106 || sn.IndexOf("stove_small_E", StringComparison.OrdinalIgnoreCase) >= 0)
                    p = Place.EmeraldGrill;
                else if (n == 105 || sn.IndexOf("stove_small_M", StringComparison.OrdinalIgnoreCase) >= 0)
                    p = Place.AestrinPlate;
            }
            // Past 4000 entries the cache is dropped. Each place is then simply worked out again.
            if (_places.Count > 4000) _places.Clear();
            _places[key] = p;
            return p;
        }

        // Where the pan's centre goes for this place, from the place's
        // own position.
        internal static Vector3 Shift(StoveCookTrigger ct, SkilletItem pan)
        {
            // With no stove there is no frame to shift in, so the pan keeps the game's place.
            if (ct == null || ct.stove == null) return Vector3.zero;
            var s = ct.stove.transform;
            var u = ct.transform.up;
            var kind = PlaceOf(ct);
            switch (kind)
            {
                case Place.BrodieEye:
                    // Along the stove's forward, not the place's up: 0.03 in the stove's forward
                    // direction.
                    return s.forward * BrodieBack;
                case Place.Alankh:
                {
                    // The outer places are lifted more than the inner ones.
                    var rel = s.InverseTransformPoint(ct.transform.position);
                    // rel.x is in the stove's local units. A place at x = 0.35 is lifted 0.054,
                    // and one at x = 0.2 is lifted 0.036.
                    return u * (Mathf.Abs(rel.x) > AlankhOuterFrom ? AlankhOuter : AlankhInner);
                }
                case Place.EmeraldGrill:
                    return u * EmeraldLift;
                case Place.AestrinPlate:
                {
                    // Lifted, and drawn in towards the stove's middle.
                    var rel = s.InverseTransformPoint(ct.transform.position);
                    // Only the sideways part of the offset sets the direction, so drawing in never
                    // lifts or lowers. A place within about a millimetre of the stove's origin has
                    // no direction and is not drawn in.
                    var inward = rel.sqrMagnitude > 1e-6f
                        ? s.TransformDirection(-new Vector3(rel.x, 0f, rel.z).normalized) * AestrinIn
                        : Vector3.zero;
                    // A place 0.4 to the stove's right is lifted 0.013 and drawn 0.03 to the left.
                    return u * AestrinLift + inward;
                }
                default:
                    return Vector3.zero;
            }
        }

        /// <summary>
        /// The stove's prefab index, or -1 when there is no stove or no SaveablePrefab.
        /// </summary>
        private static int No(StoveCookTrigger ct)
        {
            var s = ct != null && ct.stove != null ? ct.stove.GetComponent<SaveablePrefab>() : null;
            return s != null ? s.prefabIndex : -1;
        }

        private static string Name(StoveCookTrigger ct)
        {
            return ct.stove != null ? ct.stove.name : ct.name;
        }

        /// <summary>
        /// A place with no stove falls back to its own transform. Seats and logged shifts are then
        /// kept in that frame.
        /// </summary>
        private static Transform Frame(StoveCookTrigger ct)
        {
            return ct.stove != null ? ct.stove.transform : ct.transform;
        }

        /// <summary>
        /// Each call adds another pair of prefixes and another render handler, so this runs once.
        /// High priority puts these prefixes ahead of lower-priority ones from other patches.
        /// </summary>
        internal static void Arm(Harmony h)
        {
            // A food put on a place is checked for room first.
            h.Patch(AccessTools.Method(typeof(CookableFood), "InsertIntoCookTrigger"),
                new HarmonyMethod(typeof(StoveSeats), "BeforeInsert") { priority = Priority.High });
            // A food put on the stove itself goes to the nearest free
            // place with room.
            h.Patch(AccessTools.Method(typeof(ShipItemStove), "OnItemClick"),
                new HarmonyMethod(typeof(StoveSeats), "BeforeStoveClick") { priority = Priority.High });
            // Seated pans are checked last in the frame, just before it
            // renders.
            Application.onBeforeRender += BeforeRender;
        }

        // A pan's seat is remembered in the stove's frame, so it moves
        // with the stove.
        internal static void Record(SkilletItem s, StoveCookTrigger ct)
        {
            var f = Frame(ct);
            var t = s.transform;
            // The frame stamp marks the pan as seated this frame, which BeforeRender checks.
            s.seatFrame = Time.frameCount;
            s.seatLocalPos = f.InverseTransformPoint(t.position);
            // Kept relative to the frame, so frame rotation * seatLocalRot gives the seat's
            // rotation back.
            s.seatLocalRot = Quaternion.Inverse(f.rotation) * t.rotation;
        }

        internal static void Told(StoveCookTrigger ct, SkilletItem s, Vector3 shift)
        {
            if (ct == null || s == null) return;
            // Past 4000 places the set is dropped, and a place may then be logged again.
            if (_told.Count > 4000) _told.Clear();
            if (!_told.Add(ct.GetInstanceID())) return; // first shift on each place
            // Shift in the frame's axes, metres to centimetres. A Brodie eye's 0.03 along the
            // stove's forward reads as 3.0 cm back.
            var l = Frame(ct).InverseTransformDirection(shift) * 100f;
            VittlesPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "Vittles: a {0} on '{1}' (no. {2}), place '{3}', seated as {4}: moved {5:0.0} cm up, {6:0.0} cm across, {7:0.0} cm back.",
                s.Pan, Name(ct), No(ct), ct.name, PlaceOf(ct), l.y, l.x, l.z));
        }

        private static readonly Dictionary<int, Place> _places = new Dictionary<int, Place>();
        private static readonly HashSet<SkilletItem> _seated = new HashSet<SkilletItem>();
        private static readonly List<SkilletItem> _sweep = new List<SkilletItem>();
        private static readonly HashSet<int> _told = new HashSet<int>();

        private static void BeforeRender()
        {
            // With nothing seated, a frame costs nothing.
            if (_seated.Count == 0) return;
            try
            {
                // Seating a pan may edit this set - so sweep a copy.
                _sweep.Clear();
                _sweep.AddRange(_seated);
                var frame = Time.frameCount;
                foreach (var s in _sweep)
                {
                    // The == null test also catches pans Unity has destroyed.
                    var food = s == null ? null : s.Cooker;
                    var ct = food != null ? food.GetCurrentCookTrigger() : null;
                    // Destroyed pans leave the set.
                    if (s == null) { _seated.Remove(s); continue; }
                    // A pan on no place stays in the set untouched. It leaves only when taken off
                    // or destroyed.
                    if (ct == null) continue;
                    if (s.seatFrame != frame)
                    {
                        // Not seated this frame: run the game's own position
                        // step, and seat the pan by hand if that did not.
                        food.UpdatePosition();
                        // True only if the game's step stamped seatFrame during that call.
                        var had = s.seatFrame == frame; // the game did it itself
                        if (!had) SkilletHandle.Seat(food, s, ct, true);
                        if (!_toldMissed)
                        {
                            _toldMissed = true;
                            VittlesPlugin.Log.LogWarning("Vittles: a pan on '" + Name(ct) + "' was not set on its seat by the game's own step this frame"
                                + (had ? " - set now." : ", and Vittles' seat step is not running - set by hand.")
                                + " (Said once a game: another mod may be moving pans on stoves.)");
                        }
                        // A pan seated this way is checked against its seat from the next frame
                        // on.
                        continue;
                    }
                    var t = s.transform;
                    var fr = Frame(ct);
                    var seat = fr.TransformPoint(s.seatLocalPos);
                    var rot = fr.rotation * s.seatLocalRot;
                    // Within 1 mm and 0.2 degrees the pan is left alone, so small jitter is not
                    // fought every frame.
                    if ((t.position - seat).sqrMagnitude <= 1e-6f
                        && Quaternion.Angle(t.rotation, rot) <= 0.2f) continue;
                    t.position = seat;
                    t.rotation = rot;
                    if (!_toldMoved)
                    {
                        _toldMoved = true;
                        VittlesPlugin.Log.LogWarning("Vittles: a pan on '" + Name(ct) + "' was moved off its seat after Vittles set it - put back."
                            + " (Said once a game: another mod may be moving pans on stoves.)");
                    }
                }
            }
            catch (Exception) { }
        }

        // The stock stoves whose places this mod seats pans on.
        private static bool Stock(Place p)
        {
            return p == Place.Alankh || p == Place.EmeraldGrill || p == Place.AestrinPlate;
        }

        // Whether the food has room on this place beside what cooks on
        // the stove's other places. Only where a pan is involved is the
        // room measured; anything else always has room.
        internal static bool Room(CookableFood f, StoveCookTrigger ct)
        {
            try
            {
                // Missing pieces and non-stock stoves always count as room, so the game's insert
                // goes on.
                if (f == null || ct == null || ct.stove == null || ct.stove.slots == null || !Stock(PlaceOf(ct))) return true;
                var pan = f.GetComponent<SkilletItem>();
                var up = ct.transform.up;
                // A pan is measured at the shifted spot where it will sit. Others are measured
                // where they sit now.
                var at = ct.transform.position + (pan != null ? Shift(ct, pan) : Vector3.zero);
                var r = Radius(f, pan);
                foreach (var other in ct.stove.slots)
                {
                    if (other == null || other == ct) continue;
                    var food = other.currentFood;
                    if (food == null || food == f) continue;
                    var otherPan = food.GetComponent<SkilletItem>();
                    // Two foods that are not pans never crowd each other.
                    if (pan == null && otherPan == null) continue;
                    // Distance is measured in the place's plane, so height does not count. Two
                    // pans need 0.171 + 0.171 − 0.01 = 0.332 between centres, and a pan and a wok
                    // need 0.343.
                    if (Vector3.ProjectOnPlane(food.transform.position - at, up).magnitude < r + Radius(food, otherPan) - Overlap)
                        return false;
                }
            }
            catch (Exception) { }
            return true;
        }

        // The free place on the stove nearest a point that has room for
        // the food, other than the one given.
        private static StoveCookTrigger Nearest(CookableFood f, ShipItemStove stove, Vector3 near, StoveCookTrigger skip)
        {
            // Null when no place is free with room. On a tie the earlier slot is kept.
            StoveCookTrigger best = null;
            var bestDistance = float.MaxValue;
            foreach (var ct in stove.slots)
            {
                if (ct == null || ct == skip || ct.currentFood != null || !Room(f, ct)) continue;
                var d = (ct.transform.position - near).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = ct;
                }
            }
            return best;
        }

        // A food with no room on its place goes to the nearest free place
        // that has room, or is refused.
        public static bool BeforeInsert(CookableFood __instance, StoveCookTrigger trigger)
        {
            // This class's own move to another place passes straight through.
            if (_moving) return true;
            try
            {
                if (Room(__instance, trigger)) return true;
                var other = Nearest(__instance, trigger.stove, trigger.transform.position, trigger);
                if (other != null)
                {
                    _moving = true;
                    try { __instance.InsertIntoCookTrigger(other); }
                    finally { _moving = false; }
                }
                else Tell(__instance);
                // False in both cases, so the game never inserts into the place that lacked room.
                return false;
            }
            catch (Exception) { _moving = false; return true; }
        }

        // A food put on one of the stock stoves where a pan is involved
        // goes to the free place with room nearest where the player aims.
        // Fuel and sheets are left to the game.
        public static bool BeforeStoveClick(ShipItemStove __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                var food = heldItem != null ? heldItem.GetComponent<CookableFood>() : null;
                // Fuel goes on the stove as the game does it.
                if (food == null || __instance == null || __instance.slots == null || heldItem.GetComponent<StoveFuel>() != null) return true;
                var pan = food.GetComponent<SkilletItem>();
                if (pan != null && pan.sheet) return true;
                StoveCookTrigger first = null;
                // Places are chosen only when the held food is a pan or a pan already sits on the
                // stove.
                var anyPan = pan != null;
                foreach (var ct in __instance.slots)
                {
                    if (ct == null) continue;
                    if (first == null) first = ct;
                    if (ct.currentFood != null && ct.currentFood.GetComponent<SkilletItem>() != null) anyPan = true;
                }
                // The first non-null slot decides whether the whole stove counts as stock.
                if (first == null || !anyPan || !Stock(PlaceOf(first))) return true;
                var target = Nearest(food, __instance, Aim(heldItem), null);
                if (target == null)
                {
                    Tell(food);
                    // The game's click is skipped and reports nothing done.
                    __result = false;
                    return false;
                }
                // The target already passed Room, so BeforeInsert need not check it again.
                _moving = true;
                try { food.InsertIntoCookTrigger(target); }
                finally { _moving = false; }
                __result = true;
                return false;
            }
            catch (Exception) { _moving = false; return true; }
        }

        // Where the player aims: the holding hand's pointer, else a little
        // ahead of the camera, else the held item itself.
        private static Vector3 Aim(PickupableItem held)
        {
            Transform pointer = null;
            try
            {
                if (held.held != null)
                    pointer = Traverse.Create(held.held).Field("pointer").GetValue<Transform>();
            }
            catch (Exception) { }
            if (pointer != null) return pointer.position;
            var cam = Camera.main;
            // 1.2 ahead along the camera's forward.
            return cam != null ? cam.transform.position + cam.transform.forward * 1.2f : held.transform.position;
        }

        // The flames shortened under each seated pan, and how many pans
        // are over each flame.
        private static readonly Dictionary<int, List<int>> _byPan
            = new Dictionary<int, List<int>>();
        private static readonly Dictionary<int, int> _pansOver
            = new Dictionary<int, int>();
        private static readonly Dictionary<int, ParticleSystem> _fires
            = new Dictionary<int, ParticleSystem>();
        /// <summary>
        /// Release divides by the same factor, so a lifetime multiplier of 1.0 goes to 0.5 and back
        /// to 1.0.
        /// </summary>
        private const float FlameShort = 0.5f;
        private const float FireReach = 0.3f;
        private const float FireBelow = 0.5f;

        // A pan seated on or taken off a place. A flame of the stove that
        // lies below the place - up to FireBelow under it and FireReach
        // to the side - burns shorter while a pan is over it.
        internal static void Seated(SkilletItem pan, StoveCookTrigger ct, bool on)
        {
            try
            {
                if (pan == null) return;
                // The set is kept even on stoves with no flames, so BeforeRender still tracks the
                // pan.
                if (on) _seated.Add(pan);
                else _seated.Remove(pan);
                var id = pan.GetInstanceID();
                List<int> fires;
                if (!on)
                {
                    if (!_byPan.TryGetValue(id, out fires)) return;
                    foreach (var fireId in fires) Release(fireId);
                    _byPan.Remove(id);
                    return;
                }
                if (ct == null || ct.stove == null) return;
                var s = ct.stove.transform;
                var at = s.InverseTransformPoint(ct.transform.position);
                foreach (var fire in Fires(ct.stove))
                {
                    if (fire == null) continue;
                    var rel = at - s.InverseTransformPoint(fire.transform.position);
                    // Stove-local units. The flame must lie below the place, by more than 0 and at
                    // most 0.5.
                    if (rel.y <= 0f || rel.y > FireBelow) continue;
                    if (new Vector2(rel.x, rel.z).magnitude > FireReach) continue;
                    var fireKey = fire.GetInstanceID();
                    int over;
                    _pansOver.TryGetValue(fireKey, out over);
                    // Only the first pan shortens a flame. Later pans only raise the count, so two
                    // pans never quarter it.
                    if (over == 0)
                    {
                        var main = fire.main;
                        main.startLifetimeMultiplier *= FlameShort;
                        _fires[fireKey] = fire;
                    }
                    _pansOver[fireKey] = over + 1;
                    if (!_byPan.TryGetValue(id, out fires))
                    {
                        fires = new List<int>();
                        _byPan[id] = fires;
                    }
                    if (!fires.Contains(fireKey)) fires.Add(fireKey);
                }
            }
            catch (Exception) { }
        }

        // One pan fewer over a flame; the last one gives it back its length.
        private static void Release(int id)
        {
            int over;
            if (!_pansOver.TryGetValue(id, out over)) return;
            if (over > 1)
            {
                _pansOver[id] = over - 1;
                return;
            }
            _pansOver.Remove(id);
            ParticleSystem fire;
            if (!_fires.TryGetValue(id, out fire)) return;
            _fires.Remove(id);
            // A destroyed flame is dropped from the maps with nothing to give back.
            if (fire != null)
            {
                var main = fire.main;
                main.startLifetimeMultiplier /= FlameShort;
            }
        }

        // A stove's flames: its fuel trigger's fire, and any particle
        // system named for fire or flame that is not smoke or light.
        private static IEnumerable<ParticleSystem> Fires(ShipItemStove stove)
        {
            // The fuel trigger's fire may also match by name. The set keeps it from being
            // shortened twice.
            var seen = new HashSet<int>();
            var list = new List<ParticleSystem>();
            var fuel = stove.GetComponentInChildren<StoveFuelTrigger>(true);
            if (fuel != null)
            {
                ParticleSystem particles = null;
                try { particles = Traverse.Create(fuel).Field("fireParticles").GetValue<ParticleSystem>(); }
                catch (Exception) { }
                if (particles != null && seen.Add(particles.GetInstanceID())) list.Add(particles);
            }
            foreach (var ps in stove.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (ps == null) continue;
                var n = ps.gameObject.name.ToLowerInvariant();
                if (!n.Contains("fire") && !n.Contains("flame")) continue;
                // Matching is on the lowercased name, so a "FireLight" object is skipped.
                if (n.Contains("smoke") || n.Contains("light")) continue;
                if (seen.Add(ps.GetInstanceID())) list.Add(ps);
            }
            return list;
        }

        // The radius a food takes up on a stove: a pan's or a wok's
        // footprint, else the smaller half-width of its mesh.
        private static float Radius(CookableFood f, SkilletItem p)
        {
            if (p != null) return p.wok ? WokR : PanR;
            var mf = f.GetComponent<MeshFilter>();
            // With no mesh to measure, the radius is 0.1.
            if (mf == null || mf.sharedMesh == null) return 0.1f;
            var extents = Vector3.Scale(mf.sharedMesh.bounds.extents, f.transform.lossyScale);
            // In world scale. Half-widths of 0.4 by 0.08 give 0.08, and results stay within 0.03
            // to 0.25.
            return Mathf.Clamp(Mathf.Min(extents.x, extents.z), 0.03f, 0.25f);
        }

        // Times the note, so it is said at most every three seconds.
        private static float _noteAt = -99f;
        private static void Tell(CookableFood f)
        {
            // The start at -99 lets the first note always show.
            if (Time.time - _noteAt < 3f) return;
            _noteAt = Time.time;
            var p = f != null ? f.GetComponent<SkilletItem>() : null;
            VittlesPlugin.Note(p != null ? "No room on this stove for the " + p.Pan + "." : "No room on this stove beside the pan.");
        }
    }
}
