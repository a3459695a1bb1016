using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using SailwindProvisions;
using UnityEngine;

namespace Vittles
{
    // Dough goes into a skillet or onto a baking sheet and BAKES in an oven: a ball of dough
    // becomes a loaf, two halves a pair of baguettes, four pieces four buns.
    //
    // The ovens are Better Stoves' slots of kind "Oven" (and the gridiron, kind "Grill").
    // Arm substitutes Better Stoves' GRSlot field `OvenTakes` with our own rule and hooks the
    // stove click to remember which slot the pointer was nearer.
    //
    // The bake lives in one static dictionary keyed on the pan's save id, written to the
    // save's mod data and read back on load. `progress` counts 0..1 raw, 1..1.5 baked,
    // 1.5..2 burnt.
    internal static class Bake
    {
        /// <summary>
        /// Key of this mod's entry in the save's mod data. BeforeSave overwrites it on every save.
        /// </summary>
        private const string Key = "Vittles.bake";

        internal class Load
        {
            /// <summary>
            /// The thresholds here match State: 1.5 starts "burning", 1.75 reads "burnt". Step caps
            /// the value at 2.
            /// </summary>
            public float progress;              // 0..1 raw, 1..1.5 baked, 1.5..2 burnt
            public bool saidDone, saidBurn;
            /// <summary>
            /// kinds and salted are parallel lists: index i of each describes the same piece, so
            /// they are always added to and removed from together.
            /// </summary>
            public List<int> kinds = new List<int>();
            public List<bool> salted = new List<bool>();
            /// <summary>
            /// Starts at -1 so the first Step always advances.
            /// </summary>
            public int stepFrame = -1;
        }
        /// <summary>
        /// Keyed on the pan's save id, not on the instance, so a bake survives a save and load.
        /// AddPiece and Clear never use id 0.
        /// </summary>
        private static readonly Dictionary<int, Load> _loads = new Dictionary<int, Load>();
        /// <summary>
        /// Slot kinds by cook trigger instance id. The whole cache is dropped once it passes 512
        /// entries.
        /// </summary>
        private static readonly Dictionary<int, string> _placeKinds = new Dictionary<int, string>();

        // What the stove's description read before the pan's state was appended, when a pan
        // was last seen on it, and the text last written.
        private static readonly Dictionary<ShipItem, string> _stoveBase = new Dictionary<ShipItem, string>();
        private static readonly Dictionary<ShipItem, float> _stoveSeen = new Dictionary<ShipItem, float>();
        private static readonly Dictionary<ShipItem, string> _stoveLast = new Dictionary<ShipItem, string>();

        private const float BakeEnergy = 40f;

        // Cached accessor for the GRSlot's kind field.
        private static FieldInfo _kindField;

        // A pan's identity, for the dictionary that outlives its instances - the saveable's
        // id. 0 for a pan we have no id for: no bake.
        private static int IdOf(UnityEngine.Component c)
        {
            SaveablePrefab sp = c != null ? c.GetComponent<SaveablePrefab>() : null;
            return sp != null ? sp.instanceId : 0;
        }

        internal static Load LoadOf(UnityEngine.Component pan)
        {
            Load l;
            // A pan without a SaveablePrefab looks up id 0.
            return _loads.TryGetValue(IdOf(pan), out l) ? l : null;
        }
        internal static bool HasLoad(UnityEngine.Component pan)
        {
            Load l = LoadOf(pan);
            // A load with no pieces counts as empty.
            return l != null && l.kinds.Count > 0;
        }
        internal static void Clear(UnityEngine.Component pan)
        {
            int id = IdOf(pan);
            if (id != 0) _loads.Remove(id);
        }

        // Room in a pan, in quarters (a pan is 4): a ball fills a pan entirely, halves two,
        // small pieces one.
        private static float Units(int kind, bool sheet)
        {
            // Kind 0 takes 4 units, kind 1 takes 2, any other kind takes 1. Two halves fill a pan
            // (2 + 2 = 4). A ball fits only into an empty pan.
            return kind == VFoods.Ball ? 4f : kind == VFoods.Half ? 2f : 1f;
        }
        private static float Room(bool sheet) { return 4f; }

