using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vittles
{
    // Oven dishes drawn as what they are: a pie or a pudding baked to the shape of its pan, and a
    // slice of it in a bowl. The style number says which (0 none): a pastry pie (dough in it), a
    // potato-topped pie (potato and no dough) or a pudding (anything else, and the named puddings).
    // The body is one solid of revolution that follows the vessel's inner wall from its floor up,
    // domed on top; its crust is one paint and its cut faces another, the filling's.
    //
    // Also the food paints the other pictures share: one material per key, and the colour of a
    // food by its name.
    internal static class Pies
    {
        internal const int None = 0, Pie = 1, PotatoPie = 2, Pudding = 3;

        /// <summary>
        /// Kept off the vessel's wall, so the crust never shows through it.
        /// </summary>
        private const float Gap = 0.003f;
        // Rings up the wall, and rings in across the dome.
        private const int Levels = 6, DomeRings = 3;

        private static readonly Color Rotten = new Color(0.45f, 0.43f, 0.3f);
        private static readonly Color Char = new Color(0.2f, 0.14f, 0.09f);
        private static readonly Dictionary<string, Material> _paints = new Dictionary<string, Material>();

        // What a food looks like in a dish, by the names the mix records. Anything else is
        // matched by kind in FoodColour.
        private static readonly Dictionary<string, Color> Colours = new Dictionary<string, Color>
        {
            { "cabbage", new Color(0.78f, 0.86f, 0.62f) }, { "peas", new Color(0.45f, 0.66f, 0.28f) },
            { "lime", new Color(0.55f, 0.74f, 0.3f) }, { "cucumber", new Color(0.6f, 0.75f, 0.45f) },
            { "carrot", new Color(0.93f, 0.5f, 0.16f) }, { "potato", new Color(0.9f, 0.82f, 0.58f) },
            { "sweet potato", new Color(0.9f, 0.56f, 0.26f) }, { "sea biscuit", new Color(0.82f, 0.7f, 0.5f) },
            { "dough", new Color(0.93f, 0.87f, 0.72f) }, { "rice dough", new Color(0.95f, 0.93f, 0.86f) },
            { "flour", new Color(0.95f, 0.93f, 0.88f) }, { "oatmeal", new Color(0.85f, 0.76f, 0.58f) },
            { "rice", new Color(0.96f, 0.95f, 0.9f) }, { "cooked rice", new Color(0.95f, 0.94f, 0.88f) },
            { "rice cake", new Color(0.92f, 0.88f, 0.78f) }, { "bread", new Color(0.8f, 0.6f, 0.35f) },
            { "baguette", new Color(0.8f, 0.6f, 0.35f) }, { "bun", new Color(0.82f, 0.62f, 0.38f) },
            { "egg", new Color(0.97f, 0.85f, 0.35f) }, { "eggs", new Color(0.97f, 0.85f, 0.35f) },
            { "cheese", new Color(0.96f, 0.84f, 0.45f) }, { "goat cheese", new Color(0.95f, 0.93f, 0.85f) },
            { "apple", new Color(0.92f, 0.85f, 0.6f) }, { "banana", new Color(0.96f, 0.9f, 0.6f) },
            { "orange", new Color(0.95f, 0.6f, 0.15f) }, { "mango", new Color(0.98f, 0.7f, 0.2f) },
            { "date", new Color(0.45f, 0.26f, 0.14f) }, { "dates", new Color(0.45f, 0.26f, 0.14f) },
            { "figs", new Color(0.5f, 0.3f, 0.3f) }, { "coconut", new Color(0.96f, 0.95f, 0.92f) },
            { "coconut flesh", new Color(0.96f, 0.95f, 0.92f) }, { "spices", new Color(0.6f, 0.35f, 0.18f) },
            { "pork", new Color(0.88f, 0.62f, 0.56f) }, { "lamb", new Color(0.7f, 0.36f, 0.32f) },
            { "beef", new Color(0.62f, 0.22f, 0.2f) }, { "chicken", new Color(0.92f, 0.8f, 0.68f) },
            { "sausage", new Color(0.66f, 0.38f, 0.3f) }, { "salmon", new Color(0.96f, 0.58f, 0.42f) }
        };

        // Lets go of a mesh made here: Unity keeps a mesh made at run time until it is destroyed.
        internal static void Free(ref Mesh mesh)
        {
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            mesh = null;
        }

        // The word for an oven dish that has no name of its own, as the guide gives it: with
        // dough a pie, with potato and no dough a potato-topped pie, else a pudding.
        internal static string OwnWord(Component vessel)
        {
            bool dough = false, potato = false;
            try
            {
                foreach (KeyValuePair<string, float> kv in MindVittles.SharesOf(vessel))
                {
                    if (kv.Value <= 0f) continue;
                    if (kv.Key == "dough") dough = true;
                    else if (kv.Key == "potato") potato = true;
                }
            }
            catch (Exception) { }
            return dough ? "pie" : potato ? "potato-topped pie" : "pudding";
        }

        // The style a vessel's bake is drawn in. A named pudding keeps a pudding's look even
        // with dough in it (plum duff, figgy dowdy); the named pies go by their crust.
        private static int StyleOf(Component vessel)
        {
            Dishes.Dish dish = Dishes.Recognise(vessel, Dishes.Method.Oven);
            if (dish != null && !dish.name.EndsWith("pie")) return Pudding;
            string word = OwnWord(vessel);
            return word == "pie" ? Pie : word == "potato-topped pie" ? PotatoPie : Pudding;
        }

        // The pie a pan's contents make, 0 when they are no pie. A baked mix is one; so is a mix
        // sitting on an oven seat that bakes it, not yet baked (fromSeat: drawn unbaked). Never
        // throws, since it runs in the pan's look refresh.
        internal static int ForPanSafe(SkilletItem pan, out bool fromSeat)
        {
            fromSeat = false;
            try
            {
                ShipItemSoup s = pan != null ? pan.Soup : null;
                if (s == null || pan.Energy <= 0.01f || pan.Grilling != null) return None;
                if (MindVittles.Baked(s)) return StyleOf(s);
                CookableFoodSoup cook = pan.Cooker;
                if (cook == null || cook.GetCurrentCookTrigger() == null || !Bake.BakesMix(pan, Bake.PlaceKind(cook))) return None;
                fromSeat = true;
                return StyleOf(s);
            }
            catch (Exception)
            {
                fromSeat = false;
                return None;
            }
        }

        // The style a portion served from the pan carries into the bowl: only a baked mix is a
        // pie there; an unbaked one is served as the stir-fry or cold mix it is.
        internal static int ForServing(SkilletItem pan)
        {
            try
            {
                ShipItemSoup s = pan != null ? pan.Soup : null;
                return s != null && MindVittles.Baked(s) ? StyleOf(s) : None;
            }
            catch (Exception) { return None; }
        }

        // The whole pie in the pan, as deep as the pan is full; nothing when pie is 0.
        internal static void ShowInPan(SkilletItem pan, int pie, bool fromSeat, ref Transform pieObject, ref Mesh pieMesh, ref string pieSig)
        {
            if (pan == null || pie <= None)
            {
                Hide(ref pieObject, ref pieMesh, ref pieSig);
                return;
            }
            int look = pan.LookState();
            // Not baked yet: the crust is still dough, unless it has already burnt or gone off.
            if (fromSeat && look < 2) look = 0;
            // The depth grows as the heap's does: energy 50 of a pan holding 50 gives 0.036.
            float f = Mathf.Sqrt(Mathf.Clamp01(pan.Energy / Mathf.Max(1f, VittlesPlugin.Holds.Value)));
            float floor = pan.wok ? SkilletItem.WokFloorY : pan.sheet ? -0.07f : SkilletItem.FloorY;
            float top = floor + (pan.wok ? 0.014f : 0.01f) + 0.026f * f;
            Show(pan.transform, pan.Soup, pie, look, floor, top, pan.InnerR, 360f, ref pieObject, ref pieMesh, ref pieSig);
        }

        // A bowl takes a slice: as wide as the bowl is full, a whole round when it is full, at a
        // pie's depth off the bowl's floor.
        internal static void ShowInBowl(BowlItem bowl, int pie, int look, float fill, float floor, float rim, Func<float, float> innerR,
            ref Transform pieObject, ref Mesh pieMesh, ref string pieSig)
        {
            if (bowl == null || pie <= None || innerR == null)
            {
                Hide(ref pieObject, ref pieMesh, ref pieSig);
                return;
            }
            // For example, one serving in a bowl of three is a slice of 120 degrees.
            float angle = Mathf.Clamp(360f * fill, 45f, 360f);
            Show(bowl.transform, bowl, pie, look, floor, floor + (rim - floor) * 0.38f, innerR, angle, ref pieObject, ref pieMesh, ref pieSig);
        }

        private static void Hide(ref Transform pieObject, ref Mesh pieMesh, ref string pieSig)
        {
            if (pieObject != null) UnityEngine.Object.Destroy(pieObject.gameObject);
            pieObject = null;
            Free(ref pieMesh);
            pieSig = "";
        }

        // Builds the body under parent, or keeps it when nothing it draws has changed.
        private static void Show(Transform parent, Component vessel, int style, int look, float floorY, float topY, Func<float, float> innerR,
            float angle, ref Transform pieObject, ref Mesh pieMesh, ref string pieSig)
        {
            look = Mathf.Clamp(look, 0, 3);   // raw, cooked, burnt, rotten
            Color fill = FillingColour(vessel, style);
            // Depths are in 2 mm steps and the filling to the paint's own steps, so small
            // changes don't rebuild.
            string sig = style + "|" + look + "|" + Mathf.RoundToInt(floorY * 500f) + "," + Mathf.RoundToInt(topY * 500f) + "|"
                + Mathf.RoundToInt(angle) + "|" + Steps(fill);
            if (sig == pieSig && pieObject != null) return;
            Free(ref pieMesh);
            float dome = (topY - floorY) * (style == Pudding ? 0.5f : style == PotatoPie ? 0.3f : 0.2f);
            pieMesh = Body(floorY, topY, innerR, dome, angle);
            if (pieMesh == null)
            {
                Hide(ref pieObject, ref pieMesh, ref pieSig);
                return;
            }
            pieSig = sig;
            if (pieObject == null)
            {
                GameObject go = new GameObject("pie");
                go.layer = parent.gameObject.layer;   // on the vessel's own layer
                go.transform.SetParent(parent, false);
                go.AddComponent<MeshFilter>();
                go.AddComponent<MeshRenderer>();
                pieObject = go.transform;
            }
            pieObject.GetComponent<MeshFilter>().sharedMesh = pieMesh;
            pieObject.GetComponent<MeshRenderer>().sharedMaterials = new Material[] { CrustPaint(style, look, fill), FillingPaint(look, fill) };
        }

        // The filling's colour: the mix's foods by share, less what makes the crust (the dough of
        // a pie, the potato of a potato top). A pudding is all of a piece.
        private static Color FillingColour(Component vessel, int style)
        {
            string crust = style == Pie ? "dough" : style == PotatoPie ? "potato" : null;
            Color sum = Color.clear;
            float total = 0f;
            try
            {
                foreach (KeyValuePair<string, float> kv in JarBits.Foods(vessel))
                {
                    if (kv.Key == crust) continue;
                    sum += FoodColour(kv.Key) * kv.Value;
                    total += kv.Value;
                }
            }
            catch (Exception) { total = 0f; }
            // Nothing but the crust: the filling is the crust's own food.
            Color c = total > 0f ? sum / total : FoodColour(crust ?? "food");
            c.a = 1f;
            return c;
        }

        private static Color CrustPaintColour(int style, int look, Color fill)
        {
            Color raw = style == Pie ? new Color(0.93f, 0.87f, 0.72f) : style == PotatoPie ? new Color(0.93f, 0.89f, 0.76f) : fill;
            Color cooked = style == Pie ? new Color(0.85f, 0.63f, 0.34f) : style == PotatoPie ? new Color(0.9f, 0.74f, 0.45f)
                : Color.Lerp(fill, new Color(0.55f, 0.36f, 0.2f), 0.4f);
            return look == 0 ? raw : look == 1 ? cooked : look == 2 ? Color.Lerp(cooked, Char, 0.75f) : Color.Lerp(cooked, Rotten, 0.6f);
        }

        private static Material CrustPaint(int style, int look, Color fill)
        {
            return Paint("pie crust", CrustPaintColour(style, look, fill), look == 2 ? 0.1f : look == 3 ? 0.16f : 0.3f);
        }

        private static Material FillingPaint(int look, Color fill)
        {
            // Cooked, the filling darkens a little; burnt and rotten go the crust's way, less far.
            Color c = look == 1 ? fill * 0.88f : look == 2 ? Color.Lerp(fill, Char, 0.5f) : look == 3 ? Color.Lerp(fill, Rotten, 0.6f) : fill;
            c.a = 1f;
            return Paint("pie filling", c, look == 2 ? 0.1f : look == 3 ? 0.16f : 0.42f);
        }

        // Colours go in steps of 0.02 and gloss of 0.1, so near-identical paints are one.
        private static string Steps(Color c)
        {
            return Mathf.RoundToInt(c.r * 50) + "," + Mathf.RoundToInt(c.g * 50) + "," + Mathf.RoundToInt(c.b * 50);
        }

        private static Material Paint(string what, Color c, float gloss)
        {
            return FoodPaint(what + " " + Steps(c) + "," + Mathf.RoundToInt(gloss * 10), JarBits.Mottle(), c, gloss);
        }

        // A food's paint, made once per key and kept, as VittlesPlugin.Paint makes the plug-in's
        // own: later calls with the same key get the first material whatever else they pass. A
        // destroyed material compares equal to null, so it is made again.
        internal static Material FoodPaint(string key, Texture2D texture, Color colour, float gloss)
        {
            Material m;
            if (_paints.TryGetValue(key, out m) && m != null) return m;
            m = new Material(Shader.Find("Standard")) { name = "vittles " + key, color = colour };
            m.SetFloat("_Metallic", 0f);
            m.SetFloat("_Glossiness", gloss);
            if (texture != null) m.mainTexture = texture;
            _paints[key] = m;
            return AlsatraShared.TextureLook.SigMat(m, "FoodPaint|" + key);
        }

        // The colour of a food by the name the mix records it under. A salted food is its own
        // food's colour; an unlisted fish, meat or mushroom gets its kind's; anything else a
        // plain cooked brown.
        internal static Color FoodColour(string food)
        {
            if (string.IsNullOrEmpty(food)) return new Color(0.5f, 0.38f, 0.27f);
            Color c;
            if (Colours.TryGetValue(food, out c)) return c;
            if (food.StartsWith("salted ")) return FoodColour(food.Substring(7));
            if (Dishes.IsFish(food)) return new Color(0.9f, 0.86f, 0.8f);
            if (Dishes.IsMeat(food)) return new Color(0.7f, 0.4f, 0.34f);
            if (food.Contains("mushroom")) return new Color(0.62f, 0.52f, 0.4f);
            return new Color(0.5f, 0.38f, 0.27f);
        }

        // The body: rings up the vessel's wall from floorY to topY, a dome over the top, a flat
        // bottom, and, for a slice (angle under 360), the two cut faces. Submesh 0 is the crust
        // (top, wall and bottom), 1 the cut faces. Null when the wall leaves no room.
        private static Mesh Body(float floorY, float topY, Func<float, float> innerR, float dome, float angle)
        {
            float arc = Mathf.Clamp(angle, 10f, 360f) * Mathf.Deg2Rad;
            bool whole = angle >= 359.5f;
            int seg = Mathf.Max(4, Mathf.CeilToInt(32f * arc / (2f * Mathf.PI)));
            float[] ys = new float[Levels + 1];
            float[] rs = new float[Levels + 1];
            for (int i = 0; i <= Levels; i++)
            {
                ys[i] = Mathf.Lerp(floorY, topY, i / (float)Levels);
                // A curved floor narrows to a point; it is kept just off the middle.
                rs[i] = Mathf.Max(0.004f, innerR(ys[i]) - Gap);
            }
            float rTop = rs[Levels];
            // The negated test also turns away NaN.
            if (!(rTop > 0.006f) || !(topY > floorY)) return null;
            float height = topY + dome - floorY;

            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var crust = new List<int>();
            var cut = new List<int>();
            Func<float, float, float, Vector3> at = (r, a, y) => new Vector3(r * Mathf.Cos(a), y, r * Mathf.Sin(a));
            Action<Vector3> flat = p => { v.Add(p); uv.Add(new Vector2(0.5f + p.x / (2f * rTop), 0.5f + p.z / (2f * rTop))); };

            // The dome: a centre point and rings out to the edge, highest in the middle. Under
            // Unity's winding, centre, next, this faces up.
            int centre = v.Count;
            flat(new Vector3(0f, topY + dome, 0f));
            for (int k = 1; k <= DomeRings; k++)
            {
                float t = k / (float)DomeRings;
                for (int j = 0; j <= seg; j++) flat(at(rTop * t, arc * j / seg, topY + dome * (1f - t * t)));
            }
            for (int j = 0; j < seg; j++)
            {
                crust.AddRange(new[] { centre, centre + 1 + j + 1, centre + 1 + j });
                for (int k = 1; k < DomeRings; k++)
                {
                    int i0 = centre + 1 + (k - 1) * (seg + 1) + j, o0 = i0 + seg + 1;
                    crust.AddRange(new[] { i0, i0 + 1, o0, i0 + 1, o0 + 1, o0 });
                }
            }

            // The wall, facing out.
            int wall = v.Count;
            for (int i = 0; i <= Levels; i++)
                for (int j = 0; j <= seg; j++)
                {
                    v.Add(at(rs[i], arc * j / seg, ys[i]));
                    uv.Add(new Vector2(j / (float)seg * arc, (ys[i] - floorY) / height));
                }
            for (int i = 0; i < Levels; i++)
                for (int j = 0; j < seg; j++)
                {
                    int lo = wall + i * (seg + 1) + j, up = lo + seg + 1;
                    crust.AddRange(new[] { lo, up, lo + 1, lo + 1, up, up + 1 });
                }

            // The bottom, facing down.
            int bottom = v.Count;
            flat(new Vector3(0f, floorY, 0f));
            for (int j = 0; j <= seg; j++) flat(at(rs[0], arc * j / seg, floorY));
            for (int j = 0; j < seg; j++) crust.AddRange(new[] { bottom, bottom + 1 + j, bottom + 2 + j });

            if (!whole)
            {
                // The cut faces, in the plane of each edge of the slice: bands from the middle
                // out to the wall, level by level, then a fan under the dome. The face at angle 0
                // looks back (-z there) and the one at arc looks on, so it is wound the other way.
                for (int e = 0; e < 2; e++)
                {
                    float a = e == 0 ? 0f : arc;
                    bool flip = e == 1;
                    Action<int, int, int> tri = (p, q, r) => cut.AddRange(flip ? new[] { p, r, q } : new[] { p, q, r });
                    int start = v.Count;
                    for (int i = 0; i <= Levels; i++)
                    {
                        v.Add(new Vector3(0f, ys[i], 0f)); uv.Add(new Vector2(0f, (ys[i] - floorY) / height));
                        v.Add(at(rs[i], a, ys[i])); uv.Add(new Vector2(rs[i] / rTop, (ys[i] - floorY) / height));
                    }
                    for (int i = 0; i < Levels; i++)
                    {
                        int ax = start + 2 * i, wl = ax + 1;
                        tri(ax, ax + 2, wl);
                        tri(wl, ax + 2, wl + 2);
                    }
                    // The dome's outline, from the edge in to the top of the middle.
                    int mid = start + 2 * Levels, fan = v.Count;
                    for (int k = DomeRings; k >= 0; k--)
                    {
                        float t = k / (float)DomeRings;
                        float y = topY + dome * (1f - t * t);
                        v.Add(at(rTop * t, a, y)); uv.Add(new Vector2(t, (y - floorY) / height));
                    }
                    for (int m = 0; m < DomeRings; m++) tri(mid, fan + m + 1, fan + m);
                }
            }

            Mesh mesh = new Mesh { name = "Vittles pie" };
            mesh.SetVertices(v);
            mesh.SetUVs(0, uv);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(crust, 0);
            mesh.SetTriangles(cut, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
