using System;
using System.Collections.Generic;
using UnityEngine;

namespace Vittles
{
    public class CoopItem : MonoBehaviour
    {
        private enum St { Roost, Down, Floor, Up }
        private class Hen
        {
            public Transform body, head;
            public Transform legA, legB;
            public Quaternion yaw, roostYaw;
            public Vector3 pos, target, hopFrom, hopTo;
            public float wait, speed;
            public float timer;
            public float hop;
            public float scratch;
            public float step;
            public float walk;
            public float peckT;
            public float gapT;
            public int slot;
            public int pecks;
            public St st;
        }

        // Hens roost at x 0.4 on a perch at the back, one slot each. From the
        // perch she hops down to the floor in front of it, wanders, scratches
        // and pecks there, and hops back up.
        private readonly List<Hen> _hens = new List<Hen>();
        private static readonly float[] SlotZ = { -0.30f, 0.0f, 0.30f };
        private Bounds _floor;
        private bool _made;
        private bool _chicken;
        private bool _boxed;
        private float _nextLook;
        private System.Random _rnd;
        private int _boxTries;

        const float HipY = 0.058f;  // where the legs are jointed
        const float StepLength = 0.05f;  // length of a stride
        const float StepSwing = 18f;  // leg swing while walking, degrees to each side
        const float StepLift = 0.012f;  // how high a foot comes up while walking
        const float ScratchTime = 0.9f;  // length of one scratch, seconds
        const float RakeBack = 32f;  // swing of the scratching foot, degrees
        const float PeckDip = 0.16f;  // the part of a peck spent diving, seconds
        const float PeckRise = 0.26f;
        const float PeckNod = 32f;  // degrees of nod at the bottom of a peck
        const float RoostX = 0.4f;  // how far back the perch is
        const float RoostTop = 0.343f;  // top of the perch
        const float Sit = 0.03f;  // below this height a point belongs to the feet
        const float LaunchX = 0.22f;  // where she hops up from and lands
        static Mesh _skin;
        static bool _skinTried;
        static Vector3 _hipA, _hipB;

        float R(float a, float b)
        {
            return a + (b - a) * (float)_rnd.NextDouble();
        }

        static bool Night()
        {
            try
            {
                float h = Sun.sun.localTime;
                // Night is before 6.5 or after 19.5 hours. If the sun can't be read, it counts as
                // day.
                return h < 6.5f || h > 19.5f;
            }
            catch (Exception) { return false; }
        }

        void Start()
        {
            // Seeded per instance, so two coops don't move in step.
            _rnd = new System.Random(GetInstanceID());
            try { MakeHens(); }
            catch (Exception ex) { VittlesPlugin.Log.LogWarning("Vittles (coop hens): " + ex.Message); }
        }