        // One dough at a time, INTO the load. Returns true (and consumes the held dough) on
        // success; a message explains a refusal.
        internal static bool AddPiece(SkilletItem sk, ShipItemFood food, int kind)
        {
            if (sk.wok)
            {
                VittlesPlugin.Note("A wok does not bake. Bake dough in a skillet or on a baking sheet, in an oven.");
                return false;
            }
            Load l = LoadOf(sk.Soup);
            int id = IdOf(sk.Soup);
            // Checked before a load is created, so a pan without an id never gets an entry.
            if (id == 0) return false;        // no identity to key the load on
            float used = 0f;
            if (l != null) for (int i = 0; i < l.kinds.Count; i++) used += Units(l.kinds[i], sk.sheet);
            // The 0.01 margin absorbs float rounding. Three small pieces plus one gives 4, which
            // is accepted; a fifth would make 5 and is refused.
            if (used + Units(kind, sk.sheet) > Room(sk.sheet) + 0.01f)
            {
                VittlesPlugin.Note("The " + (sk.sheet ? "baking sheet" : "skillet")
                    + " is full: one ball, two halves or four small pieces of dough (a loaf, two baguettes or four buns).");
                return false;
            }
            if (l == null) { l = new Load(); _loads[id] = l; }
            // Only a load that already exists can refuse here, since a new one starts at 0. Up to
            // 0.05 of progress still counts as fresh dough.
            if (l.progress > 0.05f)
            {
                VittlesPlugin.Note("That has started baking. Take it out before adding fresh dough.");
                return false;
            }
            FoodState fs = food.GetComponent<FoodState>();
            l.kinds.Add(kind);
            // Salt is read from the dough before it is destroyed on the next line.
            l.salted.Add(fs != null && fs.salted >= 0.5f);
            food.DestroyItem();
            // A failing sound does not undo the add.
            try { UISoundPlayer.instance.PlayUISound(UISounds.buttonPress, 0.7f, 1f); } catch (Exception) { }
            sk.Soup.UpdateLookText();
            sk.RefreshLoad();
            return true;
        }

        // What the slot under this pan IS, by Better Stoves' GRSlot kind - its ToString,
        // read once per slot and cached. Returns null without Better Stoves' GRSlot.
        internal static string PlaceKind(CookableFood cook)
        {
            try
            {
                StoveCookTrigger tr = cook != null ? cook.GetCurrentCookTrigger() : null;
                if (tr == null) return null;
                int id = tr.GetInstanceID();
                string known;
                // A slot's kind is cached only once it has read as non-null, so a slot that read
                // null is read again on the next call.
                if (_placeKinds.TryGetValue(id, out known)) return known;
                UnityEngine.Component grSlot = tr.GetComponent("GRSlot");
                if (grSlot == null) return null;
                // The field is looked up again whenever the GRSlot type differs from the one it
                // was taken from.
                if (_kindField == null || _kindField.DeclaringType != grSlot.GetType())
                    _kindField = grSlot.GetType().GetField("kind", BindingFlags.Public | BindingFlags.Instance);
                object kind = _kindField != null ? _kindField.GetValue(grSlot) : null;
                string name = kind != null ? kind.ToString() : null;
                if (name != null) { if (_placeKinds.Count > 512) _placeKinds.Clear(); _placeKinds[id] = name; }
                return name;
            }
            catch (Exception) { return null; }
        }

        // Where dough BAKES: an oven slot or the gridiron.
        internal static bool Bakes(string place)
        {
            return place == "Oven" || place == "Grill";
        }
        internal static bool BakesMix(SkilletItem sk, string place)
        {
            // An oven takes any pan. The gridiron takes only a plain skillet, not a wok or a
            // sheet.
            return place == "Oven" || (place == "Grill" && sk != null && !sk.wok && !sk.sheet);
        }

