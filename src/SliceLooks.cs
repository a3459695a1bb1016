using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    // ---------------------------------------------------------------
    //  Her slices lost their pictures - the game assigns them to no ingredient; cheese is never cut.
    // ---------------------------------------------------------------
    internal static class SliceLooks
    {
        internal static Action<string> Log = s => VittlesPlugin.Log.LogInfo(s);

        static bool _done;

        // once, on the first directory that has its prefabs - the sheet and the cheese each on their own, so one failing leaves the other
        internal static void Fix(PrefabsDirectory pd)
        {
            if (_done || pd == null || pd.directory == null) return;
            // Set before the work, so a throw in either part is not retried on a later directory.
            _done = true;
            try { Log("Vittles: the slices' sheet - " + Sheet(pd)); }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: the slices' sheet not mended - " + e.Message); }
            try { Log("Vittles: the cheese slice - " + Cheese(pd)); }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles: the cheese slice not mended - " + e.Message); }
        }

        // the first prefab whose name ends in the slice's name
        static GameObject Slice(PrefabsDirectory pd, string name)
        {
            foreach (GameObject p in pd.directory)
                if (p != null && p.name.EndsWith(" " + name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        // THE SHEET - a slice is its whole vegetable's own sheet with wedges of vegetables where it has none (FoodSliceGroup); the game writes those wedges NOT a thing. Painted into the sheet itself because every room shades a vegetable's sheet for its cooked look
        //  - a separate wedges picture puts the thing onto the air its outline is cut out of once a room has cooked it (it stayed, abandoning its own slice)
        static string Sheet(PrefabsDirectory pd)
        {
            GameObject sPot = Slice(pd, "potato slice");
            MeshRenderer mrPot = (sPot != null) ? sPot.GetComponent<MeshRenderer>() : null;
            Texture sheet = (mrPot != null && mrPot.sharedMaterial != null) ? mrPot.sharedMaterial.mainTexture : null;
            if (sheet == null) return "no potato slice or no sheet on it - left as the game has it";

            // the picture's wedges on it - its PNG has the wedges on its own transparent sheet, the resource itself
            byte[] bytes; using (var s = typeof(SliceLooks).Assembly.GetManifestResourceStream("Vittles.slices_overlay.png"))
            { if (s == null) return "the overlay is not in the DLL - left as the game has it";
              // Read may return fewer bytes than asked, so it loops until the buffer is full; a
              // return of 0 stops it rather than spinning on a short stream.
              bytes = new byte[s.Length]; int o = 0; while (o < bytes.Length) { int k = s.Read(bytes, o, bytes.Length - o); if (k <= 0) break; o += k; } }
            // The 2x2 size is only a start; LoadImage resizes the texture to the PNG's own size.
            var overlay = new Texture2D(2, 2, TextureFormat.RGBA32, false); if (!ImageConversion.LoadImage(overlay, bytes)) return "the overlay could not be read - left as the game has it";
            int w = sheet.width, h = sheet.height;
            // The loop below pairs px[i] with sl[i], so the overlay must match the sheet's size
            // exactly or the pixels would land in the wrong places.
            if (overlay.width != w || overlay.height != h) return "the overlay is " + overlay.width + "x" + overlay.height + ", the sheet " + w + "x" + h + " - left as the game has it";

            // the copy of the sheet - the game's own sheet cannot be drawn into, so it is read back through a temporary render texture
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // Saved so the render target in use before this is put back even if the copy throws.
            var active = RenderTexture.active;
            var copy = new Texture2D(w, h, TextureFormat.RGBA32, true, false) { name = sheet.name + " (Vittles: the slices mended)" };
            try { Graphics.Blit(sheet, rt); RenderTexture.active = rt;
                  copy.ReadPixels(new Rect(0, 0, w, h), 0, 0); }
            finally { RenderTexture.active = active; RenderTexture.ReleaseTemporary(rt); }

            // the wedges painted INTO the copy - the slices are the one partner to a whole a room also takes a paint from, and a kind's pictures live all over its sheet (the potato's scattered in its corners), so a picture kept apart showed wherever that paint was not, in a different shade, light to its colour; painted in and it shades with the rest
            var px = copy.GetPixels32(); var sl = overlay.GetPixels32();
            int painted = 0;
            for (int i = 0; i < px.Length; i++) { byte a = sl[i].a; if (a == 0) continue; // where the sheet shows through - nothing is taken off it
                // Fully opaque overlay pixels replace the colour outright, but the sheet's own
                // alpha is kept, so whatever the shader reads from that channel stays as it was.
                if (a == 255) { px[i] = new Color32(sl[i].r, sl[i].g, sl[i].b, px[i].a); painted++; continue; } // the wedges, their own greys; the sheet's gloss kept in the alpha - the sheen of a slice is the same as its whole vegetable, as on the true art
                // Partly opaque pixels blend by overlay alpha: with a = 128, t ≈ 0.502, and a
                // sheet red of 200 under an overlay red of 100 gives 200 + (100 − 200) × 0.502 ≈
                // 150.
                float t = a / 255f; px[i] = new Color32((byte)Mathf.RoundToInt(Mathf.Lerp(px[i].r, sl[i].r, t)), (byte)Mathf.RoundToInt(Mathf.Lerp(px[i].g, sl[i].g, t)), (byte)Mathf.RoundToInt(Mathf.Lerp(px[i].b, sl[i].b, t)), px[i].a); painted++; }
            // The copy takes the sheet's wrap, filter and aniso so it samples like the sheet;
            // Apply(true, false) rebuilds the mipmaps and keeps the pixels readable.
            copy.SetPixels32(px); copy.wrapMode = sheet.wrapMode; copy.filterMode = sheet.filterMode; copy.anisoLevel = sheet.anisoLevel; copy.Apply(true, false);
            UnityEngine.Object.Destroy(overlay);

            // drawn - every material that draws from the game's sheet takes the copy; the slices here do always, the potato and the rest only where a room has turned their sheet
            int n = 0; var names = new List<string>();
            // Matched by reference to the game's sheet; HasProperty keeps shaders without _MainTex
            // from being asked for a texture they lack.
            foreach (Material m in Resources.FindObjectsOfTypeAll<Material>())
                if (m != null && m.HasProperty("_MainTex") && m.mainTexture == sheet) { m.mainTexture = copy; n++; if (names.Count < 8) names.Add(m.name); }
            return "'" + sheet.name + "' (" + w + "x" + h + ") copied with the potato, sweet potato and sausage pictures painted into the empty spots their slices point at (" + painted + " pixels); " + n + " material(s) now draw from the copy (" + string.Join(", ", names.ToArray()) + ").";
        }

        // A slice's cooked, burnt, spoiled and dried looks, read off the whole food and written onto the slice
        static readonly FieldInfo FCooked = AccessTools.Field(typeof(CookableFood), "cookedMaterial");
        static readonly FieldInfo FBurnt = AccessTools.Field(typeof(CookableFood), "burntMaterial");
        static readonly FieldInfo FSpoiled = AccessTools.Field(typeof(CookableFood), "spoiledMaterial");
        static readonly FieldInfo FDried = AccessTools.Field(typeof(CookableFood), "driedMaterial");

        // THE CHEESE - a whole cheese's pictures are at its corners and a slice's are the whole vegetable's own sheet, so the cheese's own paint and its cooked, burnt, dried and spoiled looks are theirs; the plate is the cheese's own - every other vegetable's belongs to the kind the game cut it from, and a cheese's slice was cut from none, so it never wore one
        static string Cheese(PrefabsDirectory pd)
        {
            GameObject sli = Slice(pd, "cheese slice");
            if (sli == null) return "no cheese slice found";
            // slicePrefabIndex counts positions in pd.directory, so the whole cheese is found by
            // the slice's index there.
            int sIx = Array.IndexOf(pd.directory, sli);
            GameObject whole = null;
            foreach (GameObject p in pd.directory)
            {
                FoodState fs = (p != null) ? p.GetComponent<FoodState>() : null;
                // The slice itself is passed over in case its own index points at itself.
                if (fs != null && fs.slicePrefabIndex == sIx && p != sli) { whole = p; break; }
            }
            if (whole == null) return "no whole cheese cut into it found";
            MeshRenderer mrWhole = whole.GetComponent<MeshRenderer>(), mrSli = sli.GetComponent<MeshRenderer>();
            CookableFood cookWhole = whole.GetComponent<CookableFood>(), cookSli = sli.GetComponent<CookableFood>();
            if (mrWhole == null || mrSli == null || mrWhole.sharedMaterial == null) return "no paint on the whole cheese or the slice";
            // sharedMaterial changes the prefab's material, so every slice made from it wears the
            // whole cheese's paint.
            mrSli.sharedMaterial = mrWhole.sharedMaterial;
            if (cookWhole != null && cookSli != null)
                foreach (FieldInfo f in new[] { FCooked, FBurnt, FSpoiled, FDried }) if (f != null) f.SetValue(cookSli, f.GetValue(cookWhole));
            return "wears '" + whole.name + "''s own paint '" + mrWhole.sharedMaterial.name + "' and its cooked, burnt, dried and spoiled looks (its picture corners are the whole cheese's own).";
        }

    }
}
