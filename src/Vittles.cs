using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Vittles
{
    // The mill's use button: a use while an item is held hands it to the grind; a use on empty hands says what the mill does.
    internal class MillButton : GoPointerButton
    {
        internal Transform stone;   // the rotating wheel and its beam, turned while a grind runs
        internal Transform beam;

        internal Transform root;

        private float _until;
        internal bool Turning
        {
            get { return Time.time < _until; }
        }

        internal void Turn(float s)
        {
            // This sets the end time rather than adding to it. A new call restarts from now and
            // can shorten a longer turn.
            _until = Time.time + s;
        }

        public override bool OnItemClick(PickupableItem heldItem)
        {
            try
            {
                // A held item without ShipItem is ignored.
                ShipItem it = heldItem != null ? heldItem.GetComponent<ShipItem>() : null;
                if (it != null) Mill.Grind(this, it);
            }
            catch (Exception e)
            {
                VittlesPlugin.Log.LogWarning("Vittles (mill): " + e.Message);
            }
            return false;
        }

        public override void OnActivate()
        {
            // While a grind turns, a use with empty hands shows nothing.
            if (Turning) return;
            // bare hands? Say what the mill is for - every time, so it can't go missing
            try
            {
                // An item held on any pointer counts as holding. With no character controller, or
                // if the check throws, the note is shown.
                if (Refs.charController != null && GoPointerHolding()) return;
            }
            catch (Exception)
            {
            }
            VittlesPlugin.Note("Hold a crate of grain and press use on the mill: a sack of oatmeal. A sack of oatmeal: flour.");
        }

        // any item held by any pointer right now
        private static bool GoPointerHolding()
        {
            GoPointer[] all = Object.FindObjectsOfType<GoPointer>();
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].GetHeldItem() != null) return true;
            }
            return false;
        }

        private void Update()
        {
            if (!Turning) return;
            // 120 degrees a second gives one full turn every 3 seconds.
            float d = 120f * Time.deltaTime;
            if (stone != null) stone.Rotate(Vector3.up, d, Space.Self);
            if (beam != null) beam.Rotate(Vector3.up, d, Space.Self);
        }
    }

    // Crates of the mod's foods: the game's food crate, marked through its health (Mark + kind) and refilled with the kind's food.
    internal static class Crates
    {
        internal const int Mark = 5000;          // a Vittles crate: health Mark+kind
        private static int _crate = -2;

        // which of the game's own item prefabs is its food crate - the mold; -1 when there is none. Computed once
        internal static int FoodCrate()
        {
            if (_crate != -2) return _crate;
            // -2 means not looked up yet. The first call fixes the answer, -1 included, for the
            // rest of the run.
            _crate = -1;
            GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
            if (dir == null) return -1;
            int goodCrate = -1;
            for (int i = 0; i < dir.Length && i < 32000; i++)
            {
                ShipItemCrate c = dir[i] != null ? dir[i].GetComponent<ShipItemCrate>() : null;
                if (c == null) continue;
                GameObject cp = c.GetContainedPrefab();
                if (cp == null || cp.GetComponent<ShipItemFood>() == null) continue;
                if (c.amount < 6f) continue;                                     // no small crates as the mold
                // The first crate without a Good wins at once. Otherwise the first Good crate seen
                // stays as the fallback.
                if (dir[i].GetComponent<Good>() == null) { _crate = i; break; }  // a crate that isn't a good is preferred
                if (goodCrate < 0) goodCrate = i;
            }
            if (_crate < 0) _crate = goodCrate;
            if (_crate < 0)
            {
                VittlesPlugin.Log.LogWarning("Vittles: no crate of food in the game's items - no crate of coconuts can be made.");
            }
            else
            {
                VittlesPlugin.Log.LogInfo("Vittles: crates of Vittles' foods are the game's '" + dir[_crate].name + "' (item " + _crate + ").");
            }
            return _crate;
        }

        // which kind a crate holds (-1 if it's not the game's food crate carrying a Vittles' food)
        internal static int KindIn(ShipItem it)
        {
            if (it == null || it.GetComponent<ShipItemCrate>() == null) return -1;
            int k = Mathf.RoundToInt(it.health) - Crates.Mark;
            SaveablePrefab sp = it.GetComponent<SaveablePrefab>();
            // The mark must match to within 0.01 and the crate must be the mold prefab. A crate
            // whose health has drifted off Mark+kind, e.g. 5002.3, no longer reads as kind 2.
            if (k < 0 || k >= VFoods.Kinds.Length || !(Mathf.Abs(it.health - (Crates.Mark + k)) < 0.01f) || sp == null || sp.prefabIndex != FoodCrate()) return -1;  // exact mark only
            return k;
        }

        // paint a food crate: its contained food becomes the kind's food, amount and mark are set, the price is the contents' worth
        // plus the box, and the game's Good and the crate's price card script are taken off
        private static void Fit(GameObject go, int kind, int count)
        {
            ShipItem it = go.GetComponent<ShipItem>();
            ShipItemCrate c = go.GetComponent<ShipItemCrate>();
            GameObject tpl = VFoods.Template(kind);
            if (it == null || c == null || tpl == null) return;
            Traverse.Create(c).Field("containedPrefab").SetValue(tpl);
            it.amount = count;
            it.health = Mark + kind;
            ShipItem fs = tpl.GetComponent<ShipItem>();
            // Example: a food worth 3 in a crate of 12 gives 3*12+20 = 56. A count of 0 is priced
            // as 1, so the same food gives 23.
            it.value = Mathf.Max(1, (fs != null ? fs.value : 1) * Mathf.Max(1, count) + 20);
            it.name = "crate of " + VFoods.Kinds[kind].name + "s";
            Good g = go.GetComponent<Good>();
            if (g != null) Object.Destroy(g);
            foreach (MonoBehaviour m in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // The price card script is matched by type name, without referring to its type.
                if (m != null && m.GetType().Name == "CrateValueSetter") Object.Destroy(m);
            }
            try { it.UpdateLookText(); } catch (Exception) { }
        }

        // a crate of the kind's food (count = how full)
        internal static ShipItem Spawn(int kind, int count, Vector3 at, Quaternion rot)
        {
            int fc = FoodCrate();
            if (fc < 0) return null;
            GameObject go = Object.Instantiate(PrefabsDirectory.instance.directory[fc], at, rot);
            ShipItem it = go.GetComponent<ShipItem>();
            // A mold prefab without ShipItem yields no crate and leaves no object behind.
            if (it == null) { Object.Destroy(go); return null; }
            it.sold = true;
            Fit(go, kind, count);
            SaveablePrefab save = go.GetComponent<SaveablePrefab>();
            // Registered so the new crate is written with the save. AfterLoad rebuilds it from the
            // health mark.
            if (save != null) save.RegisterToSave();
            return it;
        }

        // runs right after a saved prefab's load: a Vittles' crate gets its contents, look and tallies back
        internal static void AfterLoad(SaveablePrefab __instance, SavePrefabData data)
        {
            try
            {
                if (__instance == null || data == null || __instance.GetComponent<ShipItemCrate>() == null) return;
                int k = Mathf.RoundToInt(data.itemHealth) - Crates.Mark;
                // This uses the same exact-mark and mold rules as KindIn, but read from the saved
                // data rather than the live item.
                if (k < 0 || k >= VFoods.Kinds.Length || Mathf.Abs(data.itemHealth - (Crates.Mark + k)) > 0.01f || data.prefabIndex != FoodCrate()) return;
                Fit(__instance.gameObject, k, Mathf.RoundToInt(data.itemAmount));   // after the game's load
                ShipItem it = __instance.GetComponent<ShipItem>();
                if (it != null)
                {
                    // Fit was given the rounded count, so the saved amount (say 7.6) is put back
                    // here. The price Fit set still follows the rounded 8.
                    it.amount = data.itemAmount;     // keep the saved amount
                    try { it.UpdateLookText(); } catch (Exception) { }
                }
            }
            catch (Exception) { }
        }

        // once a Vittles' crate is opened, the foods in it are reset to undried a couple of frames later
        internal static void AfterUnseal(ShipItemCrate __instance)
        {
            try
            {
                if (__instance != null && KindIn(__instance) >= 0) VittlesPlugin.Instance.StartCoroutine(Freshen(__instance));
            }
            catch (Exception) { }
        }

        private static IEnumerator Freshen(ShipItemCrate c)
        {
            // The contents are touched only after two end-of-frame waits. A crate destroyed
            // meanwhile stops at the null check below.
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();
            CrateInventory ci = c != null ? c.GetComponent<CrateInventory>() : null;
            if (ci == null) yield break;
            foreach (ShipItem it in ci.containedItems)
            {
                FoodState f = it != null ? it.GetComponent<FoodState>() : null;
                if (f == null) continue;
                f.dried = 0f;
                try { CookableFood cook = it.GetComponent<CookableFood>(); if (cook != null) cook.UpdateMaterial(); } catch (Exception) { }
            }
        }
    }

    // The mill keeper: while the camera is near, settles the mill onto the ground beneath it, sets three sacks of flour and
    // oatmeal around it once, keeps them on the ground, and asks the tent keeper to keep the rain out.
    internal class MillKeeper : MonoBehaviour
    {
        internal Transform scenery;   // the scene root

        private float _born, _next;
        private bool _made, _saidErr;

        private readonly List<Sack> _sacks = new List<Sack>();

        /// <summary>
        /// Kind and Liq are read per sack index 0..2, so both need three entries.
        /// </summary>
        private static readonly int[] Kind = { 0, 0, 1 };      // sack shape: 1 = open
        private static readonly int[] Liq = { Dry.Flour, Dry.Oatmeal, Dry.Flour };
        /// <summary>
        /// Tried in this order: straight ahead, then alternating sides, with the back last.
        /// </summary>
        private static readonly float[] Angles = { 0f, -45f, 45f, -90f, 90f, -135f, 135f, 180f };

        private class Sack
        {
            public Transform t;
            public float bottom;
            public float angle;
        }

        private void Start()
        {
            _born = Time.time;
        }

        private void Update()
        {
            if (Time.time < _next) return;
            // _next starts at 0, so the first Update runs the checks at once.
            _next = Time.time + (Time.time - _born < 180f ? 2f : 10f);   // often for the first three minutes, then hardly ever
            try
            {
                Camera c = Camera.main;
                if (c == null) return;
                float d2 = (c.transform.position - transform.position).sqrMagnitude;
                if (d2 > 22500f) return;   // only within 150 m
                Transform player = Mill.PlayerBody();
                Settle(player);
                if (!_made) Make(player);
                foreach (Sack s in _sacks) Ground(s, player);
                if (d2 < 1600f) MillTent.KeepRainOut(transform, Mathf.Sqrt(d2));   // within 40 m
            }
            catch (Exception e)
            {
                if (!_saidErr)
                {
                    _saidErr = true;
                    VittlesPlugin.Log.LogWarning("Vittles (mill keeper): " + e.Message);   // once, then quiet
                }
            }
        }

        private string Where
        {
            get { return scenery != null ? scenery.name : "?"; }
        }

        private void Settle(Transform player)
        {
            Vector3 g;
            if (!Mill.Ground(transform.position + Vector3.up * 1f, player, transform, out g)) return;   // from above the ground line, skipping our own things
            float off = g.y - transform.position.y;
            // Moves of 2 cm to 5 cm are made but not logged.
            if (Mathf.Abs(off) < 0.02f) return;   // two centimetres is noise
            transform.position = new Vector3(transform.position.x, g.y, transform.position.z);
            if (Mathf.Abs(off) > 0.05f) VittlesPlugin.Log.LogInfo("Vittles: the mill at " + Where + " settled " + (off > 0f ? "up " : "down ") + Mathf.Abs(off).ToString("0.00") + " m onto the ground.");
        }

        private void Make(Transform player)
        {
            // Set first, so missing shapes or a throw partway never lead to a second set of sacks
            // on a later tick.
            _made = true;
            Mesh[] shapes = SackItem.Shapes;
            if (shapes[0] == null) return;
            // Example: a basin half-extent of 0.6 gives a ring of 1.02 m. With no basin mesh it is
            // 0.65 + 0.42 = 1.07.
            float ring = BasinRadius() + 0.42f;   // just outside the basin's edge
            List<float> taken = new List<float>();
            for (int i = 0; i < 3; i++)
            {
                // An empty shape slot falls back to the first shape.
                Mesh m = shapes[Kind[i]] ?? shapes[0];
                if (m == null) continue;
                GameObject go = new GameObject("vittles mill sack (" + (Liq[i] == Dry.Flour ? "flour" : "oatmeal") + (Kind[i] == 1 ? ", open)" : ")"));
                go.transform.SetParent(transform, false);
                go.AddComponent<MeshFilter>().sharedMesh = m;
                Renderer mrend = go.AddComponent<MeshRenderer>();
                mrend.sharedMaterial = VittlesPlugin.Canvas();
                BoxCollider bc = go.AddComponent<BoxCollider>();   // the mesh's own box
                bc.center = m.bounds.center;
                bc.size = m.bounds.size;
                Mesh label = SackItem.Labels[Kind[i]];
                if (label != null) Child(go.transform, "stencil", label, VittlesPlugin.StencilMat(Liq[i]));
                Mesh heap = SackItem.Heaps[Kind[i]];
                if (Kind[i] > 0 && heap != null) Child(go.transform, "contents", heap, VittlesPlugin.DryMat(Liq[i]));
                Sack s = new Sack { t = go.transform, bottom = m.bounds.min.y };
                float a = FreeAngle(ring, taken, player);
                taken.Add(a);
                s.angle = a;
                // Angle 0 lies along the mill's local +z and 90 along +x. For example, ring 1.07
                // at 90 gives local (1.07, 0, 0).
                Vector3 p = transform.TransformPoint(new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * ring, 0f, Mathf.Cos(a * Mathf.Deg2Rad) * ring));
                // Raising by -bottom puts the mesh's lowest point at the mill's base height.
                // Ground then moves it onto the real surface.
                go.transform.position = new Vector3(p.x, transform.position.y - s.bottom, p.z);
                // The sacks get yaws of 25, 90 and 155 degrees.
                go.transform.rotation = transform.rotation * Quaternion.Euler(0f, 25f + 65f * i, 0f);
                _sacks.Add(s);
            }
            VittlesPlugin.Log.LogInfo("Vittles: the mill at " + Where + " - " + _sacks.Count + " sacks of flour and oatmeal set beside it.");
        }

        // the first unused angle whose spot on the ring has nothing in the way (our own things and the player aside);
        // else the first unused angle, else 0
        private float FreeAngle(float r, List<float> used, Transform player)
        {
            float first = float.NaN;
            foreach (float a in Angles)
            {
                if (used.Contains(a)) continue;
                if (float.IsNaN(first)) first = a;
                Vector3 g = transform.TransformPoint(new Vector3(Mathf.Sin(a * Mathf.Deg2Rad) * r, 0f, Mathf.Cos(a * Mathf.Deg2Rad) * r));
                Vector3 top;
                float floorY = Mill.Ground(g + Vector3.up * 1f, player, transform, out top) ? top.y : g.y;
                bool clear = true;
                // The box is 0.30 m to each side and spans 0.10 to 0.94 m above the floor found at
                // that spot, so the ground itself never counts as in the way.
                foreach (Collider c in Physics.OverlapBox(new Vector3(g.x, floorY + 0.52f, g.z), new Vector3(0.30f, 0.42f, 0.30f), transform.rotation, ~0, QueryTriggerInteraction.Ignore))
                {
                    // The mill's own parts, the sacks already placed under it and the player never
                    // block a spot.
                    if (c == null || c.transform.IsChildOf(transform) || (player != null && c.transform.IsChildOf(player))) continue;
                    clear = false;
                    break;
                }
                if (clear) return a;
            }
            if (!float.IsNaN(first)) return first;
            return 0f;
        }

        // hold a sack on its current spot: from above its ground line, skipping its own things
        private void Ground(Sack s, Transform player)
        {
            Vector3 c = s.t.position;
            Vector3 top;
            // Probes from 1 m above the sack's lowest point, and the result puts that point on the
            // surface found.
            if (!Mill.Ground(new Vector3(c.x, c.y + s.bottom + 1f, c.z), player, s.t, out top)) return;
            float y = top.y - s.bottom;
            // Differences under 1 cm are left alone.
            if (Mathf.Abs(y - c.y) > 0.01f) s.t.position = new Vector3(c.x, y, c.z);
        }

        private float BasinRadius()
        {
            Transform b = transform.Find("basin");
            MeshFilter f = b != null ? b.GetComponent<MeshFilter>() : null;
            if (f == null || f.sharedMesh == null) return 0.65f;
            Bounds bb = f.sharedMesh.bounds;
            Vector3 ls = b.lossyScale;
            // Takes the wider of the two horizontal half-extents after scale. For example, extents
            // 0.5 and 0.4 at scale 1.2 give 0.6.
            return Mathf.Max(bb.extents.x * Mathf.Abs(ls.x), bb.extents.z * Mathf.Abs(ls.z));
        }

        private static void Child(Transform parent, string name, Mesh mesh, Material mat)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            if (mat != null) mr.sharedMaterial = mat;   // null keeps the renderer's default
        }
    }
}