        void MakeHens()
        {
            if (_made) return;
            // Set before anything can fail, so a flock that failed to build is never built twice.
            _made = true;
            // The hen with legs to skin if there is one, otherwise the plain
            // hen with a separate head.
            Mesh chicken = VittlesPlugin.MeshOf("vittles_hen");
            Mesh hen = chicken ?? VittlesPlugin.MeshOf("hen");
            Mesh head = chicken != null ? null : VittlesPlugin.MeshOf("hen_head");
            MeshFilter coop = GetComponent<MeshFilter>();
            if (hen == null || coop == null || coop.sharedMesh == null) return;  // never guessed: a wrong creature is worse than none
            _chicken = chicken != null;
            Bounds b = coop.sharedMesh.bounds;
            float floorY = b.min.y + (_chicken ? 0.049f : 0.044f);
            // The floor she scratches and shuffles over.
            _floor = new Bounds(new Vector3(-0.1f, floorY, 0f),
                                new Vector3(0.64f, 0, 0.74f));
            Transform inside = transform.Find("coop inside") ?? transform;

            // Her head is a separate part, placed on her body at its own offset.
            Vector3 headGap = VittlesPlugin.OffsetOf("hen_head") - VittlesPlugin.OffsetOf("hen");

            // With the skinned mesh her legs are bones she walks on; without
            // it she is a plain mesh.
            Mesh skinned = _chicken ? Skin(hen) : null;
            for (int i = 0; i < 3; i++)
            {
                var h = new Hen { slot = i };
                if (skinned != null)
                {
                    GameObject gob = new GameObject("hen " + (i + 1));
                    gob.layer = inside.gameObject.layer;
                    gob.transform.SetParent(inside, false);
                    gob.transform.localPosition = Perch(i);
                    h.legA = new GameObject("leg a").transform;
                    h.legA.SetParent(gob.transform, false);
                    h.legA.localPosition = _hipA;
                    h.legB = new GameObject("leg b").transform;
                    h.legB.SetParent(gob.transform, false);
                    h.legB.localPosition = _hipB;
                    SkinnedMeshRenderer smr = gob.AddComponent<SkinnedMeshRenderer>();
                    smr.sharedMesh = skinned;
                    // The order here is the bone index that Skin writes into the weights and bind
                    // poses: 0 is the body, 1 is leg a for points with z >= 0, and 2 is leg b for
                    // the rest. Reordering this array swaps the legs or tears them off.
                    smr.bones = new Transform[] { gob.transform, h.legA, h.legB };
                    smr.rootBone = gob.transform;
                    smr.sharedMaterial = VittlesPlugin.ChickenPaint();
                    // the skin moves points the bind-pose bounds never knew about
                    smr.localBounds = new Bounds(skinned.bounds.center, skinned.bounds.size + Vector3.one * 0.06f);
                    h.body = gob.transform;
                }
                else
                {
                    h.body = Hens.Child(inside, "hen " + (i + 1), hen,
                        _chicken ? VittlesPlugin.ChickenPaint() : VittlesPlugin.FeatherPaint(i), Perch(i)).transform;
                }
                h.yaw = Quaternion.Euler(0, R(-12f, 12f), 0);
                h.body.localRotation = h.yaw;
                MeshRenderer mr = h.body.GetComponent<MeshRenderer>();
                if (!_chicken && mr != null && hen.subMeshCount >= 2)
                    mr.sharedMaterials = new Material[] { VittlesPlugin.FeatherPaint(i), VittlesPlugin.BeakPaint() };
                if (head != null)
                {
                    h.head = Hens.Child(h.body, "head", head, VittlesPlugin.FeatherPaint(i), headGap).transform;
                    MeshRenderer hm = h.head.GetComponent<MeshRenderer>();
                    if (hm != null && head.subMeshCount >= 3)
                        hm.sharedMaterials = new Material[] { VittlesPlugin.FeatherPaint(i), VittlesPlugin.CombPaint(), VittlesPlugin.BeakPaint() };
                }
                h.roostYaw = h.yaw;
                // One hen starts out exploring rather than dozing
                if (i == 0 && _rnd.NextDouble() < 0.5)
                {
                    h.st = St.Floor;
                    h.body.localPosition = RandomSpot();
                    h.timer = R(15f, 40f);
                }
                else
                {
                    h.st = St.Roost;
                    h.timer = R(20f, 120f);
                }
                // Read back after placement, so a hen starting on the floor walks from where she
                // was put.
                h.pos = h.body.localPosition;
                h.target = h.pos;
                h.speed = R(0.04f, 0.07f);
                h.wait = R(0.0f, 2f);
                _hens.Add(h);
            }
        }