        // Advances whatever baking is in this pan, while it sits on a slot that bakes.
        // Frame-memoized: it may be called more than once in the same frame.
        internal static void Step(SkilletItem sk, CookableFoodSoup cook, float addedHeat)
        {
            Load l = LoadOf(sk.Soup);
            if (l == null) return;
            float heat = ((CookableFood)cook).GetCurrentHeat();
            string place = PlaceKind(cook);
            if (Bakes(place))
            {
                // Several calls in one frame advance only once. The early return also skips the
                // heat update below.
                if (l.stepFrame == Time.frameCount) return;
                l.stepFrame = Time.frameCount;
                // Below 0.25 heat nothing bakes. BakeMinutes is floored at half a minute. With 10
                // minutes, raw turns baked after 600 s, starts burning at 900 s and stops at 2
                // after 1200 s.
                float dt = heat >= 0.25f ? Time.deltaTime / (Mathf.Max(0.5f, VittlesPlugin.BakeMinutes.Value) * 60f) : 0f;
                // The notes fire only when progress crosses a threshold, and only once per load.
                bool wasFresh = l.progress >= 1f, wasOver = l.progress >= 1.5f;
                l.progress = Mathf.Min(2f, l.progress + dt);
                if (!wasFresh && l.progress >= 1f && !l.saidDone)
                { l.saidDone = true; VittlesPlugin.Note("The bread is baked. Take it out before it burns."); }
                if (!wasOver && l.progress >= 1.5f && !l.saidBurn)
                { l.saidBurn = true; VittlesPlugin.Note("The bread is burning!"); }
                StoveText(cook, sk);
                sk.RefreshLoad();
            }
            else if (heat >= 0.5f && Time.time > _noOvenNote)
            {
                _noOvenNote = Time.time + 20f;
                VittlesPlugin.Note("Dough bakes in an oven: the Brick Galley's or the Camboose's, or on the Brodie's gridiron.");
            }
            // Off a baking slot this runs on every call. With addedHeat 1 the heat rises by
            // 0.02178, capped at 2.
            heat += addedHeat * 0.033f * 0.66f;
            cook.SetHeat(Mathf.Min(heat, 2f));
        }
        private static float _noOvenNote;

        // The word the pan's state reads.
        internal static string State(Load l, bool number = true)
        {
            if (l == null || l.kinds.Count == 0) return "";
            if (l.progress >= 1.75f) return "burnt";
            if (l.progress >= 1.5f) return "burning";
            if (l.progress >= 1f) return "baked";
            if (l.progress <= 0.001f) return "raw dough";
            // A progress of 0.374 reads "baking 37%".
            return number ? "baking " + Mathf.FloorToInt(l.progress * 100f) + "%" : "baking";
        }

        // ---- the station's reading ------------------------------------------
        // The stove's description gets the pan's name and its state appended, rebuilt from a
        // cached base part (refreshed whenever something else rewrites the description), so
        // a removed pan drops the line once Tick forgets the stove.
        private static void StoveText(CookableFood cook, SkilletItem sk)
        {
            try
            {
                StoveCookTrigger tr = cook.GetCurrentCookTrigger();
                ShipItem stove = tr != null ? tr.stove : null;
                if (stove == null) return;
                string now = stove.description ?? "";
                string basePart;
                string last;
                // The first time a stove is seen, its current description becomes the base.
                if (!_stoveBase.TryGetValue(stove, out basePart)) { basePart = now; _stoveBase[stove] = basePart; }
                else if (_stoveLast.TryGetValue(stove, out last) && now != last) { basePart = now; _stoveBase[stove] = basePart; }
                _stoveSeen[stove] = Time.time;
                // The base, then a newline if the base is not empty, then the pan's name and its
                // state.
                string text = basePart + (basePart.Length > 0 ? "\n" : "") + sk.Pan + ": " + State(LoadOf(sk.Soup));
                // Written only when it changes.
                if (stove.description != text) stove.description = text;
                _stoveLast[stove] = text;
            }
            catch (Exception) { }
        }

        // Forget a stove no pan has been seen on for a few seconds and restore its own
        // description.
        internal static void Tick()
        {
            if (_stoveSeen.Count == 0) return;
            List<ShipItem> stale = new List<ShipItem>();
            foreach (KeyValuePair<ShipItem, float> kv in _stoveSeen)
                if (kv.Key == null || Time.time - kv.Value > 3f) stale.Add(kv.Key);
            foreach (ShipItem s in stale)
            {
                string basePart;
                // A stove still alive gets its base description back before its entries are
                // dropped.
                if (s != null && _stoveBase.TryGetValue(s, out basePart)) s.description = basePart;
                _stoveSeen.Remove(s);
                if (s != null) { _stoveBase.Remove(s); _stoveLast.Remove(s); }
            }
        }

