using System;
using UnityEngine;

namespace Vittles {
    // Keeps a sold sack or spice bag in step with its own amount: the right shell,
    // a bulge of what is in it and a label that names it while it holds anything.
    // An emptied one is removed. After it is set down it is watched for a few
    // seconds and put back on top if it sinks into or falls through a surface.
    // Unsold sacks are never touched; this reacts by polling.
    public class SackItem : MonoBehaviour {

        public bool bag; // spice bag: no label, no bulge

        /// <summary>
        /// -1 means no shape has been applied yet, so the first poll always reshapes.
        /// </summary>
        private int _state = -1; // last shape applied (0 full / 1 part / 2 low)
        private float _nextLook;
        private float _emptySince = -1f;
        /// <summary>
        /// -99 keeps the two-second wait after a set-down from applying before the first let-go.
        /// </summary>
        private float _setDownAt = -99f; // when it was last let go
        private float _watchUntil = -1f; // after you let go: should it lie where you set it?
        private Transform _heap;
        private Transform _label;
        private ShipItemBottle _bottle;
        private bool _wasHeld;
        private bool _haveSurface;
        private float _surfaceY;

        internal static readonly Mesh[] Shapes = new Mesh[3];  // outer shell
        internal static readonly Mesh[] Heaps = new Mesh[3];   // inside bulge (states 1, 2)
        internal static readonly Mesh[] Labels = new Mesh[3];  // label prisms
        private const float WatchFor = 5f;  // seconds after a let-go in which a sack is checked for sinking
        private const float Sink = 0.04f;   // how far below the surface it rests on counts as sunk

        private void Update() {
            try {
                Guard();
                if (Time.time < _nextLook) return;
                _nextLook = Time.time + 0.4f;
                var b = GetComponent<ShipItemBottle>();
                if (!b || !b.sold) return;
                if (b.health <= 0.001f) {
                    // It must stay empty across polls for more than 1.5 s; at 0.4 s polls that is
                    // the fifth empty poll. Any refill in between clears the timer.
                    if (_emptySince < 0f) _emptySince = Time.time;
                    else if (Time.time - _emptySince > 1.5f) {
                        VittlesPlugin.Log.LogInfo("Vittles: an emptied " + (bag ? "spice bag" : "sack") + " is gone.");
                        b.DestroyItem();
                    }
                    return;
                }
                _emptySince = -1f;
                // Spice bags stop here, after the empty check: they keep one shape but still get
                // the sinking guard.
                if (bag) return;
                int st = StateFor(b);
                if (st != _state) { Refresh(b, st); return; }
                // same shape - only recolour the contents if its kind has changed
                if (_heap != null && _heap.gameObject.activeSelf) {
                    var hmr = _heap.GetComponent<MeshRenderer>();
                    // The rounded amount picks the material, which is assigned only when it
                    // differs.
                    var dm = VittlesPlugin.DryMat(Mathf.RoundToInt(b.amount));
                    if (hmr != null && dm != null && hmr.sharedMaterial != dm) hmr.sharedMaterial = dm;
                }
                if (_label != null && _label.gameObject.activeSelf) {
                    var lmr = _label.GetComponent<MeshRenderer>();
                    var lm = VittlesPlugin.StencilMat(Mathf.RoundToInt(b.amount));
                    if (lmr != null && lm != null && lmr.sharedMaterial != lm) lmr.sharedMaterial = lm;
                }
            } catch (Exception) { }
        }

        // 0 full sack, 1 more than 40% full, 2 the rest.
        private static int StateFor(ShipItemBottle b) {
            float cap = Mathf.Max(1f, b.GetCapacity());
            // Capacity is at least 1, so a zero capacity does not divide by zero. With capacity
            // 50, health 20 is 0.4 and gives state 2; 21 gives state 1.
            float f = b.health / cap;
            if (b.health >= cap - 0.01f) return 0;
            return f > 0.4f ? 1 : 2;
        }