        // Finds her two shins in the mesh and weights them onto a leg bone
        // each, so the legs can swing and lift while the rest of her stays
        // on the body. Without the shins she gets no leg bones.
        static Mesh Skin(Mesh src)
        {
            // Tried once for every coop. A failure is cached too, so every later call gets null
            // and the hens stay plain meshes for the rest of the run.
            if (_skinTried) return _skin;
            _skinTried = true;
            try
            {
                Vector3[] v = src.vertices;
                Vector3 ca = Vector3.zero, cb = Vector3.zero;
                int na = 0, nb = 0;
                foreach (Vector3 p in v)
                    if (p.y > 0.028f && p.y < 0.048f)
                    {
                        if (p.z >= 0f) { ca += p; na++; }
                        else { cb += p; nb++; }
                    }
                // Fewer than three points on either side counts as no legs rather than a guessed
                // hip.
                if (na < 3 || nb < 3) { VittlesPlugin.Log.LogWarning("Vittles (hens): her shins were not found - no leg bones."); return null; }
                _hipA = new Vector3(ca.x / na, HipY, ca.z / na);
                _hipB = new Vector3(cb.x / nb, HipY, cb.z / nb);
                BoneWeight[] bw = new BoneWeight[v.Length];
                int shinPoints = 0;
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 p = v[i];
                    Vector3 hip = p.z >= 0f ? _hipA : _hipB;
                    // Full weight below the hip, fading out above it and away
                    // from the leg sideways.
                    float above = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.044f, 0.064f, p.y));
                    // A point at height 0.054 is halfway through 0.044 to 0.064, so above is 0.5.
                    // Below 0.040 nothing is cut off sideways, which keeps the feet whole.
                    float across = p.y < 0.040f ? 1f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.020f, 0.035f, Mathf.Abs(p.x - hip.x)));
                    // Above the feet, points close to the middle stay on the body.
                    float forward = p.y < Sit ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.008f, 0.016f, Mathf.Abs(p.z)));
                    float w = Mathf.Clamp01(above * across * forward);
                    if (w > 0.5f) shinPoints++;
                    // The two weights always add up to 1, so every point stays fully bound. A w
                    // above 0.5 is what the log counts as a leg point.
                    bw[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f - w, boneIndex1 = p.z >= 0f ? 1 : 2, weight1 = w };
                }
                // Instantiate copies the mesh, so the shared source mesh gets no bone weights.
                Mesh skin = UnityEngine.Object.Instantiate(src);
                skin.name = src.name + " (legs)";
                skin.boneWeights = bw;
                // Each leg's bind pose undoes its hip offset. A leg bone sitting at its hip with
                // no rotation therefore leaves the mesh as modelled, which is why the leg bones
                // are placed at _hipA and _hipB and only lifted and swung from there.
                skin.bindposes = new Matrix4x4[] { Matrix4x4.identity, Matrix4x4.Translate(-_hipA), Matrix4x4.Translate(-_hipB) };
                _skin = skin;
                VittlesPlugin.Log.LogInfo("Vittles (hens): leg bones at " + _hipA.ToString("F3") + " and " + _hipB.ToString("F3")
                    + ", " + shinPoints + " of " + v.Length + " points on the legs.");
            }
            catch (Exception ex) { VittlesPlugin.Log.LogWarning("Vittles (hens): no leg bones - " + ex.Message); _skin = null; }
            return _skin;
        }

        // Peck, pause, peck - a run of them with short gaps - instead of one
        // dip at a metronome's interval.
        static void StartPecks(Hen h, int n)
        {
            h.pecks = n;
            h.peckT = 0;
            h.gapT = 0;
        }

        bool Pecking(Hen h)
        {
            // True through the gaps as well, so she doesn't wander off in the middle of a run.
            return h.pecks > 0 || h.peckT > 0;
        }

        // The nod in degrees for this frame: a dip then a lift, with a short
        // gap before the next peck of the run.
        float PeckNow(Hen h, float dt)
        {
            if (h.peckT > 0)
            {
                h.peckT -= dt;
                // One peck lasts PeckDip + PeckRise = 0.42 s. The dip takes the first 0.16 / 0.42
                // ≈ 0.38 of it.
                const float PT = 0.42f;
                float u = 1f - Mathf.Max(0, h.peckT) / PT;
                float d = PeckDip / PT;
                float v = u < d ? Mathf.SmoothStep(0f, 1f, u / d) : 1f - Mathf.SmoothStep(0f, 1f, (u - d) / (1f - d));
                // The run's count drops only when a peck ends. Between pecks a gap of 0.25 to 0.55
                // s follows, and after the last one she waits at least 1 to 2.5 s.
                if (h.peckT <= 0)
                {
                    h.peckT = 0;
                    h.pecks--;
                    if (h.pecks > 0) h.gapT = R(0.25f, 0.55f);
                    else { h.pecks = 0; h.wait = Mathf.Max(h.wait, R(1f, 2.5f)); }
                }
                return v * PeckNod;
            }
            // The next peck starts once the gap runs out. The first of a run starts on the next
            // call, since StartPecks clears the gap, and the frame that starts it still returns 0.
            if (h.pecks > 0)
            {
                if (h.gapT > 0) h.gapT -= dt;
                else h.peckT = 0.42f;
            }
            return 0;
        }

        // One scratch: the foot swings out to RakeBack, then drags back,
        // lifting a little on the way.
        static void Rake(float u, out float ang, out float up)
        {
            // Up to u = 0.4 the foot swings out, and the remaining 0.6 drags it back, so
            // the two parts fill u from 0 to 1.
            if (u < 0.4f)
            {
                float d = Mathf.SmoothStep(0f, 1f, u / 0.4f);
                ang = RakeBack * d;
                up = 0.003f * d;
                return;
            }
            float p = Mathf.SmoothStep(0f, 1f, (u - 0.4f) / 0.6f);
            ang = RakeBack * (1f - p);
            up = 0.015f * Mathf.Sin(p * Mathf.PI);  // she lifts slightly, pulling back
        }

        // Her place on the perch.
        Vector3 Perch(int slot)
        {
            return new Vector3(RoostX, RoostTop - 0.03f, SlotZ[slot]);
        }

        Vector3 Launch(int slot)
        {
            return new Vector3(LaunchX, _floor.center.y, SlotZ[slot] * 0.9f);
        }

        Vector3 RandomSpot()
        {
            if (_rnd == null) _rnd = new System.Random(GetInstanceID());
            return new Vector3(_floor.min.x + (float)_rnd.NextDouble() * _floor.size.x,
                _floor.center.y, _floor.min.z + (float)_rnd.NextDouble() * _floor.size.z);
        }

        // A short walk from where she is, clear of the other hens on the
        // floor and of where they are heading.
        Vector3 Shuffle(Hen me)
        {
            Vector3 here = me.pos;
            // Ten tries. If every one lands within 0.22 of another hen off the perch, or of where
            // she is heading, this hen stays put.
            for (int i = 0; i < 10; i++)
            {
                float a = R(0, Mathf.PI * 2);
                float d = R(0.06f, 0.24f);
                Vector3 p = here + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);
                p.x = Mathf.Clamp(p.x, _floor.min.x, _floor.max.x);
                p.z = Mathf.Clamp(p.z, _floor.min.z, _floor.max.z);
                p.y = _floor.center.y;
                bool clear = true;
                foreach (Hen h in _hens)
                    if (h != me && h.body != null && h.st != St.Roost)
                        if ((h.pos - p).sqrMagnitude < 0.22f * 0.22f || (h.target - p).sqrMagnitude < 0.22f * 0.22f) clear = false;
                if (clear) return p;
            }
            return here;
        }

        static Quaternion Facing(Vector3 dir)
        {
            dir.y = 0;
            // Directions shorter than 0.001 give identity. The extra quarter turn puts the mesh's
            // local -x axis along dir.
            return dir.sqrMagnitude < 0.000001f
                ? Quaternion.identity
                : Quaternion.LookRotation(dir.normalized, Vector3.up) * Quaternion.Euler(0, 90, 0);
        }

        // Feed put in: roosting hens come down soon, those on the floor stay
        // longer and start pecking.
        internal void Peck()
        {
            foreach (Hen h in _hens)
                if (h.st == St.Roost || h.st == St.Up)
                {
                    // A scratch of -1 is the mark that lets her leave the perch at night and makes
                    // her peck on landing. A hen already hopping up is put straight back on her
                    // perch, since the Roost state snaps her position there.
                    h.st = St.Roost; h.timer = R(0.2f, 2.5f); h.wait = 0f; h.scratch = -1f;
                }
                else
                {
                    // Hens already down get at least 25 s more on the floor.
                    h.timer = Mathf.Max(h.timer, 25f);
                    if (h.st == St.Floor && h.scratch <= 0) { StartPecks(h, 3); h.wait = 0f; }
                    // A hen still hopping down gets the mark instead: on landing she pecks and stays
                    // the 20 to 30 s of a hen called down by the feed.
                    if (h.st == St.Down) h.scratch = -1f;
                }
        }

        // The coop's outlines, and those of the egg hatch if it is there, are
        // pointed at a plain invisible box round the coop instead of its own
        // mesh, so the hens inside don't break up the outline.
        void BoxOutline()
        {
            // Tried once a frame for at most 600 frames, until the outlines exist. _boxed is set
            // before the mesh and paint checks, so a missing coop mesh or paint ends the attempts
            // for good.
            if (_boxed || ++_boxTries > 600) return;
            Transform hatch = transform.Find("egg hatch");
            var all = GetComponents<cakeslice.Outline>();
            var eggs = hatch != null ? hatch.GetComponents<cakeslice.Outline>() : new cakeslice.Outline[0];
            if (all.Length == 0 || (hatch != null && eggs.Length == 0)) return;  // outlines not added yet
            var mine = new List<cakeslice.Outline>(all);
            mine.AddRange(eggs);
            _boxed = true;
            MeshFilter coop = GetComponent<MeshFilter>();
            Material unseen = VittlesPlugin.UnseenPaint();
            if (coop == null || coop.sharedMesh == null || unseen == null) return;
            GameObject bx = new GameObject("coop outline box") { layer = gameObject.layer };
            bx.transform.SetParent(transform, false);
            MeshFilter bf = bx.AddComponent<MeshFilter>();
            bf.sharedMesh = OutlineBox(coop.sharedMesh.bounds);
            MeshRenderer bm = bx.AddComponent<MeshRenderer>();
            bm.sharedMaterial = unseen;
            bm.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            bm.receiveShadows = false;
            foreach (cakeslice.Outline o in mine)
            {
                o.meshRenderer = bm;
                o.meshFilter = bf;
            }
        }

        // A closed box just larger than the given bounds, built once.
        static Mesh OutlineBox(Bounds b)
        {
            if (_box != null) return _box;
            Vector3 m = b.center, s = b.extents + Vector3.one * 0.005f;
            Vector3[] v = new Vector3[8];
            for (int k = 0; k < 8; k++)
                v[k] = m + Vector3.Scale(s, new Vector3((k & 1) != 0 ? 1 : -1, (k & 2) != 0 ? 1 : -1, (k & 4) != 0 ? 1 : -1));
            _box = new Mesh { name = "coop outline box" };
            _box.vertices = v;
            _box.triangles = new int[] {
                0, 2, 3, 0, 3, 1, 5, 7, 6, 5, 6, 4, 4, 6, 2, 4, 2, 0,
                1, 3, 7, 1, 7, 5, 0, 1, 5, 0, 5, 4, 2, 6, 7, 2, 7, 3 };
            _box.RecalculateNormals();
            _box.RecalculateBounds();
            return _box;
        }

        static Mesh _box;

        void Update()
        {
            try
            {
                BoxOutline();
                if (_hens.Count == 0) return;
                Camera cam = Camera.main;
                // Beyond 25 units from the main camera nothing moves and no timer runs, so a
                // distant flock stays as it was. BoxOutline runs before this, so the outlines are
                // still boxed far off.
                if (cam == null || (cam.transform.position - transform.position).sqrMagnitude > 25f * 25f) return;
                float dt = Time.deltaTime;
                bool night = Night();
                foreach (Hen h in _hens)
                {
                    if (h.body == null) continue;
                    float peck = PeckNow(h, dt);

                    float tilt = 0, fwd = 0, lift = 0, swingA = 0, swingB = 0, liftA = 0, liftB = 0, rise = 0;
                    bool walking = false;
                    h.timer -= dt;
                    switch (h.st)
                    {
                        case St.Roost:
                            h.pos = Perch(h.slot);
                            if (h.wait > 0) h.wait -= dt;
                            else { h.wait = R(4f, 12f); h.roostYaw = Quaternion.Euler(0, R(-14f, 14f), 0); }
                            h.yaw = Quaternion.RotateTowards(h.yaw, h.roostYaw, 160f * dt);
                            // A scratch below zero marks a hen called down by Peck. Only such a
                            // hen leaves the perch at night.
                            if (h.timer <= 0 && (!night || h.scratch < 0)) { h.st = St.Down; h.hop = 0; h.hopFrom = Perch(h.slot); h.hopTo = Launch(h.slot); }
                            break;

                        case St.Down:
                        case St.Up:
                            h.hop += dt / 0.45f;
                            float u = Mathf.Clamp01(h.hop);
                            // A hop lasts 0.45 s. The arc 0.4·u·(1−u) peaks at u = 0.5, 0.1 above
                            // the straight line.
                            h.pos = Vector3.Lerp(h.hopFrom, h.hopTo, u) + Vector3.up * (0.4f * u * (1f - u));
                            h.yaw = Quaternion.RotateTowards(h.yaw, Facing(h.hopTo - h.hopFrom), 600f * dt);
                            tilt = (h.st == St.Down ? 12f : -10f) * Mathf.Sin(u * Mathf.PI);  // nose down landing, up leaving
                            lift = 0.014f * Mathf.Sin(u * Mathf.PI);  // legs tucked up in the middle of the hop
                            if (u >= 1)
                            {
                                if (h.st == St.Down)
                                {
                                    bool started = h.scratch < 0;  // called down by the feed
                                    // started reads the mark left by Peck, and setting scratch to
                                    // 0 clears it.
                                    h.st = St.Floor; h.timer = started ? R(20f, 30f) : R(15f, 45f); h.scratch = 0;
                                    h.wait = R(0.3f, 1.2f);
                                    h.pos = h.hopTo; h.target = h.pos;
                                    if (started) { StartPecks(h, 3); h.wait = 0f; }
                                }
                                else { h.st = St.Roost; h.timer = night ? R(120f, 300f) : R(40f, 150f); h.wait = R(2f, 6f); h.roostYaw = Quaternion.Euler(0, R(-10f, 10f), 0); }
                            }
                            break;

                        case St.Floor:
                            if (h.scratch > 0)
                            {
                                h.scratch -= dt;
                                float s = Mathf.Clamp01(1f - h.scratch / ScratchTime);
                                // The first half of a scratch is the left foot,
                                // the second half the right.
                                bool right = s >= 0.5f;
                                // Each half of the scratch is mapped onto 0..1. For example, s =
                                // 0.7 is the right foot at p = 0.4, fully swung out.
                                float p = (right ? s - 0.5f : s) * 2f;
                                Rake(p, out float ang, out float up);
                                if (right) { swingB = ang; liftB = up; }
                                else { swingA = ang; liftA = up; }
                                // While the foot swings out she rocks back and
                                // shifts forward a little.
                                float open = p < 0.4f ? ang / RakeBack : 0f;
                                tilt = -5f * open;
                                fwd = 0.01f * open;
                                // After a scratch there is a 60% chance of two or three pecks.
                                if (h.scratch <= 0) { h.scratch = 0; if (_rnd.NextDouble() < 0.6) StartPecks(h, _rnd.Next(2, 4)); h.wait = R(0.4f, 1.2f); }
                            }
                            else if (!Pecking(h))
                            {
                                if (h.wait > 0) h.wait -= dt;
                                else
                                {
                                    Vector3 d = h.target - h.pos; d.y = 0;
                                    // Within 0.015 of the target counts as arrived.
                                    if (d.magnitude < 0.015f)
                                    {
                                        // Time up, or night: back to her spot below
                                        // the perch and up onto it.
                                        if (h.timer <= 0 || night)
                                        {
                                            h.target = Launch(h.slot);
                                            // She hops only from within 0.02 of her launch point.
                                            // Otherwise she walks there faster, at 0.06 to 0.09,
                                            // and is checked again on arrival.
                                            if ((h.pos - h.target).sqrMagnitude < 0.02f * 0.02f) { h.st = St.Up; h.hop = 0; h.hopFrom = h.pos; h.hopTo = Perch(h.slot); }
                                            else h.speed = R(0.06f, 0.09f);
                                        }
                                        else
                                        {
                                            // Wander a little, scratch, or peck.
                                            double r = _rnd.NextDouble();
                                            // 45% wander, 30% scratch, 25% a run of two or three
                                            // pecks (Next's upper bound is exclusive).
                                            if (r < 0.45) { h.target = Shuffle(h); h.speed = R(0.04f, 0.07f); h.wait = R(0.2f, 0.8f); }
                                            else if (r < 0.75) h.scratch = ScratchTime;
                                            else StartPecks(h, _rnd.Next(2, 4));
                                        }
                                    }
                                    else
                                    {
                                        Quaternion before = h.yaw;
                                        h.yaw = Quaternion.RotateTowards(h.yaw, Facing(d), 200f * dt);
                                        // A proper gait rather than a shuffle: the stride's speed
                                        // swells and shrinks within every step.
                                        float moved = Mathf.Min(d.magnitude, h.speed * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(h.step))) * dt);
                                        h.pos += d.normalized * moved;
                                        // The phase advances by π per StepLength walked, so one
                                        // full leg cycle covers two strides (0.1). Turning adds π
                                        // per 90 degrees, so she steps while turning on the spot.
                                        rise = moved / StepLength * Mathf.PI + Quaternion.Angle(before, h.yaw) / 90f * Mathf.PI;
                                        walking = true;
                                    }
                                }
                            }
                            // The height is pinned to the floor every frame, whatever the walk
                            // did.
                            h.pos.y = _floor.center.y;
                            break;
                    }
                    // The legs blend in over about a sixth of a second and out over about a third.
                    h.walk = Mathf.MoveTowards(h.walk, walking ? 1f : 0f, dt * (walking ? 6f : 3f));
                    h.step += rise;
                    if (h.walk > 0.001f)
                    {
                        // The legs swing against each other, each foot lifting
                        // in its own half of the step.
                        float sway = Mathf.Cos(h.step), raise = Mathf.Sin(h.step);
                        // The legs swing in opposite directions. Leg a lifts while the sine is
                        // positive and leg b while it is negative.
                        swingA += StepSwing * sway * h.walk;
                        liftA += StepLift * Mathf.Max(0f, raise) * h.walk;
                        swingB -= StepSwing * sway * h.walk;
                        liftB += StepLift * Mathf.Max(0f, -raise) * h.walk;
                    }
                    if (h.legA != null)
                    {
                        h.legA.localPosition = _hipA + Vector3.up * (liftA + lift);
                        h.legA.localRotation = Quaternion.Euler(0, 0, swingA);
                        h.legB.localPosition = _hipB + Vector3.up * (liftB + lift);
                        h.legB.localRotation = Quaternion.Euler(0, 0, swingB);
                    }
                    if (h.head != null)
                        // A separate head nods on its own; without one the
                        // whole body dips into the peck.
                        h.head.localRotation = Quaternion.Euler(0, 0, peck);
                    h.body.localPosition = h.pos + h.yaw * new Vector3(fwd, 0, 0);
                    // Without a separate head, the body takes 0.85 of the nod on top of the tilt.
                    h.body.localRotation = h.yaw * Quaternion.Euler(0, 0, (h.head != null ? 0f : peck * 0.85f) + tilt);
                }
            }
            catch (Exception) { }
        }

        // The coop's description: hens fed and for how long, eggs and feed put by.
        internal void Describe()
        {
            ShipItem me = GetComponent<ShipItem>();
            // Only a sold coop gets this description.
            if (me == null || !me.sold) return;
            // Refreshed at most once a second.
            if (Time.time < _nextLook) return;
            _nextLook = Time.time + 1f;
            Hens.Flock f = Hens.Of(this);
            int eggs = Mathf.RoundToInt(f.eggs);
            me.lookText = "";
            int fed = 0;
            float food = 0;
            float today = Hens.Day();
            string feed;  // counts down to when the next feed is due
            try
            {
                for (int i = 0; i < f.fedUntil.Length; i++)
                    if (f.fedUntil[i] > today) { fed++; food = Mathf.Max(food, f.fedUntil[i] - today); }
            }
            catch (Exception) { }
            // For example, food of 2.3 days shows "for 3 days". Under a day, no time is shown.
            feed = fed == 0 ? "hens hungry"
                : fed + " of " + f.fedUntil.Length + " hens fed"
                    + (food >= 1 ? " for " + Mathf.CeilToInt(food) + (Mathf.CeilToInt(food) >= 2 ? " days" : " day") : "");
            me.description = "chicken coop\n" + feed + "\n"
                + (eggs > 0 ? eggs + (eggs == 1 ? " egg" : " eggs") : "no eggs") + ", "
                + Mathf.RoundToInt(f.portions) + " feed put by";
        }
    }
}
