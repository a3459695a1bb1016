using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    /// <summary>
    /// A canvas tent over the mill: four oak posts with braces, wall-plates, a ridge board and
    /// tie-rafters carrying a two-sided canvas roof, with a valance hanging from the eaves.
    /// Built at prefab setup as a child "tent" of the mill, sized off the mill's own meshes.
    /// The timber, canvas and shadow meshes are built once and shared across every tent of the
    /// same reach. The canvas itself casts no shadow; a separate shadow-only piece does.
    /// A trigger collider named "rain stop" covers the tent, and KeepRainOut hands it to the
    /// falling-rain systems' trigger lists so the drops die under the canvas.
    /// </summary>
    internal static class MillTent
    {
        internal const string Name = "tent";
        /// <summary>How far a rain stop reaches.</summary>
        internal const float RainReach = 40f;

        // The dimensions feed the meshes, and the UV scales are in multiples of them.
        private const float Eave = 2.2f,            // wall-top height
                            Ridge = 3f,             // ridge board height
                            PostW = 0.11f,          // oak posts, square in plan
                            OverSide = 0.3f,        // eaves past the posts, either side
                            OverEnd = 0.4f,         // eaves past the outer posts, either end
                            Valance = 0.14f,        // the valance hanging on the eaves
                            Clear = 0.02f,          // drop of the outermost course past the eave line
                            Half = 0.05f;           // half the ridge board
        private static Mesh[] _made;                // the tent's three meshes (timber, canvas, shadow), shared by every tent of this reach
        private static float _madeReach = -1f;      // the reach those meshes were cut for

        internal static string Build(Transform root)
        {
            // Rebuildable: an earlier tent is replaced.
            var old = root.Find(Name);
            // Destroy takes effect at the end of the frame, so until then the old and new "tent"
            // both sit under the root.
            if (old != null) UnityEngine.Object.Destroy(old.gameObject);

            // Measured off the mill's own meshes, so the tent follows the prefab whatever its size.
            float reach = 0.65f;
            foreach (MeshFilter f in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null || (old != null && f.transform.IsChildOf(old))) continue;
                Bounds b = f.sharedMesh.bounds;
                // The three low bits of i pick min or max on each axis, covering the eight corners
                // of the bounding box in root space.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = root.InverseTransformPoint(f.transform.TransformPoint(new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z)));
                    // Only the horizontal distance from the root's vertical axis counts. Height
                    // never widens the tent.
                    reach = Mathf.Max(reach, new Vector2(p.x, p.z).magnitude);
                }
            }
            reach = Mathf.Min(reach, Eave);
            // Worked example: a reach of 1.2 gives X = 1.65, zf = -1.6 and zb = 2.3. The floors
            // take over below a reach of 1.0 (X), 0.95 (zf) and 0.75 (zb).
            float X = Mathf.Max(1.45f, reach + 0.45f), zf = -Mathf.Max(1.35f, reach + OverEnd), zb = Mathf.Max(1.85f, reach + 1.1f);

            Transform t = new GameObject(Name).transform;
            t.SetParent(root, false);

            // The meshes are shared across every tent of the same reach - built once per distinct reach.
            bool build = _made == null || Mathf.Abs(reach - _madeReach) > 1e-4f;
            var m = new Mb { off = !build };
            var cv = new Mb { off = !build };
            float[] sides = { -X, X };
            float[] ends = { zf, zb };
            foreach (float s in sides) foreach (float q in ends)
            {
                m.Beam(new Vector3(s, -0.3f, q),                            // the legs pass below grade, so ground that dips away never shows a gap
                       new Vector3(s, Eave - 0.12f, q), PostW, PostW, Vector3.forward);
                foreach (Vector2 d in new[] { new Vector2(1, 0), new Vector2(-1, 0), new Vector2(0, 1), new Vector2(0, -1) })
                    m.Beam(new Vector3(s + d.x * 0.03f, 0.3f, q + d.y * 0.03f), new Vector3(s + d.x * 0.36f, -0.09f, q + d.y * 0.36f), 0.06f, 0.07f, Vector3.up);
                // Front posts brace toward +z and back posts toward -z, so every brace leans
                // inward along the tent.
                float sp = q < 0f ? 1f : -1f;
                m.Beam(new Vector3(s, 1.58f, q), new Vector3(s, Eave - 0.1f, q + sp * 0.5f), 0.07f, 0.07f, Vector3.right);   // a short brace up to the wall plate
                var col = new GameObject("post").AddComponent<BoxCollider>();
                col.transform.SetParent(t, false);
                col.center = new Vector3(s, (Eave - 0.12f) / 2f, q);
                col.size = new Vector3(PostW, Eave - 0.12f, PostW);
            }
            foreach (float s in sides)      // wall plates on both long sides
                m.Beam(new Vector3(s, Eave - 0.06f, zf - 0.22f), new Vector3(s, Eave - 0.06f, zb + 0.22f), 0.1f, 0.12f, Vector3.up);
            foreach (float q in ends)       // plates and king posts on both ends
            { m.Beam(new Vector3(-X - Half, Eave - 0.06f, q), new Vector3(X + Half, Eave - 0.06f, q), 0.1f, 0.12f, Vector3.up);
                m.Beam(new Vector3(0f, Eave, q), new Vector3(0f, Ridge - 0.05f, q), 0.09f, 0.09f, Vector3.forward); }
            float z0 = zf - OverEnd, z1 = zb + OverEnd;                           // the eaves, end to end
            m.Beam(new Vector3(0f, Ridge, z0 + 0.12f), new Vector3(0f, Ridge, z1 - 0.12f), 0.1f, 0.1f, Vector3.up);       // the ridge board runs the full eaves
            float mid = (zf + zb) / 2f;
            foreach (float q in new[] { zf, mid, zb })      // tie-rafters from the ridge board down to the wall plates
                foreach (float s in sides)
                    m.Beam(new Vector3(0f, Ridge, q), new Vector3(s, Eave - 0.04f, q), 0.07f, 0.08f, Vector3.up);

            // The roof: level over the ridge board, then sloping down to the eave line.
            const float A = Ridge + 0.07f, Rear = Eave + Clear;
            float E = X + Half;
            // Flat at A within Half of the centre line, then linear down to Rear at ax = E, since
            // (E - Half) / X is 1. Past E it falls a further Clear per 0.25 m.
            System.Func<float, float, float> Rise = (ax, z) =>
            {
                if (ax <= Half) return A;
                float h = A - (A - Rear) * (ax - Half) / X;
                if (ax < E && z > zf && z < zb)
                {   // a slight sag of the canvas between the rafters
                    // Maps the span between the posts onto 0..2 and keeps the fraction. The sag is
                    // zero on the rafter lines zf, mid and zb and deepest halfway between them. It
                    // also fades to zero at the ridge edge and at the eave line.
                    float across = (z - zf) / (zb - zf) * 2f;
                    across -= Mathf.Floor(across);
                    h -= 0.035f * Mathf.Sin(Mathf.PI * across) * Mathf.Sin(Mathf.PI * (ax - Half) / X);
                }
                return ax <= E ? h : h - Clear * (ax - E) / 0.25f;         // the outermost course drops a little past the eave line
            };
            var rows = new List<float>();
            System.Action<float, float, int> Rows = (from, to, n) =>
            { for (int k = rows.Count == 0 ? 0 : 1; k <= n; k++) rows.Add(Mathf.Lerp(from, to, k / (float)n)); };
            Rows(z0, zf, 2); Rows(zf, mid, 6); Rows(mid, zb, 6); Rows(zb, z1, 2);
            var cols = new List<float> { 0f, Half };           // downslope courses from the ridge out past the wall tops
            for (int k = 1; k <= 8; k++) cols.Add(Half + X * k / 8f);
            for (int k = 1; k <= 2; k++) cols.Add(E + 0.25f * k / 2f);
            // The depth scallops between 0.6 × 0.14 = 0.084 m and 0.14 m, repeating every 0.45 m
            // from z0.
            float Drop(float z) => Valance * (0.6f + 0.4f * Mathf.Abs(Mathf.Sin(Mathf.PI * (z - z0) / 0.45f)));   // the valance's depth along the eaves
            int ridgeRow = rows.Count - 1, rimCol = cols.Count - 1;
            foreach (float side in new[] { -1f, 1f })
            {
                var gt = new Vector3[ridgeRow + 1, rimCol + 1];
                var gu = new Vector2[ridgeRow + 1, rimCol + 1];
                for (int j = 0; j <= ridgeRow; j++)
                {
                    float z = rows[j];
                    float d = 0f;
                    Vector3 prev = Vector3.zero;
                    for (int k = 0; k <= rimCol; k++)
                    {
                        float ax = cols[k];
                        var p = new Vector3(side * ax, Rise(ax, z), z);
                        // Counts arc length across the slope, sag included, so the texture keeps
                        // its scale down the pitch.
                        if (k > 0) d += Vector3.Distance(p, prev);
                        prev = p;
                        gt[j, k] = p;
                        gu[j, k] = new Vector2(z / 1.5f, d / 1.5f);     // along the lay, one 1.5 m width each way
                    }
                }
                for (int j = 0; j < ridgeRow; j++)
                    for (int k = 0; k < rimCol; k++)
                        cv.Quad2(gt[j, k], gt[j + 1, k], gt[j + 1, k + 1], gt[j, k + 1],
                            gu[j, k], gu[j + 1, k], gu[j + 1, k + 1], gu[j, k + 1]);
                // The valance runs the whole eaves, end to end.
                for (int i = 0; i < 72; i++)
                {
                    float a0 = Mathf.Lerp(z0, z1, i / 72f), a1 = Mathf.Lerp(z0, z1, (i + 1) / 72f);
                    // Equals E + 0.25, the outermost course, so the valance hangs from the canvas
                    // rim at the height Rise gives there.
                    float ex = X + OverSide;
                    var pb0 = new Vector3(side * ex, Rise(ex, a0), a0);
                    var pb1 = new Vector3(side * ex, Rise(ex, a1), a1);
                    var pb2 = pb1 + Vector3.down * Drop(a1);
                    var pb3 = pb0 + Vector3.down * Drop(a0);
                    cv.Quad2(pb0, pb1, pb2, pb3,
                        new Vector2(a0 / 1.5f, 0f), new Vector2(a1 / 1.5f, 0f), new Vector2(a1 / 1.5f, Drop(a1) / 1.5f), new Vector2(a0 / 1.5f, Drop(a0) / 1.5f));
                }
            }
            // The third slot stays null until the shadow piece is built below.
            if (build) { _made = new[] { m.Mesh("vittles mill tent timber"), cv.Mesh("vittles mill tent canvas"), null }; _madeReach = reach; }
            Piece(t, "timber", _made[0], VittlesPlugin.MillMat("wood"));
            Piece(t, "canvas", _made[1], VittlesPlugin.TentCanvas());
            t.Find("canvas").GetComponent<MeshRenderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.Off;
            var cast = new Mb { off = !build };
            float ow = X + OverSide;
            foreach (float sg in new[] { -1f, 1f })
                cast.Beam(new Vector3(0f, A - 0.04f, (z0 + z1) / 2f),
                    new Vector3(sg * ow, Rise(ow, (z0 + z1) / 2f) - 0.04f, (z0 + z1) / 2f), z1 - z0, 0.04f, Vector3.up);
            if (build) _made[2] = cast.Mesh("vittles mill tent canvas shadow");
            Piece(t, "canvas shadow", _made[2], VittlesPlugin.TentCanvas());     // casts, never draws
            t.Find("canvas shadow").GetComponent<MeshRenderer>().shadowCastingMode =
                UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;

            // The rain stop: a trigger collider covering the tent's whole footprint, handed to the
            // falling-rain systems' trigger lists by KeepRainOut.
            var rs = new GameObject("rain stop").transform;
            rs.SetParent(t, false);
            // Centred at half its own height, so the box runs from the ground to 0.1 m above the
            // ridge. It is 0.1 m short of the eaves in width and length.
            rs.localPosition = new Vector3(0f, (Ridge + 0.1f) / 2f, (z0 + z1) / 2f);
            rs.gameObject.layer = 2;     // Ignore Raycast
            var rb = rs.gameObject.AddComponent<BoxCollider>();
            rb.isTrigger = true;
            rb.size = new Vector3(2f * ow - 0.1f, Ridge + 0.1f, z1 - z0 - 0.1f);

            // X is half the post spacing. At the smallest reach this reads 2.9 by 3.2 m.
            return "under its canvas tent (" + (2f * X).ToString("F1") + " by "
                + (zb - zf).ToString("F1") + " m between the posts, eaves at " + Eave.ToString("F1")
                + " m, the mill reaching " + reach.ToString("F2") + " m)";
        }

        private static void Piece(Transform parent, string name, Mesh m, Material mat)
        {
            GameObject o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.AddComponent<MeshFilter>().sharedMesh = m;
            o.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // Only the nearest mill writes its rain stop into the falling-rain systems' trigger lists;
        // every other mill stays out of them until it becomes the nearest one.
        private static Transform _owner;
        private static float _ownerDist = float.MaxValue, _nextGive;
        private static int _given;
        private static bool _saidFull;                      // one warning per session
        internal static void KeepRainOut(Transform mill, float dist)
        {
            try
            {
                // 0.5 m of hysteresis, so two mills at nearly the same distance don't keep handing over.
                if (_owner != null && _owner != mill && _ownerDist < dist + 0.5f
                    && _owner.gameObject.activeInHierarchy)
                    return;
                _owner = mill;
                _ownerDist = dist;
                Transform rs = mill.Find("tent/rain stop");
                BoxCollider coll = rs == null ? null : rs.GetComponent<BoxCollider>();
                if (coll == null) return;
                // The throttle is shared by all mills. Ownership and distance are updated on every
                // call, but the collider is written into the rain systems at most once per 2 s.
                if (Time.time < _nextGive) return;      // at most every 2 s
                _nextGive = Time.time + 2f;
                int fixedUp = 0;
                foreach (Rain r in UnityEngine.Object.FindObjectsOfType<Rain>())
                {
                    ParticleSystem[] ps = null;
                    // Reads a non-public field. If the read fails or the field is null, that Rain
                    // is skipped.
                    try { ps = Traverse.Create(r).Field("rains").GetValue<ParticleSystem[]>(); }
                    catch (Exception) { }
                    if (ps == null) continue;
                    foreach (ParticleSystem sys in ps)
                    {
                        if (sys == null) continue;
                        var tr = sys.trigger;
                        // Our collider already in the list, or a leftover tent stop, or else the first empty slot.
                        int ours = -1, blank = -1;
                        for (int c = 0; c < tr.maxColliderCount; c++)
                        {
                            Component s = tr.GetCollider(c);
                            if (s == coll) { ours = c; break; }
                            if (s != null && s.name == "rain stop"
                                && s.transform.parent != null && s.transform.parent.name == Name
                                && ours < 0) ours = c;      // a leftover tent stop - this slot is reused below
                            if (s == null && blank < 0) blank = c;
                        }
                        // A break only happens on an exact match. So reaching this line with a
                        // slot means a leftover stop of another mill, which is overwritten. Each
                        // rain system then holds at most one tent stop, and a hand-off between
                        // mills replaces it rather than filling the list.
                        if (ours >= 0 && tr.GetCollider(ours) == coll) continue;
                        int sl = ours >= 0 ? ours : blank;
                        if (sl < 0)
                        {
                            if (!_saidFull) { _saidFull = true;
                            VittlesPlugin.Log.LogWarning("Vittles: the rain '" + sys.name
                                + "' has no room in its trigger list - drops still fall under the mills' tents."); }
                            continue;
                        }
                        // The trigger actions apply to every collider in the list, so setting them
                        // here would change what an existing enabled trigger does to its other
                        // colliders.
                        if (tr.enabled && sl > 0 && tr.inside != ParticleSystemOverlapAction.Kill) continue;     // leave an enabled trigger that doesn't kill drops inside alone
                        tr.SetCollider(sl, coll);
                        tr.enabled = true;
                        tr.inside = ParticleSystemOverlapAction.Kill;
                        tr.outside = ParticleSystemOverlapAction.Ignore;
                        // Enter also kills, so a drop crossing into the box within one step dies
                        // as well.
                        tr.enter = ParticleSystemOverlapAction.Kill;
                        tr.exit = ParticleSystemOverlapAction.Ignore;
                        fixedUp++;
                    }
                }
                // Post-increment runs only when something was fixed, which allows six info lines
                // per session.
                if (fixedUp > 0 && _given++ < 6)
                    VittlesPlugin.Log.LogInfo("Vittles: the tent of the mill at " + (mill.parent != null ? mill.parent.name : "?") + " keeps the rain out (" + fixedUp + " falling-rain system(s)).");
            }
            catch (Exception e)
            {
                // This shares the flag with the full-list warning, so only one warning of either
                // kind appears per session.
                if (!_saidFull) { _saidFull = true;
                VittlesPlugin.Log.LogWarning("Vittles: the tent's rain stop - " + e.Message); }
            }
        }

        // A small mesh builder for the tent's pieces.
        private sealed class Mb
        {
            internal bool off;
            private readonly List<Vector3> v = new List<Vector3>(), n = new List<Vector3>();
            private readonly List<Vector2> uv = new List<Vector2>();
            private readonly List<int> t = new List<int>();

            private void Face(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 nrm,
                              Vector2 u0, Vector2 u1, Vector2 u2, Vector2 u3)
            {
                int i = v.Count;
                v.Add(p0); v.Add(p1); v.Add(p2); v.Add(p3);
                for (int k = 0; k < 4; k++) n.Add(nrm);
                uv.Add(u0); uv.Add(u1); uv.Add(u2); uv.Add(u3);
                // The winding follows how p0, p1, p2 turn about nrm, so callers may list corners
                // in either order.
                if (Vector3.Dot(Vector3.Cross(p1 - p0, p2 - p0), nrm) > 0)
                { t.Add(i); t.Add(i + 1); t.Add(i + 2); t.Add(i); t.Add(i + 2); t.Add(i + 3); }
                else { t.Add(i); t.Add(i + 2); t.Add(i + 1); t.Add(i); t.Add(i + 3); t.Add(i + 2); }
            }

            // A four-sided member from a to b - posts, plates, the ridge board and the rafters.
            internal void Beam(Vector3 a, Vector3 b, float wide, float deep, Vector3 up)
            {
                if (off) return;
                Vector3 axis = b - a;
                float len = axis.magnitude;
                if (len < 1e-4f) return;
                Vector3 f = axis / len, s = Vector3.Cross(up, f);
                // Falls back when the member runs parallel to up, where the cross product
                // vanishes.
                if (s.sqrMagnitude < 1e-4f) s = Vector3.Cross(Vector3.right, f);
                s.Normalize();
                Vector3 u = Vector3.Cross(f, s).normalized;
                Vector3 hs = s * (wide / 2f), hu = u * (deep / 2f);
                var e0 = new[] { a - hs - hu, a + hs - hu, a + hs + hu, a - hs + hu };
                var e1 = new[] { b - hs - hu, b + hs - hu, b + hs + hu, b - hs + hu };
                // U runs one unit per metre of length. Each side's V is offset 0.13, so the four
                // faces show different strips of grain.
                for (int i = 0; i < 4; i++)
                {
                    int j = (i + 1) % 4;
                    // Each face has its own four vertices and a single normal, so the edges stay
                    // hard.
                    Vector3 nrm = ((e0[i] + e0[j]) * .5f - a).normalized;
                    float v0 = i * 0.13f;
                    Face(e0[i], e0[j], e1[j], e1[i], nrm,
                        new Vector2(0, v0), new Vector2(0, v0 + 0.1f), new Vector2(len, v0 + 0.1f), new Vector2(len, v0));
                }
                Face(e0[0], e0[1], e0[2], e0[3], -f, Vector2.zero, new Vector2(.1f, 0), new Vector2(.1f, .1f), new Vector2(0, .1f));
                Face(e1[0], e1[1], e1[2], e1[3], f, Vector2.zero, new Vector2(.1f, 0), new Vector2(.1f, .1f), new Vector2(0, .1f));
            }

            // A two-sided quad, its front facing up (or outward where it stands near vertical).
            internal void Quad2(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
                                Vector2 u0, Vector2 u1, Vector2 u2, Vector2 u3)
            {
                if (off) return;
                Vector3 nrm = Vector3.Cross(p1 - p0, p3 - p0);
                if (nrm.sqrMagnitude < 1e-10f) nrm = Vector3.Cross(p2 - p0, p3 - p1);   // a degenerate edge - the diagonals save the quad
                nrm.Normalize();
                // Normals point up. On near-vertical quads such as the valance, they point away
                // from x = 0 on the side the quad stands.
                if (nrm.y < 0f || (Mathf.Abs(nrm.y) < 0.01f
                    && Vector3.Dot(nrm, new Vector3(p0.x, 0, 0)) < 0f))
                    nrm = -nrm;
                Face(p0, p1, p2, p3, nrm, u0, u1, u2, u3);
                // The back face gets its own vertices, which doubles the vertex count.
                Face(p0, p1, p2, p3, -nrm, u0, u1, u2, u3);     // and is lit from beneath as well as above
            }

            internal Mesh Mesh(string name)
            {
                var m = new Mesh { name = name };
                // Above this count the 16-bit index limit of 65535 is near, so 32-bit indices are
                // used.
                if (v.Count > 65000) m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                m.SetVertices(v); m.SetNormals(n); m.SetUVs(0, uv); m.SetTriangles(t, 0);
                m.RecalculateBounds(); return m;
            }
        }
    }
}
