using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    /// <summary>What the pile looks like now, built from the prefabs of what's in it.</summary>
    internal static class Heap
    {
        /// <summary>
        /// How one kind is drawn. When own is 0, a piece is sized off the heap's size times scale,
        /// and spread is the share of the radius the pieces scatter over.
        /// </summary>
        internal class Look
        {
            public Mesh mesh;                  // the model drawn
            public float size;                 // its longest side, in mesh units
            public float own;                  // drawn at its own size times this (0: at the heap's size)
            public float thick;                // its thinnest side, in mesh units
            public float rawFlat;              // raw, it's squashed to this much of its height
            public Mesh[] meshes;              // pieces to pick from, one per piece drawn
            public bool fresh;                 // its food doesn't show as raw
            public Material[] mats = new Material[4];   // raw, cooked, burnt, spoiled
            public float scale = 1f;
            public float spread = 1f;
            public int every = 1;              // draw one in this many
            public float prefabScale = 1f;     // the prefab's own scale
            public int thin = 1;               // the axis its own thickness runs along
        }

        /// <summary>
        /// Room kept between a piece and the vessel's wall and rim, in the pile's local units.
        /// </summary>
        private const float CurveGap = 0.003f;
        /// <summary>
        /// Tried in turn: where the piece lies, halfway to the middle, then at the middle.
        /// </summary>
        private static readonly float[] CurvePull = new float[] { 1f, 0.5f, 0f };
        private static readonly Dictionary<int, Look> _looks = new Dictionary<int, Look>();
        private static readonly FieldInfo FCooked = AccessTools.Field(typeof(CookableFood), "cookedMaterial");
        private static readonly FieldInfo FBurnt = AccessTools.Field(typeof(CookableFood), "burntMaterial");
        private static readonly FieldInfo FSpoiled = AccessTools.Field(typeof(CookableFood), "spoiledMaterial");

        private static Mesh[] _dates;
        private static bool _datesTried;
        // Every piece of a single date, read once from the embedded file,
        // so a date in a pan, a pot or a bowl reads as the date.
        internal static Mesh[] DateMeshes()
        {
            // Read only once; a failed read stays null and is never tried again.
            if (_datesTried) return _dates;
            _datesTried = true;
            try
            {
                var meshes = new List<Mesh>();
                List<Vector3> pv = null, pn = null;
                List<Vector2> pu = null; List<int> pt = null;
                // Closes the piece being read; before the first "d" there is none, so nothing is
                // added.
                Action flush = () =>
                {
                    if (pv == null || pv.Count == 0) return;
                    var m = new Mesh { name = "Vittles single date " + meshes.Count };
                    m.SetVertices(pv); m.SetNormals(pn); m.SetUVs(0, pu); m.SetTriangles(pt, 0);
                    m.RecalculateBounds();
                    meshes.Add(m);
                };
                var inv = System.Globalization.CultureInfo.InvariantCulture;
                using (var stream = typeof(Heap).Assembly.GetManifestResourceStream("Vittles.dates_single.txt"))
                using (var reader = new System.IO.StreamReader(stream))
                {
                    string row;
                    while ((row = reader.ReadLine()) != null)
                    {
                        if (row.Length == 0) continue;
                        var f = row.Split(' ');
                        // "d" starts a piece, "v" gives position, normal and uv, and "t" gives
                        // three vertex indices within that piece.
                        if (f[0] == "d") { flush(); pv = new List<Vector3>(); pn = new List<Vector3>(); pu = new List<Vector2>(); pt = new List<int>(); }
                        else if (f[0] == "v") { pv.Add(new Vector3(float.Parse(f[1], inv), float.Parse(f[2], inv), float.Parse(f[3], inv))); pn.Add(new Vector3(float.Parse(f[4], inv), float.Parse(f[5], inv), float.Parse(f[6], inv))); pu.Add(new Vector2(float.Parse(f[7], inv), float.Parse(f[8], inv))); }
                        else if (f[0] == "t") { pt.Add(int.Parse(f[1], inv)); pt.Add(int.Parse(f[2], inv)); pt.Add(int.Parse(f[3], inv)); }
                    }
                }
                // The last piece has no "d" after it to close it.
                flush();
                // Null rather than empty, so callers fall back to the game's model.
                _dates = meshes.Count > 0 ? meshes.ToArray() : null;
                VittlesPlugin.Log.LogInfo("Vittles: " + meshes.Count + " single dates read (cut from the game's own date) - dates in a pan, pot or bowl show as these.");
            }
            catch (Exception ex)
            {
                VittlesPlugin.Log.LogWarning("Vittles: the single dates could not be read - dates show as the game's own model. " + ex.Message);
                _dates = null;
            }
            return _dates;
        }

        internal static Look Get(int prefab)
        {
            // A prefab's model, its size and its four materials - read once per prefab,
            // off its own CookableFood.
            if (_looks.TryGetValue(prefab, out var look)) return look;
            look = null;
            try
            {
                // The key's range picks the farm, own-kind or directory table; directory index 0
                // and any index out of range give no template.
                var template = Slices.IsFarm(prefab)
                    ? SailwindProvisions.Provisions.FoodTemplate(prefab - Slices.FarmKey)
                    : Slices.IsV(prefab) ? VFoods.Template(prefab - Slices.VKey)
                    : PrefabsDirectory.instance != null && prefab > 0 && prefab < PrefabsDirectory.instance.directory.Length
                        ? PrefabsDirectory.instance.directory[prefab] : null;
                var mf = template != null ? template.GetComponent<MeshFilter>() : null;
                // Scrambled egg has a model and materials of its own.
                if (prefab == Slices.VKey + VFoods.Egg && VFoods.ScrambledMesh != null)
                {
                    var sm = VFoods.ScrambledMats();
                    // every = 2 draws half the pieces.
                    look = new Look { mesh = VFoods.ScrambledMesh, size = 0.032f, scale = 2.6f, spread = 0.5f, every = 2 };
                    look.rawFlat = 0.38f;
                    look.mats[0] = sm[0]; look.mats[1] = sm[1]; look.mats[2] = sm[2]; look.mats[3] = sm[3];
                    _looks[prefab] = look;
                    return look;
                }
                var mr = template != null ? template.GetComponent<MeshRenderer>() : null;
                if (mf != null && mf.sharedMesh != null && mr != null)
                {
                    look = new Look { mesh = mf.sharedMesh };
                    var fp = template.GetComponent<ShipItemFood>();
                    look.fresh = fp != null && !fp.ShowRaw();
                    var b = mf.sharedMesh.bounds.size;
                    // At least 0.005, so sizing by width / size never divides by zero.
                    look.size = Mathf.Max(0.005f, Mathf.Max(b.x, Mathf.Max(b.y, b.z)));
                    var cook = template.GetComponent<CookableFood>();
                    var raw = mr.sharedMaterial;
                    var cooked = cook != null ? FCooked.GetValue(cook) as Material : null;
                    var burnt = cook != null ? FBurnt.GetValue(cook) as Material : null;
                    var spoiled = cook != null ? FSpoiled.GetValue(cook) as Material : null;
                    look.mats[0] = raw;
                    // Missing materials fall back: cooked to raw, burnt to cooked, spoiled to raw.
                    look.mats[1] = cooked ?? raw;
                    look.mats[2] = burnt ?? look.mats[1];
                    look.mats[3] = spoiled ?? raw;
                    // This kind shows its cooked material even when raw, and is sized off the
                    // heap.
                    if (prefab == Slices.VKey + VFoods.RiceSmall) { look.scale = 0.55f; look.spread = 0.9f; look.mats[0] = look.mats[1]; }
                    else
                    {
                        // A slice goes in at its own size - but one larger than 6.5 cm across goes in
                        // as bits half of it across, at its own thickness.
                        look.prefabScale = Mathf.Max(0.01f, Mathf.Abs(template.transform.localScale.x));
                        // The smallest side of the bounds; ties go to x, then y.
                        look.thin = b.x <= b.y && b.x <= b.z ? 0 : b.y <= b.z ? 1 : 2;
                        look.thick = Mathf.Max(0.001f, b[look.thin]);
                        float own = look.size * look.prefabScale;
                        // Example: a slice 8 cm across at prefab scale 1 is over 6.5 cm, so own is
                        // 0.5 and it is drawn 4 cm across, while its thin axis keeps full scale.
                        bool bits = own > 0.065f;
                        look.own = bits ? 0.5f : 1f;
                        // One piece in three is drawn.
                        look.every = 3;
                        look.spread = 0.85f;
                        // Dates go in as the single pieces read from the embedded file.
                        string nm = template.name ?? "";
                        // Only directory prefabs are matched by name, so farm and own kinds never
                        // become dates.
                        var pieces = !Slices.IsFarm(prefab) && !Slices.IsV(prefab)
                            && (nm.EndsWith(" date") || nm.EndsWith(" dates")) ? DateMeshes() : null;
                        if (pieces != null)
                        {
                            Vector3 box = Vector3.zero;
                            // The box takes each axis's largest size over all the pieces.
                            foreach (var p in pieces) box = Vector3.Max(box, p.bounds.size);
                            look.meshes = pieces; look.mesh = pieces[0];
                            look.size = Mathf.Max(box.x, Mathf.Max(box.y, box.z));
                            look.thin = box.x <= box.y && box.x <= box.z ? 0 : box.y <= box.z ? 1 : 2;
                            look.thick = box[look.thin];
                            look.own = 1f; look.every = 2;
                            own = look.size * look.prefabScale;
                            bits = false;
                            VittlesPlugin.Log.LogInfo("Vittles (stir-fry look): '" + template.name + "' goes in as single dates off the stick (" + pieces.Length + " shapes), up to " + (own * 100f).ToString("F1") + " cm across, " + (look.thick * look.prefabScale * 100f).ToString("F1") + " cm thick.");
                        }
                        else
                            VittlesPlugin.Log.LogInfo("Vittles (stir-fry look): '" + template.name + "' a slice " + (own * 100f).ToString("F1") + " cm across, " + (look.thick * look.prefabScale * 100f).ToString("F1") + " cm thick - " + (bits ? "goes in as bits half of it across, its own thickness" : "goes in whole") + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                VittlesPlugin.Log.LogWarning("Vittles: the look of slice " + prefab + " - " + ex.Message);
                look = null;
            }
            // The null is cached too, so a prefab with no model isn't read again on each build.
            _looks[prefab] = look;  // also when there's nothing to show
            return look;
        }

        /// <summary>
        /// Idempotent: rebuilds the pile from scratch beneath root, `count` pieces scattered over
        /// the vessel's floor and heaped up to `height`, each kept inside the vessel's curve.
        /// </summary>
        // With a rim above the floor, each piece is seated onto the measured curve and never stands
        // past `rimY`; a piece that can't be seated is dropped.
        internal static void Build(Transform root, int[] kinds, int count, int look, float radius, float height, float floorY, Func<float, float> innerR, float size, int seed, float rimY = 0f, bool heated = true,
            Component vessel = null, float energy = 0f)
        {
            // Destroy takes effect at the end of the frame, so the old children still count until
            // then.
            for (int i = root.childCount - 1; i >= 0; i--) UnityEngine.Object.Destroy(root.GetChild(i).gameObject);

            if (count <= 0) return;
            var sources = new List<Look>();
            Look cabbage = null;
            bool anyCabbage = false;
            var present = 0;
            if (kinds != null) foreach (var prefab in kinds)
            {
                // Empty slots are 0 and don't count towards present.
                if (prefab <= 0) continue;
                present++;
                var kind = Get(prefab);
                // Cabbage's look stays in sources so it keeps its turn in the round, but it is
                // skipped when placing.
                if (Ribbons.IsCabbage(prefab)) { anyCabbage = true; cabbage = kind; }
                if (kind != null) sources.Add(kind);
            }
            // Nothing known in it: the nominal look, unless it's cabbage, whose ribbons are built at the end.
            if (sources.Count == 0 && !anyCabbage)
            {
                // With no slices known, Fallback gives 0 and Get(0) gives null, so nothing is
                // drawn.
                var fallback = Get(Slices.Fallback());
                if (fallback != null) sources.Add(fallback);
            }
            if (sources.Count == 0 && !anyCabbage) return;

            // A fixed seed gives the same layout on every rebuild.
            var rng = new System.Random(seed);
            look = Mathf.Clamp(look, 0, 3);   // raw, cooked, burnt, spoiled
            // Own-size pieces are divided by the root's world scale, so they keep their real size
            // however the vessel is scaled.
            float factor = Mathf.Max(0.0001f, Mathf.Abs(root.lossyScale.x));
            for (int i = 0; i < count && sources.Count > 0; i++)
            {
                // Kinds take turns, and i / sources.Count is the round.
                var src = sources[i % sources.Count];
                // Cooked but not heated, a fresh food still shows raw.
                int shade = look == 1 && !heated && src.fresh ? 0 : look;
                // The square root spreads pieces evenly over the disc's area instead of bunching
                // them at the middle.
                float dist = radius * src.spread * Mathf.Sqrt((float)rng.NextDouble());
                float angle = (float)(rng.NextDouble() * Math.PI * 2d);
                float rel = radius > 0f ? dist / radius : 0f;
                float width = src.own > 0f ? src.size * src.prefabScale * src.own / factor : size * src.scale;
                // taller in the middle, lower towards the walls
                float rise = height * Mathf.Pow(Mathf.Max(0f, 1f - rel * rel), 0.7f);
                bool flat = shade == 0 && src.rawFlat > 0f;
                float half = src.own > 0f ? src.thick * src.prefabScale / factor * 0.5f : width * (flat ? 0.1f : 0.28f);
                // The 0.55 power leans towards the top of the rise; raw flat pieces rise only a
                // quarter as high.
                float y = floorY + half + rise * (flat ? 0.25f : 1f) * Mathf.Pow((float)rng.NextDouble(), 0.55f);
                // Pulled in so its width stays inside the wall at its height; a negative reach
                // puts it at the middle.
                float reach = innerR(y) - width * 0.6f;
                if (dist > reach) dist = Mathf.Max(0f, reach);
                // Every random draw above is made before any skip, so a drawn piece's place
                // doesn't depend on which others are skipped. With every 3, a kind is drawn in
                // rounds 0, 3, 6.
                if (src.every > 1 && i / sources.Count % src.every != 0) continue;
                // Cabbage is drawn as ribbons below.
                if (src == cabbage) continue;

                var piece = new GameObject("piece");
                piece.layer = root.gameObject.layer;
                piece.transform.SetParent(root, false);
                piece.transform.localPosition = new Vector3(dist * Mathf.Cos(angle), y, dist * Mathf.Sin(angle));
                // Tilt is up to ±10° for own-size and flat pieces, and ±40° for the rest.
                float tilt = src.own > 0f | flat ? 10f : 40f;
                // a slice at its own size lies on its thin side
                Quaternion lay = src.own > 0f ? src.thin == 0 ? Quaternion.Euler(0f, 0f, 90f) : src.thin == 2 ? Quaternion.Euler(90f, 0f, 0f) : Quaternion.identity : Quaternion.identity;
                piece.transform.localRotation = Quaternion.Euler((float)rng.NextDouble() * tilt * 2f - tilt, (float)rng.NextDouble() * 360f, (float)rng.NextDouble() * tilt * 2f - tilt) * lay;
                if (src.own > 0f)
                {
                    float unit = src.prefabScale / factor;
                    var scale = new Vector3(unit * src.own, unit * src.own, unit * src.own);
                    // The thin axis keeps the full unit, so bits keep their own thickness.
                    scale[src.thin] = unit;
                    piece.transform.localScale = scale;
                }
                else
                {
                    // Its longest side comes out at width.
                    piece.transform.localScale = Vector3.one * (width / src.size);
                    if (flat)
                    {
                        var squashed = piece.transform.localScale;
                        squashed.y *= src.rawFlat;
                        squashed.x *= 1.25f;
                        squashed.z *= 1.25f;
                        piece.transform.localScale = squashed;
                    }
                }
                var mesh = src.meshes != null && src.meshes.Length != 0 ? src.meshes[rng.Next(src.meshes.Length)] : src.mesh;
                // Seated only when the rim stands above the floor; a piece that fits nowhere is
                // destroyed.
                if (rimY > floorY && mesh != null && !SeatToCurve(piece.transform, mesh.bounds, floorY, floorY + height, rimY, innerR))
                    UnityEngine.Object.Destroy(piece);
                else
                {
                    piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                    // A missing material shows as raw.
                    piece.AddComponent<MeshRenderer>().sharedMaterial = src.mats[shade] ?? src.mats[0];
                }
            }

            // Cabbage is drawn as ribbons, as many as its share of the vessel's energy calls for.
            if (anyCabbage)
            {
                try
                {
                    float share = Ribbons.CabbageShare(vessel);
                    // With no share known, cabbage gets an even share of the kinds present.
                    if (share <= 0f) share = 1f / Mathf.Max(1, present);
                    // Without energy, count * 1.1 stands in.
                    float amount = (energy > 0f ? energy : count * 1.1f) * share;
                    // A radius of 0.058 gives 0.5, clamped to 0.55; 0.116 and wider gives 1.
                    float fit = Mathf.Clamp(radius / 0.116f, 0.55f, 1f);
                    int shade = look == 1 && !heated ? 0 : look;
                    bool cooked = shade >= 1;
                    // amount 5 at fit 1 gives 21; the cap is 56 at fit 1, and max(24, 31) = 31 at
                    // fit 0.55.
                    int ribbons = Mathf.Clamp(Mathf.RoundToInt(amount * 4.2f * fit), 3, Mathf.Max(24, Mathf.RoundToInt(56f * fit)));
                    // Never below the heap's height until cooked ribbons drop to 0.6 of it; amount
                    // 16 at fit 1 gives 0.065.
                    float tall = Mathf.Max(height, (0.02f + 0.045f * Mathf.Sqrt(Mathf.Clamp01(amount / 16f))) * fit) * (cooked ? 0.6f : 1f);
                    // The ribbons get a seed of their own, still fixed by the heap's.
                    Ribbons.AddTo(root, Ribbons.Heap(ribbons, shade, radius * 0.92f, tall, floorY, innerR, fit, seed * 7 + 13, rimY), shade);
                }
                catch (Exception ex)
                {
                    VittlesPlugin.Log.LogWarning("Vittles: the cabbage ribbons - " + ex.Message);
                }
            }
        }

        // A piece seated onto the measured curve: pulled in towards the middle as far as it must,
        // set as low as it still fits between the floor and the rim, and shrunk a little at a time
        // when it fits nowhere. False when even the smallest doesn't fit.
        private static bool SeatToCurve(Transform t, Bounds bounds, float floorY, float heapTop, float rimY, Func<float, float> innerR)
        {
            Vector3 pos = t.localPosition;
            Vector3 scale = t.localScale;
            Vector3 ext = bounds.extents;
            Quaternion rot = t.localRotation;
            float dist = new Vector2(pos.x, pos.z).magnitude;
            // A piece at the very middle has no direction, so every pull puts it there.
            Vector2 dir = dist > 1e-05f ? new Vector2(pos.x, pos.z) / dist : Vector2.zero;
            var corners = new Vector3[8];
            float shrink = 1f;
            // Each try is 12% smaller, so the sixteenth is about 0.15 of full size.
            for (int tries = 0; tries < 16; tries++, shrink *= 0.88f)
            {
                float low = float.MaxValue;
                float high = float.MinValue;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = bounds.center + new Vector3((c & 1) == 0 ? -ext.x : ext.x, (c & 2) == 0 ? -ext.y : ext.y, (c & 4) == 0 ? -ext.z : ext.z);
                    // Corners relative to the piece's position, at this try's scale and the
                    // piece's rotation.
                    corners[c] = rot * Vector3.Scale(scale * shrink, corner);
                    low = Mathf.Min(low, corners[c].y);
                    high = Mathf.Max(high, corners[c].y);
                }
                // top is the highest position that keeps the top corner CurveGap under the rim.
                float top = rimY - CurveGap - high;
                // the last try may stand anywhere under the rim
                if (tries < 15) top = Mathf.Min(top, Mathf.Max(heapTop, pos.y + low) + 0.01f - low);
                // bottom puts the lowest corner on the floor.
                float bottom = floorY - low;
                // There is no room between floor and top at this size.
                if (bottom > top) continue;
                foreach (float pull in CurvePull)
                {
                    float x = dir.x * dist * pull;
                    float z = dir.y * dist * pull;
                    // A pull that doesn't fit even at top is passed over.
                    if (!InsideCurve(corners, x, top, z, floorY, innerR)) continue;
                    float y = bottom;
                    if (!InsideCurve(corners, x, y, z, floorY, innerR))
                    {
                        // Halves the gap between a failing bottom and a fitting top 14 times,
                        // ending at the lowest height found to fit.
                        float lo = bottom;
                        float hi = top;
                        for (int step = 0; step < 14; step++)
                        {
                            float mid = (lo + hi) * 0.5f;
                            if (InsideCurve(corners, x, mid, z, floorY, innerR)) hi = mid;
                            else lo = mid;
                        }
                        y = hi;
                    }
                    // Never lower than where it was placed, and never above top.
                    t.localPosition = new Vector3(x, Mathf.Min(Mathf.Max(pos.y, y), top), z);
                    // Written only on success; on failure the transform is left as it was.
                    t.localScale = scale * shrink;
                    return true;
                }
            }
            return false;
        }

        // Every corner above the floor and within the curve's radius at its own height.
        private static bool InsideCurve(Vector3[] corners, float x, float y, float z, float floorY, Func<float, float> innerR)
        {
            for (int i = 0; i < corners.Length; i++)
            {
                float cy = y + corners[i].y;
                // A hair below the floor is let through.
                if (cy < floorY - 1e-05f) return false;
                float cx = x + corners[i].x;
                float cz = z + corners[i].z;
                // There is no room at that height when r is zero or less.
                float r = innerR(cy) - CurveGap;
                if (r <= 0f || cx * cx + cz * cz > r * r) return false;
            }
            return true;
        }
    }
}
