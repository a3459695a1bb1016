/*
 * Builds one mesh that shows the food inside a tin, with a material for each piece of it. Foods
 * reads the mix's ingredient shares, keeps at most six and rescales them to sum to one. Sig turns
 * those shares and the tin's state into a string that callers can compare. Build places chunk
 * centres in rings against the wall and in a layer under the surface, draws an ingredient for each
 * centre by weighted random choice, and appends that ingredient's shape to its own Part. A filler
 * cylinder and an optional liquid surface are also added, then every non-empty part is merged as
 * one submesh. All layout randomness comes from one seeded System.Random drawn in a fixed order,
 * so equal inputs give an equal picture.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Vittles
{
    // What is in the tin, as the food itself: peas as peas, grains as crumbs, cabbage as
    // ribbons, anything else as rough lumps, with filler around them and a liquid surface for
    // soup or brine.
    internal static class JarBits
    {
        /// <summary>
        /// Geometry gathered for one material; indices in t are local to v and are shifted when
        /// Build merges the parts.
        /// </summary>
        private class Part
        {
            public Material mat;
            public readonly List<Vector3> v = [];
            public readonly List<Vector2> uv = [];
            public readonly List<int> t = [];
        }

        private enum Kind { Lump, Pea, Crumb, Ribbon }

        /// <summary>
        /// Base chunk size; ring and band spacing, grid step and every shape size in Build are
        /// scaled from it.
        /// </summary>
        private const float Chunk = 0.024f;
        private static readonly Color Rotten = new Color(0.45f, 0.43f, 0.3f);
        private static Texture2D _mottle;
        private static Material _brine;

        /// <summary>
        /// Exact label match only; any label not listed here, including the "food" placeholder,
        /// becomes a lump.
        /// </summary>
        private static Kind KindOf(string n)
        {
            if (n == "peas")
            {
                return Kind.Pea;
            }
            if (n == "cabbage")
            {
                return Kind.Ribbon;
            }
            if (n == "rice" || n == "cooked rice" || n == "oatmeal" || n == "flour" || n == "rice dough")
            {
                return Kind.Crumb;
            }
            return Kind.Lump;
        }

        // The ingredients of the mix behind a tin, in the order they are read and capped, read
        // off the mix vessel by the same labels Mind Vittles uses, with lime, spices and tiny
        // shares left out because they are not what the recipe is made of.
        internal static List<KeyValuePair<string, float>> Foods(Component jar)
        {
            // The cap is checked after the filter, so skipped entries never use up one of the six
            // places.
            const int cap = 6;
            List<KeyValuePair<string, float>> pairs = [];
            float total = 0f;
            foreach (KeyValuePair<string, float> kv in MindVittles.SharesOf(jar))
            {
                // Shares below 0.03 are dropped, along with lime and anything whose label contains
                // "spice".
                if (kv.Key == "lime" || kv.Key.Contains("spice") || kv.Value < 0.03f)
                {
                    continue;
                }
                if (pairs.Count >= cap)
                {
                    break;
                }
                pairs.Add(kv);
                total += kv.Value;
            }
            // If nothing survives, a single placeholder at full share means Build always has an
            // ingredient to draw; Build gives "food" a fixed brown.
            if (pairs.Count == 0)
            {
                pairs.Add(new KeyValuePair<string, float>("food", 1f));
                total = 1f;
            }
            // Renormalised to what was kept.
            for (int i = 0; i < pairs.Count; i++)
            {
                // For example, kept shares 0.5 and 0.3 give a total of 0.8, which become 0.625 and
                // 0.375; every kept share is at least 0.03, so total is never zero here.
                pairs[i] = new KeyValuePair<string, float>(pairs[i].Key, pairs[i].Value / total);
            }
            return pairs;
        }

        // What this tin's picture is made of, so it is only rebuilt when this changes.
        internal static string Sig(List<KeyValuePair<string, float>> foods, int units, bool soup, bool brine, bool rotten, int ribbonLook)
        {
            StringBuilder b = new StringBuilder();
            // For example, units 3, soup only, look 1 and peas at 0.6 give "3|100|1|peas:12";
            // shares are rounded to twentieths, so small drifts in a share leave the signature
            // unchanged.
            b.Append(units).Append('|').Append(soup ? 1 : 0).Append(brine ? 1 : 0).Append(rotten ? 1 : 0).Append('|').Append(ribbonLook);
            foreach (KeyValuePair<string, float> p in foods)
            {
                b.Append('|').Append(p.Key).Append(':').Append(Mathf.RoundToInt(p.Value * 20f));
            }
            return b.ToString();
        }

        // Near-white on everything, so the paint colours ride at full strength.
        internal static Texture2D Mottle()
        {
            if (_mottle != null)
            {
                return _mottle;
            }
            // A fixed seed gives the same texture on every run; it is built once and kept in
            // _mottle.
            System.Random rnd = new System.Random(912);
            Color32[] px = new Color32[32 * 32];
            for (int i = 0; i < px.Length; i++)
            {
                // Next(56) returns 0 to 55, so each grey is between 200 and 255.
                byte g = (byte)(200 + rnd.Next(56));
                px[i] = new Color32(g, g, g, 255);
            }
            _mottle = new Texture2D(32, 32, TextureFormat.RGB24, true) { name = "vittles jar bits mottle" };
            _mottle.SetPixels32(px);
            _mottle.wrapMode = TextureWrapMode.Repeat;
            _mottle.filterMode = FilterMode.Bilinear;
            _mottle.Apply(true, false);
            return _mottle;
        }

        private static Material BitPaint(Color c, float gloss)
        {
            // Colour channels are rounded to fiftieths and gloss to tenths, so colours that round
            // alike produce the same key.
            string key = "jar bits " + Mathf.RoundToInt(c.r * 50) + "," + Mathf.RoundToInt(c.g * 50) + "," + Mathf.RoundToInt(c.b * 50)
                + "," + Mathf.RoundToInt(gloss * 10);
            return Pies.FoodPaint(key, Mottle(), c, gloss);
        }

        // Brine: a glossy, pale yellow liquid surface.
        private static Material BrinePaint()
        {
            // Built on first call and kept in _brine.
            return _brine ?? (_brine = Pies.FoodPaint("jar brine", null, new Color(0.8f, 0.77f, 0.52f), 0.78f));
        }

        // The picture, or null if there is nothing to draw it against. mats: one per submesh, in
        // the order they are to be assigned.
        internal static Mesh Build(List<KeyValuePair<string, float>> foods, float radius, float floorY, float levelY,
            bool soup, bool brine, bool rotten, int ribbonLook, bool baked, int seed, out Material[] mats)
        {
            mats = null;
            // Written as !(a > b) so that NaN inputs are rejected too; the contents must be more
            // than 4mm deep.
            if (!(radius > 0.01f) || !(levelY > floorY + 0.004f) || foods == null || foods.Count == 0)
            {
                return null;
            }

            System.Random rnd = new System.Random(seed);
            bool liquid = soup || brine;
            float top = liquid ? levelY - 0.002f : levelY;   // 2mm off so the surface never z-fights

            List<Part> parts = [];
            List<Kind> kind = [];
            List<float> cum = [];
            Color mean = Color.clear;
            float acc = 0f;
            foreach (KeyValuePair<string, float> kv in foods)
            {
                Kind k = KindOf(kv.Key);
                string n = kv.Key;
                // The placeholder gets a fixed brown, baked dough a golden crust colour, and
                // everything else its colour from Pies.FoodColour.
                Color c = n == "food" ? new Color(0.5f, 0.38f, 0.27f) : (baked && n == "dough" ? new Color(0.76f, 0.6f, 0.38f) : Pies.FoodColour(n));
                if (k == Kind.Crumb)
                {
                    c = Color.Lerp(c, Color.white, 0.15f);
                }
                if (k == Kind.Ribbon)
                {
                    c = ribbonLook == Ribbons.Brined ? new Color(0.88f, 0.86f, 0.68f)
                        : (ribbonLook == Ribbons.Raw ? new Color(0.84f, 0.88f, 0.7f) : new Color(0.78f, 0.76f, 0.52f));
                }
                if (rotten)
                {
                    c = Color.Lerp(c, Rotten, 0.6f);
                }

                // Ribbons take the Ribbons look material, and rotten overrides the look; the other
                // kinds get mottled paint, with peas glossier than the rest.
                Part part = new Part { mat = k == Kind.Ribbon ? Ribbons.Paint(rotten ? Ribbons.RottenLook : ribbonLook) : BitPaint(c, k == Kind.Pea ? 0.42f : 0.3f) };
                parts.Add(part);
                kind.Add(k);
                // cum holds running totals for pick, and mean is the share-weighted colour used
                // for the filler.
                acc += kv.Value;
                cum.Add(acc);
                mean += c * kv.Value;
            }
            // The weighted sum starts from Color.clear, so its alpha is not reliably 1 and is set
            // explicitly.
            mean.a = 1f;

            // Weighted draw: x is uniform in [0, acc) and the first running total at or above it
            // wins. For example, with cum [0.625, 1.0], x = 0.7 gives index 1. The last line
            // covers float rounding.
            System.Func<int> pick = () =>
            {
                float x = (float)rnd.NextDouble() * acc;
                for (int i = 0; i < cum.Count; i++)
                {
                    if (x <= cum[i])
                    {
                        return i;
                    }
                }
                return cum.Count - 1;
            };

            // The solid part: rings of chunks against the wall, band by band from the floor up
            // to the surface, then a layer spread over the whole disc just under the surface.
            float rMax = radius - 0.012f;
            List<Vector3> centres = [];

            int band = 0;
            // For example, with floorY 0 and top 0.1, bands sit at about 0.011, 0.030, 0.050,
            // 0.070 and 0.090; the next, 0.109, passes top − 0.3 Chunk (0.093), so there are five
            // bands.
            for (float y = floorY + Chunk * 0.45f; y <= top - Chunk * 0.3f; y += Chunk * 0.82f)
            {
                // Chunks are spaced 0.92 Chunk around the circle, with at least six; for rMax
                // 0.038, 0.239 / 0.0221 ≈ 10.8 rounds to 11.
                int n = Mathf.Max(6, Mathf.RoundToInt(2 * Mathf.PI * rMax / (Chunk * 0.92f)));
                // Odd bands shift by half a step so that chunks stagger between rows.
                float off = (band % 2) * 0.5f;
                for (int i = 0; i < n; i++)
                {
                    float a = (i + off + ((float)rnd.NextDouble() - 0.5f) * 0.3f) * 2 * Mathf.PI / n;
                    float rr = rMax - (float)rnd.NextDouble() * 0.002f;   // against the wall
                    centres.Add(new Vector3(Mathf.Cos(a) * rr, y + ((float)rnd.NextDouble() - 0.5f) * Chunk * 0.2f, Mathf.Sin(a) * rr));
                }
                band++;
            }

            const float half = Chunk / 2f;
            // The top layer sits 0.42 Chunk under the surface, but never lower than 0.4 Chunk
            // above the floor in a shallow tin.
            float floorBand = Mathf.Max(floorY + Chunk * 0.4f, top - Chunk * 0.42f);
            for (float x = -rMax; x <= rMax; x += Chunk * 0.9f)
            {
                for (float z = -rMax; z <= rMax; z += Chunk * 0.9f)
                {
                    float jx = x + ((float)rnd.NextDouble() - 0.5f) * Chunk * 0.3f;
                    float jz = z + ((float)rnd.NextDouble() - 0.5f) * Chunk * 0.3f;
                    // Jittered grid points too close to the wall are dropped, so this layer stays
                    // inside the ring of wall chunks.
                    if (jx * jx + jz * jz > (rMax - half * 0.4f) * (rMax - half * 0.4f))
                    {
                        continue;
                    }
                    // The offset runs from −0.105 to +0.245 Chunk, so the top layer leans upward
                    // toward the surface.
                    centres.Add(new Vector3(jx, floorBand + ((float)rnd.NextDouble() - 0.3f) * Chunk * 0.35f, jz));
                }
            }

            foreach (Vector3 c in centres)
            {
                // Each centre is drawn independently, so the mix of chunks matches the shares only
                // on average.
                int pi = pick();
                Part part = parts[pi];
                Quaternion q = Quaternion.Euler((float)rnd.NextDouble() * 360f, (float)rnd.NextDouble() * 360f, (float)rnd.NextDouble() * 360f);
                switch (kind[pi])
                {
                    case Kind.Pea:
                        // A pea centre holds three small octahedra scattered within about 0.275
                        // Chunk of it.
                        for (int i = 0; i < 3; i++)
                        {
                            Vector3 o = new Vector3((float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f) * Chunk * 0.55f;
                            Octa(part, Fit(c + o, radius, floorY, top, Chunk * 0.25f), Chunk * 0.25f, q, rnd);
                        }
                        break;
                    case Kind.Crumb:
                        Octa(part, Fit(c, radius, floorY, top, Chunk * 0.25f), Chunk * 0.32f, q, rnd);
                        break;
                    case Kind.Ribbon:
                        // A ribbon centre holds two short, limp, half-scale ribbons; the first
                        // uses the centre's rotation and the second gets its own.
                        for (int k = 0; k < 2; k++)
                        {
                            Vector3[] pts = Ribbons.Shape(rnd, 0.5f, true, 3);
                            Quaternion q2 = k == 0 ? q : Quaternion.Euler((float)rnd.NextDouble() * 360f, (float)rnd.NextDouble() * 360f, (float)rnd.NextDouble() * 360f);
                            Vector3 at = Fit(c + new Vector3((float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f) * Chunk * 0.5f,
                                radius, floorY, top, 0.012f);
                            for (int i = 0; i < pts.Length; i++)
                            {
                                // Fit moves only the anchor, so each ribbon point is also clamped;
                                // a point past the wall, floor or surface is flattened against it.
                                pts[i] = Clamp(at + q2 * pts[i], radius - 0.002f, floorY, top + 0.002f);
                            }
                            Ribbons.Emit(part.v, part.uv, part.t, pts, (float)rnd.NextDouble());
                        }
                        break;
                    default:
                        // The lump is fitted with a 0.9 half margin and built at size half.
                        Lump(part, Fit(c, radius, floorY, top, half * 0.9f), half, q, rnd);
                        break;
                }
            }

            // The filler inside the rings: a capped cylinder at the mean colour, which reads as
            // "the rest of the tin's contents" rather than empty space.
            Part filler = new Part { mat = BitPaint(mean * 0.85f, 0.2f) };
            // The filler sits inside the wall ring, and its top is held at least 2mm above the
            // floor so that Cylinder's height check passes.
            Cylinder(filler, radius - 0.0204f, floorY, Mathf.Max(floorY + 0.002f, top - half), 12, true);
            parts.Add(filler);

            if (liquid)
            {
                // The soup material can be null, in which case the surface is built but never
                // added.
                Part surface = new Part { mat = soup ? VittlesPlugin.SoupSurface : BrinePaint() };
                Cylinder(surface, radius - 0.0006f, levelY - 0.007f, levelY, 20, true);
                if (surface.mat != null)
                {
                    parts.Add(surface);
                }
            }

            // One mesh, one submesh per part that has anything in it.
            List<Vector3> verts = [];
            List<Vector2> uvs = [];
            List<List<int>> subs = [];
            List<Material> mset = [];
            foreach (Part p in parts)
            {
                // A part is merged only if it has triangles and a material, which keeps submeshes
                // and the returned materials index for index.
                if (p.t.Count == 0 || p.mat == null)
                {
                    continue;
                }
                // Each part's local indices are shifted by the number of vertices already merged.
                int off = verts.Count;
                verts.AddRange(p.v);
                uvs.AddRange(p.uv);
                List<int> t = new List<int>(p.t.Count);
                foreach (int i in p.t)
                {
                    t.Add(i + off);
                }
                subs.Add(t);
                mset.Add(p.mat);
            }
            // A Mesh uses 16-bit indices unless told otherwise, so a larger picture is refused;
            // mats stays null on every failure.
            if (verts.Count == 0 || verts.Count > 65000)
            {
                return null;
            }

            Mesh m = new Mesh { name = "Vittles jar bits" };
            m.SetVertices(verts);
            m.SetUVs(0, uvs);
            m.subMeshCount = subs.Count;
            for (int i = 0; i < subs.Count; i++)
            {
                m.SetTriangles(subs[i], i);
            }
            // Lumps and octahedra share corner vertices between faces, so they come out
            // smooth-shaded.
            m.RecalculateNormals();
            m.RecalculateBounds();
            mats = mset.ToArray();
            return m;
        }

        // Inside the tin, with the bit itself kept whole rather than nudged off-shape.
        private static Vector3 Fit(Vector3 p, float radius, float floorY, float top, float half)
        {
            // The point is pulled in along its radius until a bit of half-size half fits with 1mm
            // to spare. For example, with radius 0.05 and half 0.0108, lim is 0.0382, so a point
            // 0.04 out is scaled by about 0.955.
            float h = new Vector2(p.x, p.z).magnitude;
            float lim = radius - half - 0.001f;
            // The second test avoids dividing by a near-zero distance on the axis.
            if (h > lim && h > 1e-5f)
            {
                p.x *= lim / h;
                p.z *= lim / h;
            }
            // Max keeps the range valid when top is too close to the floor for the bit, which
            // leaves it resting at floorY + half.
            p.y = Mathf.Clamp(p.y, floorY + half, Mathf.Max(floorY + half, top - half * 0.6f));
            return p;
        }

        /// <summary>
        /// Like Fit but with no size margin; it is applied to individual ribbon points.
        /// </summary>
        private static Vector3 Clamp(Vector3 p, float lim, float floorY, float top)
        {
            float h = new Vector2(p.x, p.z).magnitude;
            if (h > lim && h > 1e-5f)
            {
                p.x *= lim / h;
                p.z *= lim / h;
            }
            p.y = Mathf.Clamp(p.y, floorY, top);
            return p;
        }

        // A rough, lopsided box: the default shape for a lump of food.
        private static void Lump(Part p, Vector3 at, float half, Quaternion q, System.Random rnd)
        {
            int start = p.v.Count;
            // Random half-extents per axis: 0.75 to 1.15 of half across and 0.7 to 1.05
            // vertically.
            Vector3 half3 = new Vector3(0.75f + 0.4f * (float)rnd.NextDouble(), 0.7f + 0.35f * (float)rnd.NextDouble(), 0.75f + 0.4f * (float)rnd.NextDouble()) * half;
            float uu = (float)rnd.NextDouble(), vv = (float)rnd.NextDouble();
            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the x, y and z sign of each box corner, and each
                // corner is then jittered by up to ±0.175.
                Vector3 s = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                s += new Vector3((float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f, (float)rnd.NextDouble() - 0.5f) * 0.35f;
                p.v.Add(at + q * Vector3.Scale(s, half3));
                // A random UV origin per lump makes each one sample a different patch of the
                // mottle.
                p.uv.Add(new Vector2(uu + s.x * 0.25f + s.y * 0.1f, vv + s.z * 0.25f - s.y * 0.1f));
            }
            // Twelve triangles, two for each box face, over the eight corners.
            int[] tri = [0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5];
            foreach (int i in tri)
            {
                p.t.Add(start + i);
            }
        }

        // A pea, give or take: an octahedron of about radius `r', each point jittered a little.
        private static void Octa(Part p, Vector3 at, float r, Quaternion q, System.Random rnd)
        {
            int start = p.v.Count;
            Vector3[] dirs = [Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back];
            float uu = (float)rnd.NextDouble();
            foreach (Vector3 d in dirs)
            {
                // Each of the six tips lies between 0.85 and 1.15 of r from the centre.
                p.v.Add(at + q * (d * r * (0.85f + 0.3f * (float)rnd.NextDouble())));
                p.uv.Add(new Vector2(uu + d.x * 0.1f, d.z * 0.1f + d.y * 0.05f));
            }
            // Eight triangles, one for each octant between three neighbouring tips.
            int[] tri = [0, 2, 4, 1, 4, 2, 0, 4, 3, 0, 5, 2, 1, 3, 4, 1, 2, 5, 0, 3, 5, 1, 5, 3];
            foreach (int i in tri)
            {
                p.t.Add(start + i);
            }
        }

        // An open cylinder of radius r between two heights, with the top capped if asked.
        private static void Cylinder(Part p, float r, float y0, float y1, int n, bool cap)
        {
            // Degenerate sizes add nothing, so a part can end up empty and be skipped at merge.
            if (!(r > 0.002f) || !(y1 > y0))
            {
                return;
            }

            int start = p.v.Count;
            // Vertices alternate bottom and top: 2i is the bottom and 2i + 1 is the top at angle
            // i.
            for (int i = 0; i < n; i++)
            {
                float a = 2 * Mathf.PI * i / n;
                float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
                p.v.Add(new Vector3(cx * r, y0, cz * r));
                // The texture wraps three times around, and v grows twenty units per unit of
                // height.
                p.uv.Add(new Vector2(i / (float)n * 3f, 0f));
                p.v.Add(new Vector3(cx * r, y1, cz * r));
                p.uv.Add(new Vector2(i / (float)n * 3f, (y1 - y0) * 20f));
            }

            for (int i = 0; i < n; i++)
            {
                int a = start + 2 * i;
                // The modulo joins the last side back to the first vertex pair.
                int b = start + 2 * ((i + 1) % n);
                // wound so the outside is the side that faces outward
                p.t.Add(a); p.t.Add(a + 1); p.t.Add(b);
                p.t.Add(b); p.t.Add(a + 1); p.t.Add(b + 1);
            }

            if (!cap)
            {
                return;
            }

            // The cap has its own rim vertices rather than reusing the side tops, so side and cap
            // get separate normals and a crisp edge.
            int c = p.v.Count;
            p.v.Add(new Vector3(0f, y1, 0f));
            p.uv.Add(new Vector2(0.5f, 0.5f));
            int rim = p.v.Count;
            for (int i = 0; i < n; i++)
            {
                float a = 2 * Mathf.PI * i / n;
                p.v.Add(new Vector3(Mathf.Cos(a) * r, y1, Mathf.Sin(a) * r));
                p.uv.Add(new Vector2(0.5f + Mathf.Cos(a) * 0.5f, 0.5f + Mathf.Sin(a) * 0.5f));
            }
            for (int i = 0; i < n; i++)
            {
                // A fan from the centre vertex to each pair of neighbouring rim vertices.
                p.t.Add(c); p.t.Add(rim + (i + 1) % n); p.t.Add(rim + i);
            }
        }
    }
}
