/*
 * Builds a reading book on a copy of the game's trading-book panel (EconomyUI). Build strips the
 * copy's scripts and rewires its list, action, page and close buttons to VittlesButton clicks.
 * Entries lists a provisions page, the fixed guides, then the kept recipes; Pages splits them by
 * the number of list buttons. Fill redraws everything from _listPage, _sel, _armed and _temp after
 * each click and once a second while open. OpenBook and Close switch the copy, mouse look and
 * player control, and a Harmony prefix on StartMenu.LateUpdate lets Esc close it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Vittles {

    // The Victualling Book: a copy of the game's trading book, held open while the player plays,
    // with the game's buttons turned to the book's work. Its left page lists what is in the book
    // (provisions aboard, the guides, the kept recipes); its right page shows the chosen entry.
    internal static class VictuallingBook {

        /// <summary>
        /// Set true only in OpenBook and false only in Close; Tick, BeforeStartMenu and Naming all
        /// branch on it.
        /// </summary>
        internal static bool Open;                  // from the Victualling Book tab, or with the key
        /// <summary>
        /// Made once by Build and kept between openings, only hidden by Close; it stays null when
        /// Build fails.
        /// </summary>
        private static GameObject _holder;          // the copy of the book
        /// <summary>
        /// Set when the trading book is found but the copy cannot be made from it; from then on
        /// Build gives up at once. A trading book that is simply not loaded yet does not set it, so
        /// a later open tries again.
        /// </summary>
        private static bool _broken;

        /// <summary>
        /// The copies of the game's title, right-page, page-number and currency texts, found
        /// through the original-to-copy map in Build; any of them may be null, and each use checks
        /// first.
        /// </summary>
        private static TextMesh _title, _info, _page, _gold;
        /// <summary>
        /// One Btn per goods-list button of the trading book that has a renderer. Their number is
        /// how many entries Pages puts on each list page, and a click on slot i calls Pick(i).
        /// </summary>
        private static readonly List<Btn> _list = new List<Btn>();
        /// <summary>
        /// The copies of the buy, sell and receipt buttons, in that order; SetBtn shows, labels or
        /// hides each, and a click calls Act with its index.
        /// </summary>
        private static readonly Btn[] _act = new Btn[3];
        /// <summary>
        /// May be null or short; Mat then gives null and a button keeps the material it came with.
        /// </summary>
        private static Material[] _mats;            // the game's, off its own buttons
        /// <summary>
        /// _listPage indexes the list from Pages and _sel the list from Entries, not a slot on the
        /// page; Fill clamps both into range on every redraw. _armed holds the Recipes.All index of
        /// a recipe waiting for its second delete click, or -1.
        /// </summary>
        private static int _listPage, _sel, _armed = -1;
        /// <summary>
        /// The earliest time Tick may redraw the open book again, one second after its last timed
        /// redraw.
        /// </summary>
        private static float _nextFill;

        // a dish looked at with the Mind Vittles key: its own page, until it is kept or left out
        private static Component _temp;
        /// <summary>
        /// Only means anything while _temp is set; while it holds, Tick sends every key to
        /// TypeName, and Esc or Back turns it off.
        /// </summary>
        private static bool _naming;                    // typing its name
        /// <summary>
        /// _name is left as typed when the dish is dropped; Act sets it afresh from _tempTitle when
        /// naming begins. _tempTitle is the dish's title from the last FillTemp.
        /// </summary>
        private static string _name = "", _tempTitle = "";
        /// <summary>
        /// From MindVittles.PageFor on the last FillTemp; Act lets the first button start naming
        /// only when it is true.
        /// </summary>
        private static bool _tempCanKeep;

        // the game's own right page runs to about 22 characters across, at this size
        private const int TitleFits = 22;
        /// <summary>
        /// Each starts at -1 for not yet read. The two sizes are read from the game's texts on
        /// first use, so every later scale is taken from the game's size and never from an already
        /// shrunk one; _uniform is worked out once in ShowInfo.
        /// </summary>
        private static float _infoSize = -1f, _titleSize = -1f, _uniform = -1f;

        /// <summary>
        /// Read in Build before the title's anchor is changed, so with a centred anchor it is the
        /// game's own centre line, which CentreColumn uses.
        /// </summary>
        private static Vector3 _gameTitlePosition;      // the title's centre, world, as the game set it
        private static bool _gameTitleCentred;          // whether the game centred it
        /// <summary>
        /// _columnSet is true once CentreColumn has placed the column or given up; _columnTries
        /// counts the measurements that came out with no width.
        /// </summary>
        private static bool _columnSet;
        private static int _columnTries = 0;

        /// <summary>
        /// Built on the first SliceEnergy call and never rebuilt; its keys are names from
        /// MindVittles.FoodName.
        /// </summary>
        private static Dictionary<string, float> _slices;

        /// <summary>
        /// One copied game button: its object and renderer, its label, the VittlesButton that takes
        /// its clicks, the material it came with (on, worn while enabled) and its label's first
        /// colour (tc), which SetBtn dims and restores.
        /// </summary>
        private class Btn {
            public GameObject go;
            public Renderer r;
            public TextMesh text;
            public VittlesButton btn;
            public Material on;
            public Color tc = Color.black;
        }

        private enum Kind { Provisions, Guide, Recipe }
        /// <summary>
        /// index points into GuideTitles for a guide and into Recipes.All for a recipe; the one
        /// provisions entry uses 0.
        /// </summary>
        private struct Entry { public Kind kind; public int index; }

        /// <summary>
        /// The order must match the case numbers in GuideText: 20 titles for cases 0 to 19. The
        /// length also fixes how many entries stand before the recipes, 21 with the provisions
        /// page.
        /// </summary>
        private static readonly string[] GuideTitles = {
            "Cooking on a stove",
            "Soup",
            "Stir-fry",
            "Grilling in a pan",
            "Cold mixes",
            "Drink in the cooking",
            "Named dishes",
            "Grog",
            "The new foods",
            "Bowls and mugs",
            "Keeping food",
            "Mind Vittles",
            "The mill",
            "Dough and baking",
            "Puddings and porridge",
            "Rice, spices, coconuts",
            "Preserving jars",
            "Salt meat",
            "Salt meat: soaking, keeping",
            "Hens and eggs"
        };

        // --- the arming: StartMenu.LateUpdate

        internal static void Arm(Harmony h) {
            // Esc closes this book before the menu gets it. Priority 800, so the book's close
            // runs first.
            var sm = AccessTools.Method(typeof(StartMenu), "LateUpdate");
            // When the method is missing nothing is patched and only the warning tells of it; the
            // book still opens and closes by its key and its own buttons.
            if (sm != null) h.Patch(sm, prefix: new HarmonyMethod(typeof(VictuallingBook), nameof(BeforeStartMenu)) { priority = 800 });
            else VittlesPlugin.Log.LogWarning("Vittles: StartMenu.LateUpdate not found - Esc will not close the Victualling Book.");
        }

        /// <summary>
        /// A Harmony prefix: returning false skips the game's StartMenu.LateUpdate for that frame,
        /// so the key that closes the book does not also open the game's menu. Escape, F10 and
        /// joystick button 6 all count.
        /// </summary>
        public static bool BeforeStartMenu() {
            try {
                // Any frame without one of those keys goes straight to the game.
                if (!(Input.GetKeyDown(KeyCode.Escape) || Input.GetKeyDown(KeyCode.F10) || Input.GetKeyDown(KeyCode.JoystickButton6))) return true;
                // while a dish's name is being typed, Esc goes back to its page
                if (Open && _naming) { _naming = false; Fill(); return false; }
                // With the book open and no name being typed, the book closes and the key is
                // swallowed.
                if (Open) { Close(); return false; }
            } catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (book, Esc): " + e.Message); }
            // Reached when the book is closed or an exception was logged: the game's menu handles
            // the key as usual.
            return true;
        }

        // --- the key

        internal static void Tick() {
            // With no book key setting at all, Tick does nothing, the closing checks below
            // included.
            if (VittlesPlugin.BookKey == null) return;
            if (Open) {
                // Leaving play, or losing the copy, closes the book so the cursor and player
                // control are given back.
                if (!GameState.playing || _holder == null) { Close(); return; }
                // While a name is typed every key goes to TypeName, so the book key typed as a
                // letter neither closes the book nor starts a timed redraw.
                if (_naming) { TypeName(); return; }
                // KeyCode.None means no book key is bound; the key then never closes the book,
                // which the close button still does.
                if (VittlesPlugin.BookKey.Value != KeyCode.None && Input.GetKeyDown(VittlesPlugin.BookKey.Value)) { Close(); return; }
                // The timed redraw keeps the provisions count and a dish page in step with the
                // game; each click also calls Fill at once.
                if (Time.time >= _nextFill) { _nextFill = Time.time + 1f; Fill(); }
                return;
            }
            // With the book closed the key only opens it, and each check below leaves the key to
            // the game instead.
            if (VittlesPlugin.BookKey.Value == KeyCode.None || !Input.GetKeyDown(VittlesPlugin.BookKey.Value)) return;
            if (!GameState.playing || GameState.sleeping || GameState.currentlyLoading) return;
            if (EconomyUI.instance != null && EconomyUI.instance.uiActive) return;  // the trade book is up
            if (GameState.inCursorMenu || Cursor.visible) return;                   // another screen is up
            OpenBook();
        }

        // --- what the book holds

        private static List<Entry> Entries() {
            // The provisions page is entry 0, so the list is never empty and Fill's clamps always
            // land on a real entry. It is built again on every call, so a recipe kept or deleted
            // shows at once and recipe positions follow Recipes.All.
            var es = new List<Entry> { new Entry { kind = Kind.Provisions, index = 0 } };
            for (int i = 0; i < GuideTitles.Length; i++) es.Add(new Entry { kind = Kind.Guide, index = i });
            int n = Recipes.All.Count;
            for (int i = 0; i < n; i++) es.Add(new Entry { kind = Kind.Recipe, index = i });
            return es;
        }

        private static string EntryName(Entry e) {
            if (e.kind == Kind.Provisions) return "Provisions aboard";
            if (e.kind == Kind.Guide) return GuideTitles[e.index];
            var all = Recipes.All;
            // Recipe labels are numbered from 1; an index past the end of Recipes.All gives "-".
            return e.index < all.Count ? (e.index + 1) + ". " + all[e.index].name : "-";
        }

        // A recipe starts a page of its own after the guides.
        private static List<List<int>> Pages(List<Entry> es) {
            // The page size is the number of list buttons, kept at least 1 so the page-full check
            // below can close a page.
            int per = Mathf.Max(1, _list.Count);
            var pages = new List<List<int>>();
            var page = new List<int>();
            for (int i = 0; i < es.Count; i++) {
                // The first recipe after a guide closes the page in hand, so the recipes open on a
                // fresh page. The check on page keeps an empty page out when the guides happened
                // to fill a page exactly. With 8 list buttons and the 21 entries before the
                // recipes, the pages run 8, 8, 5, and the recipes start on page 4.
                if (es[i].kind == Kind.Recipe && i > 0 && es[i - 1].kind != Kind.Recipe && page.Count > 0) { pages.Add(page); page = new List<int>(); }
                page.Add(i);
                // A full page is closed at once, so no page holds more than per entries.
                if (page.Count == per) { pages.Add(page); page = new List<int>(); }
            }
            // The last, part-full page is kept; since Entries always holds the provisions entry,
            // there is at least one page.
            if (page.Count > 0) pages.Add(page);
            return pages;
        }

        /// <summary>
        /// Walks the original and the copy together, child i with child i, recording
        /// original-to-copy for each pair. Instantiate keeps the order of children, so a
        /// trading-book field pointing into the original can be turned into its counterpart on the
        /// copy. Where child counts differ, the extra children are left out of the map.
        /// </summary>
        private static void Pair(Transform a, Transform b, Dictionary<Transform, Transform> map) {
            map[a] = b;
            int n = Mathf.Min(a.childCount, b.childCount);
            for (int i = 0; i < n; i++) Pair(a.GetChild(i), b.GetChild(i), map);
        }

        /// <summary>
        /// Makes the copy once; later calls return at once, true while the copy stands and false
        /// once it has failed. It reads the trading book's private fields by name, copies its pages
        /// object under the same parent, strips the copy's scripts, wraps the wanted parts as Btn,
        /// puts the texts on a left edge and hides the rest. An exception destroys what was made
        /// and marks the book broken.
        /// </summary>
        private static bool Build() {
            if (_holder != null) return true;
            if (_broken) return false;
            try {
                var ui = EconomyUI.instance;
                // A trading book not yet loaded is not counted as broken, so a later open tries
                // again.
                if (ui == null) { VittlesPlugin.Log.LogWarning("Vittles: the game's trading book is not loaded - the Victualling Book cannot open."); return false; }
                var T = Traverse.Create(ui);
                var page = T.Field("ui").GetValue<GameObject>();
                if (page == null) { VittlesPlugin.Log.LogWarning("Vittles: the trading book has no pages object."); _broken = true; return false; }
                _mats = T.Field("buttonMaterials").GetValue<Material[]>();
                var list = T.Field("goodsListButtons").GetValue<EconomyUIButton[]>();
                var gName = T.Field("textGoodName").GetValue<TextMesh>();
                var gIslands = T.Field("textIslandNames").GetValue<TextMesh>();
                var gPage = T.Field("textPageNumber").GetValue<TextMesh>();
                var gGold = T.Field("textCurrency").GetValue<TextMesh>();
                var gBuy = T.Field("buyButton").GetValue<EconomyUIButton>();
                var gSell = T.Field("sellButton").GetValue<EconomyUIButton>();
                var gWrite = T.Field("requestReceiptButton").GetValue<EconomyUIButton>();
                var gHighlight = T.Field("islandHighlightBar").GetValue<Transform>();
                // the ones the game's own panel does not carry as fields
                EconomyUIButton gPageL = null, gPageR = null, gClose = null;
                // The page arrows and the close button are found by the text of each button's
                // buttonFunction value; true takes in buttons that are inactive.
                foreach (var b in page.GetComponentsInChildren<EconomyUIButton>(true)) {
                    // A null buttonFunction gives "", which matches none of the three.
                    string f = Traverse.Create(b).Field("buttonFunction").GetValue() is object o ? o.ToString() : "";
                    if (f == "pageLeft") gPageL = b;
                    else if (f == "pageRight") gPageR = b;
                    else if (f == "closeUI") gClose = b;
                }

                _holder = new GameObject("Victualling Book");
                // Kept inactive until OpenBook, so the copy is not seen before its buttons are
                // wired.
                _holder.SetActive(false);
                _holder.transform.SetParent(page.transform.parent, false);  // same depth, so its scale is the game's
                _holder.transform.localPosition = Vector3.zero;
                _holder.transform.localRotation = Quaternion.identity;
                _holder.transform.localScale = Vector3.one;
                // With false the copy keeps the page's local position, rotation and scale under
                // the holder, which sits at the parent's origin with no turn or scale, so the copy
                // stands where the original does.
                var pages = UnityEngine.Object.Instantiate(page, _holder.transform, false);
                pages.name = "pages";

                // the copy follows the original's hierarchy, so the game's own parts and the copy's line up
                var map = new Dictionary<Transform, Transform>();
                // Only Transforms go into the map, and the script stripping below leaves them in
                // place.
                Pair(page.transform, pages.transform, map);
                var clones = new HashSet<GameObject>();
                // Buttons are noted by their object, not their component, so the set still holds
                // after the scripts are removed; those left unused are hidden further down.
                foreach (var b in pages.GetComponentsInChildren<GoPointerButton>(true)) clones.Add(b.gameObject);

                // the trade book's own scripts off the copy, so a click can do nothing but the book's
                for (int pass = 0; pass < 3; pass++) {
                    // Three passes over every script on the copy: Unity refuses to remove a
                    // component that another on the same object requires, so a later pass takes
                    // what an earlier one could not, and errors are passed over. The
                    // VittlesButtons come later, from MakeButton, so they are not touched.
                    foreach (var mb in pages.GetComponentsInChildren<MonoBehaviour>(true)) {
                        if (mb == null) continue;
                        try { UnityEngine.Object.DestroyImmediate(mb); }
                        catch (Exception) { }
                    }
                }
                // The copy itself is made active now; only the inactive holder keeps it hidden.
                pages.SetActive(true);

                // Turns a part of the original into its copy; null for a null part or one outside
                // the copied hierarchy, and MakeButton and Tm then return null.
                Transform To(Component c) { return c != null && map.ContainsKey(c.transform) ? map[c.transform] : null; }
                // text gathers the TextMesh to keep shown and used the button objects kept;
                // everything else on the copy is hidden below.
                var text = new HashSet<TextMesh>();
                var used = new HashSet<GameObject>();

                _list.Clear();
                if (list != null) foreach (var b in list) {
                    var tc = To(b);
                    var tl = To(Traverse.Create(b).Field("text").GetValue<TextMesh>());
                    var btn = MakeButton(tc, tl, text, used);
                    if (btn == null) continue;
                    // idx is fixed per button, so each click handler carries its own slot; Pick
                    // turns the slot into an entry through the current page.
                    int idx = _list.Count;
                    btn.btn.click = () => Pick(idx);
                    _list.Add(btn);
                }
                // Button 0 is the buy button, 1 sell and 2 receipt; each takes its label from the
                // game button's own text field where that maps onto the copy.
                _act[0] = MakeButton(To(gBuy), To(Traverse.Create(gBuy).Field("text").GetValue<TextMesh>()), text, used);
                _act[1] = MakeButton(To(gSell), To(Traverse.Create(gSell).Field("text").GetValue<TextMesh>()), text, used);
                _act[2] = MakeButton(To(gWrite), To(Traverse.Create(gWrite).Field("text").GetValue<TextMesh>()), text, used);
                // k is copied so each handler keeps its own index, not the loop variable's last
                // value.
                for (int i = 0; i < _act.Length; i++) { if (_act[i] != null) { int k = i; _act[i].btn.click = () => Act(k); } }
                var pl = MakeButton(To(gPageL), null, text, used);
                var pr = MakeButton(To(gPageR), null, text, used);
                var cl = MakeButton(To(gClose), null, text, used);
                if (pl != null) pl.btn.click = () => Turn(-1);
                if (pr != null) pr.btn.click = () => Turn(1);
                if (cl != null) cl.btn.click = Close;

                _title = Tm(To(gName)); _info = Tm(To(gIslands));
                _page = Tm(To(gPage)); _gold = Tm(To(gGold));
                // These four are spared by the hiding pass below, as the button labels are.
                foreach (var t in new[] { _title, _info, _page, _gold }) if (t != null) text.Add(t);
                // the words run from a left edge
                if (_info != null) {
                    // A right anchor becomes the left one at the same height, UpperRight to
                    // UpperLeft for example; a centred or left anchor stays as it is.
                    TextAnchor ia = _info.anchor;
                    if (ia == TextAnchor.UpperRight) _info.anchor = TextAnchor.UpperLeft;
                    else if (ia == TextAnchor.MiddleRight) _info.anchor = TextAnchor.MiddleLeft;
                    else if (ia == TextAnchor.LowerRight) _info.anchor = TextAnchor.LowerLeft;
                    _info.alignment = TextAlignment.Left;
                }
                // the title on the words' left edge
                if (_title != null && _info != null) {
                    TextAnchor a = _title.anchor;
                    // Read before the anchor changes, so for a centred title it is the centre the
                    // game gave it.
                    _gameTitlePosition = _title.transform.position;
                    _gameTitleCentred = a == TextAnchor.UpperCenter || a == TextAnchor.MiddleCenter || a == TextAnchor.LowerCenter;
                    // Centre and right anchors become the left one at the same height, so the
                    // title now grows rightward from its position.
                    if (a == TextAnchor.UpperCenter || a == TextAnchor.UpperRight) _title.anchor = TextAnchor.UpperLeft;
                    else if (a == TextAnchor.MiddleCenter || a == TextAnchor.MiddleRight) _title.anchor = TextAnchor.MiddleLeft;
                    else if (a == TextAnchor.LowerCenter || a == TextAnchor.LowerRight) _title.anchor = TextAnchor.LowerLeft;
                    _title.alignment = TextAlignment.Left;
                    var tTitle = _title.transform.parent;
                    // The words' position is put into the title parent's space and only its x is
                    // taken, so the title starts where the words start but keeps its own height
                    // and depth.
                    Vector3 tInfo = tTitle != null ? tTitle.InverseTransformPoint(_info.transform.position) : _info.transform.position;
                    Vector3 tPos = _title.transform.localPosition;
                    _title.transform.localPosition = new Vector3(tInfo.x, tPos.y, tPos.z);
                }

                // Texts not kept are hidden by turning off their renderers only; their objects
                // stay active.
                int hiddenTexts = 0, hiddenButtons = 0;
                foreach (var t in pages.GetComponentsInChildren<TextMesh>(true)) {
                    if (text.Contains(t)) continue;
                    var rr = t.GetComponent<MeshRenderer>();
                    if (rr != null && rr.enabled) { rr.enabled = false; hiddenTexts++; }
                }
                // Every copied pointer button not wrapped by MakeButton is switched off.
                foreach (var c in clones) {
                    if (c != null && !used.Contains(c)) { c.SetActive(false); hiddenButtons++; }
                }
                var highlight = To(gHighlight);
                if (highlight != null) highlight.gameObject.SetActive(false);
                VittlesPlugin.Log.LogInfo("Vittles: the Victualling Book made from a copy of the trading book - " + _list.Count + " list buttons, page arrows " + (pl != null && pr != null) + ", close " + (cl != null) + "; " + hiddenTexts + " texts and " + hiddenButtons + " other buttons hidden.");
                return true;
            } catch (Exception e) {
                VittlesPlugin.Log.LogWarning("Vittles: the Victualling Book could not be made from the trading book - " + e.Message + "\n" + e.StackTrace);
                // A half-made copy is destroyed and the book marked broken, so each later open
                // fails at once with a note rather than building again.
                if (_holder != null) UnityEngine.Object.Destroy(_holder);
                _holder = null; _broken = true;
                return false;
            }
        }

        private static TextMesh Tm(Transform t) { return t != null ? t.GetComponent<TextMesh>() : null; }

        /// <summary>
        /// Returns null when the transform or its renderer is missing, and callers then leave that
        /// button out. The label is the given text's TextMesh, else the first TextMesh under the
        /// button, inactive ones included. It adds a VittlesButton with an empty description, and
        /// records the label in keep and the object in used so the hiding pass in Build spares
        /// both.
        /// </summary>
        private static Btn MakeButton(Transform t, Transform text, HashSet<TextMesh> keep, HashSet<GameObject> used) {
            if (t == null) return null;
            Renderer r = t.GetComponent<Renderer>();
            if (r == null) return null;
            var b = new Btn { go = t.gameObject, r = r, on = r.sharedMaterial, text = text != null ? text.GetComponent<TextMesh>() : null };
            if (b.text == null) b.text = t.GetComponentInChildren<TextMesh>(true);
            if (b.text != null) b.tc = b.text.color;
            b.btn = t.gameObject.AddComponent<VittlesButton>();
            b.btn.description = "";
            if (b.text != null) keep.Add(b.text);
            used.Add(t.gameObject);
            return b;
        }

        // the game's own button materials: 0 plain, 1 off, 2 selected
        private static Material Mat(int i) {
            // Past the end of the array, or with no array, it gives null, and callers fall back to
            // the button's own material.
            return _mats != null && i < _mats.Length ? _mats[i] : null;
        }

        // --- a dish's own page

        internal static bool Naming { get { return Open && _naming; } }

        /// <summary>
        /// Opens the book on a dish's own page. It does nothing with no dish, with the book already
        /// open or with the trading book up, and only gives a note while something is held. _temp
        /// is set before OpenBook so its first Fill draws the dish, and cleared if the book cannot
        /// open.
        /// </summary>
        internal static void OpenAt(Component dish) {
            if (dish == null || Open) return;
            if (EconomyUI.instance != null && EconomyUI.instance.uiActive) return;
            if (Holding()) { VittlesPlugin.Note("Put down what you are holding first, then look at the dish."); return; }
            _temp = dish;
            _naming = false;
            if (!OpenBook()) _temp = null;
        }

        /// <summary>
        /// _name is not cleared here; Act sets it afresh when naming next begins.
        /// </summary>
        private static void DropTemp() {
            _temp = null;
            _naming = false;
        }

        /// <summary>
        /// Reads what was typed this frame: a backspace drops the last letter, Enter or Return
        /// keeps the name at once and ignores the rest of the frame's input, other control
        /// characters are dropped, and the name stops at 40 characters. Typing "Pea", backspace,
        /// "x" gives "Pex". The title and the first button are then redrawn, the button enabled
        /// only for a name that is not blank.
        /// </summary>
        private static void TypeName() {
            string s = Input.inputString;
            if (!string.IsNullOrEmpty(s)) {
                foreach (char ch in s) {
                    if (ch == '\b') {
                        if (_name.Length > 0) _name = _name.Substring(0, _name.Length - 1);
                    } else {
                        if (ch == '\n' || ch == '\r') { DoKeep(); return; }
                        if (!char.IsControl(ch) && _name.Length < 40) _name += ch.ToString();
                    }
                }
            }
            ShowName();
            if (_act[0] != null) SetBtn(0, "Keep this name", _name.Trim().Length > 0);
        }

        private static void ShowName() {
            if (_title == null) return;
            // The whole part of unscaledTime times 2 changes every half second, so the cursor
            // turns between "_" and " " twice a second, on unscaled time so it blinks whatever the
            // game's time scale.
            SetTitle(_name + ((int)(Time.unscaledTime * 2f) % 2 == 0 ? "_" : " "));
        }

        private static void SetTitle(string t) {
            if (_title == null) return;
            if (_titleSize < 0f) _titleSize = _title.characterSize;
            // The cursor and trailing spaces are left out of the length, so the size does not jump
            // as the cursor blinks.
            int len = string.IsNullOrEmpty(t) ? 0 : t.TrimEnd('_', ' ').Length;
            // Titles over 22 characters shrink in proportion, down to half size: 33 characters
            // give 22/33, about 0.67 of the game's size; 50 characters would give 0.44 and are
            // held at 0.5.
            float size = _titleSize * (len > TitleFits ? Mathf.Max(0.5f, (float)TitleFits / len) : 1f);
            // Each is written only when it differs, as this runs on every frame while a name is
            // typed.
            if (!Mathf.Approximately(_title.characterSize, size)) _title.characterSize = size;
            if (_title.text != t) _title.text = t;
        }

        /// <summary>
        /// Keeps the dish under the typed name. A blank name is refused with a note and naming goes
        /// on; when MindVittles.KeepFrom fails, naming ends and the dish page comes back. On
        /// success the dish is dropped and the book turns to the kept recipe.
        /// </summary>
        private static void DoKeep() {
            string name = _name.Trim();
            if (name.Length == 0) { VittlesPlugin.Note("Give it a name first."); return; }
            bool kept = _temp != null && MindVittles.KeepFrom(_temp, name);
            _naming = false;
            if (!kept) {
                VittlesPlugin.Note("Nothing to keep - what went into it was not written down.");
                Fill();
                return;
            }
            DropTemp();
            var es = Entries();
            int at = -1;
            for (int i = 0; i < es.Count; i++) {
                // The loop runs to the end, so with two recipes of that name the later one is
                // chosen.
                if (es[i].kind == Kind.Recipe && es[i].index < Recipes.All.Count && Recipes.All[es[i].index].name.Trim() == name) at = i;
            }
            if (at < 0) {
                // When no name matches, the last recipe is chosen.
                for (int i = 0; i < es.Count; i++) if (es[i].kind == Kind.Recipe) at = i;
            }
            if (at >= 0) {
                _sel = at;
                var pages = Pages(es);
                // _listPage becomes the page that holds the chosen entry, as Pages lays them out
                // now.
                for (int p = 0; p < pages.Count; p++) if (pages[p].Contains(at)) _listPage = p;
            }
            try { UISoundPlayer.instance.PlayParchmentSound(); } catch (Exception) { }
            VittlesPlugin.Note("Written into your Victualling Book: " + name);
            Fill();
        }

        /// <summary>
        /// Draws a dish's page from MindVittles.PageFor. While naming, instructions go above the
        /// dish's lines, the typed name stands as the title, and the buttons are Keep this name and
        /// Back. Otherwise the title is the dish's, and the first button writes it into the book
        /// only when PageFor says it can be kept. The third button is hidden either way.
        /// </summary>
        private static void FillTemp() {
            string title;
            List<string> lines;
            bool canKeep;
            MindVittles.PageFor(_temp, out title, out lines, out canKeep);
            _tempTitle = title;
            _tempCanKeep = canKeep;
            string body = string.Join("\n", lines.ToArray());
            if (_naming) {
                body = "Its name in the cook's log: type it, then Keep this name (or Enter). Esc or Back goes back to the page.\n\n" + body;
                ShowName();
                SetBtn(0, "Keep this name", _name.Trim().Length > 0);
                SetBtn(1, "Back", true);
            } else {
                SetTitle(title);
                SetBtn(0, canKeep ? "Write it into the book" : "Nothing written down", canKeep);
                SetBtn(1, "Leave it out", true);
            }
            SetBtn(2, null, false);
            // Two buttons show here, so the lines beside both of them are wrapped narrow.
            ShowInfo(body, 2);
        }

        // --- the right page's words

        private static void ShowInfo(string text, int buttons = 0) {
            // Writes the right page: wraps the text to fit, sets the size to the game's size times
            // the fitted scale, and places the column once.
            if (_info == null) return;
            if (_infoSize < 0f) _infoSize = _info.characterSize;
            // one size for every guide, the smallest any of them needs
            if (_uniform < 0f) {
                _uniform = 1f;
                try {
                    string unused;
                    for (int i = 0; i < GuideTitles.Length; i++) _uniform = Mathf.Min(_uniform, Fit(GuideText(i), 0, 1f, out unused));
                } catch (Exception) { }
            }
            string wrapped;
            // Fit shrinks further from the common scale only when this text still does not fit.
            float scale = Fit(text, buttons, _uniform, out wrapped);
            // The size is always the game's size times the scale, so scales do not stack.
            if (!Mathf.Approximately(_info.characterSize, _infoSize * scale)) _info.characterSize = _infoSize * scale;
            if (_info.text != wrapped) _info.text = wrapped;
            CentreColumn();
        }

        // Once, while the book is shown: the column of words measured with a sample line and set on
        // the trading book's own centre line, or moved left when the game's title is not centred.
        private static void CentreColumn() {
            // Runs only while the copy is shown, since the measure below uses the renderer's
            // bounds; _columnSet is set first so an error does not bring it back on every redraw.
            if (_columnSet || _info == null || _holder == null || !_holder.activeInHierarchy) return;
            _columnSet = true;
            try {
                Transform parent = _info.transform.parent;
                float size = _info.characterSize;
                string text = _info.text;
                Quaternion rot = _info.transform.rotation;
                float width;
                try {
                    // A sample line is laid out at the game's size with no rotation, so the
                    // renderer's world bounds along x measure the line's width; dividing by the
                    // parent's world x scale gives that width in the parent's own units. The
                    // finally puts back rotation, size and text whatever happens.
                    _info.characterSize = _infoSize > 0f ? _infoSize : size;
                    _info.text = "Put the peas to soak overnight, then boil them";
                    _info.transform.rotation = Quaternion.identity;
                    Renderer r = _info.GetComponent<Renderer>();
                    float w = r != null ? r.bounds.size.x : 0f;
                    float scale = parent != null ? Mathf.Abs(parent.lossyScale.x) : 1f;
                    width = scale > 1e-6f ? w / scale : w;
                } finally {
                    _info.transform.rotation = rot;
                    _info.characterSize = size;
                    _info.text = text;
                }
                // A width of zero, as when the text has not been laid out, allows another try on a
                // later redraw; the first four such measurements retry, and after the fifth the
                // column stays where it is.
                if (width <= 1e-5f) {
                    if (++_columnTries < 5) _columnSet = false;
                    else VittlesPlugin.Log.LogInfo("Vittles: the book's right page - its column could not be measured; left where it was.");
                    return;
                }
                Vector3 lp = _info.transform.localPosition;
                float x0 = lp.x, x;
                string how;
                Vector3 pageRight = parent != null ? parent.right : Vector3.right;
                Camera cam = Camera.main;
                // +1 when the words run along the page's +x and -1 when the text is mirrored
                // against it, so half the width is taken back along the way the words run.
                float runs = Vector3.Dot(_info.transform.right, pageRight) >= 0f ? 1f : -1f;
                // +1 when the page's +x points to the screen's right for the main camera, and +1
                // when there is no camera.
                float screen = cam == null || Vector3.Dot(pageRight, cam.transform.right) >= 0f ? 1f : -1f;
                if (_gameTitleCentred) {
                    Vector3 c = parent != null ? parent.InverseTransformPoint(_gameTitlePosition) : _gameTitlePosition;
                    // The column's start is put half its width before the title's centre, so the
                    // column is centred on it. Example: centre 0.4, width 0.6, runs +1 gives x =
                    // 0.1.
                    x = c.x - runs * width * 0.5f;
                    how = "on the trading book's own centre line (its title's)";
                } else {
                    // Otherwise the column moves toward the screen's left by 0.12 of its width:
                    // 0.06 for a width of 0.5.
                    x = x0 - screen * 0.12f * width;
                    how = "moved left 0.12 of its width (R.E.E.D's picture; the game's title is not centred)";
                }
                // A target more than half the width from where the column stood falls back to the
                // same small move. Example: x0 = 1.0, width 0.6, a centred target of 0.1 lies 0.9
                // away, more than 0.3, so with screen +1 x becomes 1.0 - 0.072 = 0.928.
                if (Mathf.Abs(x - x0) > width * 0.5f) {
                    x = x0 - screen * 0.12f * width;
                    how += " - that was too far, moved left 0.12 of its width instead";
                }
                how = how + " (the words run " + (runs > 0f ? "+x" : "-x") + ", the screen's right is " + (screen > 0f ? "+x" : "-x") + " on the page)";
                _info.transform.localPosition = new Vector3(x, lp.y, lp.z);
                // The title moves with the column's new left edge, in the same way as in Build.
                if (_title != null) {
                    Transform tp = _title.transform.parent;
                    Vector3 ti = tp != null ? tp.InverseTransformPoint(_info.transform.position) : _info.transform.position;
                    Vector3 tl = _title.transform.localPosition;
                    _title.transform.localPosition = new Vector3(ti.x, tl.y, tl.z);
                }
                VittlesPlugin.Log.LogInfo("Vittles: the book's right page - its column of words (" + width.ToString("F3") + " wide) set " + how + ", moved " + (x - x0).ToString("F3") + "; the dish's title on its left edge.");
            } catch (Exception e) {
                VittlesPlugin.Log.LogWarning("Vittles: the book's right page could not be centred - " + e.Message);
            }
        }

        // The size the words fit the page at, shrunk a step at a time; lines beside the buttons
        // are kept narrow.
        private static float Fit(string text, int buttons, float start, out string wrapped) {
            // bandBottom is where the narrow lines end: 12.59 with one button, 14.66 with two;
            // with no buttons no line is narrow.
            float bandBottom = 12.59f + 2.07f * Mathf.Max(0, buttons - 1);
            float size = start;
            wrapped = "";
            // At most six tries, the scale times 0.88 each time and held at 0.62: from 1 it goes
            // 1, 0.88, 0.774, 0.681 and then 0.62, where the loop stops.
            for (int step = 0; step < 6; step++) {
                float ff = size;
                // Characters per line grow as the scale falls: at 1 a line takes 46 wide or 26
                // narrow, at 0.88 it takes 52 and 30.
                int wide = Mathf.RoundToInt(46f / ff);
                int narrow = Mathf.RoundToInt(26f / ff);
                wrapped = Wrap(text, line => buttons > 0 && line * ff + 0.37f * ff > 10.610001f && line * ff - 0.37f * ff < bandBottom + 0.15f ? narrow : wide);
                // The text fits when its line count times the scale is 18 or less: 20 lines fit at
                // 0.88 (17.6) but not at 1. At 0.62 the text is shown however long it is.
                if (wrapped.Split('\n').Length * size <= 18f || size <= 0.62f) break;
                size = Mathf.Max(0.62f, size * 0.88f);
            }
            return size;
        }

        // --- opening and closing

        internal static bool OpenFromCard() {
            // A book already open counts as opened.
            if (Open) return true;
            if (EconomyUI.instance != null && EconomyUI.instance.uiActive) return false;
            if (Holding()) { VittlesPlugin.Note("Put down what you are holding first, then open the Victualling Book."); return false; }
            return OpenBook();
        }

        /// <summary>
        /// Looks at every ShipItem in the scene; any one with something in held counts as holding.
        /// </summary>
        internal static bool Holding() {
            foreach (ShipItem it in UnityEngine.Object.FindObjectsOfType<ShipItem>()) {
                if (it != null && it.held != null) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the copy if needed, shows it, clears an armed delete, frees the cursor and takes
        /// control from the player, then draws. The holder is made active before Fill so the first
        /// ShowInfo can measure the column.
        /// </summary>
        private static bool OpenBook() {
            if (!Build()) { VittlesPlugin.Note("The Victualling Book could not be opened (see the log)."); return false; }
            _holder.SetActive(true);
            _armed = -1;
            MouseLook.ToggleMouseLookAndCursor(false);
            Refs.SetPlayerControl(false);
            Open = true;
            Fill();
            try { UISoundPlayer.instance.PlayOpenSound(); } catch (Exception) { }
            return true;
        }

        /// <summary>
        /// Closing twice does nothing. The dish page is dropped, but _sel and _listPage are kept,
        /// so the book opens again where it was left; a failure while giving back the cursor and
        /// control is passed over.
        /// </summary>
        internal static void Close() {
            if (!Open) return;
            Open = false;
            _armed = -1;
            DropTemp();
            if (_holder != null) _holder.SetActive(false);
            try {
                MouseLook.ToggleMouseLookAndCursor(true);
                Refs.SetPlayerControl(true);
            } catch (Exception) { }
            try { UISoundPlayer.instance.PlayCloseSound(); } catch (Exception) { }
        }

        // --- the buttons

        private static void Pick(int slot) {
            // slot is a place on the current page; a slot past the page's entries does nothing.
            // Picking clears an armed delete and leaves any dish page.
            var pages = Pages(Entries());
            if (_listPage >= pages.Count || slot >= pages[_listPage].Count) return;
            _sel = pages[_listPage][slot];
            _armed = -1;
            DropTemp();
            Fill();
        }

        private static void Turn(int d) {
            var pages = Pages(Entries());
            int was = _listPage;
            // Clamped at both ends: Turn(-1) on the first page stays there, with no sound, but
            // still clears an armed delete and redraws.
            _listPage = Mathf.Clamp(_listPage + d, 0, pages.Count - 1);
            if (_listPage != was) {
                try { UISoundPlayer.instance.PlayParchmentSound(); } catch (Exception) { }
                // When the chosen entry is not on the new page, the page's first entry is chosen.
                if (pages[_listPage].Count > 0 && !pages[_listPage].Contains(_sel)) _sel = pages[_listPage][0];
                DropTemp();
            }
            _armed = -1;
            Fill();
        }

        /// <summary>
        /// With a dish page shown: while naming, 0 keeps and 1 goes back to the page; otherwise 0
        /// starts naming, with the dish's title as the starting name, when it can be kept, and 1
        /// closes the book. Without a dish page only button 0 on a recipe does anything, deleting
        /// it in two clicks.
        /// </summary>
        private static void Act(int k) {
            if (_temp != null) {
                if (_naming) {
                    if (k == 0) { DoKeep(); return; }
                    if (k == 1) { _naming = false; Fill(); }
                    return;
                }
                if (k == 0 && _tempCanKeep) {
                    _naming = true;
                    _name = _tempTitle ?? "";
                    Fill();
                    return;
                }
                if (k == 1) Close();
                return;
            }
            var es = Entries();
            if (_sel < 0 || _sel >= es.Count) return;
            var e = es[_sel];
            if (e.kind != Kind.Recipe || k != 0) return;
            // a first click arms the delete, a second does it
            if (_armed != e.index) { _armed = e.index; Fill(); return; }
            string name = e.index < Recipes.All.Count ? Recipes.All[e.index].name : "";
            Recipes.Delete(e.index);
            _armed = -1;
            VittlesPlugin.Note("Deleted from your Victualling Book: " + name);
            // The list is one shorter now; the clamp keeps the choice in range, so deleting the
            // very last recipe chooses the entry before it.
            _sel = Mathf.Clamp(_sel, 0, Entries().Count - 1);
            Fill();
        }

        /// <summary>
        /// A null label hides the button. Otherwise it is shown and labelled: enabled it wears its
        /// own material, disabled the game's off material (index 1), or its own when there is none,
        /// with its label's alpha at 0.45 of the first, so 1 becomes 0.45. The VittlesButton's off
        /// and unclickable flags follow.
        /// </summary>
        private static void SetBtn(int k, string text, bool enabled) {
            var b = _act[k];
            if (b == null) return;
            if (text == null) {
                if (b.go.activeSelf) b.go.SetActive(false);
                return;
            }
            if (!b.go.activeSelf) b.go.SetActive(true);
            if (b.text != null && b.text.text != text) b.text.text = text;
            Material m = enabled ? b.on : (Mat(1) ?? b.on);
            if (m != null && b.r.sharedMaterial != m) b.r.sharedMaterial = m;
            if (b.text != null) {
                Color c = b.tc;
                if (!enabled) c.a *= 0.45f;
                if (b.text.color != c) b.text.color = c;
            }
            b.btn.off = !enabled;
            b.btn.unclickable = !enabled;
        }

        /// <summary>
        /// The one redraw. Entries and pages are built again each time, so the page and choice are
        /// clamped into range and a dish no longer active in the scene is dropped. The list buttons
        /// show the current page's entries and the spare ones are hidden; then the right page shows
        /// the dish or the chosen entry with its buttons. An exception is logged and the page keeps
        /// what was last drawn.
        /// </summary>
        private static void Fill() {
            try {
                var es = Entries();
                var pages = Pages(es);
                _listPage = Mathf.Clamp(_listPage, 0, pages.Count - 1);
                _sel = Mathf.Clamp(_sel, 0, es.Count - 1);
                // A dish already destroyed compares equal to null under Unity's ==, so it shows no
                // page either.
                if (_temp != null && !_temp.gameObject.activeInHierarchy) DropTemp();
                bool temp = _temp != null;
                var onPage = pages[_listPage];
                for (int i = 0; i < _list.Count; i++) {
                    var b = _list[i];
                    if (i >= onPage.Count) {
                        if (b.go.activeSelf) b.go.SetActive(false);
                        continue;
                    }
                    if (!b.go.activeSelf) b.go.SetActive(true);
                    int idx = onPage[i];
                    string label = EntryName(es[idx]);
                    // Over 28 characters a label is cut to 27 and a dot: a 30-character name shows
                    // its first 27 characters, then ".".
                    if (label.Length > 28) label = label.Substring(0, 27) + ".";
                    if (b.text != null && b.text.text != label) b.text.text = label;
                    // Material 2 marks the chosen entry, and no entry is marked while a dish page
                    // is shown.
                    Material m = idx != _sel || temp ? (Mat(0) ?? b.on) : (Mat(2) ?? b.on);
                    if (m != null && b.r.sharedMaterial != m) b.r.sharedMaterial = m;
                }
                if (_page != null) _page.text = (_listPage + 1) + " / " + pages.Count;
                // The currency line shows the book's name in place of gold.
                if (_gold != null) _gold.text = "The Victualling Book";
                if (temp) { FillTemp(); return; }

                var e = es[_sel];
                string title, body;
                if (e.kind == Kind.Provisions) {
                    title = "Provisions aboard";
                    body = Provisions();
                } else if (e.kind == Kind.Guide) {
                    title = GuideTitles[e.index];
                    body = GuideText(e.index);
                } else {
                    var r = Recipes.All[e.index];
                    title = r.name;
                    body = RecipeText(r);
                }
                SetTitle(title);
                // A recipe page has one button beside its words, so lines there are narrowed;
                // other pages have none.
                ShowInfo(body, e.kind == Kind.Recipe ? 1 : 0);
                // The label asks for the second click while this recipe is armed.
                if (e.kind == Kind.Recipe) SetBtn(0, _armed == e.index ? "Click again to delete" : "Delete this recipe", true);
                else SetBtn(0, null, false);
                SetBtn(1, null, false);
                SetBtn(2, null, false);
            } catch (Exception e) {
                VittlesPlugin.Log.LogWarning("Vittles (book): " + e.Message);
            }
        }

        private static string Wrap(string s, int n) {
            return Wrap(s, line => n);
        }

        /// <summary>
        /// A greedy word wrap. Each '\n' ends a paragraph and the next starts a new line; width is
        /// asked with the running line number at the start of each line. Empty words from doubled
        /// spaces are dropped, a word longer than the width stands alone on its line, and trailing
        /// newlines are trimmed. "a bb ccc" at width 4 gives "a bb\nccc".
        /// </summary>
        private static string Wrap(string s, Func<int, int> width) {
            var sb = new StringBuilder();
            int line = 0;
            foreach (string para in s.Split('\n')) {
                int col = 0;
                int w = width(line);
                foreach (string word in para.Split(' ')) {
                    if (word.Length == 0) continue;
                    // The col > 0 test keeps the first word of a line in place even when it alone
                    // is too long.
                    if (col > 0 && col + 1 + word.Length > w) {
                        sb.Append('\n');
                        col = 0;
                        line++;
                        w = width(line);
                    } else if (col > 0) {
                        sb.Append(' ');
                        col++;
                    }
                    sb.Append(word);
                    col += word.Length;
                }
                sb.Append('\n');
                line++;
            }
            return sb.ToString().TrimEnd('\n');
        }

        /// <summary>
        /// Ten or more is shown whole and less with at most one decimal, with a dot in any locale:
        /// 12.6 gives "13", 3.27 gives "3.3", 2 gives "2".
        /// </summary>
        private static string N(float v) {
            return Mathf.Abs(v) >= 10f
                ? v.ToString("0", CultureInfo.InvariantCulture)
                : v.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // --- the pages

        private static string Provisions() {
            // Counts what is on the boat the player is on and in the pockets. Every ShipItem in
            // the scene is looked at, and only bought items that are aboard and not cargo count.
            // Bottles, soups, crates and loose food each have their own rule, and all food energy
            // is scaled by 1.5.
            Transform boat = GameState.currentBoat;
            if (boat == null) return "You are not aboard a ship.\n\nGo aboard and open this book again: it counts the water and food on her, in barrels, bottles, crates, pots and pans.";
            float water = 0f, food = 0f, prot = 0f, vit = 0f;
            int vessels = 0, loose = 0, crates = 0, inCrates = 0, pots = 0;
            var other = new SortedDictionary<string, float>();
            foreach (ShipItem it in UnityEngine.Object.FindObjectsOfType<ShipItem>()) {
                if (it == null || !it.sold || !Aboard(it, boat) || SailwindProvisions.Provisions.IsCargo(it)) continue;
                var bottle = it as ShipItemBottle;
                if (bottle != null) {
                    // A bottle with health 0 or less, or one that is a bowl, is passed over.
                    if (bottle.health <= 0f || bottle.GetComponent<BowlItem>() != null) continue;
                    // amount is read as the kind of contents: dry stores by Dry.IsDry, 1 as water,
                    // 2 to 15 as other drinks by name; health is the quantity.
                    int liquid = Mathf.RoundToInt(bottle.amount);
                    if (Dry.IsDry(liquid)) {
                        string dn = Dry.Name(liquid);
                        float had;
                        other.TryGetValue(dn, out had);
                        other[dn] = had + bottle.health;
                        // Dry stores other than spices add to the food as well.
                        if (liquid != Dry.Spices) food += bottle.health * Dry.UnitEnergy * 1.5f;
                    } else if (liquid == 1) {
                        water += bottle.health;
                        vessels++;
                    } else if (liquid >= 2 && liquid <= 15) {
                        string ln = Liquids.GetLiquidName(bottle.amount);
                        float had;
                        other.TryGetValue(ln, out had);
                        other[ln] = had + bottle.health;
                    }
                    continue;
                }
                var soup = it as ShipItemSoup;
                if (soup != null) {
                    // A pot salted at GrogMark or more is passed over.
                    if (soup.currentSalted >= SailwindProvisions.Provisions.GrogMark) continue;
                    // Water with no food counts as a vessel of water; cooked food counts as a pot
                    // of food; raw food alone counts as neither.
                    if (soup.currentWater > 0f && soup.currentEnergy + soup.currentUncookedEnergy <= 0.01f) {
                        water += soup.currentWater;
                        vessels++;
                    } else if (soup.currentEnergy > 0.01f) {
                        food += soup.currentEnergy * 1.5f;
                        prot += soup.currentProtein;
                        vit += soup.currentVitamins;
                        pots++;
                    }
                    continue;
                }
                var crate = it as ShipItemCrate;
                if (crate != null) {
                    GameObject prefab = crate.GetContainedPrefab();
                    ShipItemFood f = prefab != null ? prefab.GetComponent<ShipItemFood>() : null;
                    // A crate counts only when its prefab is a food and it holds some.
                    if (f == null || crate.amount <= 0f) continue;
                    crates++;
                    inCrates += Mathf.RoundToInt(crate.amount);
                    food += f.GetEnergyPerBite() * 1.5f * crate.amount;
                    prot += f.GetProtein() * crate.amount;
                    vit += f.GetVitamins() * crate.amount;
                    continue;
                }
                var piece = it as ShipItemFood;
                if (piece != null) {
                    FoodState fs = piece.GetComponent<FoodState>();
                    // A piece more than 0.9 spoiled is left out.
                    if (fs != null && fs.spoiled > 0.9f) continue;
                    loose++;
                    food += piece.GetActualAndPotentialEnergy().x * 1.5f;
                    prot += piece.GetProtein();
                    vit += piece.GetVitamins();
                }
            }
            var sb = new StringBuilder();
            sb.Append("Aboard the ship you are on, and in your pockets.\n\n");
            sb.Append("Water: ").Append(N(water)).Append(" units in ").Append(vessels).Append(vessels == 1 ? " vessel" : " vessels");
            // Days of water are units times 10 / 96: 48 units give 5 days.
            sb.Append(" - about ").Append(N(water * 10f / 96f)).Append(" days for one.\n");
            if (other.Count > 0) {
                var parts = new List<string>();
                // The SortedDictionary lists the stores in order of name.
                foreach (var kv in other) parts.Add(kv.Key + " " + N(kv.Value));
                sb.Append("Other drink and stores: ").Append(string.Join(", ", parts.ToArray())).Append(".\n");
            }
            sb.Append("\nFood: ").Append(loose).Append(loose == 1 ? " piece" : " pieces").Append(" loose, ").Append(crates).Append(crates == 1 ? " crate" : " crates");
            if (crates > 0) sb.Append(" (").Append(inCrates).Append(" in them)");
            if (pots > 0) sb.Append(", ").Append(pots).Append(pots == 1 ? " pot or pan of food" : " pots and pans of food");
            // Days of food are food / 72: 360 gives 5 days.
            sb.Append(".\nAbout ").Append(N(food / 72f)).Append(" days of food for one (").Append(N(food)).Append(" hunger).\n");
            sb.Append("Protein ").Append(N(prot)).Append(", vitamins ").Append(N(vit)).Append(".\n\n");
            sb.Append("A sailor needs 72 hunger and about 10 units of water a day, more when working hard. Counted as it would be eaten now: raw meat counts for little until it is cooked.");
            return sb.ToString();
        }

        /// <summary>
        /// Anything in an inventory slot counts as aboard. Otherwise the item's boat must be this
        /// one, a child of it, or one it sits under.
        /// </summary>
        private static bool Aboard(ShipItem it, Transform boat) {
            if (it.GetCurrentInventorySlot() >= 0) return true;
            Transform on = it.currentActualBoat;
            return on != null && (on == boat || on.IsChildOf(boat) || boat.IsChildOf(on));
        }

        /// <summary>
        /// The text of each guide by its index in GuideTitles; an unknown index gives "". Some
        /// pages read settings each time they are asked: the bonus, the Mind Vittles key, what a
        /// pan holds, the book key and the cooling minutes.
        /// </summary>
        private static string GuideText(int i) {
            // "0.##" shows a bonus of 1.25 as "1.25" and 1.5 as "1.5".
            string bonus = VittlesPlugin.Bonus.Value.ToString("0.##", CultureInfo.InvariantCulture);
            string key = VittlesPlugin.VittlesKey.Value.ToString();
            switch (i) {
                case 0:
                    return "Food cooks on a lit stove: set it on a hot place, or in a pot or pan on the stove. Cooked food feeds far more than raw, and raw meat feeds little. Leave it too long and it burns.\nA pot, a skillet and a wok sit on any stove eye. The stoves of Better Stoves take them too, and the Brodie, the Brick Galley and the Camboose have boilers for big soups.";
                case 1:
                    return "Fill a pot with water first: pour from a bottle, barrel or bucket. Then put food in, whole or cut. A unit of water carries 6 of food.\nCook it on the fire. Soup feeds up to 1.25 times its food when cooked, and is drunk a sip at a time from the pot, a mug or a bowl.\nHold the use key with the pot in hand to drink from it. Tip it over with the mouse wheel, as you would a bucket, and it pours out instead.\nBeer, cider, wine, mead and rice beer can stand in for water (see Drink in the cooking).";
                case 2:
                    return "Cut food on a table with a knife. Put the slices into a skillet or a wok and set it on a hot stove. Any food that cuts and goes into soup goes into a stir-fry; peas go in by the pile, cabbage by the wedge, sea biscuit as crumbles, lime as juice.\nA pan holds " + N(VittlesPlugin.Holds.Value) + " of food. Cooked, a stir-fry feeds up to " + bonus + " times its food. Left on the fire it burns.\nServe it with a bowl in your hand: click the pan. A bowl holds 3 bites.";
                case 3:
                    return "Put one whole piece (a fish, a cut of meat) into an empty skillet or wok on the fire and it grills there as on a stove top. Click the pan with an empty hand to take it out.\nHold the use key with a pan in hand to tip out what is in it.";
                case 4:
                    return "A skillet or wok that has never been on the fire is a mixing bowl. Put slices in cold and serve them into bowls: a cold mix. It has no cooking bonus, but a named one earns its own (see Named dishes).\nSalmagundi: meat or fish (smoked is the old way), cheese, cucumber, cabbage.\nCeviche: raw fish with lime. The lime cures the fish in about an hour, and it then feeds as if cooked.\nA pot with no water, off the fire, mixes cold too. A pan still hot from the fire makes any mix a stir-fry: let it cool first.\nA preserver - lime, salt (salted food) or cider - makes a cold mix keep twice as long, and a named cold dish needs one. Spices keep it only a quarter longer.\nSet a cold mix on the fire and it warms: in a pan it becomes a stir-fry, in a pot a warm mix.";
                case 5:
                    return "Hold a bottle of beer, cider, wine, mead or rice beer and click a pot, or hold the pot and click a barrel of it: it goes in as the soup's liquid, alone or with water. A raw soup made with drink carries its drink; it cooks off as the soup cooks.\nA pot of drink alone is named for its drink, and a sip from it gives the drink's own thirst and spirit, not water's.\nA splash of up to a mugful goes into a stir-fry and sizzles away. It never makes it soup.\nA drink in the dish gives +0.05 on its bonus for the flavour.";
                case 6:
                    return "A mix is a named dish when every food it needs is in it, its own foods are half of it or more, and it is made its way. It gets +0.1 on its cooking bonus. A hearty mix (a meat or fish, a starch, a vegetable or fruit) gets +0.05.\nPot: Pease soup (peas, pork), Lobscouse (pork or lamb, sea biscuit, potato, carrot), Ship's chowder (fish, sea biscuit, potato).\nPan: Bubble and squeak (pork, cabbage), Cracker hash (sea biscuit, pork or sausage).\nCold: Salmagundi, Ceviche.";
                case 7:
                    return "Grog is the navy's drink: one part rum to three of water, with lime. Pour rum into water (a mug, bottle, bucket or barrel): that is watered rum. Then a slice of lime in a mug, bottle or bucket, or a whole lime in a barrel, makes it grog.\nIn a pot: water three-quarters full, then rum, then a slice of lime for every ten units.\nA sip quenches thirst nearly as well as water, gives a vitamin, and carries a quarter of rum's drink.";
                case 8:
                    return "Cabbage and dried peas are sold beside the carrots, limes beside the oranges, and sea biscuit beside the bread.\nCut on a table: a cabbage into wedges, a sack of peas into piles, a lime into slices, a sea biscuit into crumbles. All of them go into soup and stir-fry.\nSea biscuit keeps for a very long time.";
                case 9:
                    return "A bowl takes 3 bites of stir-fry or 3 sips of soup, never both, and nothing else. Hold it and click the pan or the pot. Eat with the use key: soup is sipped as from a mug, a dish is eaten a bite at a time, as any food is.\nThe wooden bowl is sold in Al'Ankh, the metal one in Aestrin, the porcelain one in Emerald.\nA mug takes soup from a pot too, and keeps it hot four times as long as a pot or bowl does.";
                case 10:
                    // The cooling minutes are held between 1 and 10, and taken as 4 when the
                    // setting is missing.
                    return "Food goes off with time and spoils faster warm than cold. Food on a hot fire does not go off, nor does a dish in a pot, pan, bowl or mug while it is still hot. Rotten food does you harm.\nOff the fire a pot or pan stops steaming in about " + N(Mathf.Clamp(Cooling.Minutes != null ? Cooling.Minutes.Value : 4f, 1f, 10f)) + " minutes and a bowl sooner; they are cold soon after - faster while you sleep, as the clock runs. A mug keeps soup hot four times as long.\nSalted food keeps longer but makes you thirsty. Smoked and dried food keeps longest.\nCrates: food in a sealed crate never goes off. A crate of fruit or mushrooms opens fresh, and its food keeps five times as long while it lies in the opened crate; taken out, it goes off as any. A smoked crate's food (fish, meat, cheese, sausage) is smoked and keeps.\nMind Vittles tells how long a dish has before it is rotten.";
                case 11:
                    // The book key is named only when one is bound.
                    return "Hold " + key + " and press use on a pot, a boiler, a pan or a bowl (with nothing in your hand): this book opens at a page for that dish - what is in it, how cooked and fresh it is, how long it keeps, and what it gives.\nWrite it into the book, type its name and keep it: it joins the cook's log. Leave it out, close the book or turn to another page, and that page is gone - look at the dish again to see it.\nDelete a kept recipe from its page. This book also opens from the Victualling Book tab in the Tab panel" + (VittlesPlugin.BookKey.Value != KeyCode.None ? ", and with " + VittlesPlugin.BookKey.Value.ToString() : "") + ". Tab closes it.";
                case 12:
                    return "Mills stand at Fort Aestrin, Mount Malefic, Dragon Cliffs, Happy Bay, Fire Fish Town, Fey Valley, Gold Rock City, and on Oasis, Chronos and Saffron.\nHold a crate of grain and press use on the mill: the stone turns and a sack of oatmeal is set down beside it. Hold the sack of oatmeal and use the mill again: flour.\nA crate of rice gives a sack of rice; a crate of spices or saffron, two bags of spices; a crate of coconuts, a crate of coconuts to eat.\nA sack is tied full; opened at its first pour, it is rolled down as it empties, and an emptied sack is thrown away.";
                case 13:
                    return "Pour flour into a clean pot from the sack, then water: a pour of flour and 3 water (a mugful) is a ball of dough; three pours and a bucket make three. An empty hand on the pot takes out a ball; a sack makes ten loaves.\nCut a ball on a table: two halves; cut a half: two small pieces. Salt dough to make it keep - hold it and click a salt barrel (it feeds 15% less).\nPut the dough in a skillet or on a baking sheet - one ball, two halves or four small pieces (a loaf, two baguettes or four buns) - and the pan in an oven: the Brick Galley's or the Camboose's (open its door and click the pan in), or on the Brodie's gridiron. Point at the oven door to see how far it has baked. Left in, it burns.\nAn empty hand takes the whole pan off the fire; set down, an empty hand on it takes the bread out: a ball is a loaf, a half a baguette, a small piece a bun - a salted one a sea biscuit. Tipped out (hold use), dough comes out whole.";
                case 14:
                    return "Porridge: oatmeal poured into a pot of water and cooked. The sack pours two units at a time. Thick (a unit of oatmeal to two of water or less: three pours into a pot of ten) it is burgoo; thin (one pour into a pot of ten), or made with cider, skillygalee.\nFried fish: fish slices and flour in a skillet on the fire.\nThe puddings bake in a skillet in the oven or on the Brodie's gridiron, which is hot enough to bake without a door: dandyfunk (sea biscuit crumbles and meat), sea pie (meat, peas and dough), shepherd's pie (meat and potato; peas, carrot), plum duff (fruit and dough, spices if you have them), pease pudding (flour, peas and salted pork), figgy dowdy (dates, whole, and dough). A bowl takes a slice.\nYour own bake: with dough a pie, with potato and no dough a potato-topped pie, else a pudding. Dough may go in first as the base, the rest on top.";
                case 15:
                    return "Rice pours from its sack into a pot of water. Cook it on a lit stove, then take the pot off the fire: an empty hand on it takes out a ball of cooked rice. A ball breaks up into a skillet's stir-fry, dissolves into a soup, or bakes on the sheet into a rice cake. Rice poured into a pot that already holds food cooks into the soup.\nSpices pour from their bag a pinch at a time, into any dish. They keep a cold mix a little longer.\nA coconut is drunk first: hold it to your mouth for its water, four sips. Once opened it keeps a day. Cut it with the knife for four hunks of flesh.\nCongee: a ball of cooked rice, fish and coconut in a pot of water. Pilaf: rice, lamb, dates (whole) and a pinch of spices in a skillet. Khichri: rice, a pile of peas and a pinch of spices in a skillet. In a soup or a stir-fry, a ball of cooked rice counts as rice.";
                case 16:
                    return "Preserving jars are sold beside the salt barrels.\nA jar takes one dish: hold it and click a pot, a pan or a bowl. Seal it: hold it and click a pot of boiling water on a lit stove. Sealed, it keeps twenty times as long - half as long again with lime, salt or cider in the dish.\nThe first time you hold a sealed jar to your mouth its seal breaks. Let go, then eat from it, or serve it into a bowl (or a mug, for soup).\nSauerkraut: cabbage wedges in water with salt (salted cabbage), into a jar and sealed. After three days it is sauerkraut: it keeps about three months sealed, a month once opened, and gives steady vitamins.\nCRATES: hold the hammer and press its key (R) on an open crate holding one kind of food - it is nailed shut (no nails needed). Shut, the food keeps twenty times as long and comes out as it went in, not dried. Open it as any crate. Crates of fish are sealed the fisherman's way, with sealing nails.";
                case 17:
                    return "BUYING: casks of salt pork and salt beef are sold only by Aestrin's butchers, on the floor beside their table - it is too hot in Al'Ankh and Emerald to barrel meat, they smoke it; every region sells the empty Re-Sealable Cask beside the empty crates, so you can pack your own. Salt pork costs more than fresh - it keeps a year and more.\nOPENING: open a cask like a crate: it asks you to break the seal, then its two dozen salted pieces lie in its cubbies, four across and six high. Out of the cask a piece keeps ten days, then it is rotten.\nCOOKING: unsoaked salt pork can be cooked, or eaten as it is, with the salt's thirst. Salt beef is hard as wood: soak it, or cook it.\nMAKING YOUR OWN: salt raw pork or beef (hold it and click a salt barrel) and dry it on the rack - it is cured. Within ten days pack it into an opened cask through its cubbies, or it goes off.";
                case 18:
                    return "SOAKING: click a piece on a pot of water off the fire (a pot takes one piece, a big pot three, a copper boiler five). Salt pork soaks a day, salt beef two; then it is fresh raw meat again, and the water is brine - tip it out. On a lit stove the piece boils into soup instead. Sailors soaked salt meat in sea water first, then in fresh - some towed it behind the ship on a line.\nKEEPING: sealed, a cask keeps eighteen months (it goes by its oldest piece); left open, about a month. To seal a cask again, hold the hammer and press its key (R) on it; it asks to break the seal when you open it again.\nFISH: a cask takes salted fish too - salt each fish first (hold it and click a salt barrel). Nailed shut again, its fish keep twenty times as long.";
                case 19:
                    return "A chicken coop is sold beside the crates of grain. It is furniture: nail it to the deck. Its hens spend most of the day on the roost and come down now and then to scratch and peck about the straw; at night they all roost. Its three hens need feeding - hold a bowl of oatmeal, a pile of peas or sea biscuit crumbles and press use on the coop. Each hen eats once every three days.\nFed hens lay an egg a day each, up to twelve in the straw; unfed hens stop laying but never die. An empty hand on the coop takes an egg.\nEggs keep three weeks. Crack them into a skillet - an egg needs no knife, it goes in as scrambled lumps; two or more make scrambled eggs, and cut food can join them - or put them in salmagundi or sea pie.";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Writes a recipe's page: its method, then what went in with a count of slices for each
        /// food, any drink, the bowl's gains when recorded, and a note for a named dish.
        /// </summary>
        private static string RecipeText(Recipes.Recipe r) {
            var sb = new StringBuilder();
            sb.Append(Recipes.MethodText(r.method)).Append("\n\n");
            if (r.shares.Count == 0) {
                // With no shares, the recipe's own note stands for what goes in.
                sb.Append("What goes in: ").Append(r.note).Append('.');
            } else {
                var parts = new List<string>();
                foreach (var s in r.shares) {
                    float energy = s.Value * r.energy;
                    float perSlice = SliceEnergy(s.Key);
                    // A share's slices are its part of the recipe's energy over one slice's
                    // energy, rounded, at least 1: share 0.4 of 60 energy is 24, which at 8 a
                    // slice is 3 slices, shown with "(40%)". A food with no known slice energy
                    // shows its name alone.
                    int slices = perSlice > 0f && energy > 0f ? Mathf.Max(1, Mathf.RoundToInt(energy / perSlice)) : 0;
                    string what = slices <= 0 ? s.Key : slices + " " + s.Key + (slices == 1 ? " slice" : " slices");
                    parts.Add(what + " (" + Mathf.RoundToInt(s.Value * 100f) + "%)");
                }
                sb.Append("What went in: ").Append(string.Join(", ", parts.ToArray())).Append('.');
                if (r.drinks.Count > 0) {
                    var drinks = new List<string>();
                    foreach (var d in r.drinks) drinks.Add(d.Key + " " + N(d.Value));
                    sb.Append("\nDrink in it: ").Append(string.Join(", ", drinks.ToArray())).Append('.');
                }
            }
            if (r.food > 0f) {
                sb.Append("\n\nOne bowl gave: hunger +").Append(N(r.food)).Append(", protein +").Append(N(r.prot)).Append(", vitamins +").Append(N(r.vit)).Append('.');
            }
            Dishes.Dish named = null;
            // The recipe counts as a named dish when its name is exactly that of one of
            // Dishes.All.
            foreach (var dish in Dishes.All) if (dish.name == r.name) named = dish;
            if (named != null) sb.Append("\n\nA named dish: +0.1 on its bonus when its own foods are half the mix or more.");
            return sb.ToString();
        }

        // the food a slice (or wedge, pile, crumble) of a food gives, looked up once
        private static float SliceEnergy(string food) {
            // Built on first use: first the prefab directory's foods, crates left out, whose names
            // end in " slice" or " slices", the first of each name kept; then the twelve food
            // templates whose names hold wedge, pile, slice or crumble, which overwrite. An
            // exception keeps what was gathered, and the table is not built again.
            if (_slices == null) {
                _slices = new Dictionary<string, float>();
                try {
                    GameObject[] dir = PrefabsDirectory.instance != null ? PrefabsDirectory.instance.directory : null;
                    if (dir != null) {
                        for (int i = 0; i < dir.Length && i < VittlesPlugin.MAX_ITEMS; i++) {
                            GameObject go = dir[i];
                            ShipItemFood f = go != null ? go.GetComponent<ShipItemFood>() : null;
                            if (f == null || go.GetComponent<ShipItemCrate>() != null) continue;
                            string n = (f.name ?? "").ToLowerInvariant();
                            if (n.EndsWith(" slice") || n.EndsWith(" slices")) {
                                string key = MindVittles.FoodName(f);
                                if (!_slices.ContainsKey(key)) _slices[key] = f.GetEnergyPerBite();
                            }
                        }
                    }
                    for (int i = 0; i < 12; i++) {
                        GameObject go = SailwindProvisions.Provisions.FoodTemplate(i);
                        ShipItemFood f = go != null ? go.GetComponent<ShipItemFood>() : null;
                        if (f == null) continue;
                        string n = (f.name ?? "").ToLowerInvariant();
                        if (n.Contains("wedge") || n.Contains("pile") || n.Contains("slice") || n.Contains("crumble")) {
                            _slices[MindVittles.FoodName(f)] = f.GetEnergyPerBite();
                        }
                    }
                } catch (Exception) { }
            }
            float e;
            // An unknown food gives 0, which RecipeText shows as the food's name without a count.
            return _slices.TryGetValue(food, out e) ? e : 0f;
        }
    }
}