        // ---- the exit ---------------------------------------------------------
        // Remove one piece from the pan: unbaked it comes out as dough, baked as the finished
        // thing. Returns null on an empty pan.
        internal static ShipItemFood TakePiece(SkilletItem sk, Vector3 shift = default(Vector3))
        {
            Load l = LoadOf(sk.Soup);
            // Pieces come out last-in, first-out.
            if (l == null || l.kinds.Count == 0) return null;
            int last = l.kinds.Count - 1;
            int kind = l.kinds[last];
            bool salted = l.salted[last];
            Vector3 at = sk.transform.position + Vector3.up * 0.2f + shift;
            Quaternion rot = sk.transform.rotation;
            ShipItemFood f;
            // Below 1 the piece is returned as dough. Progress stays with the pieces left in the
            // pan.
            if (l.progress < 1f)
            {
                f = VFoods.Spawn(kind, at, rot);
                if (f != null)
                {
                    FoodState fs = f.GetComponent<FoodState>();
                    if (fs != null && salted) fs.salted = 1f;            // came in salted
                }
            }
            else
            {
                f = Product(kind, salted, at, rot);
                if (f != null)
                {
                    // The amount follows the bake: buns grow with it, a loaf or baguette
                    // reads half while baked and more as it burns.
                    float p = l.progress;
                    // A bun at 1.5 gives Lerp(1, 2.2, 0.5) = 1.6. A loaf at 1.625 gives Lerp(0.75,
                    // 1.5, 0.5) = 1.125. Any non-bun below 1.5 gives 0.5.
                    f.amount = kind == VFoods.RiceSmall ? Mathf.Lerp(1f, 2.2f, Mathf.InverseLerp(1f, 2f, p))
                        : p < 1.5f ? 0.5f : p < 1.75f ? Mathf.Lerp(0.75f, 1.5f, Mathf.InverseLerp(1.5f, 1.75f, p)) : Mathf.Lerp(1.5f, 2.2f, Mathf.InverseLerp(1.75f, 2f, p));
                    VittlesPlugin.Log.LogInfo("Vittles (bake): '" + f.name + "' taken out at " + p.ToString("0.00", CultureInfo.InvariantCulture) + " (" + State(l) + ") -> look " + f.amount.ToString("0.00", CultureInfo.InvariantCulture) + ".");
                    FoodState fs = f.GetComponent<FoodState>();
                    if (fs != null)
                    {
                        // The finished item starts fresh: neither spoiled nor dried.
                        fs.spoiled = 0f; fs.dried = 0f;
                        if (salted) fs.salted = 1f;
                    }
                    try { CookableFood cf = f.GetComponent<CookableFood>(); if (cf != null) cf.UpdateMaterial(); }
                    catch (Exception) { }
                }
            }
            // If nothing could be spawned, the piece stays in the pan.
            if (f == null) return null;
            l.kinds.RemoveAt(last);
            l.salted.RemoveAt(last);
            // An emptied load is removed entirely, so the next dough starts again from 0 progress.
            if (l.kinds.Count == 0) Clear(sk.Soup);
            sk.Soup.UpdateLookText();
            sk.RefreshLoad();
            return f;
        }

        // Take up to eight pieces out and set each down a little apart.
        internal static int TipOutPieces(SkilletItem sk)
        {
            int n = 0;
            Vector3 right = sk.transform.right; right.y = 0f;
            // The pan's right axis is flattened onto the horizontal. If the pan points straight up
            // or down, world right is used instead.
            right = right.sqrMagnitude > 0.0001f ? right.normalized : Vector3.right;
            while (n < 8 && HasLoad(sk.Soup))
            {
                // The offsets are -0.15, -0.05, 0.05 and 0.15 for the first four pieces, centred
                // on the pan.
                ShipItemFood f = TakePiece(sk, right * (0.1f * (n - 1.5f)));
                if (f == null) break;
                n++;
            }
            // This covers pieces left when a spawn failed or when more than eight were in the pan.
            if (HasLoad(sk.Soup))               // whatever could not come out is dropped
            {
                Clear(sk.Soup);
                sk.RefreshLoad();
                sk.Soup.UpdateLookText();
            }
            return n;
        }

