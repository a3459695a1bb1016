using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    /// <summary>
    /// The skillet hangs on a kitchen hook the way an Unusual Mug does under Hooks Hang More: its
    /// hook fits the skillet's own hole, so the rack comes from that hole - the mug's own alignment
    /// path, not a new one. The wok hangs upside down by its helper loop, the way a colander does,
    /// so its hole lands on the hook from below. Hooks Hang More takes the item off when the player
    /// uses it and puts it back on the same hook after, so "back in the kitchen" is this mod's to
    /// keep: heating with the pan in hand is refused.
    /// </summary>
    internal static class HookHanging
    {
        internal const string HhmGuid = "com.pridalio.hookshangmore";

        // How far the hook's tip stands proud of the hook along its -forward.
        private const float HookOut = 0.128f;

        // The hole in the skillet's handle, in the pan's own frame.
        private static readonly Vector3 Hole = new Vector3(-0.369f, 0.0155f, 0f);
        // The wok's helper loop in its own frame; the fallback when the mesh can't be read.
        private static readonly Vector3 WokHole = new Vector3(0.2065f, 0.0015f, 0f);
        private static Vector3 _wokHandle;               // the wok's hanging point, read from the loop at hang time
        private static bool _wokHandleRead;
        private static float _wokLean = -1f;             // the wok's dip, measured once

        internal static void Arm(Harmony h, string skilletName, string wokName)
        {
            Type hhm = VittlesPlugin.ModType("HooksHangMore.HHM_Plugin");
            MethodInfo add = hhm != null ? AccessTools.Method(hhm, "AddHangingOffset") : null;
            if (add == null)
            {
                VittlesPlugin.Log.LogInfo("Vittles: HooksHangMore is not loaded - the skillet hangs on no hook.");
                return;
            }

            // Registration is by name, and a spawned copy carries "(Clone)", so both spellings are
            // added.
            foreach (string name in new[] { skilletName, skilletName + "(Clone)" })
            {
                add.Invoke(null, new object[] { name, new Vector3(0f, -0.37f, 0f), Vector3.zero, true, true });
            }
            foreach (string name in new[] { wokName, wokName + "(Clone)" })
            {
                add.Invoke(null, new object[] { name, new Vector3(0f, -0.21f, 0f), Vector3.zero, true, true });
            }

            // Priority.Last runs this after the other LateUpdate postfixes, so the placement here
            // is the one that holds.
            h.Patch(AccessTools.Method(typeof(HangableItem), "LateUpdate"), postfix: new HarmonyMethod(typeof(HookHanging), "AfterHangLateUpdate") { priority = Priority.Last });
            // Before HHM's own click postfix, which is what moves the item onto its hook: refusing there
            // would take it off the wall and leave it in the holder.
            h.Patch(AccessTools.Method(typeof(ShipItemLampHook), "OnItemClick"),
                prefix: new HarmonyMethod(typeof(HookHanging), "BeforeHookClick") { priority = Priority.First });

            VittlesPlugin.Log.LogInfo("Vittles: the skillet hangs on hooks (HooksHangMore) by the hole in its handle, the wok by its helper loop.");
        }

        /// <summary>
        /// Render-frame match after HHM placed the item: the wall behind the hook decides where it
        /// faces, so it hangs flat against whichever wall its own hook is nailed to. The rack offset is
        /// measured from the hook, so the perpendicular distance it keeps from the wall holds whatever
        /// it faces. Runs after the hang's own LateUpdate postfix; items that are not pans are left alone.
        /// </summary>
        public static void AfterHangLateUpdate(HangableItem __instance, Collider ___currentHook)
        {
            // An item that isn't on a hook has nothing to align to.
            if (___currentHook == null) return;
            try
            {
                SkilletItem s = __instance.GetComponent<SkilletItem>();
                if (s == null) return;

                Transform hook = ___currentHook.transform;
                Vector3 outw = Vector3.ProjectOnPlane(-hook.forward, Vector3.up);
                // A hook pointing straight up or down has no level outward direction, so HHM's
                // placement is left as it is.
                if (outw.sqrMagnitude < 0.0001f) return;
                outw.Normalize();

                // The rack's tip stands HookOut proud of its hook along the hook's own -forward
                // (HooksHangMore's out reference).
                Vector3 tip = hook.position - hook.forward * HookOut;
                outw = WallFacing(tip, outw, ___currentHook);

                // Up is the outward wall direction and forward runs level along the wall, so the
                // pan's flat face lies against the wall.
                Quaternion rot = Quaternion.LookRotation(Vector3.Cross(Vector3.down, outw), outw);
                Vector3 grip = s.wok ? WokHandle(s) : Hole;
                // The wok hangs upside down by its handle, dipped away from the wall (the colander's lean).
                if (s.wok) rot = Quaternion.AngleAxis(-WokLean(s, grip), Vector3.Cross(Vector3.up, outw)) * rot;

                // Rotating the grip into world space and subtracting it lands the grip exactly on
                // the tip, with a further 6 mm drop. For example, an unturned skillet with its
                // Hole at (-0.369, 0.0155, 0) sits at tip + (0.369, -0.0215, 0).
                __instance.transform.SetPositionAndRotation(tip - rot * grip + Vector3.down * 0.006f, rot);
            }
            catch (Exception)
            {
            }
        }

        private static Vector3 WallFacing(Vector3 tip, Vector3 outw, Collider hook)
        {
            try
            {
                RaycastHit nearest = default(RaycastHit);
                float d = float.MaxValue;
                // The ray starts 2 cm out from the tip and looks back toward the wall for up to
                // 0.6 m, ignoring triggers.
                foreach (RaycastHit hit in Physics.RaycastAll(tip + outw * 0.02f, -outw, 0.6f, Physics.AllLayers, QueryTriggerInteraction.Ignore))
                {
                    if (hit.collider == null || hit.collider == hook) continue;
                    // Loose or hung items are skipped, so only fixed geometry counts as the wall.
                    if (hit.collider.GetComponentInParent<ShipItem>() != null || hit.collider.GetComponentInParent<HangableItem>() != null) continue;
                    if (hit.distance < d) { d = hit.distance; nearest = hit; }
                }
                // If nothing is hit, the hook's own facing is kept.
                if (d == float.MaxValue) return outw;

                Vector3 n = Vector3.ProjectOnPlane(nearest.normal, Vector3.up);
                // A floor or ceiling normal has no level part to face.
                if (n.sqrMagnitude < 0.0001f) return outw;
                n.Normalize();
                // A wall turned more than 50 degrees from the hook keeps the hook's facing.
                return Vector3.Angle(n, outw) <= 50f ? n : outw;
            }
            catch (Exception)
            {
                return outw;
            }
        }

        /// <summary>
        /// The wok's grip: 0.020 in from the mesh's most-negative x, at the mean height of the vertices
        /// within 0.025 of that edge. Read once from the mesh; the fallback is WokHole.
        /// </summary>
        private static Vector3 WokHandle(SkilletItem s)
        {
            // The flag is set before the read, so a mesh that can't be read is not retried every
            // frame and WokHole stays in use.
            if (_wokHandleRead) return _wokHandle;
            _wokHandle = WokHole;
            _wokHandleRead = true;
            try
            {
                MeshFilter mf = s.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh != null && mesh.isReadable)
                {
                    float minX = mesh.bounds.min.x;
                    float sumY = 0f; int n = 0;
                    foreach (Vector3 v in mesh.vertices)
                    {
                        if (v.x < minX + 0.025f) { sumY += v.y; n++; }
                    }
                    // With no vertex near the edge, the WokHole fallback is kept.
                    if (n > 0) _wokHandle = new Vector3(minX + 0.020f, sumY / n, 0f);
                }
                VittlesPlugin.Log.LogInfo("Vittles: the wok hangs by its handle at " + _wokHandle.ToString("0.000") + ".");
            }
            catch (Exception) { }
            return _wokHandle;
        }

        /// <summary>
        /// How far the wok leans off the wall: the smallest whole angle from 10 degrees up (below 40)
        /// at which height * cos(lean) - reach * sin(lean) comes within the hook's reach less 2.5 cm.
        /// Measured once; 15 degrees if the mesh can't be read.
        /// </summary>
        private static float WokLean(SkilletItem s, Vector3 hole)
        {
            // -1 marks the lean as not measured; any measured value is at least 10, so it is
            // measured only once.
            if (_wokLean >= 0f) return _wokLean;
            float lean = 10f;
            try
            {
                MeshFilter mf = s.GetComponent<MeshFilter>();
                Bounds b = mf != null && mf.sharedMesh != null ? mf.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                float height = Mathf.Max(0f, hole.y - b.min.y);
                float reach = Mathf.Abs(hole.x);
                // If no angle qualifies, the loop leaves lean at 40, so the lean never exceeds 40.
                for (lean = 10f; lean < 40f; lean += 1f)
                {
                    float l = lean * Mathf.Deg2Rad;
                    // The limit is HookOut - 0.025 = 0.103. For example, with height 0.2 and reach
                    // 0.2065, 23 degrees gives 0.1034 and 24 gives 0.0987, so the lean is 24.
                    if (height * Mathf.Cos(l) - reach * Mathf.Sin(l) <= HookOut - 0.025f) break;
                }
                VittlesPlugin.Log.LogInfo("Vittles: the wok hangs leaning " + lean.ToString("0") + " degrees off the wall (" + height.ToString("0.000") + " m below its handle, hook " + HookOut + " m).");
            }
            catch (Exception) { lean = 15f; }
            return _wokLean = lean;
        }

        /// <summary>
        /// The back-in-the-kitchen rule: a pan that is still hot, grilling or holding food can't be
        /// hung on a hook; the click is refused and the pan stays in hand.
        /// </summary>
        public static bool BeforeHookClick(PickupableItem heldItem, ref bool __result)
        {
            try
            {
                SkilletItem s = heldItem != null ? heldItem.GetComponent<SkilletItem>() : null;
                // Pans with at most 0.01 energy, nothing grilling and no load go through to the
                // normal click, as do items that are not pans.
                if (s == null || (s.Energy <= 0.01f && s.Grilling == null && !Bake.HasLoad(s.Soup))) return true;
                VittlesPlugin.Note("Empty the " + s.Pan + " before you hang it up.");
                // __result false reports the click as not taken, and returning false skips the
                // original click.
                __result = false;
                return false;
            }
            catch (Exception)
            {
                // On any failure the click goes ahead normally.
                return true;
            }
        }
    }
}
