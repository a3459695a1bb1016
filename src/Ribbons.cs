using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vittles
{
    // Shredded cabbage, drawn as ribbons instead of little triangular wedges. Each ribbon is a long
    // flat strip curled along its length, with a slow twist, built as two faces so it shows from
    // both sides. The heap is many of those, scattered over the floor of the tin, lifted towards
    // the middle and kept inside the wall and below the rim.
    //
    // One mesh for the lot, painted per look:
    //
    //     raw       pale, watery
    //     cooked    the dead gold of cabbage that has been stewed
    //     burnt     soot dark
    //     rotten    drab and slimy
    //     brined    pale yellow and wet
    internal static class Ribbons
    {
        /// <summary>
        /// Indexed by look, 0 to 4. Paint clamps the look first, so the index never leaves the
        /// array.
        /// </summary>
        private static readonly Material[] _mats = new Material[5];

        /// <summary>
        /// Seg is the number of segments per ribbon. That gives 6 cross-sections and 12 points, and
        /// 24 vertices and 20 triangles once Emit adds the back face.
        /// </summary>
        internal const int Raw = 0, Cooked = 1, BurntLook = 2, RottenLook = 3, Brined = 4, Seg = 5;

        // How far towards the middle each placement attempt is pulled.
        private static readonly float[] Pulls = [1f, 0.6f, 0.25f, 0f];

        // The cabbage item.
        internal static bool IsCabbage(int key)
        {
            return key == 1000004;
        }

        // How much of a jar's food is cabbage, read off the mix vessel behind it by the same
        // labels the rest of the jar reads.
        internal static float CabbageShare(Component vessel)
        {
            if (vessel == null)
            {
                return 0f;
            }

            float s = 0f;
            // Any exception while reading the shares gives 0, not a partial sum. Several "cabbage"
            // entries add together.
            try
            {
                foreach (KeyValuePair<string, float> kv in MindVittles.SharesOf(vessel))
                {
                    if (kv.Key == "cabbage")
                    {
                        s += kv.Value;
                    }
                }
            }
            catch (Exception)
            {
                return 0f;
            }

            return s;
        }

        // One material per look, made once; the brine is the glossiest, burnt the dullest.
        internal static Material Paint(int look)
        {
            // Out-of-range looks clamp, so -1 draws raw and 9 draws brined.
            look = Mathf.Clamp(look, Raw, Brined);
            if (_mats[look] != null)
            {
                return _mats[look];
            }

            float gloss = look == Brined ? 0.5f : (look == RottenLook ? 0.16f : (look == BurntLook ? 0.1f : (look == Cooked ? 0.42f : 0.3f)));
            _mats[look] = Pies.FoodPaint("cabbage ribbons " + look, Tex(look), Color.white, gloss);
            return _mats[look];
        }

        // A narrow mottled strip with vein shading along it and darker edges across it.
        private static Texture2D Tex(int look)
        {
            Color dark, light;
            switch (look)
            {
                case Cooked:
                    dark = new Color(0.68f, 0.52f, 0.22f);
                    light = new Color(0.79f, 0.82f, 0.57f);
                    break;
                case BurntLook:
                    dark = new Color(0.14f, 0.11f, 0.08f);
                    light = new Color(0.34f, 0.27f, 0.17f);
                    break;
                case RottenLook:
                    dark = new Color(0.4f, 0.41f, 0.25f);
                    light = new Color(0.57f, 0.55f, 0.39f);
                    break;
                case Brined:
                    dark = new Color(0.8f, 0.79f, 0.52f);
                    light = new Color(0.93f, 0.91f, 0.74f);
                    break;
                default:
                    dark = new Color(0.62f, 0.74f, 0.44f);
                    light = new Color(0.93f, 0.94f, 0.85f);
                    break;
            }

            // Seeded by look, so each look gets the same texture every time.
            System.Random rnd = new System.Random(4130 + look);

            // Veins run along the leaf, so the noise varies smoothly down the strip.
            const int w = 64, h = 8;
            // Nine knots with the last equal to the first, so the noise at u = w meets u = 0 and
            // the repeating U wrap shows no seam.
            float[] down = new float[9];
            for (int i = 0; i < 8; i++) down[i] = (float)rnd.NextDouble();
            down[8] = down[0];

            Color32[] px = new Color32[w * h];
            for (int u = 0; u < w; u++)
            {
                float t = u / (float)w * 8f;
                // t stays below 7.875, so a is at most 7 and a + 1 at most 8. The Min guards that
                // index.
                int a = Mathf.Min(7, (int)t);
                float fa = t - a;
                // Smoothstep between knots: fa 0.25 becomes 0.156, and 0.5 stays 0.5.
                fa = fa * fa * (3f - 2f * fa);
                float vein = Mathf.Lerp(down[a], down[a + 1], fa);
                for (int v = 0; v < h; v++)
                {
                    // Darker towards both edges of the strip.
                    float across = Mathf.Abs((v + 0.5f) / h - 0.5f) * 2f;
                    float c = Mathf.Clamp01(Mathf.Pow(across, 1.5f) * (0.45f + 0.55f * vein) + 0.15f * vein);
                    Color col = Color.Lerp(light, dark, c);
                    if ((u % 11) == 3)
                    {
                        col *= 0.95f;
                    }
                    px[v * w + u] = col;
                }
            }

            Texture2D tex = new Texture2D(w, h, TextureFormat.RGB24, true) { name = "vittles cabbage ribbon " + look };
            tex.SetPixels32(px);
            // U repeats because Emit starts each ribbon at a random u0 and runs it 0.6 further,
            // past 1. V spans exactly 0 to 1 across the width.
            tex.wrapModeU = TextureWrapMode.Repeat;
            tex.wrapModeV = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.Apply(true, false);
            return tex;
        }

        // One ribbon: seg+1 cross-sections along its length, each a pair of points across the
        // width, with the whole thing curled, twisted and waved. Placed so its middle is at the
        // origin.
        internal static Vector3[] Shape(System.Random rnd, float scale, bool limp, int seg = Seg)
        {
            // Every draw below comes from rnd in a fixed order, so reordering them changes every
            // heap built from the same seed.
            Func<float> u = () => (float)rnd.NextDouble();
            Vector3[] p = new Vector3[2 * (seg + 1)];

            // At scale 1 a ribbon is 0.09 to 0.16 long and 0.009 to 0.015 wide.
            float L = scale * (0.09f + 0.07f * u());   // length
            float W = scale * (0.009f + 0.006f * u());  // width
            float curl = limp ? 1.2f + 1.8f * u() : 2f + 2.6f * u();
            float bend = limp ? 0.65f + 0.35f * u() : 0.2f + 0.7f * u();
            float spin = (u() - 0.5f) * 1.8f;
            float wave = (limp ? 0.15f : 0.9f) * W * (u() * 2f - 0.6f);
            float lilt = (limp ? 0.12f : 0.3f) * W;
            float ph = u() * 6.283f;

            // The centreline is a circular arc of radius ampL through angle curl, so its
            // horizontal length is L. For example, L 0.12 with curl 3 gives radius 0.04.
            float ampL = L / curl;
            Vector3 cen = Vector3.zero;

            for (int i = 0; i <= seg; i++)
            {
                float t = i / (float)seg;       // 0..1 along the leaf
                // a runs from -curl/2 to curl/2, so the curl is symmetric about the middle of the
                // ribbon.
                float a = curl * (t - 0.5f);
                Vector3 c = new Vector3(
                    ampL * Mathf.Sin(a),
                    wave * t + lilt * Mathf.Sin(t * 6.283f + ph),
                    ampL * (1f - Mathf.Cos(a)));

                // The centreline runs along (cos a, 0, sin a), and this vector is the horizontal
                // one square to it. So bend 0 stands the width upright and bend 1 lays it flat;
                // the limp looks, at 0.65 to 1, lie flatter.
                Vector3 tangent = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
                // spin adds a twist of up to 0.9 radians each way, from -spin/2 at one end to
                // spin/2 at the other.
                float beta = bend * 1.5708f + spin * (t - 0.5f);
                Vector3 dir = Vector3.up * Mathf.Cos(beta) + tangent * Mathf.Sin(beta);
                // Crisp ribbons swell in the middle: 0.85 of the width at the ends, 1.15 at the
                // centre.
                Vector3 half = dir * (W * 0.5f * (limp ? 1f : 0.85f + 0.3f * Mathf.Sin(t * 3.1416f)));

                p[2 * i] = c + half;
                p[2 * i + 1] = c - half;
                cen += c;
            }

            // Centring on the mean centreline point lets Heap rotate the ribbon about its middle.
            cen /= seg + 1;
            for (int i = 0; i < p.Length; i++)
            {
                p[i] -= cen;
            }
            return p;
        }

        // Appends one ribbon to the three lists as a front face and a back face. The back face
        // has its own copy of the vertices and is wound the other way, so the strip shows from
        // both sides with the same texture coordinates.
        internal static void Emit(List<Vector3> v, List<Vector2> uv, List<int> tri, Vector3[] p, float u0)
        {
            // seg comes from the array length, so Shape's output at any segment count works. p
            // needs at least 4 points.
            int seg = p.Length / 2 - 1;
            int start = v.Count;
            int hs = 2 * (seg + 1);
            // Worked: u0 0.7 runs U from 0.7 to 1.3, which relies on the texture's repeat.
            float ustep = 0.6f / seg;

            // The back face gets its own vertices so RecalculateNormals gives each side its own
            // normal. Shared vertices would average the opposite normals towards zero.
            for (int face = 0; face < 2; face++)
            {
                for (int i = 0; i <= seg; i++)
                {
                    v.Add(p[2 * i]);
                    uv.Add(new Vector2(u0 + i * ustep, 1f));
                    v.Add(p[2 * i + 1]);
                    uv.Add(new Vector2(u0 + i * ustep, 0f));
                }
            }
            for (int i = 0; i < seg; i++)
            {
                int a = start + 2 * i;      // front, one edge
                int b = a + 1;              // front, other edge
                int c = a + 2;
                int d = a + 3;
                tri.Add(a); tri.Add(c); tri.Add(b);
                tri.Add(b); tri.Add(c); tri.Add(d);

                a += hs; b += hs; c += hs; d += hs; // back, wound the other way
                tri.Add(a); tri.Add(b); tri.Add(c);
                tri.Add(b); tri.Add(d); tri.Add(c);
            }
        }

        // The heap. Each ribbon gets a random tilt (smaller for the limp looks), a random spot
        // spread evenly over the floor, and a height that rises towards the middle by the mound.
        // A spot that would leave the ribbon through the floor, the wall or the rim is retried
        // pulled closer to the middle and at a smaller scale; a ribbon that never fits is dropped.
        internal static Mesh Heap(int count, int look, float radius, float mound, float floorY, Func<float, float> innerR, float scale, int seed, float rimY)
        {
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> tris = new List<int>();
            System.Random rnd = new System.Random(seed);

            // Cooked, burnt and rotten ribbons are limp; raw and brined stay crisp.
            bool limp = look == Cooked || look == BurntLook || look == RottenLook;
            // One buffer reused for every ribbon, sized for Seg, which matches Shape's default
            // segment count.
            Vector3[] q = new Vector3[2 * (Seg + 1)];

            for (int n = 0; n < count; n++)
            {
                Vector3[] p = Shape(rnd, scale, limp);
                // Tilt in degrees: up to 14 each way for limp ribbons, 38 for crisp.
                float range = limp ? 14f : 38f;
                Quaternion spin = Quaternion.Euler((float)(rnd.NextDouble() * 2 - 1) * range, (float)rnd.NextDouble() * 360f,
                    (float)(rnd.NextDouble() * 2 - 1) * range);

                // The lowest rotated point, so the ribbon can be set with that point on the floor.
                float low = float.MaxValue;
                for (int i = 0; i < p.Length; i++)
                {
                    q[i] = spin * p[i];
                    low = Mathf.Min(low, q[i].y);
                }

                // Resting on the floor, raised by a random share of the mound at this distance
                // from the middle.
                float rr = radius * Mathf.Sqrt((float)rnd.NextDouble());
                float a = (float)(rnd.NextDouble() * Math.PI * 2.0);
                // Guards the divide for a zero radius.
                float t = radius > 0f ? rr / radius : 0f;
                // Worked: t 0 gives the whole mound, t 0.5 about 0.82 of it, t 1 none.
                float lift = mound * Mathf.Pow(Mathf.Max(0f, 1f - t * t), 0.7f);   // less, out near the wall
                // 1mm clearance above the floor. The power of 0.55 pushes lifts towards the top of
                // the range, so a draw of 0.25 gives 0.47.
                float centre = floorY - low + 0.001f + lift * Mathf.Pow((float)rnd.NextDouble(), 0.55f);
                // All random draws for a ribbon happen before the placement tries, which draw
                // none. A ribbon that fails therefore does not shift the ones after it.
                float u0 = (float)rnd.NextDouble();

                Vector2 radial = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                bool placed = false;
                // Scales 1, 0.8 and 0.64, each with the four pulls, so at most 12 tries.
                for (float s = 1f; s > 0.5f && !placed; s *= 0.8f)
                {
                    foreach (float pull in Pulls)
                    {
                        Vector3 at = new Vector3(radial.x * rr * pull, centre, radial.y * rr * pull);
                        if (!Inside(q, at, s, floorY, innerR, rimY))
                        {
                            continue;
                        }
                        // q is rewritten only on success; failed tries leave it as the rotated
                        // shape.
                        for (int i = 0; i < q.Length; i++)
                        {
                            q[i] = at + q[i] * s;
                        }
                        placed = true;
                        break;
                    }
                }
                if (!placed)
                {
                    continue;
                }

                Emit(verts, uvs, tris, q, u0);
            }

            if (verts.Count == 0)
            {
                return null;
            }

            Mesh m = new Mesh { name = "Vittles cabbage ribbons" };
            // The default 16-bit index format holds 65535 vertices, which is 2730 ribbons at 24
            // each, so count must stay below that.
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.SetTriangles(tris, 0);
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }

        // Every point on the ribbon must be above the floor, below the rim (when there is one)
        // and inside the tin's inner radius at its own height, with a small margin off the wall.
        private static bool Inside(Vector3[] q, Vector3 at, float s, float floorY, Func<float, float> innerR, float rimY)
        {
            // 4mm margin off the wall.
            const float r = 0.004f;
            for (int i = 0; i < q.Length; i++)
            {
                Vector3 x = at + q[i] * s;
                // 0.1mm of slack below the floor.
                if (x.y < floorY - 1e-4f)
                {
                    return false;
                }
                // A rimY at or below the floor means there is no rim limit.
                if (rimY > floorY && x.y > rimY - 0.003f)
                {
                    return false;
                }
                float rr = innerR(x.y) - r;
                // The negated test also rejects NaN from innerR.
                if (!(rr > 0f) || x.x * x.x + x.z * x.z > rr * rr)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool _told;

        // One mesh under the tin: a child with the ribbon paint that owns its mesh.
        internal static void AddTo(Transform root, Mesh m, int look)
        {
            if (root == null || m == null)
            {
                return;
            }

            // Logged once per run, for the first heap only.
            if (!_told)
            {
                _told = true;
                // Each ribbon is 24 vertices: 4 × 6.
                VittlesPlugin.Log.LogInfo("Vittles (stir-fry look): cabbage goes in as ribbons, not wedge bits - "
                    + (m.vertexCount / 4 / (Seg + 1)) + " ribbons, " + (m.GetIndexCount(0) / 3) + " triangles in the first heap.");
            }

            // Same layer as the tin, so the same cameras and culling apply.
            GameObject go = new GameObject("cabbage") { layer = root.gameObject.layer };
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterial = Paint(look);
            go.AddComponent<OwnedMesh>().mesh = m;
        }
    }
}
