/*
 * Generates the textures and materials for the plugin's provisions and cookware: woven burlap
 * sacks with stencilled words, dry-goods fills, cask wood and iron, cork, wax, hen parts and the
 * bowl and pan surfaces. Most material getters hand Paint a name, a tint, two numbers and an
 * optional texture factory, while StencilMat and UnseenPaint keep their own entries in the shared
 * _materials dictionary and DryTexture keeps its own in _dryTex. Each texture that uses
 * System.Random has a fixed seed, so the same input gives the same pixels on every run. The rest
 * are helpers: a pickup held back to the end of the frame, a mesh copy lifted to a base height,
 * and a resize that makes room in the prefab directory.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using AlsatraShared;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    public partial class VittlesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns an S×S plain weave in row-major order, seeded with 700+seed. Each 2×2 cell is
        /// one crossing: even x is a warp thread, even y a weft thread, odd/odd is the gap (0.66).
        /// At even/even points a checkerboard on (u+v) decides which thread lies on top. The
        /// per-column w and per-row d factors, 0.85–1.15, give each thread its own shade.
        /// </summary>
        private static UnityEngine.Color32[] BurlapPixels(int S, int seed)
        {
            var r = new System.Random(700 + seed);
            var px = new UnityEngine.Color32[S * S];
            var n = new float[S * S];
            for (int i = 0; i < n.Length; i++) n[i] = (float)r.NextDouble();
            // Rounds and clamps to 0–255, so a bright thread such as 186×1.15≈214 plus fibre noise
            // can never wrap around as a byte.
            Func<float, byte> B = v => (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
            var w = new float[S];
            var d = new float[S];
            for (int i = 0; i < S; i++) { w[i] = 0.85f + (float)r.NextDouble() * 0.30f; d[i] = 0.85f + (float)r.NextDouble() * 0.30f; }
            for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                int u = x / 2, v = y / 2;
                bool warp = x % 2 == 0, weft = y % 2 == 0, warpOnTop = (u + v) % 2 == 0;
                float pick;
                if (warp && weft) pick = warpOnTop ? 1.00f * w[u] : 0.96f * d[v];
                else if (warp) pick = 0.90f * w[u];
                else if (weft) pick = 0.88f * d[v];
                else pick = 0.66f;
                // Fine noise of ±7 per pixel plus coarse noise of ±9 shared by each 8×8 block. The
                // modulo keeps the block index inside n. Example: samples 0.6 and 0.3 give 1.4−3.6
                // = −2.2.
                float fibre = (n[y * S + x] - 0.5f) * 14f + (n[((y / 8) * S + x / 8) % n.Length] - 0.5f) * 18f;
                var c = new UnityEngine.Color((186f + fibre) * pick, (172f + fibre) * pick, (146f + fibre * 0.8f) * pick);
                // About 0.4% of pixels are darkened to 60% as stray dark fibres.
                if (r.NextDouble() < 0.004) c *= 0.6f;
                px[y * S + x] = new UnityEngine.Color32(B(c.r), B(c.g), B(c.b), 255);
            }
            return px;
        }

        /// <summary>
        /// Only Oatmeal, Flour and Rice have a word; any other id gets Canvas(). A loaded
        /// "stencil_&lt;word&gt;" picture becomes an alpha-cutout material cached under "stencil
        /// pic &lt;word&gt;". Without the picture, the stencil is drawn by StencilTex.
        /// </summary>
        internal static Material StencilMat(int liq)
        {
            string word = liq == Dry.Oatmeal ? "OATS" : liq == Dry.Flour ? "FLOUR" : liq == Dry.Rice ? "RICE" : null;
            if (word == null) return Canvas();
            var pic = TextureOf("stencil_" + word.ToLower());
            if (pic == null) return Paint("stencil " + word, UnityEngine.Color.white, 0f, 0.04f, () => StencilTex(word));
            Material sm;
            // A cached material that Unity has destroyed compares equal to null, so it is built
            // again.
            if (_materials.TryGetValue("stencil pic " + word, out sm) && sm != null) return sm;
            sm = new Material(Shader.Find("Standard")) { name = "vittles stencil " + word,
                color = new UnityEngine.Color(0.9f, 0.88f, 0.86f, 1f), mainTexture = pic };
            // Setting _Mode to 1 (Cutout) does not switch the Standard shader's keywords by
            // itself, so the keyword, ZWrite and render queue 2450 (the alpha-test queue) are set
            // by hand. Texels with alpha below 0.45 are discarded.
            sm.SetFloat("_Mode", 1f); sm.SetFloat("_Cutoff", 0.45f);
            sm.EnableKeyword("_ALPHATEST_ON"); sm.DisableKeyword("_ALPHABLEND_ON"); sm.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            sm.SetInt("_ZWrite", 1); sm.renderQueue = 2450;
            sm.SetFloat("_Glossiness", 0.02f); sm.SetFloat("_Metallic", 0f);
            _materials["stencil pic " + word] = sm;
            return sm;
        }

        /// <summary>
        /// Draws the word in 5×7 glyphs on a 256×128 strip of the 128-pixel burlap, tiled twice
        /// across. The cell size is 232/(letters×6), capped at 14. For FLOUR that is 7, so the word
        /// is 5×42−7 = 203 by 49 pixels, placed at l = 26, b = 39. For OATS and RICE it is 9,
        /// giving 207×63 at 24, 32.
        /// </summary>
        private static UnityEngine.Texture2D StencilTex(string word)
        {
            var burlap = BurlapPixels(128, 3);                    // the burlap at 128, then twice over
            var px = new UnityEngine.Color32[256 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 256; x++) px[y * 256 + x] = burlap[(y % 128) * 128 + (x % 128)];
            int csz = Mathf.Min(232 / (word.Length * 6), 14);
            int wpx = word.Length * 6 * csz - csz, hpx = 7 * csz;
            int l = (256 - wpx) / 2, b = (128 - hpx) / 2;
            // The wear pattern is seeded by word length, so OATS and RICE get the same pattern of
            // skipped pixels.
            var r = new System.Random(word.Length * 31);
            for (int i = 0; i < word.Length; i++) if (Glyphs.TryGetValue(word[i], out var rows))
                for (int gy = 0; gy < 7; gy++) for (int gx = 0; gx < 5; gx++)
                    if (rows[gy][gx] == '#')
                        for (int dy = 0; dy < csz; dy++) for (int dx = 0; dx < csz; dx++)
                        {
                            // Glyph rows are listed top first but texture row 0 is the bottom, so
                            // gy is flipped with 6−gy.
                            int X = l + i * 6 * csz + gx * csz + dx, Y = b + (6 - gy) * csz + dy;
                            if (X < 0 || X >= 256 || Y < 0 || Y >= 128) continue;
                            if (r.NextDouble() < 0.07) continue;      // a worn stroke, not a ruled one
                            // Ink keeps 22–30% of the burlap's brightness, with green and blue
                            // reduced a little further for a warm cast.
                            var c = px[Y * 256 + X]; float sh = 0.22f + (float)r.NextDouble() * 0.08f;
                            px[Y * 256 + X] = new UnityEngine.Color32((byte)(c.r*sh),(byte)(c.g*sh*0.95f),(byte)(c.b*sh*0.9f),255);
                        }
            return SailwindProvisions.Provisions.FoodTex("stencil " + word, 256, 128, px, true);
        }

        /// <summary>
        /// The three known goods get a white tint and a DryTex picture. Any other id gets a plain
        /// brown and no texture. Rice is the only one given 0.14 instead of 0.04.
        /// </summary>
        internal static Material DryMat(int liq)
        {
            var ground = liq == Dry.Oatmeal ? new UnityEngine.Color(0.76f, 0.66f, 0.48f)   // OATS
                       : liq == Dry.Flour ? new UnityEngine.Color(0.92f, 0.90f, 0.85f)   // FLOUR
                       : liq == Dry.Rice ? new UnityEngine.Color(0.93f, 0.92f, 0.88f)   // RICE
                       : new UnityEngine.Color(0.6f, 0.36f, 0.17f);
            bool pic = liq == Dry.Oatmeal || liq == Dry.Flour || liq == Dry.Rice;
            return Paint($"dry {liq}", pic ? Color.white : ground, 0f, liq == Dry.Rice ? 0.14f : 0.04f, pic ? () => DryTex(liq) : null);
        }

        /// <summary>
        /// Builds a good's fill texture at most once while it lives. A null result from DryTex, or
        /// a texture Unity has destroyed, is made again on the next call.
        /// </summary>
        internal static Texture2D DryTexture(int liq)
        {
            if (!_dryTex.TryGetValue(liq, out var t) || t == null) { t = DryTex(liq); _dryTex[liq] = t; }
            return t;
        }

        private static Texture2D DryTex(int liq)
        {
            try
            {
                var px = new UnityEngine.Color32[96 * 96];
                var r = new System.Random(900 + liq);
                Func<float, byte> B = v => (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
                // D writes and G reads with double-modulo wrapping, so a grain drawn at cx = 0
                // with dx = −3 lands on column 93 and the 96×96 tile repeats without seams.
                Action<int, int, UnityEngine.Color> D = (x, y, c) =>
                {
                    x = ((x % 96) + 96) % 96; y = ((y % 96) + 96) % 96;
                    px[y * 96 + x] = new UnityEngine.Color32(B(c.r), B(c.g), B(c.b), 255);
                };
                Func<int, int, UnityEngine.Color> G = (x, y) =>
                {
                    x = ((x % 96) + 96) % 96; y = ((y % 96) + 96) % 96;
                    // Colours here stay on the 0–255 scale rather than 0–1, matching B and the
                    // ground values.
                    var q = px[y * 96 + x]; return new UnityEngine.Color(q.r, q.g, q.b);
                };
                var ground = liq == Dry.Flour ? new UnityEngine.Color(236f, 231f, 218f) : liq == Dry.Rice ? new UnityEngine.Color(205f, 198f, 182f) : new UnityEngine.Color(176f, 142f, 92f);
                for (int i = 0; i < px.Length; i++)
                {
                    // Each pixel of ground colour is jittered by ±5 for flour and ±8 otherwise,
                    // with blue getting 80% of the jitter.
                    float w = ((float)r.NextDouble() - 0.5f) * (liq == Dry.Flour ? 10f : 16f);
                    px[i] = new UnityEngine.Color32(B(ground.r + w), B(ground.g + w), B(ground.b + w * 0.8f), 255);
                }
                if (liq == Dry.Rice)                                      // a grain of rice
                {
                    // 520 grains, each an ellipse at a random angle in 0–π with half-axes about
                    // 2.55 along and 1.05 across, inside a 7×7 window. Pixels outside the grain
                    // but inside a larger ellipse shifted by −0.7 form a shadow: the existing
                    // pixel is blended 55% toward the shade colour. Later grains paint over
                    // earlier ones.
                    for (int i = 0; i < 520; i++)
                    {
                        int cx = r.Next(96), cy = r.Next(96);
                        float a = (float)r.NextDouble() * Mathf.PI;
                        float ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                        float wh = 232f + (float)r.NextDouble() * 18f;
                        var grain = new UnityEngine.Color(wh, wh - 3f, wh - 12f);
                        var shade = new UnityEngine.Color(150f, 142f, 126f);
                        for (int dy = -3; dy <= 3; dy++) for (int dx = -3; dx <= 3; dx++)
                        {
                            float u = dx * ca + dy * sa, v = -dx * sa + dy * ca;
                            if (u * u / 6.5f + v * v / 1.1f <= 1f) D(cx + dx, cy + dy, grain);
                            else if ((u + 0.7f) * (u + 0.7f) / 7.5f + (v + 0.7f) * (v + 0.7f) / 1.6f <= 1f) D(cx + dx, cy + dy, UnityEngine.Color.Lerp(G(cx + dx, cy + dy), shade, 0.55f));
                        }
                    }
                }
                else if (liq == Dry.Oatmeal)                             // an oat
                {
                    for (int i = 0; i < 300; i++)
                    {
                        int cx = r.Next(96), cy = r.Next(96);
                        // a sets the flake size (1.6–3.2) and b its squash (0.8–1.4); t picks a
                        // tone between the two golds.
                        float a = 1.6f + (float)r.NextDouble() * 1.6f, b = 0.8f + (float)r.NextDouble() * 0.6f;
                        float t = (float)r.NextDouble();
                        var gold = UnityEngine.Color.Lerp(new UnityEngine.Color(214f, 184f, 132f), new UnityEngine.Color(236f, 212f, 164f), t);
                        var husk = new UnityEngine.Color(150f, 116f, 70f);
                        for (int dy = -4; dy <= 4; dy++) for (int dx = -4; dx <= 4; dx++)
                        {
                            // Scaled elliptical distance from the flake centre. Up to 0.75 is
                            // solid gold; from 0.75 to 1 it blends toward husk, up to 80%. For
                            // example, d = 0.875 gives (0.125/0.25)×0.8 = 0.4.
                            float d = Mathf.Sqrt(dx * dx * b + dy * dy / b) / a;
                            if (d <= 0.75f) D(cx + dx, cy + dy, gold);
                            else if (d <= 1f) D(cx + dx, cy + dy, UnityEngine.Color.Lerp(gold, husk, (d - 0.75f) / 0.25f * 0.8f));
                        }
                    }
                }
                else
                {
                    // Flour, and any id not handled above, gets 900 single-pixel specks at ±13
                    // around the ground colour.
                    for (int i = 0; i < 900; i++) { int cx = r.Next(96), cy = r.Next(96); float w = ((float)r.NextDouble() - 0.5f) * 26f; D(cx, cy, new UnityEngine.Color(ground.r + w, ground.g + w, ground.b + w)); }
                }
                return SailwindProvisions.Provisions.FoodTex($"dry {liq}", 96, 96, px, false);
            }
            catch (Exception e) { Log.LogWarning($"Vittles: the picture of dry good {liq} - {e.Message}"); return null; }
        }

        internal static Material DoughPaint()
        {
            return Paint("dough mound", new UnityEngine.Color(0.86f, 0.80f, 0.66f), 0f, 0.14f, null);
        }

        internal static Material DishInJar()
        {
            return Paint("dish in a jar", new UnityEngine.Color(0.36f, 0.27f, 0.16f), 0f, 0.35f, null);
        }

        internal static Material WoodPaint()
        {
            return Paint("cask wood", UnityEngine.Color.white, 0f, 0.22f, () => WoodTexture(256));
        }
        internal static Material IronPaint()
        {
            return Paint("cask iron", new UnityEngine.Color(0.12f, 0.115f, 0.11f), 0.55f, 0.35f, null);
        }

        /// <summary>
        /// A fully transparent material on Sprites/Default, falling back to UI/Default. It is
        /// cached under "unseen". If neither shader exists, null is returned without caching, so a
        /// later call tries again.
        /// </summary>
        internal static Material UnseenPaint()
        {
            if (_materials.TryGetValue("unseen", out var m) && m != null) return m;
            var sh = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default");
            if (sh == null) return null;
            m = new Material(sh) { name = "vittles unseen", color = new Color(1f, 1f, 1f, 0f) };
            _materials["unseen"] = m;
            return m;
        }

        internal static Material CorkPaint()
        {
            return Paint("jar cork", UnityEngine.Color.white, 0f, 0.06f, () => CorkTexture(128));
        }
        internal static Material WaxPaint()
        {
            return Paint("jar wax", new UnityEngine.Color(0.38f, 0.075f, 0.065f), 0f, 0.45f, null);
        }
        internal static Material StrawPaint()
        {
            return Paint("straw", new UnityEngine.Color(0.74f, 0.63f, 0.38f), 0f, 0.05f, null);
        }
        internal static Material FeatherPaint(int i)
        {
            string n = "hen " + i;
            return Paint(n, i == 0 ? new UnityEngine.Color(0.55f, 0.32f, 0.16f)
                          : i == 1 ? new UnityEngine.Color(0.86f, 0.82f, 0.74f)
                                   : new UnityEngine.Color(0.24f, 0.18f, 0.13f), 0f, 0.12f, null);
        }
        internal static Material CombPaint()
        {
            return Paint("hen comb", new UnityEngine.Color(0.62f, 0.10f, 0.08f), 0f, 0.3f, null);
        }
        internal static Material BeakPaint()
        {
            return Paint("hen beak", new UnityEngine.Color(0.82f, 0.62f, 0.25f), 0f, 0.3f, null);
        }
        internal static Material ChickenPaint()
        {
            // If the feather picture is missing, the factory returns null and the buff tint is
            // used on its own. If it is present, the white tint leaves the picture unchanged.
            var t = TextureOf("hen_feathers");
            return Paint("chicken", t != null ? UnityEngine.Color.white : new UnityEngine.Color(0.86f, 0.78f, 0.62f), 0f, 0.1f,
                () => t);
        }

        /// <summary>
        /// Needs the plugin Instance to run the coroutine; with any argument null, nothing happens.
        /// </summary>
        internal static void HandOver(GoPointer p, ShipItem item)
        {
            if (Instance != null && p != null && item != null) Instance.StartCoroutine(HandOverLater(p, item));
        }

        private static IEnumerator HandOverLater(GoPointer p, ShipItem item)
        {
            // Waits until the end of the frame. The pickup happens only if the item and pointer
            // still exist and the pointer's hand is empty, and a failure inside PickUpItem is
            // logged rather than thrown.
            yield return new WaitForEndOfFrame();
            if (item != null && p != null && p.GetHeldItem() == null)
            {
                try { p.PickUpItem(item); }
                catch (Exception e) { Log.LogWarning("Vittles (hand over): " + e.Message); }
            }
        }

        /// <summary>
        /// Returns a copy of src shifted so its lowest vertex sits at baseY. Example: bounds.min.y
        /// = −0.05 and baseY = 0.02 give dy = +0.07. Only positions, normals, tangents, the first
        /// UV set and each submesh's triangles are carried over. The result is null if src is null
        /// or not CPU-readable.
        /// </summary>
        private static Mesh Lifted(Mesh src, float baseY, string name)
        {
            if (src == null) return null;
            if (!src.isReadable)
            {
                Log.LogWarning($"Vittles: the bundle's '{name}' is not readable - the bowl keeps the mug's own look.");
                return null;
            }
            float dy = baseY - src.bounds.min.y;
            var m = new Mesh { name = name + " (lifted)" };
            var v = src.vertices;
            for (int i = 0; i < v.Length; i++) v[i].y += dy;
            m.vertices = v;
            m.normals = src.normals;
            m.tangents = src.tangents;
            m.uv = src.uv;
            m.subMeshCount = src.subMeshCount;
            for (int i = 0; i < src.subMeshCount; i++) m.SetTriangles(src.GetTriangles(i), i);
            m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Builds the seven cookware and bowl materials once. Seasoned serves as the flag for the
        /// whole set, so it must stay the first one assigned. Each normal map needs the _NORMALMAP
        /// keyword enabled, or the Standard shader ignores _BumpMap.
        /// </summary>
        private static void MakeMaterials()
        {
            if (Seasoned != null) return;
            var std = Shader.Find("Standard");
            Func<UnityEngine.Color, float, float, Material> mat = (c, metal, gloss) =>
            {
                var m = new Material(std) { color = c };
                m.SetFloat("_Metallic", metal);
                m.SetFloat("_Glossiness", gloss);
                return m;
            };
            Seasoned = mat(new UnityEngine.Color(0.045f, 0.044f, 0.043f), 0.3f, 0.52f); Seasoned.name = "skillet seasoned iron";
            Seasoned.SetTexture("_BumpMap", PebbleNormals(1024, 210f, 2.5f));
            Seasoned.SetFloat("_BumpScale", 0.18f); Seasoned.EnableKeyword("_NORMALMAP");
            CarbonSteel = mat(new UnityEngine.Color(0.058f, 0.052f, 0.047f), 0.45f, 0.56f); CarbonSteel.name = "wok carbon steel";
            CarbonSteel.SetTexture("_BumpMap", PebbleNormals(256, 40f, 1f));
            CarbonSteel.SetFloat("_BumpScale", 0.06f); CarbonSteel.EnableKeyword("_NORMALMAP");
            Wood = mat(UnityEngine.Color.white, 0f, 0.32f); Wood.name = "bowl wood"; Wood.mainTexture = WoodTexture(256);
            Metal = mat(new UnityEngine.Color(0.40f, 0.40f, 0.385f), 0.75f, 0.42f); Metal.name = "bowl metal";
            Metal.SetTexture("_BumpMap", PebbleNormals(128, 9f, 1.5f)); Metal.SetFloat("_BumpScale", 0.15f); Metal.EnableKeyword("_NORMALMAP");
            Porcelain = mat(new UnityEngine.Color(0.90f, 0.91f, 0.92f), 0f, 0.8f); Porcelain.name = "bowl porcelain";
            Biscuit = mat(new UnityEngine.Color(0.74f, 0.70f, 0.62f), 0f, 0.1f); Biscuit.name = "bowl porcelain foot";
            SoupSurface = mat(new UnityEngine.Color(0.42f, 0.29f, 0.15f), 0f, 0.75f); SoupSurface.name = "soup in a bowl";
        }

        /// <summary>
        /// Height comes from two Perlin layers, weighted 0.65 and 0.35, the second at 2.3× the
        /// frequency. Normals come from central differences whose neighbours wrap at the edges. A
        /// larger strength tilts the normals further. The texture is created linear because it
        /// holds vectors, not colours, and each component is packed from −1..1 into 0..1.
        /// </summary>
        private static Texture2D PebbleNormals(int n, float freq, float strength)
        {
            float[] h = new float[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                    h[y * n + x] = Mathf.PerlinNoise((float)x / n * freq + 3.3f, (float)y / n * freq + 7.7f) * 0.65f +
                                   Mathf.PerlinNoise((float)x / n * freq * 2.3f + 1.9f, (float)y / n * freq * 2.3f + 5.1f) * 0.35f;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float dx = h[y * n + (x + 1) % n] - h[y * n + (x + n - 1) % n];
                    float dy = h[((y + 1) % n) * n + x] - h[((y + n - 1) % n) * n + x];
                    var nrm = new Vector3(-dx * strength, -dy * strength, 1f).normalized;
                    px[y * n + x] = new Color(nrm.x * 0.5f + 0.5f, nrm.y * 0.5f + 0.5f, nrm.z * 0.5f + 0.5f, 1f);
                }
            t.SetPixels(px);
            // Builds mipmaps and then drops the CPU copy, so the pixels cannot be read back
            // afterwards.
            t.Apply(true, true);
            return t;
        }

        /// <summary>
        /// Grain runs along y: sin((gx+warp)×70) gives about 11 light-dark cycles across the tile.
        /// A low-frequency Perlin warp of up to 0.22 bends them, and cubing narrows the dark rings.
        /// Knot noise adds up to 0.25, so the blend toward dark stays between 0.3 and 0.95.
        /// </summary>
        private static Texture2D WoodTexture(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
            var px = new Color[n * n];
            var light = new Color(0.25f, 0.14f, 0.065f);
            var dark = new Color(0.13f, 0.068f, 0.03f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float gx = (float)x / n, gy = (float)y / n;
                    float warp = Mathf.PerlinNoise(gx * 3f + 5.5f, gy * 6f + 2.2f) * 0.22f;
                    float band = Mathf.Pow(Mathf.Sin((gx + warp) * 70f) * 0.5f + 0.5f, 3f);
                    float knots = Mathf.PerlinNoise(gx * 2f + 9.9f, gy * 2f + 4.4f);
                    var c = Color.Lerp(light, dark, 0.3f + 0.4f * band + 0.25f * knots);
                    c.a = 1f;
                    px[y * n + x] = c;
                }
            t.SetPixels(px);
            t.Apply(true, true);
            return t.Sig("WoodTexture");
        }

        /// <summary>
        /// Two noise scales, 6 and 22, mottle the cork between warm and dark. Then n²/30 pits (546
        /// at n = 128) each darken two horizontally adjacent pixels to 55–80%, wrapping at the
        /// right edge.
        /// </summary>
        private static Texture2D CorkTexture(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear };
            var px = new Color[n * n];
            var r = new System.Random(5150);
            var warm = new Color(0.62f, 0.47f, 0.31f);
            var dark = new Color(0.40f, 0.27f, 0.16f);
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float gx = (float)x / n, gy = (float)y / n;
                    float p = Mathf.PerlinNoise(gx * 6f + 1.3f, gy * 6f + 7.1f);
                    float f = Mathf.PerlinNoise(gx * 22f + 3.7f, gy * 22f + 0.9f);
                    var c = Color.Lerp(warm, dark, Mathf.Clamp01(0.2f + 0.45f * p + 0.35f * (f - 0.5f)));
                    c.a = 1f;
                    px[y * n + x] = c;
                }
            for (int i = 0; i < n * n / 30; i++)
            {
                int x = r.Next(n), y = r.Next(n);
                float s = 0.55f + 0.25f * (float)r.NextDouble();
                for (int k = 0; k < 2; k++)
                {
                    var c = px[y * n + ((x + k) % n)] * s;
                    c.a = 1f;
                    px[y * n + ((x + k) % n)] = c;
                }
            }
            t.SetPixels(px);
            t.Apply(true, true);
            return t.Sig("CorkTexture");
        }

        /// <summary>
        /// Grows directory to LastIndex+1 entries when it is too short, so a prefab can be stored
        /// at LastIndex. It never shrinks the array, and a failure is logged rather than thrown.
        /// </summary>
        public static void BeforePopulate(PrefabsDirectory __instance)
        {
            try
            {
                if (__instance != null && __instance.directory != null && __instance.directory.Length <= LastIndex)
                    Array.Resize(ref __instance.directory, LastIndex + 1);
            }
            catch (Exception e) { Log.LogWarning("Vittles (resize): " + e.Message); }
        }
    }
}