        // A baked piece becomes the finished thing: loaf, baguette or bun.
        private static ShipItemFood Product(int kind, bool salted, Vector3 at, Quaternion rot)
        {
            int item;
            switch (kind)
            {
                case VFoods.Ball: item = salted ? VFoods.SaltedLoaf : -1; break;          // a ball: a loaf
                case VFoods.Half: item = salted ? VFoods.SaltedBaguette : VFoods.Baguette; break;         // a half: a baguette
                case VFoods.RiceSmall: item = VFoods.RiceCake; break;                       // a rice ball: a rice cake
                // -2 and -1 are markers handled below, not item numbers.
                default: item = salted ? -2 : VFoods.Bun; break;
            }
            if (item >= 0) return VFoods.Spawn(item, at, rot);
            if (item == -2)          // the provisions' food template, unsalted
            {
                ShipItemFood biscuit = Spawned(Provisions.FoodTemplate(3), at, rot);
                FoodState fs = biscuit != null ? biscuit.GetComponent<FoodState>() : null;
                if (fs != null) fs.salted = 0f;
                return biscuit;
            }
            // The unsalted loaf: the game's own item, found through its donor.
            int idx = VFoods.Donor(VFoods.Ball);
            // With no donor this returns null, so TakePiece leaves the piece in the pan.
            if (idx < 0) return null;
            return Spawned(PrefabsDirectory.instance.directory[idx], at, rot);
        }

        // The template of whatever a piece of this kind bakes into. Null when there is none.
        internal static UnityEngine.GameObject ProductTemplate(int kind, bool salted)
        {
            switch (kind)
            {
                case VFoods.Ball:
                    if (salted) return VFoods.Template(VFoods.SaltedLoaf);
                    int idx = VFoods.Donor(VFoods.Ball);
                    // Unlike Product, this checks PrefabsDirectory.instance and returns null
                    // without it.
                    return idx >= 0 && PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory[idx] : null;
                case VFoods.Half: return VFoods.Template(salted ? VFoods.SaltedBaguette : VFoods.Baguette);
                case VFoods.RiceSmall: return VFoods.Template(VFoods.RiceCake);
                default:
                    return salted ? Provisions.FoodTemplate(3) : VFoods.Template(VFoods.Bun);
            }
        }

        // An item copied from a template: instantiated, marked sold, registered to save.
        private static ShipItemFood Spawned(UnityEngine.GameObject t, Vector3 at, Quaternion rot)
        {
            if (t == null) return null;
            UnityEngine.GameObject go = UnityEngine.Object.Instantiate(t, at, rot);
            ShipItemFood f = go.GetComponent<ShipItemFood>();
            // A copy without ShipItemFood is destroyed rather than left in the world.
            if (f == null) { UnityEngine.Object.Destroy(go); return null; }
            f.sold = true;
            SaveablePrefab sp = go.GetComponent<SaveablePrefab>();
            // Registering makes the new item part of the save.
            if (sp != null) sp.RegisterToSave();
            return f;
        }

        // ---- Better Stoves -----------------------------------------------------------------
        // Better Stoves' GRSlot.OvenTakes: never a wok; a skillet or a baking sheet bakes
        // when ovens have doors, on a sheet, in an oven slot, or when the pointer was last
        // aimed nearer the oven slot.
        internal static bool OvenTakes(CookableFood f)
        {
            SkilletItem sk = f != null ? f.GetComponent<SkilletItem>() : null;
            if (sk == null || sk.wok) return false;
            // With door ovens, any skillet or sheet is accepted.
            if (DoorOven()) return true;
            if (sk.sheet) return true;
            string place = PlaceKind(f);
            if (place == "Oven") return true;
            // The aim counts only on the click's frame or the next one.
            return _aimOven && Time.frameCount - _aimFrame <= 1;
        }

