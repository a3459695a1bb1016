/*
 * The plugin's start-up binds every settings entry and wires switch-style entries that run one
 * action and then turn themselves off. It keeps the templates' prices in step with the price
 * entries, redraws the shops when a shop entry changes, and calls IslandsChanged on each scene
 * load. It then opens the asset bundle beside the assembly and arms the Harmony patches, wrapping
 * most groups so a failure is only logged. The remaining helpers fold notices into short lines,
 * look up meshes, offsets and pictures in the bundle's models, and build cached Standard-shader
 * paints whose textures are drawn from seeded noise.
 */
using System;
using System.Reflection;
using System.Text;
using System.Linq;
using System.IO;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BepInEx;
using BepInEx.Configuration;

namespace Vittles
{
    public partial class VittlesPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Unity calls this once. All entries are bound before any handler is added, because
        /// several handlers read other entries. The bundle opens before the patches are armed.
        /// </summary>
        void Awake()
        {
            // Set first, so later steps and the static helpers can reach the plugin and its
            // logger.
            Instance = this;
            Log = Logger;
            SkilletPrice = Config.Bind("Skillet and bowls", "Skillet price", 250, "What a skillet costs before the port's own rate. 250 is the game's big pot.");
            WokPrice = Config.Bind("Skillet and bowls", "Wok price", 0, "What a wok costs before the port's own rate. 0 = the same as the game's pot, so in Emerald's shops it costs what the pots beside it cost. Emerald sells the wok in place of the skillet.");
            BowlPrice = Config.Bind("Skillet and bowls", "Bowl price", 30, "What a bowl costs before the port's own rate. 30 is the game's mug.");
            // The range makes BepInEx hold the value between 10 and 120, whatever the file says.
            Holds = Config.Bind("Skillet and bowls", "Stir-fry holds", 50f, new ConfigDescription("How much cut food a skillet takes, in energy. The small pot holds 60.", new AcceptableValueRange<float>(10f, 120f)));
            CookSpeed = Config.Bind("Skillet and bowls", "Stir-fry cook speed", 3f, new ConfigDescription("How fast a stir-fry cooks, times the speed of soup. 3 is the speed of the same slices on a bare stove top.", new AcceptableValueRange<float>(0.5f, 10f)));
            Bonus = Config.Bind("Skillet and bowls", "Stir-fry bonus", 1.3f, new ConfigDescription("The most a fully cooked stir-fry multiplies its food, protein and vitamins by. Soup's is 1.25, plain cooked food 1.", new AcceptableValueRange<float>(1f, 2f)));
            Burns = Config.Bind("Skillet and bowls", "Stir-fry burns", true, "A stir-fry left on the fire stays good for half as long again as it took to cook, then burns away to nothing over another quarter of that time. Off keeps it good on the fire for ever.");
            GrillSpeed = Config.Bind("Skillet and bowls", "Grill speed", 1f, new ConfigDescription("How fast a whole piece grills in the skillet, times the speed of a bare stove top.", new AcceptableValueRange<float>(0.25f, 4f)));
            BiteEnergy = Config.Bind("Skillet and bowls", "Energy a bite", 6f, new ConfigDescription("How much of a stir-fry one bite of a bowl is, in energy. A bowl holds three bites, so a full pan of 50 fills about three bowls.", new AcceptableValueRange<float>(2f, 20f)));
            KeepProtein = Config.Bind("Skillet and bowls", "Slices keep their protein", true, "In the game's own data some slices carry no protein though the whole food does (cheese, sausage, tuna, firefish, blue bubbler, banana). On = in a stir-fry such a slice counts its share of the whole food's protein. Eaten plain or in soup, slices stay as the game has them.");
            SellSkillets = Config.Bind("Skillet and bowls", "Sell skillets beside pots", true, "Put a skillet out for sale beside the game's pots in every shop that sells them - in Emerald a wok instead.");
            SellBowls = Config.Bind("Skillet and bowls", "Sell bowls beside mugs", true, "Put the region's bowl out for sale beside the mugs in every shop that sells them: wooden in Al'Ankh, metal in Aestrin, porcelain in Emerald.");
            SellGreens = Config.Bind("New foods for sale", "Sell peas and cabbage beside carrots", true, "Put a cabbage and a sack of dried peas out for sale in every shop that sells carrots.");
            SellLimes = Config.Bind("New foods for sale", "Sell limes beside oranges", true, "Put a lime out for sale in every shop that sells oranges.");
            SellBiscuits = Config.Bind("New foods for sale", "Sell sea biscuits beside bread", true, "Put a sea biscuit out for sale in every shop that sells bread, baguettes or buns.");
            SellMore = Config.Bind("New foods for sale", "Sell the baking sheet, beef, casks, jars and coops", true, "The baking sheet beside the skillets; raw beef at every butcher (Al'Ankh's butchers sell no raw pork, Emerald's no raw lamb); casks of salt pork and salt beef at Aestrin's butchers only; the empty Re-Sealable Cask beside the empty crates everywhere; the preserving jar beside the salt barrels; the chicken coop beside the crates of grain.");
            BakeMinutes = Config.Bind("Baking", "Bake time in minutes", 4f, new ConfigDescription("How many real minutes dough takes to bake in a hot oven or on the Brodie's gridiron. Left in, it burns after half as long again.", new AcceptableValueRange<float>(1f, 30f)));
            RiceMinutes = Config.Bind("Baking", "Rice cook time in minutes", 3f, new ConfigDescription("How many real minutes a pot of rice and water takes to cook on a hot stove, whatever the amount.", new AcceptableValueRange<float>(1f, 30f)));
            // These classes bind their own entries into the same config file.
            Cooling.Bind(Config);
            CookReadout.Bind(Config);
            AlsatraShared.TextureLook.Start(
                AlsatraShared.TextureLook.Bind(Config), gameObject,
                s => Logger.LogInfo("Vittles: " + s), "Vittles", false);
            Mill.Bind(Config);
            CheckVittles = Config.Bind("Mind Vittles", "Mind Vittles", true, "Hold the vittles key and press use on a pot, a copper boiler, a skillet, a wok or a bowl to look in it: a card with what the dish is, what went in, how cooked and fresh it is, what it does for hunger, protein, vitamins and thirst, and buttons to keep the recipe or open the Victualling Book.");
            VittlesKey = Config.Bind("Mind Vittles", "Vittles key", KeyCode.LeftAlt, "The key held while pressing use to mind the vittles.");
            BookKey = Config.Bind("Mind Vittles", "Victualling Book key", KeyCode.None, "A key that opens and closes the Victualling Book (the provisions aboard, the cooking guide and your kept recipes). None = no key: open it from its tab in the Tab panel, or from the button on a Mind Vittles card.");
            MarkSpotNow = Config.Bind("Shop spots (for building the mod)", "Make the item beside me its shop spot", false, Advanced("For setting up the shops, not for play. Set a skillet, a bowl or a food you own (the farm's cabbages, peas and limes too) on the shop's table or shelf where it should be sold, stand beside it and switch this on. The item goes back to being the shop's stock, standing just there, sold and put out again like the rest of the shop's wares; the spot is kept from then on. A shop keeps one skillet spot, one bowl spot and one spot for each food: marking another of the same takes the old one's place. The switch goes off again."));
            RemoveSpotNow = Config.Bind("Shop spots (for building the mod)", "Remove the marked spot beside me", false, Advanced("For setting up the shops. Stand beside a spot you marked and switch this on: the spot and its item for sale go, and the mark is forgotten. The switch goes off again."));
            MarkedSpots = Config.Bind("Shop spots (for building the mod)", "Marked shop spots", "", Advanced("Kept by the switches above, one spot each. Empty = every shop finds its own skillet and bowl spots, and sells no extra food."));
            KitNow = Config.Bind("Shop spots (for building the mod)", "Give me a builder kit", false, Advanced("For testing. Switch on and everything the named dishes call for is set down in front of you, yours: a skillet, a wok, the three bowls, a baking sheet, two jars, a knife; pork, lamb, sausage, tuna, cheese, potatoes, carrots, cucumbers, dates, apples, a banana, cabbages, peas, limes, sea biscuits, beef, eggs, coconuts, two bags of spices, wine and cider; and behind them sacks of oatmeal, flour and rice, a pot and a big pot, a salt barrel, a cask of salt pork, an empty cask and a crate of grain. Fill the pots with water yourself. The switch goes off again."));
            LogItems = Config.Bind("Shop spots (for building the mod)", "Write the game items to the log", false, Advanced("For building the mod: at the next start every item in the game's list is written to Player.log with its number, name and kind. Leave off."));
            // Switch pattern: the handler acts only when the entry turns on. Setting it back to
            // false fires SettingChanged again, and that second call stops at the guard. The catch
            // ensures a throwing action still leaves the switch off. The kit logs the whole
            // exception; mark and remove log only its message.
            KitNow.SettingChanged += (s, e) =>
            {
                if (!KitNow.Value) return;
                try { GiveKit(); }
                catch (Exception ex) { Logger.LogWarning("Vittles (kit): " + ex); }
                KitNow.Value = false;
            };
            MarkSpotNow.SettingChanged += (s, e) =>
            {
                if (!MarkSpotNow.Value) return;
                try { MarkFromPlaced(); } catch (Exception ex) { Logger.LogWarning("Vittles (mark): " + ex.Message); }
                MarkSpotNow.Value = false;
            };
            RemoveSpotNow.SettingChanged += (s, e) =>
            {
                if (!RemoveSpotNow.Value) return;
                try { RemoveMarkNear(); } catch (Exception ex) { Logger.LogWarning("Vittles (remove): " + ex.Message); }
                RemoveSpotNow.Value = false;
            };
            CookNow = Config.Bind("Testing", "Cook what I look at now", false, "For testing. Look at a pot, a copper boiler, a skillet, a wok or a baking pan sitting on a stove, in an oven or on the gridiron, and switch this on: a pot comes to the boil and what is in it is cooked through; a pan's mix is cooked through but not burnt (in an oven, baked); dough is baked; a whole piece on the grill is grilled. The switch goes off again.");
            CookNow.SettingChanged += (s, e) =>
            {
                if (!CookNow.Value) return;
                try { TestTools.CookLookedAt(); } catch (Exception ex) { Logger.LogWarning("Vittles (testing): " + ex); }
                CookNow.Value = false;
            };
            SkilletPrice.SettingChanged += (s, e) =>
            {
                // The template's ShipItem value follows the setting at once. Before the template
                // exists, nothing changes.
                if (SkilletTemplate != null) SkilletTemplate.GetComponent<ShipItem>().value = SkilletPrice.Value;
            };
            WokPrice.SettingChanged += (s, e) =>
            {
                // WokValue is used instead of the raw entry, because the entry's description gives
                // 0 the meaning "the pot's price".
                if (WokTemplate != null) WokTemplate.GetComponent<ShipItem>().value = WokValue();
            };
            BowlPrice.SettingChanged += (s, e) =>
            {
                // Every bowl template gets the same price; null slots are skipped.
                foreach (var t in BowlTemplates)
                    if (t != null) t.GetComponent<ShipItem>().value = BowlPrice.Value;
            };
            // These handlers are added after the switches' own handlers, and C# events run in the
            // order they were added. Turning MarkSpotNow on therefore marks the spot first and
            // then redraws the shops. The reset to false redraws them once more.
            foreach (var shopSetting in new[] { SellSkillets, SellBowls, SellGreens, SellLimes, SellBiscuits, SellMore, MarkSpotNow, RemoveSpotNow })
                shopSetting.SettingChanged += (s, e) => ShopsNow();
            MarkedSpots.SettingChanged += (s, e) => ShopsNow();
            // Every scene load, additive or not, runs IslandsChanged.
            SceneManager.sceneLoaded += (sc, mode) => IslandsChanged();
            LoadBundle();
            // The plugin's Guid serves as the Harmony id. Patches.Arm and FoodScroll.Arm are not
            // wrapped, so an exception from either ends Awake before the steps after it.
            var harmony = new Harmony(Guid);
            Patches.Arm(harmony);
            try { VictuallingBook.Arm(harmony); }
            catch (Exception ex) { Logger.LogWarning("Vittles (book): " + ex.Message); }
            FoodScroll.Arm(harmony);
            // Unlike the other groups, a failure here is logged as an error with the whole
            // exception.
            try { SailwindProvisions.Provisions.Arm(harmony, Logger, "Vittles", false); }
            catch (Exception ex) { Logger.LogError("Vittles: the new foods and grog could not start - " + ex); }
            try { HookHanging.Arm(harmony, "cast-iron skillet", "carbon-steel wok"); }
            catch (Exception ex) { Logger.LogWarning("Vittles (hooks): " + ex.Message); }
            try { SkilletHandle.Arm(harmony); }
            catch (Exception ex) { Logger.LogWarning("Vittles (handle): " + ex.Message); }
            try { StoveSeats.Arm(harmony); }
            catch (Exception ex) { Logger.LogWarning("Vittles (stove seats): " + ex.Message); }
            // The start-up line reports the save numbers used for the new items.
            Logger.LogInfo("Vittles 1.0.64: armed (save numbers " + SkilletIndex
                + " skillet, " + WoodBowlIndex + "-" + PorcelainBowlIndex
                + " bowls, " + WokIndex + " wok).");
        }

