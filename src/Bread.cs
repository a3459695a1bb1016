/*
 * Swaps the meshes of the game's bread prefabs for smaller ones from the bundle, then scales each
 * changed prefab's colliders, direct children and eaten-mesh array to match. Prefabs are matched
 * by their mesh name against Shapes. The same lookup table of small meshes, keyed by the game's
 * mesh names, serves the body, mesh colliders and bitten meshes. The work runs once per session,
 * on the prefab directory, so every later spawn of these items comes out small.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using SailwindProvisions;
using UnityEngine;

namespace Vittles
{
    // The game's bread items get smaller meshes from the bundle, so a loaf, two baguettes
    // or four buns fit a pan. Colliders, child parts and bitten meshes shrink to match;
    // the inventory scale is raised so the item keeps its size there.
    internal static class Bread
    {
        /// <summary>
        /// The shrink factor. The inventory scale is divided by it, so an inventory scale of 1
        /// becomes about 2.56.
        /// </summary>
        internal const float Size = 0.39f;
        private static readonly string[] Shapes = { "bread", "bun", "baguette", "rice_cake", "bread_slice", "bun_slice", "baguette_slice" };
        private static readonly string[] Bitten = { "sausage_001", "sausage_002" };
        private static bool _done;

        internal static void Shrink(PrefabsDirectory dir)
        {
            if (_done || dir == null || dir.directory == null) return;
            // This is set before the bundle check, so a bundle missing shapes is reported once and
            // never retried.
            _done = true;
            Dictionary<string, Mesh> ours = new Dictionary<string, Mesh>();
            foreach (string s in Shapes)
            {
                Mesh m = VittlesPlugin.MeshOf("vb_" + s);
                if (m != null) ours[s] = m;
            }
            foreach (string s in Bitten)
            {
                Mesh m = VittlesPlugin.MeshOf("vb_" + s);
                if (m != null) ours[s] = m;
            }
            // All nine meshes, seven shapes and two bitten, must be present, or no prefab is
            // touched at all.
            if (ours.Count < Shapes.Length + Bitten.Length)
            {
                VittlesPlugin.Log.LogWarning("Vittles: the bundle holds " + ours.Count + " of the " + (Shapes.Length + Bitten.Length)
                    + " smaller bread shapes - the game's bread keeps its own size.");
                return;
            }

            List<string> resized = new List<string>();
            for (int i = 0; i < dir.directory.Length && i < 32000; i++)
            {
                GameObject o = dir.directory[i];
                if (o == null) continue;
                ShipItemFood food = o.GetComponent<ShipItemFood>();
                MeshFilter mf = o.GetComponent<MeshFilter>();
                if (food == null || mf == null || mf.sharedMesh == null) continue;
                // Only the Shapes names select a prefab. The Bitten names serve only as
                // replacements in eaten meshes and mesh colliders.
                if (Array.IndexOf(Shapes, mf.sharedMesh.name) < 0) continue;
                Mesh small;
                if (!ours.TryGetValue(mf.sharedMesh.name, out small)) continue;

                mf.sharedMesh = small;
                foreach (Collider c in o.GetComponents<Collider>()) Scale(c, ours);

                // Direct children shrink the same way, position and scale.
                int n = 0;
                // Only direct children are scaled. Scaling their positions as well keeps them
                // placed on the smaller body, and grandchildren follow through their parent's
                // scale.
                foreach (Transform t in o.transform)
                {
                    t.localPosition = t.localPosition * Size;
                    t.localScale = t.localScale * Size;
                    n++;
                }

                // The eaten ("bitten") meshes are swapped for the smaller ones too.
                Traverse tv = Traverse.Create(food);
                Mesh[] eaten = tv.Field("eatenMeshes").GetValue<Mesh[]>();
                if (eaten != null)
                {
                    // A copy is changed and written back, rather than editing the array the field
                    // holds in place.
                    Mesh[] swapped = (Mesh[])eaten.Clone();
                    for (int k = 0; k < swapped.Length; k++)
                    {
                        Mesh bitten;
                        if (swapped[k] != null && ours.TryGetValue(swapped[k].name, out bitten)) swapped[k] = bitten;
                    }
                    tv.Field("eatenMeshes").SetValue(swapped);
                }

                food.inventoryScale = food.inventoryScale / Size;
                LODGroup lod = o.GetComponent<LODGroup>();
                // The LOD bounds are recomputed because the renderer's mesh is now smaller.
                if (lod != null) lod.RecalculateBounds();
                resized.Add("'" + o.name + "'" + (n > 0 ? " (+" + n + " part" + (n == 1 ? "" : "s") + ")" : ""));
            }
            VittlesPlugin.Log.LogInfo("Vittles: the game's bread made " + Mathf.RoundToInt(Size * 100) + "% (a loaf, two baguettes or four buns to a pan) - " + resized.Count
                + " item(s): " + string.Join(", ", resized.ToArray()) + ".");
        }

        /// <summary>
        /// Box, sphere and capsule colliders scale their centre and size by Size. A mesh collider
        /// instead takes the small mesh of the same name, and is left as it is when no such mesh
        /// exists. Other collider types are left unchanged.
        /// </summary>
        private static void Scale(Collider c, Dictionary<string, Mesh> ours)
        {
            BoxCollider b = c as BoxCollider;
            if (b != null) { b.center = b.center * Size; b.size = b.size * Size; return; }
            SphereCollider s = c as SphereCollider;
            if (s != null) { s.center = s.center * Size; s.radius = s.radius * Size; return; }
            CapsuleCollider k = c as CapsuleCollider;
            if (k != null) { k.center = k.center * Size; k.radius = k.radius * Size; k.height = k.height * Size; return; }
            MeshCollider m = c as MeshCollider;
            if (m != null && m.sharedMesh != null)
            {
                Mesh small;
                if (ours.TryGetValue(m.sharedMesh.name, out small)) m.sharedMesh = small;
            }
        }
    }
}