        // Better Stoves' static GRSlot.DoorOven flag - read once; false without it.
        private static bool? _doorOven;
        internal static bool DoorOven()
        {
            // Cached after the first read. A failed read stays false for the session.
            if (_doorOven.HasValue) return _doorOven.Value;
            try
            {
                Type t = VittlesPlugin.ModType("BetterStoves.GRSlot");
                FieldInfo f = t != null ? AccessTools.Field(t, "DoorOven") : null;
                // The type is checked before the cast, so a non-bool field reads as false.
                _doorOven = f != null && f.FieldType == typeof(bool) && (bool)f.GetValue(null);
            }
            catch (Exception) { _doorOven = false; }
            return _doorOven.Value;
        }

        // ---- wiring -----------------------------------------------------------------
        // Last pointer aim at a stove with both an oven and an eye slot (nearer one wins).
        private static int _aimFrame = -10;
        private static bool _aimOven;

        // Hands our rule to Better Stoves' GRSlot.OvenTakes and hooks the stove click,
        // ahead of Better Stoves' own prefix.
        internal static void Arm(Harmony h)
        {
            try
            {
                Type t = VittlesPlugin.ModType("BetterStoves.GRSlot");
                FieldInfo f = t != null ? AccessTools.Field(t, "OvenTakes") : null;
                if (f == null)
                {
                    VittlesPlugin.Log.LogInfo("Vittles: Better Stoves not found - no oven to bake in (Vittles bakes in its Brick Galley, Camboose and Brodie).");
                    return;
                }
                // Replaces the delegate held in Better Stoves' static field. This stays in effect
                // even if the click hook below cannot be made.
                f.SetValue(null, new Func<CookableFood, bool>(OvenTakes));
                MethodBase click = AccessTools.Method(typeof(ShipItemStove), "OnItemClick");
                if (click != null)
                    h.Patch(click, new HarmonyMethod(typeof(Bake), "BeforeStoveClick") { priority = 800 });
                VittlesPlugin.Log.LogInfo("Vittles: Better Stoves found - its Brick Galley and Camboose ovens and the Brodie's gridiron bake.");
            }
            catch (Exception e)
            {
                VittlesPlugin.Log.LogWarning("Vittles: could not reach Better Stoves' ovens - " + e.Message);
            }
        }

        // Before a stove click: a baking sheet on a stove without an oven slot is refused;
        // on a stove with an oven and an eye slot, remember which one the pointer is nearer.
        public static bool BeforeStoveClick(ShipItemStove __instance, PickupableItem heldItem, ref bool __result)
        {
            try
            {
                SkilletItem sk = heldItem != null ? heldItem.GetComponent<SkilletItem>() : null;
                // Returning true lets the stove's own click run.
                if (__instance == null || sk == null) return true;
                StoveCookTrigger oven = null;
                StoveCookTrigger eye = null;
                bool grill = false;
                if (__instance.slots != null)
                {
                    foreach (StoveCookTrigger slot in __instance.slots)
                    {
                        UnityEngine.Component grSlot = slot != null ? slot.GetComponent("GRSlot") : null;
                        if (grSlot == null) continue;
                        // Any exception here lands in the catch below, which lets the click
                        // through.
                        string kind = grSlot.GetType().GetField("kind").GetValue(grSlot).ToString();
                        // Only the first oven and the first eye slot are kept.
                        if (kind == "Oven" && oven == null) oven = slot;
                        else if (kind == "Grill") grill = true;
                        else if ((kind == "EyeGrill" || kind == "Eye") && eye == null) eye = slot;
                    }
                }
                if (sk.sheet && oven == null)
                {
                    // __result false together with a false return skips the stove's own click.
                    __result = false;
                    VittlesPlugin.Note(grill ? "Set the baking sheet on the gridiron." : "The baking sheet goes in an oven: the Brick Galley's or the Camboose's, or on the Brodie's gridiron.");
                    return false;
                }
                // The aim only matters for a plain skillet on a stove that has both an oven and an
                // eye slot.
                if (oven == null || eye == null || sk.wok || sk.sheet) return true;
                if (DoorOven()) return true;
                Transform pointer = null;
                try
                {
                    if (heldItem.held != null)
                        pointer = Traverse.Create(heldItem.held).Field("pointer").GetValue<Transform>();
                }
                catch (Exception) { }
                Vector3 aim;
                if (pointer != null) aim = pointer.position;
                else
                {
                    Camera cam = Camera.main;
                    if (cam == null) return true;
                    // Without a pointer, the aim is a point 1.2 units ahead of the main camera.
                    aim = cam.transform.position + cam.transform.forward * 1.2f;
                }
                // Squared distances are compared. A tie counts as the eye.
                _aimOven = (aim - oven.transform.position).sqrMagnitude < (aim - eye.transform.position).sqrMagnitude;
                _aimFrame = Time.frameCount;
            }
            catch (Exception) { }
            return true;
        }