        private void Refresh(ShipItemBottle b, int st) {
            // Returning before _state is set means the same state still counts as new and is
            // retried on every later poll.
            if (Shapes[st] == null) return;
            // a sack in someone's hand or still moving after being set down is not
            // touched; the new shape waits for a later poll.
            if (b.held != null) return;
            // _state >= 0 lets the first shape apply at once. Later shapes wait only while the
            // sack moves within two seconds of a set-down.
            if (_state >= 0 && Time.time - _setDownAt < 2f && Moving(b)) return;
            var mesh = Shapes[st];
            var col = GetComponent<BoxCollider>();
            // The first shape, or any shape that grows by more than 5 mm on an axis, is first
            // given room; a shape that shrinks needs none.
            if (_state < 0 || col == null || Grows(mesh.bounds.size, col.size)) MoveClear(b, mesh);
            _state = st;
            var mf = GetComponent<MeshFilter>();
            if (mf != null) mf.sharedMesh = mesh;
            try { // with a trigger box present, solid boxes go; the rest take the new bounds
                var cols = GetComponents<BoxCollider>();
                bool hasTrigger = false;
                foreach (var c in cols) if (c != null && c.isTrigger) { hasTrigger = true; break; }
                foreach (var c in cols) {
                    if (c == null) continue;
                    if (hasTrigger && !c.isTrigger) Destroy(c);
                    else { c.center = mesh.bounds.center; c.size = mesh.bounds.size; }
                }
            } catch (Exception) { }
            try {
                var rbody = b.GetItemRigidbody();
                var rc = rbody != null ? rbody.GetComponent<BoxCollider>() : null;
                if (rc != null) { rc.center = mesh.bounds.center; rc.size = mesh.bounds.size; }
            } catch (Exception) { }
            // the inside bulge: created once, then switched on and off
            if (_heap == null) {
                var go = new GameObject("contents");
                go.layer = gameObject.layer;
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
                _heap = go.transform;
            }
            // State 0 has no bulge; states 1 and 2 show it only when that mesh is loaded.
            bool heapOn = st > 0 && Heaps[st] != null;
            _heap.gameObject.SetActive(heapOn);
            if (heapOn) {
                _heap.GetComponent<MeshFilter>().sharedMesh = Heaps[st];
                var mat = VittlesPlugin.DryMat(Mathf.RoundToInt(b.amount));
                if (mat != null) _heap.GetComponent<MeshRenderer>().sharedMaterial = mat;
            }
            // the label, only while the sack holds something
            if (_label == null) {
                var go = new GameObject("stencil");
                go.layer = gameObject.layer;
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
                _label = go.transform;
            }
            // Shown only when this state has a label mesh and Dry.HoldsDry is true for the sack.
            bool labelOn = Labels[st] != null && Dry.HoldsDry(b);
            _label.gameObject.SetActive(labelOn);
            if (labelOn) {
                _label.GetComponent<MeshFilter>().sharedMesh = Labels[st];
                var lmat = VittlesPlugin.StencilMat(Mathf.RoundToInt(b.amount));
                if (lmat != null) _label.GetComponent<MeshRenderer>().sharedMaterial = lmat;
            }
            // Mass is recomputed after the colliders change; Watch then checks the new shape for
            // sinking.
            try { b.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            Watch(b);
        }

        // grown on any axis
        private static bool Grows(Vector3 now, Vector3 was) {
            return now.x > was.x + 0.005f || now.y > was.y + 0.005f || now.z > was.z + 0.005f;
        }

        // --- sinking after being set down (robustness) ---

        private void Guard() {
            var b = _bottle != null ? _bottle : (_bottle = GetComponent<ShipItemBottle>());
            if (!b || !b.sold) return;
            // Guard runs every frame, ahead of the 0.4 s poll, so no let-go is missed. Holding
            // clears the watch, and the next let-go starts a fresh one.
            if (b.held != null) { _wasHeld = true; _watchUntil = -1f; return; } // each let-go is new
            if (_wasHeld) { _wasHeld = false; _setDownAt = Time.time; Watch(b); }
            if (_watchUntil < 0f) return;
            if (Time.time > _watchUntil) { _watchUntil = -1f; return; } // it stayed - good
            Check(b);
        }

        // Where did it come to rest, and on what?
        private void Watch(ShipItemBottle b) {
            try {
                if (b == null || b.held != null) return;
                _watchUntil = Time.time + WatchFor;
                // Each set-down or reshape resets the put-back count and the recorded surface.
                _putBacks = 0;
                _haveSurface = false;
                _surfaceC = null;
                if (!Box(b, out var cen, out var exitY, out var top)) return;
                _setAt = cen;
                // cast from just above its top, down past its bottom
                if (Under(b, new Vector3(cen.x, top + 0.02f, cen.z), top - exitY + 0.6f,
                        out float surf, out var surfC)) {
                    _surfaceY = surf; _surfaceC = surfC; _haveSurface = true;
                }
            } catch (Exception) { }
        }

        private void Check(ShipItemBottle b) {
            // Stowed in an inventory, aboard a boat or nailed, its position is not this guard's to
            // correct, so watching stops.
            if (b.GetCurrentInventorySlot() >= 0 || b.currentActualBoat != null || b.nailed) { _watchUntil = -1f; return; }
            if (!Box(b, out var cen, out var exitY, out var top)) return;
            // The ray starts above both its own top and the surface it was first set on, so a sack
            // that has dropped below that surface still hits it.
            float wall = Mathf.Max(top, _haveSurface ? _surfaceY : top) + 0.02f;
            if (!Under(b, new Vector3(cen.x, wall, cen.z), wall - exitY + 0.6f,
                    out float hitY, out var hitC)) return;
            // A bottom at 0.95 over a surface hit at 1.00 gives 0.05, which is above Sink, so the
            // sack is lifted by 0.06.
            float sunk = hitY - exitY; // how far its bottom lies below what it hit
            if (sunk <= Sink) return;
            bool into = hitY < top; // the surface is above its bottom and below its top
            // ...or it dropped below the surface it was set on: same spot, merely lower
            bool through = !into && _haveSurface && hitC == _surfaceC
                && new Vector2(cen.x - _setAt.x, cen.z - _setAt.z).magnitude < 0.15f;
            if (!into && !through) return;
            b.transform.position += Vector3.up * (sunk + 0.01f);
            try { b.GetItemRigidbody().ResetPos(); } catch (Exception) { }
            // After three lifts in one watch the watch ends, so a sack that keeps sinking is not
            // lifted for the full five seconds.
            if (++_putBacks >= 3) _watchUntil = -1f;
            VittlesPlugin.Log.LogInfo("Vittles: a " + (bag ? "spice bag" : "sack of " + Dry.Name(Mathf.RoundToInt(b.amount)))
                + " had " + (into ? "sunk " + (sunk * 100f).ToString("0") + " cm into" : "fallen through")
                + " '" + (hitC != null ? hitC.name : "?") + "' where it was set down - put back on top of it.");
        }

        // World centre, top and lowest point (straight down) of the item's box collider.
        private bool Box(ShipItemBottle b, out Vector3 cen, out float exitY, out float top) {
            cen = Vector3.zero; exitY = top = 0f;
            ItemRigidbody r = null;
            try { r = b.GetItemRigidbody(); } catch (Exception) { }
            var bc = r != null ? r.GetComponent<BoxCollider>() : null;
            if (bc == null) bc = GetComponent<BoxCollider>();
            if (bc == null) return false;
            var t = bc.transform;
            var ext = bc.size * 0.5f;
            cen = t.TransformPoint(bc.center);
            top = float.MinValue;
            // Each bit of i picks the sign on one axis, so the eight values of i cover every
            // corner; top is the highest of them in world space.
            for (int i = 0; i < 8; i++) {
                var corner = bc.center + new Vector3((i & 1) == 0 ? -ext.x : ext.x,
                    (i & 2) == 0 ? -ext.y : ext.y, (i & 4) == 0 ? -ext.z : ext.z);
                top = Mathf.Max(top, t.TransformPoint(corner).y);
            }
            var dLocal = t.InverseTransformDirection(Vector3.down);
            float closest = float.MaxValue;
            for (int i = 0; i < 3; i++) {
                float a = Mathf.Abs(dLocal[i]);
                // Distance from the centre to the box's face going straight down, in the box's own
                // frame. An upright box with ext.y 0.2 gives 0.2, so exitY is the point under the
                // centre, not the lowest corner of a tilted box.
                if (a > 1e-5f) closest = Mathf.Min(closest, ext[i] / a);
            }
            if (closest == float.MaxValue) return false;
            exitY = cen.y - closest;
            return true;
        }

        // Nearest solid surface under a point, skipping character controllers, the
        // sack itself, its children and its rigidbody owner's colliders.
        private bool Under(ShipItemBottle b, Vector3 from, float reach, out float y, out Collider hitC) {
            y = 0f; hitC = null;
            Transform owner = null;
            try { var r = b.GetItemRigidbody(); if (r != null) owner = r.transform; } catch (Exception) { }
            float best = float.MaxValue;
            // RaycastAll returns hits in no set order, so the nearest is picked by distance.
            // Triggers are ignored and the reach is at least 5 cm.
            foreach (var h in Physics.RaycastAll(from, Vector3.down, Mathf.Max(0.05f, reach), ~0, QueryTriggerInteraction.Ignore)) {
                var c = h.collider;
                if (c == null || c is CharacterController) continue;
                var t = c.transform;
                if (t == b.transform || t.IsChildOf(b.transform)) continue;
                if (owner != null && (t == owner || t.IsChildOf(owner))) continue;
                if (h.distance < best) { best = h.distance; y = h.point.y; hitC = c; }
            }
            return hitC != null;
        }

        // Whether the sack's rigidbody is still moving; a shape change waits for rest
        // and the poll tries again.
        private static bool Moving(ShipItemBottle b) {
            try {
                var rb = b.GetItemRigidbody() != null ? b.GetItemRigidbody().GetBody() : null;
                // 0.0025 is 0.05 m/s squared and 0.04 is 0.2 rad/s squared. A kinematic body or a
                // failed lookup counts as at rest.
                return rb != null && !rb.isKinematic && (rb.velocity.sqrMagnitude > 0.0025f || rb.angularVelocity.sqrMagnitude > 0.04f);
            } catch (Exception) { return false; }
        }

        // --- a bigger shape must not land inside something else (robustness) ---

        // The new shape is only applied where there is room for it, measured around
        // the item itself; any other collider in the way counts as a blockage.
        private bool Clear(ShipItemBottle b, Mesh shape, Vector3 at) {
            var bounds = shape.bounds;
            // The test box is shrunk to 92%, loses 4 cm of half height and is raised 5 cm. With a
            // half height of 0.2 it spans from 0.106 m above the shape's bottom to 0.006 m below
            // its top.
            var half = bounds.extents * 0.92f;
            half.y = Mathf.Max(0.02f, half.y - 0.04f); //  sinking into the slope is the intent, not a blockage
            var center = at + b.transform.rotation * (bounds.center + Vector3.up * 0.05f);
            ItemRigidbody owner = null;
            try { owner = b.GetItemRigidbody(); } catch (Exception) { }
            foreach (var c in Physics.OverlapBox(center, half, b.transform.rotation, ~0, QueryTriggerInteraction.Ignore)) {
                if (c == null || c.transform.IsChildOf(b.transform)) continue;
                var other = c.GetComponentInParent<ItemRigidbody>();
                if (other != null && other == owner) continue; // another part of this very item
                return false;
            }
            return true;
        }

        private void MoveClear(ShipItemBottle b, Mesh shape) {
            try {
                var pos = b.transform.position;
                if (Clear(b, shape, pos)) return;
                // out along level ground, ring by ring
                foreach (float r in new[] { 0.25f, 0.5f, 0.8f, 1.2f })
                foreach (int a in new[] { 0, 1, 2, 3, 4, 5, 6, 7 }) {
                    float th = a * Mathf.PI / 4f;
                    var p = pos + new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * r;
                    // The ray starts 0.3 m above the spot and reaches 0.5 m below it; landing on
                    // another item does not count as floor.
                    if (!Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 0.8f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    if (hit.collider.GetComponentInParent<ShipItem>() != null) continue;
                    if (hit.collider.GetComponentInParent<ItemRigidbody>() != null) continue;
                    var floorY0 = FloorUnder(b, pos); // the floor the current shape stands on
                    // Only a floor within 0.2 m of the current floor's height is accepted, and the
                    // sack keeps its height above the floor.
                    if (Mathf.Abs(hit.point.y - floorY0) > 0.2f) continue;
                    p.y = hit.point.y + (pos.y - floorY0);
                    if (!Clear(b, shape, p)) continue;
                    b.transform.position = p;
                    try { b.GetItemRigidbody().ResetPos(); } catch (Exception) { }
                    VittlesPlugin.Log.LogInfo("Vittles: a sack moved " + r.ToString("0.00") + " m to a clear place for its bigger shape.");
                    return;
                }
                VittlesPlugin.Log.LogInfo("Vittles: a sack has no clear place within 1.2 m for its bigger shape - left where it is.");
            } catch (Exception) { }
        }

        private static float FloorUnder(ShipItemBottle b, Vector3 pos) {
            if (!Physics.Raycast(pos + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 0.8f, ~0, QueryTriggerInteraction.Ignore))
                return pos.y;
            if (hit.collider.GetComponentInParent<ShipItem>() != null) return pos.y;
            if (hit.collider.GetComponentInParent<ItemRigidbody>() != null) return pos.y;
            return hit.point.y;
        }

        internal void Describe() {
            var b = GetComponent<ShipItemBottle>();
            if (!b || !b.sold) return;
            // lookText is cleared. The description names the contents and gives rounded health
            // over capacity, such as "12 / 50".
            b.lookText = "";
            string noun = bag ? "spice bag" : "sack";
            bool holds = Dry.HoldsDry(b);
            if (!holds) { b.description = "empty " + noun; return; }
            string name = Dry.Name(Mathf.RoundToInt(b.amount));
            b.description = (bag ? "bag of " : "sack of ") + name + "\n"
                + Mathf.RoundToInt(b.health) + " / " + Mathf.RoundToInt(b.GetCapacity());
        }
        private int _putBacks;
        private UnityEngine.Collider _surfaceC;
        private UnityEngine.Vector3 _setAt;
    }

    // Owns its own mesh and frees it on destroy.
    internal class OwnedMesh : MonoBehaviour {
        internal Mesh mesh;
        private void OnDestroy() {
            // Unity does not free a mesh made at run time when its object goes, so it is destroyed
            // here.
            if (mesh != null) { Destroy(mesh); mesh = null; }
        }
    }
}
