using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    /// <summary>
    /// The skillet: set it on a stove seat and it cooks the stir-fry held in its soup
    /// component - heat, charring and spoiling read off the food's own values.
    /// Cut food falls into it; an empty pan grills one whole piece. `wok` and `sheet`
    /// are the wok and baking-sheet variants.
    /// </summary>
    public class SkilletItem : MonoBehaviour
    {
        public bool wok;
        public bool sheet;
        public StoveCookTrigger grillSeat;
        public float overcook;
        private ShipItemSoup _soup;
        private CookableFoodSoup _cook;
        private Transform _heap;
        private string _sig = "";
        private string _desc;
        private float _nextLook, _nextDesc, _reseatUntil, _nextReseat;
        private int _altFrame = -10;
        private float _alt;
        public bool grillOnLoad;
        // cure: a raw eater goes through the same curing as a bowl of preserve
        private float _cureHours, _nextCure;
        // the three kinds putting in most energy, and what each one has put in
        public int kind0, kind1, kind2;
        [NonSerialized]
        private readonly Dictionary<int, float> _kindE = new Dictionary<int, float>();
        // the load serial last checked for legacy warmth
        private int _seenLoad;
        // the stove it last berthed on, and the seats (StoveSeats) we sit under
        private StoveCookTrigger _seatOn;
        [NonSerialized]
        internal StoveCookTrigger handleOn;
        [NonSerialized]
        internal Vector3 handleLocal;
        // snap-on: set down by eye close to a free stove under it at the stove's height
        private float _nextSnap, _heldAt = -999f;
        [NonSerialized]
        internal Vector3 seatLocalPos;
        [NonSerialized]
        internal int seatFrame = -1;
        [NonSerialized]
        internal Quaternion seatLocalRot = Quaternion.identity;
        private const float SnapReach = 0.15f;
        private const float SnapLevel = 0.08f;
        private const float SnapWindow = 4f;
        // preserved: a cold mix with a preserver in it, and by how much it keeps
        internal bool PreservedNow;
        internal float PreservedBy = 1f;
        private float _nextPreserved;
        // the cure's own clock and raw remainder
        private float _cureClock, _cureRaw;
        private CookableFood _fitFor;
        private float _fitScale = 1f;
        // the pie drawn in the pan
        private Transform _pie;
        private Mesh _pieMesh;
        private string _pieSig = "";
        // the loose dough drawn in the pan
        private Transform _load;
        private string _loadSig = "";
        private const float TipConfirm = 6f;

        /// <summary>
        /// The sheet is flat, with a fixed radius of 0.12. The pans read their radius off the
        /// profile, by height above Bottom.
        /// </summary>
        internal float InnerR(float yLocal) => sheet ? 0.12f : Pack.Interp(wok ? WokInner : Inner, yLocal - Bottom);

        // the cooking area's inner outline as a closed body: rings up the profile, capped
        // at both ends; the skillet's is filled with nested walls too
        internal static Mesh ShadowBody(bool wok)
        {
            Vector2[] profile = wok ? WokInner : Inner;
            float low = profile[0].x;
            // The wok body stops at 66% of its profile height, which is 0.002 + 0.0894 * 0.66,
            // about 0.061. The skillet's stops 0.002 under its top point.
            float high = wok ? Mathf.Lerp(low, profile[profile.Length - 1].x, 0.66f) : profile[profile.Length - 1].x - 0.002f;
            var verts = new List<Vector3>();
            var tris = new List<int>();
            for (int ring = 0; ring <= 6; ring++)
            {
                float y = Mathf.Lerp(low, high, ring / 6f);
                // Each ring is set 0.004 inside the profile and is never under 0.01 across.
                float r = Mathf.Max(0.01f, Pack.Interp(profile, y) - 0.004f);
                Ring(verts, r, Bottom + y);
            }
            for (int ring = 0; ring < 6; ring++)
                for (int s = 0; s < 24; s++)
                {
                    // There are 7 rings of 24 points each. A band joins ring r to ring r+1, and
                    // the last point wraps round to 0.
                    int i0 = ring * 24 + s, i1 = ring * 24 + (s + 1) % 24;
                    int up0 = i0 + 24, up1 = i1 + 24;
                    tris.AddRange(new[] { i0, up0, i1, i1, up0, up1 });
                }
            int bottomCentre = verts.Count;
            verts.Add(new Vector3(0f, Bottom + low, 0f));
            int topCentre = verts.Count;
            verts.Add(new Vector3(0f, Bottom + high, 0f));
            // The top ring starts at index 144. Its cap is wound the other way so that it faces
            // up.
            const int topRing = 6 * 24;
            for (int s = 0; s < 24; s++)
            {
                tris.AddRange(new[] { bottomCentre, s, (s + 1) % 24 });
                tris.AddRange(new[] { topCentre, topRing + (s + 1) % 24, topRing + s });
            }
            if (!wok)
            {
                // Walls go in every 0.025 from the floor radius while they are over 0.015. For
                // example, a floor radius of 0.1305 gives walls at 0.1055, 0.0805, 0.0555 and
                // 0.0305.
                for (float r = Mathf.Max(0.01f, Pack.Interp(profile, low) - 0.004f) - 0.025f; r > 0.015f; r -= 0.025f)
                {
                    int start = verts.Count;
                    Ring(verts, r, Bottom + low);
                    Ring(verts, r, Bottom + high);
                    for (int s = 0; s < 24; s++)
                    {
                        int i0 = start + s, i1 = start + (s + 1) % 24;
                        int up0 = i0 + 24, up1 = i1 + 24;
                        // Each wall is wound both ways, so it is seen from either side.
                        tris.AddRange(new[] { i0, up0, i1, i1, up0, up1, i0, i1, up0, i1, up1, up0 });   // both faces
                    }
                }
            }
            var mesh = new Mesh { name = (wok ? "wok" : "skillet") + " shadow body (Vittles)" };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        private static void Ring(List<Vector3> verts, float radius, float y)
        {
            for (int s = 0; s < 24; s++)
            {
                float ang = Mathf.PI * 2f * s / 24f;
                verts.Add(new Vector3(Mathf.Cos(ang) * radius, y, Mathf.Sin(ang) * radius));
            }
        }

        internal const float Bottom = -0.076f;
        // the floor the heap sits on
        internal const float FloorY = -0.0689f, WokFloorY = -0.074f;

        internal string Pan => wok ? "wok" : (sheet ? "baking sheet" : "skillet");
        internal bool Heated => MindVittles.Heated(Soup);
        // cold is only until a heat arrives: once warm the same energy is a pan's
        internal Dishes.Method Method => !MindVittles.Baked(Soup) && !Heated ? Dishes.Method.Cold
            : MindVittles.Baked(Soup) ? Dishes.Method.Oven : Dishes.Method.Pan;

        internal ShipItemSoup Soup => _soup != null ? _soup : (_soup = GetComponent<ShipItemSoup>());
        internal CookableFoodSoup Cooker => _cook != null ? _cook : (_cook = GetComponent<CookableFoodSoup>());
        internal float Energy => Soup != null ? Soup.currentEnergy + Soup.currentUncookedEnergy : 0f;

        // the piece grilling in the pan's own stove seat
        internal CookableFood Grilling
        {
            get
            {
                if (grillSeat == null) return null;
                var f = grillSeat.currentFood;
                // A destroyed Unity object still compares equal to null, so this hands back a true
                // null in its place.
                return f != null ? f : null;
            }
        }

        // charring: overcook past half the energy, burnt through at three quarters
        internal float Burn
        {
            get
            {
                float e = Energy;
                if (e <= 0.0001f || !VittlesPlugin.Burns.Value) return 0f;
                // Burn is 0 up to overcook at half the energy and 1 at three quarters. For
                // example, with energy 20, overcook 10 gives 0, 12.5 gives 0.5 and 15 gives 1.
                // CookStep caps overcook at 0.8 of the energy, so Burn always reaches 1 before the
                // cap.
                return Mathf.Clamp01((overcook / e - 0.5f) / 0.25f);
            }
        }

        private void Start()
        {
            // A pan loaded with a grilled piece gets 20 s to find it and put it back on its seat.
            if (grillOnLoad) _reseatUntil = Time.time + 20f;  // it doesn't snap home on load
            RefreshHeap(true);
        }

        private void Update()
        {
            try
            {
                if (_reseatUntil > 0f && Time.time >= _nextReseat)
                {
                    _nextReseat = Time.time + 2f;
                    // The retrying stops once a piece is grilling, a piece is put back, or the 20
                    // s window runs out. It retries every 2 s.
                    if (Grilling != null || TryReseat() || Time.time > _reseatUntil) _reseatUntil = 0f;
                }
                var g = Grilling;
                // An inventory slot of 0 or more means the pan is packed away.
                if (g != null && Soup != null && Soup.GetCurrentInventorySlot() >= 0) Release(g);  // packed away: the piece comes out
                FitPiece(Grilling);                                   // too big a piece is sized to the pan
                var seat = Cooker != null ? Cooker.GetCurrentCookTrigger() : null;
                if (seat == null) handleOn = null;
                if (seat != _seatOn)
                {
                    if (_seatOn != null) StoveSeats.Seated(this, _seatOn, false);
                    _seatOn = seat;
                    if (seat != null) StoveSeats.Seated(this, seat, true);
                }
                if (Soup != null && Soup.held != null) _heldAt = Time.time;   // still in a hand
                // turned upside down while being carried: the tip-out, and not a part of the snap
                bool over = Soup != null && Soup.sold && Soup.held != null && transform.up.y < -0.42f;
                // The ask fires only on the frame the pan turns over, so turning it over twice
                // within TipConfirm seconds pours.
                if (over && !_wasOver) TipAsk("turn it over");
                _wasOver = over;
                // set down by eye near a stove, it berths itself
                if (!over && seat == null && !sheet && Time.time - _heldAt < SnapWindow &&
                    Time.time >= _nextSnap) { _nextSnap = Time.time + 0.4f; SnapToEye(); }
                // any energy gets warm from the pan under it, not only the grill
                if (!Heated && Energy > 0.01f && Cooker != null && Cooker.GetCurrentHeat() >= 0.5f)
                {
                    MindVittles.SetHeated(Soup);
                    _nextDesc = 0f;
                }
                // a mix loaded from an older save counts as warmed unless it was freshly cut
                if (_seenLoad != MindVittles.LoadSerial)
                {
                    _seenLoad = MindVittles.LoadSerial;
                    if (MindVittles.LegacyLoad && Energy > 0.01f && !Heated && !MindVittles.Fresh(Soup)) MindVittles.SetHeated(Soup);
                }
                Cure();
                if (Time.time >= _nextPreserved)
                {
                    _nextPreserved = Time.time + 1f;
                    PreservedNow = Energy > 0.01f && !Heated && Dishes.Preserver(Soup) != null;
                    PreservedBy = PreservedNow ? Dishes.KeepsOf(Soup) : 1f;
                }
                if (Time.time >= _nextLook) { _nextLook = Time.time + 0.4f; RefreshHeap(false); RefreshLoad(); }
            }
            catch (Exception) { }
        }

        private void OnDestroy()   // a pan falling through the world must not leave a hot, live piece behind
        {
            try
            {
                Release(Grilling);
                if (_seatOn != null) StoveSeats.Seated(this, _seatOn, false);     // and the stoves stop counting a pan that isn't there
                Pies.Free(ref _pieMesh);
            }
            catch (Exception) { }
        }

        // snap-on: a pan set down near a free stove seat, level with it, berths itself
        // through the seat's own trigger - nearest seat first
        private void SnapToEye()
        {
            var p = Soup; var cook = Cooker; var c = p?.GetComponent<Collider>();
            if (cook == null || p == null || !p.sold || p.held != null || cook.isInTrigger() ||
                p.GetCurrentInventorySlot() >= 0 || c == null) return;
            // free seats in reach, not on this pan itself
            var near = new List<KeyValuePair<float, StoveCookTrigger>>();
            foreach (var h in Physics.OverlapSphere(p.transform.position, 0.3f, ~0, QueryTriggerInteraction.Collide))
            {
                var st = h != null ? h.GetComponent<StoveCookTrigger>() : null;
                if (st == null || st.stove == null || st.currentFood != null || st.stove.held != null ||
                    st.stove.gameObject == p.gameObject || !StoveSeats.Room(cook, st)) continue;
                try { if (Traverse.Create(st.stove).Field("smoker").GetValue<bool>()) continue; }   // smoking racks never take a pan
                catch (Exception) { }
                var pt = st.stove.transform;
                // Both points are put in the stove's own frame, so lo.y is the height off the seat
                // along the stove's up, and hx is the distance across it.
                var lo = pt.InverseTransformPoint(p.transform.position) - pt.InverseTransformPoint(st.transform.position);
                float hx = new Vector2(lo.x, lo.z).magnitude;
                if (Mathf.Abs(lo.y) > SnapLevel || hx >= SnapReach) continue;
                near.Add(new KeyValuePair<float, StoveCookTrigger>(hx, st));
            }
            if (near.Count == 0) return;
            // Nearest seats are tried first. Each one is entered through its own trigger, and the
            // search stops at the first that takes the pan.
            near.Sort((a, b) => a.Key.CompareTo(b.Key));
            foreach (var kv in near)
            {
                kv.Value.OnTriggerEnter(c);
                // Pushing the held time back closes the snap window, so a berthed pan isn't tried
                // again.
                if (cook.isInTrigger()) { _heldAt = -999f; p.UpdateLookText(); return; }
            }
        }

        // take the grilling piece out and settle its body where it is
        internal static void Release(CookableFood g)
        {
            if (g == null) return;
            g.TakeOutOfCooker();
            try
            {
                var fs = g.GetComponent<ShipItem>();
                var irb = fs != null ? fs.GetItemRigidbody() : null;
                if (irb == null) return;
                // On a boat, the body is handed back to the boat's own collider. Otherwise it is
                // put exactly where the item is.
                if (fs.currentActualBoat != null) irb.ForceRigidbodyToWalkCol();
                else
                {
                    irb.transform.position = fs.transform.position;
                    irb.transform.rotation = fs.transform.rotation;
                    var rb = irb.GetComponent<Rigidbody>();
                    // Only a non-kinematic body has its motion stopped.
                    if (rb != null && !rb.isKinematic) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
                }
            }
            catch (Exception) { }
        }

        private void Cure()
        {
            var s = Soup;
            if (s == null || !s.sold || Heated || s.currentUncookedEnergy <= 0.0001f) { _cureHours = 0f; return; }
            // Game hours are gathered every frame, and the count drops to 0 whenever the pan is
            // warmed, empty of raw food, or not sold.
            _cureHours += Time.deltaTime * Sun.sun.timescale;     // game hours gathered every frame
            if (Time.time < _nextCure) return;                    // and the energy cures once a second on that clock
            _nextCure = Time.time + 1f;
            if (Dishes.Curing(s))
                s.Cook(Dishes.CureAmount(s.currentUncookedEnergy, ref _cureClock, ref _cureRaw, _cureHours));
            // The gathered hours are dropped even when nothing is curing, so a later cure doesn't
            // catch up on them.
            _cureHours = 0f;
        }

        // a piece wider than the pan is scaled down to fit, never below 40%
        private void FitPiece(CookableFood g)
        {
            if (g == null) { _fitFor = null; return; }
            try
            {
                if (g != _fitFor)
                {
                    _fitFor = g; _fitScale = 1f;
                    var mf = g.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        var ext = mf.sharedMesh.bounds.size;
                        float across = Mathf.Max(ext.x, ext.z);
                        // This is the pan's width just above the floor, at 92%. For example, if
                        // the radius there is 0.145, the width is 0.267. A piece 0.4 across is
                        // scaled to 0.667, and one 1.0 across is held at 0.4.
                        float bowl = 2f * InnerR(Bottom + (wok ? 0.035f : 0.02f)) * 0.92f;
                        if (across > bowl && across > 1e-4f) _fitScale = Mathf.Max(0.4f, bowl / across);
                    }
                }
                // The scale is set again whenever it drifts, since the seat may change it.
                if (_fitScale < 0.999f && (g.transform.localScale - Vector3.one * _fitScale).sqrMagnitude > 1e-6f)
                    g.transform.localScale = Vector3.one * _fitScale;
            }
            catch (Exception) { }
        }

        // after loading, the grilled piece is found loose near the pan's own seat and put back on it
        private bool TryReseat()
        {
            if (grillSeat == null) return true;               // nothing left to seat on: give up
            CookableFood best = null;
            // Only loose food within 0.09 of the seat counts, and soups, food already in a cooker
            // and held food are passed over.
            float bd = 0.09f;
            foreach (var f in UnityEngine.Object.FindObjectsOfType<CookableFood>())
            {
                if (f == null || f is CookableFoodSoup || f.isInTrigger() || f.GetComponent<ShipItemFood>() == null) continue;
                var item = f.GetComponent<ShipItem>();
                if (item == null || !item.sold || item.held != null) continue;
                float d = Vector3.Distance(f.transform.position, grillSeat.transform.position);
                if (d < bd) { bd = d; best = f; }
            }
            if (best == null) return false;                   // not here yet: keep trying
            best.InsertIntoCookTrigger(grillSeat);
            Soup.UpdateLookText();
            return true;
        }

        /// <summary>
        /// For example, a pan 95% spoiled and fully burnt reads as 3.
        /// </summary>
        internal int LookState()      // the look this pan's food reads as: rotten beats everything, burnt next
        {
            var s = Soup;
            if (s.GetSpoiledPercentage() > 0.9f) return 3;
            if (Burn > 0.4f) return 2;
            return s.GetCurrentCookedPercentage() >= 0.85f ? 1 : 0;
        }

        private int[] Kinds()
        {
            // no kinds recorded: draw the fallback slice
            if (kind0 == 0 && kind1 == 0 && kind2 == 0)
            {
                int fb = Slices.Fallback();
                return new[] { fb, 0, 0 };
            }
            return new[] { kind0, kind1, kind2 };
        }

        // the three ingredients putting in most energy
        private void TopKinds()
        {
            var all = new List<KeyValuePair<int, float>>(_kindE);
            all.Sort((a, b) => b.Value.CompareTo(a.Value));
            // Slots with no kind read 0. Kinds() draws the fallback only when all three are 0.
            kind0 = all.Count > 0 ? all[0].Key : 0;
            kind1 = all.Count > 1 ? all[1].Key : 0;
            kind2 = all.Count > 2 ? all[2].Key : 0;
        }

        internal void RefreshHeap(bool force)
        {
            float energy = Energy;
            int own = Pies.ForPanSafe(this, out bool fromSeat);
            // a pie in the pan is drawn instead of the heap
            Pies.ShowInPan(this, own, fromSeat, ref _pie, ref _pieMesh, ref _pieSig);
            // Roughly one heap piece per 1.1 energy, from 2 up to 46. For example, energy 10 gives
            // 10 pieces, 1 gives 2, and 60 gives 46. A pie in the pan, or almost no energy, draws
            // no heap at all.
            int n = energy <= 0.01f || own != 0 ? 0 : Mathf.Clamp(Mathf.CeilToInt(energy / 1.1f), 2, 46);
            int look = n == 0 ? 0 : LookState();
            int[] k = Kinds();
            bool fresh = n > 0 && FreshCooked();
            // how much of the heap is cabbage, per 5%
            int cab = n > 0 && (Ribbons.IsCabbage(k[0]) || Ribbons.IsCabbage(k[1]) || Ribbons.IsCabbage(k[2]))
                ? Mathf.RoundToInt(Ribbons.CabbageShare(Soup) * 20f) : -1;
            // The heap is rebuilt only when something it draws changes, unless force is set.
            string sig = n + "|" + look + "|" + k[0] + "," + k[1] + "," + k[2] + "|" + (fresh ? 1 : 0) + "|" + cab;
            if (!force && sig == _sig) return;
            if (sig == _sig && _heap != null && !force) return;
            _sig = sig;
            if (_heap == null)
            {
                _heap = new GameObject("stir-fry").transform;
                _heap.gameObject.layer = gameObject.layer;     // on the pan's own layer
                _heap.SetParent(transform, false);
            }
            // the heap grows to fill the pan as food goes in
            float f = Mathf.Sqrt(Mathf.Clamp01(energy / Mathf.Max(1f, VittlesPlugin.Holds.Value)));
            if (wok)
                Heap.Build(_heap, k, n, look, 0.085f, 0.010f + 0.026f * f, WokFloorY, InnerR, 0.024f,
                    GetInstanceID(), Bottom + WokInner[WokInner.Length - 1].x, fresh, Soup, energy);   // height to the wok's own rim
            else
                Heap.Build(_heap, k, n, look, 0.116f, 0.008f + 0.024f * f, FloorY, InnerR, 0.024f, GetInstanceID(),
                    0f, fresh, Soup, energy);
        }

        // the cooking area's inner profile: height above Bottom, radius
        private static readonly Vector2[] Inner =
        {
            new Vector2(0.0071f, 0.1345f), new Vector2(0.0088f, 0.1385f), new Vector2(0.0115f, 0.1403f),
            new Vector2(0.0478f, 0.1624f), new Vector2(0.05f, 0.1636f), new Vector2(0.0509f, 0.1652f)
        };
        private static readonly Vector2[] WokInner =
        {
            new Vector2(0.002f, 0.0301f), new Vector2(0.002f, 0.0547f), new Vector2(0.0071f, 0.0713f),
            new Vector2(0.0136f, 0.0874f), new Vector2(0.0213f, 0.1029f), new Vector2(0.0303f, 0.1177f),
            new Vector2(0.0405f, 0.1317f), new Vector2(0.0517f, 0.1449f), new Vector2(0.064f, 0.1571f),
            new Vector2(0.0773f, 0.1683f), new Vector2(0.0914f, 0.1783f)
        };

        // warmed or baked, and still raw in part or charred: a mix that shows it was cooked here
        internal bool FreshCooked()
        {
            var s = Soup;
            if (s == null || (!Heated && !MindVittles.Baked(s))) return false;
            float e = Energy;
            return s.currentUncookedEnergy > 0.0001f || (e > 0.01f && overcook > 0.04f * e);
        }

        // a cut food, basket to skillet
        internal bool Take(ShipItemFood food)
        {
            var p = Soup;
            if (!p.sold || !food.sold) return false;
            int pk = Slices.KeyOf(food);
            int kind = VFoods.KindOf(food.gameObject);
            if (sheet)
            {
                if (VFoods.IsDough(kind)) { Bake.AddPiece(this, food, kind); return false; }
                VittlesPlugin.Note("The baking sheet is for dough: cut it on a table, set the pieces on, and bake them in an oven.");
                return false;
            }
            // dough goes into an empty pan to bake
            if (VFoods.IsDough(kind) && kind != VFoods.RiceSmall && Energy <= 0.001f && Grilling == null)
            {
                Bake.AddPiece(this, food, kind);
                return false;
            }
            string fn = MindVittles.FoodName(food);
            bool slice = Slices.IsSlice(pk) || fn == "date" || fn == "dates";
            // If DoughIntoMix returns false, the slice is refused. If it returns true, the slice
            // goes on to the checks below.
            if (Bake.HasLoad(p) && slice && !DoughIntoMix()) return false;   // dough in the pan: the dough becomes the base of the mix
            if (Bake.HasLoad(p))
            {
                VittlesPlugin.Note("The " + Pan + " holds dough to bake. Bake it, or take the dough out first.");
                return false;
            }
            if (slice)
            {
                // a whole piece already grilling keeps the pan to itself
                if (Grilling != null) { VittlesPlugin.Note("The " + Pan + " is grilling a whole piece. Take it out first."); return false; }
                AddSlice(food, pk);
                return false;
            }
            if (pk == 1000002) { VittlesPlugin.Note("Cut the lime on a table first: its juice goes in a slice at a time."); return false; }
            if (pk == 1000001) { VittlesPlugin.Note("Cut the sack on a table first: the peas go in by the pile."); return false; }
            if (pk == 1000003 && Energy > 0.001f)
            { VittlesPlugin.Note("Cut the sea biscuit into crumbles on a table to add it to the stir-fry."); return false; }
            // anything else is one whole food for the grill
            var cook = food.GetComponent<CookableFood>();
            if (cook == null || cook is CookableFoodSoup)
            { VittlesPlugin.Note("That does not go in a " + Pan + "."); return false; }
            if (Energy > 0.001f) { VittlesPlugin.Note("The " + Pan + " holds a stir-fry. Cut food on a table first to add it, or grill a whole piece in an empty pan."); return false; }
            if (Grilling != null) { VittlesPlugin.Note("There is a piece in the " + Pan + " already."); return false; }
            // The piece is taken out of any other cooker before it goes into this pan's own seat.
            if (cook.isInTrigger()) cook.TakeOutOfCooker();
            cook.InsertIntoCookTrigger(grillSeat);
            p.UpdateLookText();
            // Only this route returns true. Every other outcome, including a slice joining the
            // mix, returns false.
            return true;
        }

        // a cut slice joins the mix: all of its energy goes in
        private void AddSlice(ShipItemFood food, int ix)
        {
            var p = Soup;
            float before = Energy;
            Vector2 ae = food.GetActualAndPotentialEnergy();   // what the food HAS now, not what it could have
            float incoming = ae.x + ae.y;
            // A slice that would take the pan past Holds (with a 0.01 margin) is refused as a
            // whole, and nothing changes.
            if (before + incoming > VittlesPlugin.Holds.Value + 0.01f)
            { VittlesPlugin.Note(before <= 0.01f ? "That is too much for one " + Pan + "." : "The " + Pan + " is full."); return; }
            // For example, a mix of 9 energy with three kinds gives each kind 3.
            if (_kindE.Count == 0 && before > 0.01f)   // a mix from before the shares were kept: its kinds share what it holds
                foreach (int k in new[] { kind0, kind1, kind2 })
                    if (k > 0) _kindE[k] = before / 3f;
            p.currentEnergy += ae.x;                           // its cooked share joins the mix
            p.currentUncookedEnergy += ae.y;                   // and its raw share stays raw
            p.currentVitamins += food.GetVitamins();
            // the food's own protein, or with KeepProtein on, a share by its kind
            float pro = food.GetProtein();
            if (pro <= 0f && VittlesPlugin.KeepProtein.Value) pro = Slices.ProteinShare(ix);
            p.currentProtein += pro;
            // the food's own salt and rot, scaled out of its state
            var fs = food.GetComponent<FoodState>();
            if (fs != null)
            {
                // The food state's fractions are weighted by the energy per bite.
                p.currentSpoiled += fs.spoiled * food.GetEnergyPerBite();
                p.currentSalted += fs.salted * food.GetEnergyPerBite();
            }
            // Juice adds energy but no kind share, so it never becomes one of the drawn kinds.
            if (!Slices.IsJuice(ix)) { _kindE.TryGetValue(ix, out float eo); _kindE[ix] = eo + incoming; }
            TopKinds();
            // The clearing comes before Record, so the record of a new mix starts with this food
            // alone.
            if (before <= 0.01f)                               // first food sets a clean character
            {
                MindVittles.Clear(p);
                MindVittles.ClearDrinks(p);
                MindVittles.MarkFresh(p);
            }
            MindVittles.Record(p, MindVittles.FoodName(food), incoming);   // what the dish is made of
            // The food is destroyed only after all its values have been read.
            food.DestroyItem();
            try { UISoundPlayer.instance.PlayUISound(UISounds.Heal_Lowfat, 0.7f, 1.15f); }
            catch (Exception) { }
            _nextDesc = 0f;
            p.UpdateLookText();
            try { p.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            RefreshHeap(true);
        }
        // dough lying in the pan becomes the mix's base when food is added: its pieces' energy
        // goes straight in, and the load empties. Returns false to stop the caller's own routing.
        internal bool DoughIntoMix()
        {
            var p = Soup;
            var ld = Bake.LoadOf(p);
            // Returning true with nothing to carry lets the caller go on.
            if (ld == null || ld.kinds.Count == 0) return true;   // nothing to carry
            if (sheet) { VittlesPlugin.Note("The baking sheet is for dough: make a pie in a skillet."); return false; }
            // Past 0.05 progress, the dough counts as already baking.
            if (ld.progress > 0.05f) { VittlesPlugin.Note("That has started baking. Take it out before adding more."); return false; }
            float incoming = 0f;
            var foods = new List<KeyValuePair<ShipItemFood, bool>>();
            for (int i = 0; i < ld.kinds.Count; i++)
            {
                var t = VFoods.Template(ld.kinds[i]);
                var fd = t != null ? t.GetComponent<ShipItemFood>() : null;
                if (fd == null) { VittlesPlugin.Note("The " + Pan + " holds dough to bake. Bake it, or take the dough out first."); return false; }
                var ae = fd.GetActualAndPotentialEnergy();
                incoming += ae.x + ae.y;
                foods.Add(new KeyValuePair<ShipItemFood, bool>(fd, ld.salted[i]));
            }
            // This is checked before anything moves, so a refusal leaves both the dough and the
            // mix as they were.
            if (Energy + incoming > VittlesPlugin.Holds.Value + 0.01f)
            { VittlesPlugin.Note("That is too much dough for one " + Pan + " to be a pie: take some out first."); return false; }
            if (Energy <= 0.01f) { MindVittles.Clear(p); MindVittles.ClearDrinks(p); MindVittles.MarkFresh(p); }
            foreach (var pc in foods)
            {
                var fd = pc.Key;
                var ae = fd.GetActualAndPotentialEnergy();
                float tot = ae.x + ae.y;
                p.currentEnergy += ae.x;
                p.currentUncookedEnergy += ae.y;
                p.currentVitamins += fd.GetVitamins();
                p.currentProtein += fd.GetProtein();
                if (pc.Value) p.currentSalted += fd.GetEnergyPerBite();
                int ix = Slices.KeyOf(fd);
                _kindE.TryGetValue(ix, out float eo); _kindE[ix] = eo + tot;
                MindVittles.Record(p, "dough", tot);
            }
            TopKinds();
            // The load is cleared only after its energy is in the mix, so the dough is counted
            // once.
            Bake.Clear(p);
            RefreshLoad();
            VittlesPlugin.Note("The dough is the base now: the " + Pan + " holds a mix to bake - a pie.");
            _nextDesc = 0f;
            p.UpdateLookText();
            try { p.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            RefreshHeap(true);
            return true;
        }

        // a dry food stirred in by its energy and raw share; a first food sets a clean character
        internal void AddDry(string name, float energy, float rawShare, float prot)
        {
            var p = Soup;
            float before = Energy;
            if (_kindE.Count == 0 && before > 0.01f)   // a mix from before the shares were kept: its kinds share what it holds
                foreach (int k in new[] { kind0, kind1, kind2 })
                    if (k > 0) _kindE[k] = before / 3f;
            p.currentEnergy += energy * (1f - rawShare);
            p.currentUncookedEnergy += energy * rawShare;
            p.currentProtein += prot;
            if (before <= 0.01f)
            {
                MindVittles.Clear(p);
                MindVittles.ClearDrinks(p);
                MindVittles.MarkFresh(p);
            }
            MindVittles.Record(p, name, energy);
            try { UISoundPlayer.instance.PlayUISound(UISounds.Heal_Lowfat, 0.6f, 0.8f); }
            catch (Exception) { }
            _nextDesc = 0f;
            p.UpdateLookText();
            try { p.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            RefreshHeap(true);
        }

        // the loose dough in the pan, drawn piece by piece from its food templates; once it
        // bakes the pieces take the baked product's shape and the cooked or burnt material
        internal void RefreshLoad()
        {
            var ld = Bake.LoadOf(Soup);
            // the bake step: 1 baked, 2 cooked look, 3 burnt
            int step = ld == null ? 0 : ld.progress >= 1.75f ? 3 : ld.progress >= 1.5f ? 2 : ld.progress >= 1f ? 1 : 0;
            // The tenth of progress is part of the signature, so the dough is redrawn every 0.1 of
            // bake.
            string sig = ld == null ? "" : string.Join(",", ld.kinds.ConvertAll(delegate (int k) { return k.ToString(); }).ToArray())
                + "|" + step + "|" + Mathf.FloorToInt(ld.progress * 10f);
            // The drawing is kept only when the signature is unchanged and there is either a
            // drawing or nothing to draw.
            if (sig == _loadSig && (_load != null || ld == null)) return;
            _loadSig = sig;
            if (_load != null) { Destroy(_load.gameObject); _load = null; }
            if (ld == null || ld.kinds.Count == 0) return;
            var holder = new GameObject("dough to bake");
            holder.layer = gameObject.layer;
            holder.transform.SetParent(transform, false);
            _load = holder.transform;
            // a sheet's surface is level: the pieces sit on its top instead of the pan's floor
            float surfY = sheet ? -0.07f : FloorY;
            var spots = LoadSpots(ld.kinds);
            for (int i = 0; i < ld.kinds.Count && i < spots.Count; i++)
            {
                GameObject t;
                if (step <= 0) t = VFoods.Template(ld.kinds[i]);
                else            // baked pieces show the baked product, or the dough's own shape if there is none
                    t = Bake.ProductTemplate(ld.kinds[i], ld.salted[i]) ?? VFoods.Template(ld.kinds[i]);
                if (t == null) continue;
                var mf = t.GetComponent<MeshFilter>();
                var mr = t.GetComponent<MeshRenderer>();
                var cf = t.GetComponent<CookableFood>();
                if (mf == null || mr == null || mf.sharedMesh == null) continue;
                // the template's own material, or its cooked or burnt one as the bake goes on
                Material m = mr.sharedMaterial;
                if (step > 0 && cf != null)
                {
                    // Kind 3 shows its cooked material from the first bake step.
                    string key = step == 3 ? "burntMaterial" : (step == 2 || ld.kinds[i] == VFoods.RiceSmall ? "cookedMaterial" : null);
                    if (key != null) { var mm = Traverse.Create(cf).Field(key).GetValue<Material>(); if (mm != null) m = mm; }
                }
                var piece = new GameObject("dough");
                piece.layer = holder.layer;
                piece.transform.SetParent(holder.transform, false);
                var ext = mf.sharedMesh.bounds;
                // Lifting by the mesh's lowest point sets the piece's bottom on the surface.
                piece.transform.localPosition = new Vector3(spots[i].x, surfY - ext.min.y, spots[i].z);
                piece.transform.localRotation = Quaternion.Euler(0f, spots[i].y, 0f);
                piece.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                piece.AddComponent<MeshRenderer>().sharedMaterial = m;
            }
        }

        // where each loose piece of dough sits (x, turn, z): a ball dead centre, halves side
        // by side, small pieces on a 2x2 grid; a piece with no room left goes to the centre
        private List<Vector3> LoadSpots(List<int> kinds)
        {
            var spots = new List<Vector3>();
            float smallRing = sheet ? 0.062f : 0.056f, smallY = sheet ? 0.064f : 0.056f;
            float pairSpan = sheet ? 0.045f : 0.035f;
            // The grid is [side, row]. A ball needs all four cells, a half takes one side's two
            // cells, and a small piece takes one cell.
            var used = new bool[2, 2];   // occupied [i, s]

            foreach (int kind in kinds)
            {
                bool placed = false;
                if (kind == VFoods.Ball)                           // the ball: one at the centre
                {
                    if (!used[0, 0] && !used[0, 1] && !used[1, 0] && !used[1, 1])     // dead centre for a
                        { used[0, 0] = used[0, 1] = used[1, 0] = used[1, 1] = true;   // lone piece
                          spots.Add(new Vector3(0f, 90f, 0f)); placed = true; }
                }
                else if (kind == VFoods.Half)                     // the half: side by side
                {
                    for (int i = 0; i < 2 && !placed; i++)
                        if (!used[i, 0] && !used[i, 1])
                            { used[i, 0] = used[i, 1] = true;
                              spots.Add(new Vector3(i == 0 ? -pairSpan : pairSpan, 90f, 0f)); placed = true; }
                }
                else                                              // small cut pieces on the grid
                {
                    for (int s = 0; s < 2 && !placed; s++)
                        for (int i = 0; i < 2 && !placed; i++)
                            if (!used[i, s])
                            { used[i, s] = true;
                                // The spot is packed as (x, turn in degrees, z). For example,
                                // kinds [1, 2, 2] give the half on the left side, then the small
                                // pieces at (smallRing, 57, -smallY) and (smallRing, 131, smallY).
                                spots.Add(new Vector3(i == 0 ? -smallRing : smallRing, 20f + 37f * (i + 2 * s), s == 0 ? -smallY : smallY)); placed = true; }
                }
                // Any piece with no cell left is set at the centre, on top of the others.
                if (!placed) spots.Add(Vector3.zero);
            }
            return spots;
        }

        // the stove's cook step: dough in the pan bakes; otherwise a grilled piece cooks, or the
        // mix's raw share cooks first and the rest of the heat turns into overcook (charring)
        internal void CookStep(CookableFoodSoup cook, float addedHeat)
        {
            var p = Soup;
            if (Bake.HasLoad(p)) { Bake.Step(this, cook, addedHeat); _nextDesc = 0f; return; }  // dough in the pan bakes
            float heatBefore = cook.GetCurrentHeat();
            // The warming is set before this step's cooking, so the description and the value read
            // it as warmed from this step on.
            if (heatBefore >= 0.5f && Energy > 0.0001f && !Heated)
            {
                MindVittles.SetHeated(p);                      // warmed through
                _nextDesc = 0f;
            }
            // a mix this place bakes counts as baked from here on
            if (heatBefore >= 0.5f && Energy > 0.0001f && !MindVittles.Baked(p) && Grilling == null
                && Bake.BakesMix(this, Bake.PlaceKind(cook)))
            { MindVittles.SetBaked(p); _nextDesc = 0f; }
            var g = Grilling;
            if (g != null) g.Cook(addedHeat * VittlesPlugin.GrillSpeed.Value, false);   // the piece grills in the seat
            else if (Energy > 0.0001f)
            {
                // Cooking uses the heat as it was before this step. For example, added heat 1 at
                // heat 1 with speed 1 gives 0.011. The raw share takes it first, and only the
                // remainder, once no raw is left, turns into overcook.
                float baseCook = addedHeat * 0.022f * heatBefore * 0.5f * VittlesPlugin.CookSpeed.Value;  // cook rate, times the mod's speed setting
                float raw = p.currentUncookedEnergy;
                if (raw > 0f)
                {
                    float used = Mathf.Min(baseCook, raw);
                    p.Cook(used);                              // raw share cooks through the vanilla food function
                    baseCook -= used;
                }
                if (VittlesPlugin.Burns.Value && p.currentUncookedEnergy <= 0.0001f && baseCook > 0f)
                {
                    // This is read before the overcook grows, so the burnt note shows once, on the
                    // step that crosses 0.99.
                    bool was = Burn >= 0.99f;
                    // Because of the cap at 0.8 of the energy, the overcook can never run past
                    // what the Packed code can hold.
                    overcook = Mathf.Min(overcook + baseCook, Energy * 0.8f);   // and it stops once thoroughly burnt
                    if (!was && Burn >= 0.99f) VittlesPlugin.Note("The stir-fry has burnt.");
                }
                _nextDesc = 0f;
            }
            // the heat builds up while it cooks, up to 2
            float heat = heatBefore + addedHeat * 0.033f * 0.66f;
            cook.SetHeat(Mathf.Min(heat, 2f));
        }

        internal void Particles(ParticleSystem ps)
        {
            if (ps == null) return;
            var em = ps.emission; var main = ps.main; var col = main.startColor.color;
            float heat = Cooker.GetCurrentHeat();
            bool contents = Energy > 0.01f;
            bool visible = contents || Grilling != null;
            // Rotten wins over charring, and charring wins over sizzling.
            if (contents && Soup.GetSpoiledPercentage() > 0.9f)
            { em.rateOverTime = 2f; col = new Color(0.27f, 0.42f, 0.27f, 0.8f); }   // rotten: green sickly plume, even on a cold pan
            else if (contents && Burn > 0.02f && heat > 0.3f)
            { em.rateOverTime = 6f + 18f * Burn; col = new Color(0.22f, 0.21f, 0.2f, 0.75f); }  // charring: dark smoke
            // every food sizzles in a hot pan, not only a grilled piece
            else if (visible && heat >= 0.5f)
            { em.rateOverTime = Mathf.Lerp(5f, 12f, heat - 0.5f); col = new Color(0.85f, 0.85f, 0.85f, Mathf.Lerp(0f, 0.45f, heat - 0.5f)); }
            else { em.rateOverTime = 0f; col.a = 0f; }
            main.startColor = col;
        }

        // take a bowl to the pan: the bowl gets whole servings of the mix, as many as it has
        // room for, and the pan keeps the rest in proportion
        internal void Serve(BowlItem bowl)
        {
            var p = Soup;
            var b = bowl.Bottle;
            if (!p.sold || b == null || !b.sold) return;
            float e = Energy;
            if (Bake.HasLoad(p)) { VittlesPlugin.Note("Take the bread out of the " + Pan + " with an empty hand - a bowl is for soup, stir-fry and puddings."); return; }
            if (e <= 0.01f)
            {
                VittlesPlugin.Note(Grilling != null ? "Click the " + Pan + " with an empty hand to take the piece out - a bowl is for stir-fry and soup." : "The " + Pan + " is empty.");
                return;
            }
            if (bowl.Liquid == VittlesPlugin.LiquidSoup) { VittlesPlugin.Note("That bowl holds soup."); return; }
            // The 0.001 keeps a float just under a whole number, such as 2.9999, from losing a
            // serving.
            int cap = Mathf.FloorToInt(b.GetCapacity() - b.health + 0.001f);   // room left in the bowl, in servings
            if (cap < 1) { VittlesPlugin.Note("That bowl is full."); return; }
            float unit = Mathf.Max(0.5f, VittlesPlugin.BiteEnergy.Value);   // the energy of one serving
            // This is whole servings, at least 1 and no more than the bowl's room. The -0.001
            // keeps an exact multiple from rounding up one more. For example, e=10 and unit=3
            // gives ceil(3.33)=4, cut to 3 if the bowl has room for 3, so the share leaving is
            // min(10, 9)/10 = 0.9.
            int needed = Mathf.Clamp(Mathf.CeilToInt(e / unit - 0.001f), 1, cap);
            float share = Mathf.Min(e, needed * unit) / e;   // what actually leaves the pan
            float burnt = Burn;
            float cooked = p.GetCurrentCookedPercentage();
            bool cold = !Heated;
            // what the dish is worth: a cold mix by its cold dish, a warmed one by how cooked it is, less the burning
            float mult = (cold ? 1f + Dishes.Extra(p, Dishes.Method.Cold, cooked) : (Mathf.Lerp(1f, VittlesPlugin.Bonus.Value, cooked) + Dishes.Extra(p, Method, cooked)) * (1f - burnt));
            // Every per-serving value is read from the pan before it is scaled down below, so
            // these lines must stay ahead of the keep multiplications. Energy carries an extra 1.5
            // and the dish multiplier. Salt carries neither.
            float energy = p.currentEnergy * share * 1.5f * mult / needed;
            float vitamins = p.currentVitamins * share * mult / needed;
            float prot = p.currentProtein * share * mult / needed;
            float salt = p.currentSalted * share / needed;
            float rot = p.GetSpoiledPercentage();
            float pHeat = Mathf.Clamp01(Cooker.GetCurrentHeat());
            int pie = Pies.ForServing(this);
            // a cold mix still curing keeps curing in the bowl: what its raw share would finish at
            bool kept = cold && p.currentUncookedEnergy > 0.0001f && cooked < 0.999f && Dishes.Curing(p);
            float cureMult = kept ? 1f + Dishes.Extra(p, Dishes.Method.Cold, 1f) : 1f;
            // This is what the curing would still add, per serving. The raw share comes at the
            // cured multiplier, and the cooked share gets the gap between the cured and the
            // current multiplier.
            float rawPer = kept ? (p.currentUncookedEnergy * cureMult + p.currentEnergy * Mathf.Max(0f, cureMult - mult)) * share * 1.5f / needed : 0f;
            // Transfer takes the same share before the pan's own values are scaled, so the
            // character follows the food in proportion.
            MindVittles.Transfer(p, bowl, share, bowl.Liquid != VittlesPlugin.LiquidStirFry); bowl.TakeStirFry(needed, energy, vitamins, prot, salt, rot, pHeat,
                LookState(), kind0, kind1, kind2, cold, pie, kept ? cooked : 1f, rawPer);
            // the pan keeps only what it didn't give out
            float keep = 1f - share;
            p.currentEnergy *= keep;
            p.currentUncookedEnergy *= keep;
            p.currentVitamins *= keep;
            p.currentProtein *= keep;
            p.currentSpoiled *= keep;
            p.currentSalted *= keep;
            overcook *= keep;
            foreach (var k in new List<int>(_kindE.Keys)) _kindE[k] *= keep;
            if (Energy < 0.01f) Clear();
            else
            {
                _nextDesc = 0f;
                p.UpdateLookText();
                try { p.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
                RefreshHeap(true);
            }
            try { UISoundPlayer.instance.PlayUISound(UISounds.Heal_Lowfat, 0.6f, 0.9f); }
            catch (Exception) { }
        }

        // a share of the mix taken out: the rest is kept in proportion
        internal void TakeShare(float f)
        {
            var p = Soup;
            // For example, f=0.25 keeps 75% of everything. An f of 1 empties the pan and clears
            // it.
            float keep = 1f - Mathf.Clamp01(f);
            p.currentEnergy *= keep;
            p.currentUncookedEnergy *= keep;
            p.currentVitamins *= keep;
            p.currentProtein *= keep;
            p.currentSpoiled *= keep;
            p.currentSalted *= keep;
            overcook *= keep;
            foreach (var k in new List<int>(_kindE.Keys)) _kindE[k] *= keep;
            if (Energy < 0.01f) Clear();   // nothing worth keeping: the pan clears
            else
            {
                _nextDesc = 0f;
                p.UpdateLookText();
                try { p.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
                RefreshHeap(true);
            }
            try { UISoundPlayer.instance.PlayUISound(UISounds.Heal_Lowfat, 0.6f, 0.9f); }
            catch (Exception) { }
        }

        internal void Clear()
        {
            var p = Soup;
            // Water is zeroed here, so a cleared pan holds nothing at all.
            p.currentWater = 0f;
            p.currentEnergy = 0f;
            p.currentUncookedEnergy = 0f;
            p.currentSpoiled = 0f;
            p.currentVitamins = 0f;
            p.currentProtein = 0f;
            p.currentSalted = 0f;
            overcook = 0f;
            kind0 = kind1 = kind2 = 0;
            _kindE.Clear();
            MindVittles.Clear(p);
            MindVittles.ClearDrinks(p);
            _nextDesc = 0f;
            p.UpdateLookText();
            try { p.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            RefreshHeap(true);
        }

        // hold the use key on a carried pan to tip out whatever it's cooking; 1.3s, so a
        // short press never fires
        internal void OnAlt()
        {
            if (!Soup.sold || Soup.held == null) return;
            // A gap of more than two frames means the key was let go, so the count restarts.
            if (_altFrame < Time.frameCount - 2) _alt = 0f;   // a new hold
            _altFrame = Time.frameCount;
            _alt += Time.deltaTime;
            // Setting the count to -999 keeps a hold that goes on from asking again. Only a fresh
            // press starts over.
            if (_alt > 1.3f) { _alt = -999f; TipAsk("hold the use key"); }
        }

        private float _tipAsked = -99f;

        // two-step tip-out: the first ask only warns, a second one within TipConfirm seconds pours
        private bool _wasOver;
        internal void TipAsk(string how)
        {
            bool loaded = Bake.HasLoad(Soup);
            if ((Energy <= 0.01f && Grilling == null) && !loaded) return;
            // A second ask within TipConfirm seconds pours and resets the clock, so a third ask
            // starts over with a warning.
            if (Time.time - _tipAsked <= TipConfirm) { _tipAsked = -99f; TipOut(); return; }
            _tipAsked = Time.time;
            if (loaded)
            {
                VittlesPlugin.Note("Tip the " + (Bake.LoadOf(Soup).progress >= 1f ? "bread" : "dough") + " out of the " + Pan + "? " + Title(how) + " again to tip it out.");
                return;
            }
            string what = Energy > 0.01f ? DishWord() : "piece";
            VittlesPlugin.Note("Tip out the " + what + " and start over? It is lost for good - " + how + " again to tip it out.");
        }
        private static string Title(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);

        // what the pan holds, in a word
        internal string DishWord()
        {
            try
            {
                var s = Soup; bool cold = !Heated;
                var d = Dishes.Recognise(s, Method);
                return d != null ? d.name.ToLowerInvariant() : cold ? "cold mix"
                    : Method == Dishes.Method.Oven ? Pies.OwnWord(s)
                    : "stir-fry";
            }
            catch (Exception) { return "stir-fry"; }
        }

        internal void TipOut()
        {
            bool loaded = Bake.HasLoad(Soup);
            if (Energy > 0.01f || Grilling != null || loaded)
            {
                Release(Grilling);
                // The dish word must be read here, before Clear, which empties what it is read
                // from.
                bool anything = Energy > 0.01f; string what = anything ? DishWord() : null;   // read before the mix is cleared
                if (anything) Clear();
                // This is read before the pieces are tipped out.
                bool toast = loaded && Bake.LoadOf(Soup).progress >= 1f;   // bread: baked all the way
                if (loaded) { Bake.TipOutPieces(this); RefreshLoad(); Soup.UpdateLookText(); }
                VittlesPlugin.Note(loaded ? "You tip the " + (toast ? "bread" : "dough") + " out of the " + Pan + "." :
                    anything ? "You tip the " + what + " out of the " + Pan + "." : "You tip the piece out of the " + Pan + ".");
                try { UISoundPlayer.instance.PlayLiquidPourSound(); }
                catch (Exception) { }
            }
        }

        // looking at the skillet: what it holds - dough, a grilled piece, or the mix as
        // raw, burning, burnt or rotten - with its meters
        internal void Describe()
        {
            var s = Soup;
            if (s == null || !s.sold) return;
            s.lookText = "";
            // The description is cached for 0.5 s. Setting _nextDesc to 0 anywhere forces a fresh
            // one.
            if (_desc != null && Time.time < _nextDesc) { s.description = _desc; return; }
            _nextDesc = Time.time + 0.5f;
            float e = Energy;
            var loaded = Bake.LoadOf(s);
            if (loaded != null && loaded.kinds.Count > 0)
            {
                int balls = 0, halves = 0, bits = 0, cookedRice = 0;
                foreach (int k in loaded.kinds) { if (k == VFoods.Ball) balls++; else if (k == VFoods.Half) halves++; else if (k == VFoods.RiceSmall) cookedRice++; else bits++; }
                var parts = new List<string>();
                if (balls > 0) parts.Add(balls + (balls == 1 ? " ball" : " balls"));
                if (halves > 0) parts.Add(halves + (halves == 1 ? " half" : " halves"));
                if (bits > 0) parts.Add(bits + (bits == 1 ? " small piece" : " small pieces"));
                if (cookedRice > 0) parts.Add(cookedRice + " cooked rice");
                string liveB = Readout(loaded);
                // Whether a meter is showing decides the wording Bake.State gives.
                bool pendingB = liveB.IndexOf("%</b>", StringComparison.Ordinal) >= 0;   // a live meter is showing
                _desc = Pan + " of " + (loaded.progress >= 1f ? "bread" : "dough") + "\n" + string.Join(", ", parts.ToArray())
                    + " - " + Bake.State(loaded, !pendingB) + liveB;
            }
            else if (Grilling != null) _desc = Pan + ", grilling" + Readout(null);
            else if (e <= 0.01f) _desc = Pan;
            else
            {
                float burnt = Burn;
                bool cold = !Heated;
                // the same reading as the look (Dishes.Recognise)
                var read = Dishes.Recognise(s, Method);
                string dish = read != null ? read.name.ToLowerInvariant()
                    : cold ? "cold mix" : Method == Dishes.Method.Oven ? Pies.OwnWord(s) : "stir-fry";
                if (read == null && cold)   // a cold mix that would be a dish once cooked is named after it
                {
                    var src = Dishes.Recognise(s, Dishes.Method.Pan) ?? Dishes.Recognise(s, Dishes.Method.Oven);
                    if (src != null) dish = "uncooked " + src.name.ToLowerInvariant();
                }
                string words = s.GetSpoiledPercentage() > 0.9f ? "rotten " + dish
                    : burnt >= 0.99f ? "burnt " + dish
                    : burnt > 0f ? "burning " + dish
                    : cold || s.GetCurrentCookedPercentage() >= 0.99f ? dish : "raw " + dish;
                if (cold) words += Dishes.CuringWords(s);
                _desc = Pan + " of " + words + "\n" + Mathf.RoundToInt(e) + " / " + Mathf.RoundToInt(VittlesPlugin.Holds.Value) + Readout(null);
            }
            s.description = _desc;
        }

        // the meters under the description: cooking (only on a stove seat) and freshness,
        // for the dough's bake, the grilled piece, or the mix
        internal string Readout(Bake.Load ld)
        {
            try
            {
                var p = Soup;
                if (p == null) return "";
                bool onSeat = Cooker != null && Cooker.GetCurrentCookTrigger() != null;   // on a stove seat
                if (ld != null && ld.kinds.Count > 0)
                    return onSeat ? CookReadout.Cooking(CookReadout.FromBake(ld.progress)) : "";
                var grill = Grilling;
                if (grill != null)
                {
                    var e = grill.GetComponent<ShipItemFood>();
                    var fsG = grill.GetComponent<FoodState>();
                    return (onSeat && e != null ? CookReadout.Cooking(e.amount) : "")
                        + (fsG != null ? CookReadout.Freshness(fsG.spoiled / 0.9f) : "");
                }
                float energy = Energy;
                if (energy <= 0.01f) return "";
                // past cooked, the overcook carries the meter on toward burnt
                float cooked = p.GetCurrentCookedPercentage();
                // Up to 0.99 cooked, the meter shows the cooking. Past it, the meter starts at 1
                // and carries on by the overcook.
                float burnOver = cooked < 0.99f ? cooked : 1f + (VittlesPlugin.Burns.Value ? CookReadout.FromOvercook(overcook / energy) : 0f);
                // Freshness reads full spoilage at 0.9, the same mark LookState uses for rotten.
                return (onSeat ? CookReadout.Cooking(burnOver) : "") + CookReadout.Freshness(p.GetSpoiledPercentage() / 0.9f);
            }
            catch (Exception) { return ""; }
        }

        // the pan's state in one packed float: 0 empty, 1 grilling a piece, else the
        // overcook code and the three kinds
        internal float Packed()
        {
            float e = Energy;
            if (e <= 0.01f) return Grilling != null ? 1f : 0f;
            // The code is 2 plus the burn ratio overcook/e over 0.8, put on 0..61, so codes run
            // 2..63 and never clash with 0 (empty) or 1 (grilling). For example, overcook at 0.8
            // of the energy gives 61, so the code is 63. One step of the code is about 0.013 of
            // the energy.
            return Pack.Encode(2 + Mathf.Clamp(Mathf.RoundToInt(
                Mathf.Clamp01(overcook / e / 0.8f) * 61f), 0, 61),
                Slices.IdOf(kind0), Slices.IdOf(kind1), Slices.IdOf(kind2));
        }
        internal void Unpacked(float v)
        {
            Pack.Decode(v, out int code, out int a, out int b, out int c);
            float e = Energy;
            grillOnLoad = code == 1;
            // This reverses the packing in Packed, scaled by the energy the soup holds right now,
            // so the soup's energies must be loaded before this runs. With no energy, overcook
            // stays 0. For example, code 63 with energy 20 gives 61/61 * 0.8 * 20 = 16.
            overcook = code >= 2 && e > 0f ? (code - 2) / 61f * 0.8f * e : 0f;
            kind0 = Slices.PrefabOfId(a);
            kind1 = Slices.PrefabOfId(b);
            kind2 = Slices.PrefabOfId(c);
            // Only kind0 to kind2 are packed, so the energy shares are lost across a load.
            _kindE.Clear();                                // the shares restart with the kinds: next food sets them up
            if (grillOnLoad) _reseatUntil = Time.time + 20f;
            _nextDesc = 0f;
            _sig = "";
        }
    }
}