        // A baking sheet goes only into an oven or gridiron slot.
        public static bool BeforeInsert(CookableFood __instance, StoveCookTrigger trigger)
        {
            try
            {
                SkilletItem sk = __instance != null ? __instance.GetComponent<SkilletItem>() : null;
                if (sk == null || !sk.sheet || trigger == null) return true;
                UnityEngine.Component grSlot = trigger.GetComponent("GRSlot");
                string kind = grSlot != null ? grSlot.GetType().GetField("kind").GetValue(grSlot).ToString() : null;
                if (kind == "Oven" || kind == "Grill") return true;
                VittlesPlugin.Note(DoorOven()
                    ? "The baking sheet goes in an oven, not on a stove top: open the oven door and click it into the oven."
                    : "The baking sheet goes in an oven, not on a stove top.");
                return false;
            }
            catch (Exception) { return true; }
        }

        // ---- saving -----------------------------------------------------------------
        // "id=progress:kind[s],kind[s];..." - only loads of pans still alive (all, with no set).
        internal static void BeforeSave(HashSet<int> alive)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, Load> kv in _loads)
            {
                // Empty loads are never written.
                if (kv.Value.kinds.Count == 0) continue;
                if (alive != null && !alive.Contains(kv.Key)) continue;
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('=')
                  .Append(kv.Value.progress.ToString("0.####", CultureInfo.InvariantCulture)).Append(':');
                for (int i = 0; i < kv.Value.kinds.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    sb.Append(kv.Value.kinds[i]).Append(kv.Value.salted[i] ? "s" : "");
                }
            }
            // An empty string when nothing is baking.
            GameState.modData[Key] = sb.ToString();
        }

        internal static void AfterLoad()
        {
            // Cleared first, so no load from an earlier save carries over.
            _loads.Clear();
            string data;
            if (GameState.modData == null || !GameState.modData.TryGetValue(Key, out data) || string.IsNullOrEmpty(data)) return;
            foreach (string entry in data.Split(';'))
            {
                int eq = entry.IndexOf('=');
                int colon = entry.IndexOf(':');
                int id;
                float progress;
                // Entries without "id=progress:" in that order are skipped.
                if (eq <= 0 || colon <= eq) continue;
                if (!int.TryParse(entry.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out id)) continue;
                if (!float.TryParse(entry.Substring(eq + 1, colon - eq - 1), NumberStyles.Float, CultureInfo.InvariantCulture, out progress)) continue;
                // The note flags follow the loaded progress, so a reload does not repeat the
                // notes.
                Load l = new Load { progress = progress, saidDone = progress >= 1f, saidBurn = progress >= 1.5f };
                foreach (string piece in entry.Substring(colon + 1).Split(','))
                {
                    if (piece.Length == 0) continue;
                    bool salted = piece.EndsWith("s");
                    int kind;
                    // Only kinds that VFoods.IsDough accepts are kept. A trailing "s" marks a
                    // piece as salted.
                    if (int.TryParse(salted ? piece.Substring(0, piece.Length - 1) : piece, out kind) && VFoods.IsDough(kind))
                    {
                        l.kinds.Add(kind);
                        l.salted.Add(salted);
                    }
                }
                // A load with no valid piece is dropped.
                if (l.kinds.Count > 0) _loads[id] = l;
            }
        }
    }
}