        // A settings entry marked as advanced for the configuration window.
        internal static ConfigDescription Advanced(string description)
        {
            // No acceptable-value range, only the advanced flag the configuration manager reads.
            return new ConfigDescription(description, null,
                new ConfigurationManagerAttributes { IsAdvanced = true });
        }

        // Find another mod's type by its full name, in any assembly.
        internal static Type ModType(string fullName)
        {
            // Assemblies are searched in the order the domain lists them, and the first match
            // wins. Null comes back when none has the type.
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    // With false, a missing type gives null instead of an exception. Any other
                    // throw is caught below and that assembly is passed over.
                    var t = asm.GetType(fullName, false);
                    if (t != null) return t;
                }
                catch (Exception)
                {
                    // a dynamic or broken assembly: it has no such type in it
                }
            }
            return null;
        }

        // After every script's Update.
        void LateUpdate()
        {
            // Runs every frame; any exception is dropped so the next frame still ticks.
            try { TabBook.LateTick(); }
            catch (Exception) { }
        }

        internal static void Note(string s)
        {
            // The text is folded and timed by the two helpers below. Any failure, such as the
            // notification UI not existing yet, is dropped.
            try { NotificationUi.instance.ShowNotification(NoteLines(s), NoteTime(s)); }
            catch (Exception) { /* before the first scene, whatever */ }
        }

        // The notice board holds one line of about thirty characters;
        // a longer message is folded onto as many as it takes, and
        // stays up while they are read.
        internal static string NoteLines(string s)
        {
            // A null, empty or short message comes back unchanged. Example with a width of 10:
            // "salt pork and rice" becomes "salt pork" (9), since 9 + 1 + 3 for "and" passes 10;
            // then "and rice" (8).
            if (string.IsNullOrEmpty(s) || s.Length <= NoteWidth) return s;
            var b = new System.Text.StringBuilder();
            int line = 0;
            foreach (string word in s.Split(' '))
            {
                // Empty pieces from doubled spaces are skipped, so runs of spaces fold to one.
                if (word.Length == 0) continue;
                // `line` counts characters on the current line. The `line > 0` test means a word
                // longer than the width still starts a line on its own and is never split.
                if (line > 0 && line + 1 + word.Length > NoteWidth)
                {
                    b.Append('\n');
                    line = 0;
                }
                else if (line > 0)
                {
                    b.Append(' ');
                    line++;
                }
                b.Append(word);
                line += word.Length;
            }
            return b.ToString();
        }

        static float NoteTime(string s)
        {
            int n = s != null ? s.Length : 0;
            // The base is 1.8 seconds, plus one second for every 40 characters past the width,
            // capped at 5. Example: 40 characters past gives 2.8 s, and 128 past reaches the cap.
            return n > NoteWidth
                ? Mathf.Clamp(1.8f + (n - NoteWidth) / 40f, 1.8f, 5f)
                : 1.8f;
        }

        // --- the bundle ---------------------------------------------------

        void LoadBundle()
        {
            // The directory can be null, hence the `?? ""` on each combine.
            string dir = Path.GetDirectoryName(typeof(VittlesPlugin).Assembly.Location);
            string path = Path.Combine(dir ?? "", BundleFile);
            // OldBundleFile is tried only when BundleFile is missing.
            if (!File.Exists(path)) path = Path.Combine(dir ?? "", OldBundleFile);
            if (!File.Exists(path))
            {
                Logger.LogError("Vittles: NO BUNDLE - the file 'vittles'"
                    + " must sit beside Vittles.dll, at "
                    + Path.Combine(dir ?? "", BundleFile) + ". Without it the "
                    + "skillet looks like the game's pot and the bowls like "
                    + "mugs (they still work and still save).");
                return;
            }
            // A throw leaves _bundle null, which the next check reports and returns on.
            try { _bundle = AssetBundle.LoadFromFile(path); }
            catch (Exception ex)
            {
                Logger.LogError("Vittles: bundle would not open - " + ex.Message);
            }
            if (_bundle == null)
            {
                Logger.LogError("Vittles: bundle loaded as nothing (built with "
                    + "the wrong Unity? Sailwind needs 2019.1.10).");
                return;
            }
            // Only .fbx models and .png pictures are taken; other assets are ignored.
            foreach (string asset in _bundle.GetAllAssetNames())
            {
                if (asset.EndsWith(".fbx"))
                {
                    var go = _bundle.LoadAsset<GameObject>(asset);
                    if (go == null) continue;
                    // Models are kept in the order the bundle lists them, and every lookup below
                    // searches in that order.
                    _models.Add(go);
                    // The first model, or the pieces model when there is one.
                    if (_pieces == null || asset.Contains("vittles_pieces"))
                        _pieces = go;
                }
                else if (asset.EndsWith(".png"))
                {
                    var tex = _bundle.LoadAsset<Texture2D>(asset);
                    // Pictures are keyed by file name without folder or extension, so a later
                    // picture with the same name replaces an earlier one.
                    if (tex != null) _textures[Path.GetFileNameWithoutExtension(asset)] = tex;
                }
            }
            // Without a model, the loaded pictures stay, but the summary line is not written.
            if (_pieces == null)
            {
                Logger.LogError("Vittles: the bundle holds no model.");
                return;
            }
            int piecesOfAll = 0;
            // Counts only each model's direct children.
            foreach (var go in _models) piecesOfAll += go.transform.childCount;
            Logger.LogInfo("Vittles: bundle opened, " + _models.Count
                + " model(s) with " + piecesOfAll + " piece(s), "
                + _textures.Count + " picture(s).");
        }

        // The shared mesh of the named piece in any model of the bundle.
        internal static Mesh MeshOf(string name)
        {
            // Searches every node, inactive ones included. A node with the name but no mesh is
            // passed over and the search goes on, so the first match with a mesh wins. Null means
            // none.
            foreach (var model in _models)
            {
                foreach (var tr in model.GetComponentsInChildren<Transform>(true))
                {
                    if (tr.name != name) continue;
                    var mf = tr.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null) return mf.sharedMesh;
                }
            }
            return null;
        }

        // An unshared copy of a mesh in the bundle, so an edit never
        // changes the one piece the rest of the game shares.
        internal static Mesh MeshCopy(string name)
        {
            var src = MeshOf(name);
            if (src == null) return null;
            // Instantiate on a Mesh makes a separate mesh object, and the returned copy is the
            // caller's to edit.
            var copy = UnityEngine.Object.Instantiate(src);
            copy.name = name + " (Vittles)";
            return copy;
        }

        // Where the model in the bundle has put the named piece (zero
        // when there is no such piece).
        internal static Vector3 OffsetOf(string name)
        {
            // The local position is relative to the node's parent. Unlike MeshOf, the first node
            // with the name is taken whether or not it has a mesh.
            foreach (var model in _models)
                foreach (var tr in model.GetComponentsInChildren<Transform>(true))
                    if (tr.name == name) return tr.localPosition;
            return Vector3.zero;
        }

        // A picture in the bundle by its name (null when there is none).
        internal static Texture2D TextureOf(string name)
        {
            Texture2D t;
            return _textures.TryGetValue(name, out t) ? t : null;
        }

        // A solid - or, with texture supplied, covered - paint for the
        // new pieces, made once per key and kept.
        static Material Paint(string key, Color c, float metal, float gloss,
            Func<Texture2D> tex)
        {
            Material m;
            // The cache is keyed by `key` alone. A cached material that Unity has destroyed
            // compares equal to null and is built again. A hit returns the stored material without
            // passing it through SigMat again.
            if (_materials.TryGetValue(key, out m) && m != null) return m;
            m = new Material(Shader.Find("Standard")) {
                name = "vittles " + key, color = c };
            m.SetFloat("_Metallic", metal);
            m.SetFloat("_Glossiness", gloss);
            // The texture factory runs only when the material is built, so each key's texture is
            // generated once.
            var t = tex != null ? tex() : null;
            if (t != null) m.mainTexture = t;
            _materials[key] = m;
            return AlsatraShared.TextureLook.SigMat(m, "Paint|" + key);
        }

        /// <summary>
        /// Gives other classes access to Lifted.
        /// </summary>
        internal static Mesh LiftedMesh(Mesh src, float baseY, string name)
        {
            return Lifted(src, baseY, name);
        }

        // The preserving jar's paint, with the given picture on it.
        internal static Material JarPaint(Texture2D t)
        {
            // Every call shares the key "jar", so the picture passed on the first call is the one
            // kept. Later calls get that same material.
            return Paint("jar", Color.white, 0f, 0.55f, () => t);
        }

        // The mill's paints: wood, basin and stone.
        internal static Material MillMat(string part)
        {
            // Any part other than "wood" or "basin" gets the stone colour.
            var c = part == "wood" ? new Color(0.42f, 0.30f, 0.19f)
                : part == "basin" ? new Color(0.54f, 0.51f, 0.46f)
                : new Color(0.58f, 0.55f, 0.50f);
            int seed = part == "wood" ? 3 : (part == "basin" ? 2 : 1);
            // Wood gets a 64-pixel texture on a 6 grid with no cracks. Basin and stone get 256
            // pixels on a 5 grid, with 3 and 2 cracks and some grain; only the basin gets a darker
            // foot.
            return Paint("mill " + part + " wall2", c, 0f,
                part == "wood" ? 0.12f : 0.07f,
                () => part == "wood" ? BlotchTex("mill wood", 64, 6, seed, 0.05f, 0, 0f, 0f)
                    : part == "basin" ? BlotchTex("mill basin", 256, 5, seed, 0.08f, 3, 0.02f, 0.1f)
                    : BlotchTex("mill stone", 256, 5, seed, 0.07f, 2, 0.035f, 0f));
        }

        // A soft tonal field: value noise over a coarse grid, a few
        // wandering cracks, and, per use, some grain or a darker foot.
        static Texture2D BlotchTex(string name, int S, int G, int seed,
            float amp, int cracks, float grain, float foot)
        {
            // A fixed seed means the same arguments give the same texture every time.
            var rnd = new System.Random(900 + seed);
            // A G × G grid of random heights between -1 and 1.
            var g = new float[G * G];
            for (int i = 0; i < g.Length; i++) g[i] = (float)rnd.NextDouble() * 2f - 1f;
            var tone = new float[S * S];
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // Maps the pixel onto the grid. Example with S 256 and G 5: x 128 gives gx
                    // 2.5, so xi is 2 and xf is 0.5.
                    float gx = (float)(x * G) / S;
                    float gy = (float)(y * G) / S;
                    int xi = (int)gx, yi = (int)gy;
                    float xf = gx - xi, yf = gy - yi;
                    // Smoothstep (3t² − 2t³) softens the blend between grid points: 0.5 stays 0.5,
                    // and 0.25 becomes 0.15625.
                    xf = xf * xf * (3f - 2f * xf); yf = yf * yf * (3f - 2f * yf);
                    // The neighbour index wraps to 0 at the last cell, so the field tiles across
                    // the texture's edges.
                    int x1 = (xi + 1) % G, y1 = (yi + 1) % G;
                    float n = Mathf.Lerp(
                        Mathf.Lerp(g[yi * G + xi], g[yi * G + x1], xf),
                        Mathf.Lerp(g[y1 * G + xi], g[y1 * G + x1], xf), yf);
                    // Tone is centred on 1 and varies by at most ±amp.
                    tone[y * S + x] = 1f + n * amp;
                }
            // Declared as null first so the lambda can call itself to branch.
            Action<float, float, float, int> crack = null;
            crack = (x, y, ang, steps) =>
            {
                for (int s = 0; s < steps; s++)
                {
                    // Each step turns the heading by up to ±0.175 radians and moves one pixel
                    // along it.
                    ang += ((float)rnd.NextDouble() - 0.5f) * 0.35f;
                    x += Mathf.Cos(ang); y += Mathf.Sin(ang);
                    // The double modulo wraps negatives too: -1 becomes S − 1.
                    int xx = ((int)Mathf.Floor(x) % S + S) % S;
                    int yy = ((int)Mathf.Floor(y) % S + S) % S;
                    // The darkening fades in and out over the first and last 10 steps. Step 0 gets
                    // nothing, step 5 half, and the middle the full 0.13.
                    float f = Mathf.Min(1f, Mathf.Min(s, steps - 1 - s) / 10f);
                    tone[yy * S + xx] -= 0.13f * f;
                    // Away from the ends, each step has a 2% chance to start a branch turned 0.9
                    // radians either way, 10 steps long plus up to a third of the parent's steps.
                    if (s > 12 && s < steps - 20 && rnd.NextDouble() < 0.02)
                        crack(x, y, ang + (rnd.NextDouble() < 0.5 ? 0.9f : -0.9f),
                            10 + rnd.Next(steps / 3));
                }
            };
            // Each crack starts at a random point and heading. Its length is S/4 plus up to S/3;
            // for S 256 that is 64 to 148 steps.
            for (int c = 0; c < cracks; c++)
                crack((float)rnd.NextDouble() * S, (float)rnd.NextDouble() * S,
                    (float)rnd.NextDouble() * Mathf.PI * 2f, S / 4 + rnd.Next(S / 3));
            // Adds uniform noise of up to ±grain to each pixel.
            if (grain > 0)
                for (int i = 0; i < tone.Length; i++)
                    tone[i] += ((float)rnd.NextDouble() - 0.5f) * 2f * grain;
            // Darkens the first S/3 rows, most at row 0 and less further in. With a foot of 0.1,
            // row 0 is multiplied by 0.9.
            if (foot > 0)
                for (int r = 0; r < S / 3; r++)
                {
                    float f = 1f - r / (S / 3f);
                    for (int x = 0; x < S; x++)
                        tone[r * S + x] *= 1f - foot * f * f;
                }
            var px = new Color32[S * S];
            for (int i = 0; i < px.Length; i++)
            {
                // Tone becomes a grey byte, clamped so the cracks' darkening and the noise cannot
                // wrap around.
                byte v = (byte)Mathf.Clamp(Mathf.RoundToInt(255f * tone[i]), 0, 255);
                px[i] = new Color32(v, v, v, 255);
            }
            return AlsatraShared.TextureLook.Sig(
                SailwindProvisions.Provisions.FoodTex(name, S, S, px, false), "BlotchTex|" + name);
        }

        // Coarse canvas, stretched wide across a surface.
        internal static Material Canvas()
        {
            var m = Paint("canvas", Color.white, 0f, 0.04f,
                () => BurlapTex(128, 1));
            // The tiling is set only while it is still the default. Since the material is cached,
            // later calls find it already at 12 × 7 and leave it.
            if (m != null && m.mainTextureScale == Vector2.one)
                m.mainTextureScale = new Vector2(12f, 7f);
            return m;
        }

        // A tent's hide.
        internal static Material TentCanvas()
        {
            return Paint("tent canvas", Color.white, 0f, 0.03f,
                () => TentCanvasTex(256, 5));
        }

        // A tent's hide: warm sepia canvas with a soft weave and a few
        // darker and lighter stripes.
        static Texture2D TentCanvasTex(int S, int seed)
        {
            // Same scheme as BlotchTex, on a fixed 5 × 5 grid, with its own seed base.
            var rnd = new System.Random(1300 + seed);
            var g = new float[25];
            for (int i = 0; i < g.Length; i++) g[i] = (float)rnd.NextDouble() * 2f - 1f;
            var px = new Color32[S * S];
            Func<float, byte> nf = v => (byte)Mathf.Clamp(Mathf.RoundToInt(v), 0, 255);
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    // a soft weave (5 across the canvas), a faint warp, and stripes
                    float gx = (float)(x * 5) / S, gy = (float)(y * 5) / S;
                    int xi = (int)gx, yi = (int)gy;
                    float xf = gx - xi, yf = gy - yi;
                    xf = xf * xf * (3f - 2f * xf); yf = yf * yf * (3f - 2f * yf);
                    int x1 = (xi + 1) % 5, y1 = (yi + 1) % 5;
                    float n = Mathf.Lerp(
                        Mathf.Lerp(g[yi * 5 + xi], g[yi * 5 + x1], xf),
                        Mathf.Lerp(g[y1 * 5 + xi], g[y1 * 5 + x1], xf), yf);
                    // Adds a per-pixel speckle of up to ±0.015 on top of the smooth field.
                    float t = 1f + n * 0.07f + ((float)rnd.NextDouble() - 0.5f) * 0.03f;
                    // Even columns and rows are a little darker, which gives the weave.
                    if (x % 2 == 0) t *= 0.975f;
                    if (y % 2 == 0) t *= 0.98f;
                    // dx repeats every half width, so S 256 gives a stripe band at columns 0–3 and
                    // again at 128–131. Columns 0 and 3 are darkened; 1 and 2 alternate darker and
                    // lighter every three rows.
                    int dx = x % (S / 2);
                    if (dx == 0 || dx == 3) t *= 0.86f;
                    else if (dx == 1 || dx == 2) t *= ((y / 3) % 2 == 0) ? 0.93f : 1.02f;
                    // The sepia base colour is scaled by the tone, and each channel is clamped to
                    // 0–255.
                    px[y * S + x] = new Color32(nf(196f * t), nf(174f * t), nf(138f * t), 255);
                }
            return AlsatraShared.TextureLook.Sig(
                SailwindProvisions.Provisions.FoodTex("tent canvas sepia " + seed, S, S, px, false), "TentCanvasTex");
        }

        /// <summary>
        /// The burlap pixels come from BurlapPixels and are made into a texture named by the seed.
        /// </summary>
        internal static Texture2D BurlapTex(int S, int seed)
        {
            return AlsatraShared.TextureLook.Sig(
                SailwindProvisions.Provisions.FoodTex("burlap " + seed, S, S, BurlapPixels(S, seed), false), "BurlapTex");
        }
    }
}
