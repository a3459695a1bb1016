/*
 * Builds a preserving-jar item by cloning the game's mug prefab, and keeps each jar's food in a
 * static table of per-unit nutrition keyed by the jar's save instance id. The bottle's own fields
 * carry the fill: amount set to Liquid marks food, and health counts the units (sips for soup,
 * bites otherwise). Filling from a pot, pan or bowl goes through Put, which blends the new batch
 * into what the jar already holds. Clicking on a pot of boiling water seals the jar, BeforeDrink
 * breaks the seal, and AfterDrink credits the player with one unit's nutrition. Age advances heat,
 * spoil, curing and the sauerkraut change, and Page reports all of it. BeforeSave must run before
 * each save and AfterLoad after each load, because the table lives only in memory between them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;


namespace Vittles 
{
    internal static class Jars
    {
        /// <summary>
        /// Amount code stored in the bottle's amount field to mean "holds jar food"; Units treats
        /// any other rounded amount as an empty jar.
        /// </summary>
        internal const int Liquid = 23;
        /// <summary>
        /// Capacity in units, written into the bottle's capacity field and used as the cap in every
        /// fill path, so free space is Holds minus Units.
        /// </summary>
        internal const float Holds = 3f;
        /// <summary>
        /// Divisor on the spoil rate of a sealed dish that is not sauerkraut, scaled by the
        /// preserver factor: a sealed jar with a non-spice preserver (1.5) spoils 20 * 1.5 = 30
        /// times slower.
        /// </summary>
        internal const float SealedSlow = 20f;
        /// <summary>
        /// Sealed hours after which recognised cabbage in brine turns to sauerkraut; Age applies
        /// the change on the step that crosses this mark.
        /// </summary>
        internal const float KrautHours = 72f;

        internal static GameObject Template;
        /// <summary>
        /// Entries exist only for jars with a nonzero instance id; Get hands a jar without one a
        /// fresh Content that is never stored.
        /// </summary>
        private static readonly Dictionary<int, Content> _contents = new Dictionary<int, Content>();

        /// <summary>
        /// Key in GameState.modData under which BeforeSave writes the serialized table and
        /// AfterLoad reads it back.
        /// </summary>
        private const string Key = "Vittles.jars";

        /// <summary>
        /// Sauerkraut ignores the preserver factor: it spoils 100 times slower sealed and 33 times
        /// slower open.
        /// </summary>
        internal const float KrautSealedSlow = 100f;
        internal const float KrautOpenSlow = 33f;
        /// <summary>
        /// Multiplies the energy per unit taken from a pot or pan, and is also the keep factor
        /// JarKeeps returns for a preserver other than spice.
        /// </summary>
        internal const float JarPreserved = 1.5f;

        /// <summary>
        /// Nutrition held per unit, not in total, so a jar of 3 units with food 5 gives 5 per bite;
        /// Put keeps the fields as weighted averages when batches are mixed.
        /// </summary>
        internal class Content
        {
            /// <summary>
            /// spoil runs from 0 to 1, and above 0.9 the food is rotten; hours counts only time
            /// spent sealed; heat is clamped to 0..1 when it is written.
            /// </summary>
            public float food, vit, prot, salt, spoil, hours, heat;
            /// <summary>
            /// soup decides whether units are sips or bites and whether a refill matches; sealedJar
            /// blocks filling and serving until the seal is broken.
            /// </summary>
            public bool soup, sealedJar;
            // The Dishes.Method the dish was made by; 4 is a cabbage cured in brine.
            public int method;
        }

        /// <summary>
        /// Returns null, having built nothing, when neither mug prefab has a ShipItemBottle,
        /// because the jar depends on that component for its fill, amount and health.
        /// </summary>
        internal static GameObject Build(PrefabsDirectory dir, Transform holder)
        {
            // Prefer the game's own mug.
            GameObject mug = VittlesPlugin.Item(dir, VittlesPlugin.ID.Mug);
            if (mug == null || mug.GetComponent<ShipItemBottle>() == null)
            {
                // Second mug id, tried only when the first is missing or is not a bottle.
                mug = VittlesPlugin.Item(dir, VittlesPlugin.ID.Mug2);
            }
            if (mug == null || mug.GetComponent<ShipItemBottle>() == null)
            {
                VittlesPlugin.Log.LogError("Vittles: no game mug to make the jar from.");
                return null;
            }

            // The game's own brining jar, to wear its mesh when our model is absent.
            GameObject brin = null;
            // Scans at most MAX_ITEMS prefabs and takes the first whose name contains "brin" in
            // any case and has a MeshFilter; brin stays null if none matches.
            for (int i = 0; i < dir.directory.Length && i < VittlesPlugin.MAX_ITEMS; i++)
            {
                GameObject p = dir.directory[i];
                if (p != null
                    && p.name.IndexOf("brin", StringComparison.OrdinalIgnoreCase) >= 0
                    && p.GetComponent<MeshFilter>() != null)
                {
                    brin = p;
                    break;
                }
            }

            // Its own part, so its collider can be resized to the fitted model below.
            GameObject jar = UnityEngine.Object.Instantiate(mug, holder, false);
            jar.name = "preserving jar";
            jar.SetActive(true);
            VittlesPlugin.StripForeign(jar);

            // item.name is the component's object name, so this renames the jar object again,
            // replacing "preserving jar".
            ShipItemBottle item = jar.GetComponent<ShipItemBottle>();
            item.name = "jar";
            // Amount and health of zero make Units return 0, so a new jar starts empty.
            item.value = 20;
            item.amount = 0f;
            item.health = 0f;
            // The capacity field is not public, so it is set through Traverse's reflection.
            Traverse.Create(item).Field("capacity").SetValue(Holds);

            // Used only for the log line at the end; each branch below overwrites it with the
            // shape it chose.
            string shapeNote = "the mug's own look";
            MeshFilter mf = jar.GetComponent<MeshFilter>();
            MeshRenderer mr = brin != null ? brin.GetComponent<MeshRenderer>() : null;
            Mesh jMesh = VittlesPlugin.MeshOf("jar");
            // The bundled model is used only when both its mesh and the clone's MeshFilter exist;
            // otherwise the game's brining jar is tried.
            if (jMesh != null && mf != null)
            {
                // Sit it on its bottom at the mug's standing height; everything fitted inside
                // lifts by the same amount.
                float lift = mf.sharedMesh != null ? mf.sharedMesh.bounds.min.y : 0f;
                // Falls back to the unmoved mesh when LiftedMesh returns null.
                Mesh jarMesh = VittlesPlugin.LiftedMesh(jMesh, lift, "preserving jar") ?? jMesh;
                mf.sharedMesh = jarMesh;
                // Texture choice: the albedo texture, then a plain "jar" texture, then the brining
                // jar's materials, and last the mug's own materials.
                Texture2D jarSkin = VittlesPlugin.TextureOf("jar_albedo") ?? VittlesPlugin.TextureOf("jar");
                jar.GetComponent<MeshRenderer>().sharedMaterials = jarSkin != null
                    ? new[] { VittlesPlugin.JarPaint(jarSkin) }
                    : (mr != null ? mr.sharedMaterials : jar.GetComponent<MeshRenderer>().sharedMaterials);
                VittlesPlugin.OneBox(jar, jarMesh);
                shapeNote = "the brining jar's shape (the bundle's)";

                // The jar's contents, hidden until the jar holds food.
                Mesh jarWater = VittlesPlugin.MeshOf("jar_water");
                if (jarWater != null)
                {
                    // Takes the jar's layer so the contents sit on the same layer as the jar.
                    GameObject liquid = new GameObject("jar contents") { layer = jar.layer };
                    liquid.transform.SetParent(jar.transform, false);
                    // Up to its water line, measured against the jar's own offset.
                    float waterLift = (VittlesPlugin.OffsetOf("jar_water") - VittlesPlugin.OffsetOf("jar")).y;
                    liquid.transform.localPosition = new Vector3(0f, lift + waterLift, 0f);
                    liquid.AddComponent<MeshFilter>().sharedMesh = jarWater;
                    liquid.AddComponent<MeshRenderer>().sharedMaterial = VittlesPlugin.SoupSurface;
                    liquid.SetActive(false);
                }

                // The jar's cork and its sealing wax; the wax starts hidden.
                Mesh corkMesh = VittlesPlugin.MeshOf("jar_cork");
                Mesh waxMesh = VittlesPlugin.MeshOf("jar_wax");
                if (corkMesh != null)
                {
                    // The body collider grows to take the cork and the wax.
                    BoxCollider body = null;
                    // The body is the first non-trigger box, so a trigger box on the mug is
                    // neither chosen nor resized.
                    foreach (BoxCollider c in jar.GetComponents<BoxCollider>())
                    {
                        if (!c.isTrigger) { body = c; break; }
                    }
                    // With no body, an empty bounds at the origin is grown but never applied.
                    Bounds all = body != null ? new Bounds(body.center, body.size) : new Bounds();
                    // The wax mesh may be missing, and the loop skips it then.
                    foreach (Mesh part in new[] { corkMesh, waxMesh })
                    {
                        if (part == null) continue;
                        // Same placement rule as the water: lift plus the part's offset measured
                        // from the jar's offset.
                        Vector3 off = new Vector3(0f,
                            lift + (VittlesPlugin.OffsetOf(part == corkMesh ? "jar_cork" : "jar_wax")
                                - VittlesPlugin.OffsetOf("jar")).y,
                            0f);
                        GameObject piece = Hens.Child(jar.transform,
                            part == corkMesh ? "jar cork" : "jar wax", part,
                            part == corkMesh ? VittlesPlugin.CorkPaint() : VittlesPlugin.WaxPaint(),
                            off);
                        if (part == waxMesh) { piece.SetActive(false); }
                        // Grows the union by the part's mesh bounds moved by its offset, so the
                        // collider takes in the cork and the wax where they sit.
                        all.Encapsulate(new Bounds(part.bounds.center + off, part.bounds.size));
                    }
                    if (body != null)
                    {
                        // The whole box is replaced by the union of the body, cork and wax, and
                        // the cork's top sets the collider's height.
                        body.center = all.center;
                        body.size = all.size;
                    }
                    if (corkMesh != null) shapeNote += " with its cork" + (waxMesh != null ? " and wax" : "");
                }
            }
            else if (brin != null && brin.GetComponent<MeshFilter>().sharedMesh != null && mf != null)
            {
                // The game's own jar mesh, used whole.
                Mesh mesh = brin.GetComponent<MeshFilter>().sharedMesh;
                // The brining jar's mesh is used as is, with no lift, together with its materials
                // when it has a renderer.
                mf.sharedMesh = mesh;
                if (mr != null) jar.GetComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
                VittlesPlugin.OneBox(jar, mesh);
                shapeNote = "the game's '" + brin.name + "' shape";
            }
            // Whatever model stands in, the mug's own liquid stays hidden.
            if (jMesh != null || brin != null)
            {
                // Done whenever a replacement model may be showing; with neither the bundled mesh
                // nor a brining jar the mug keeps its own look, liquid included.
                Mug wrapper = jar.GetComponent<Mug>();
                if (wrapper != null && wrapper.liquidMesh != null) wrapper.liquidMesh.enabled = false;
            }

            // JarItem is the marker IsJar looks for, so every jar path below depends on it.
            jar.AddComponent<JarItem>();
            // Saves then record this object as the jar prefab rather than the mug it was cloned
            // from.
            jar.GetComponent<SaveablePrefab>().prefabIndex = VittlesPlugin.ID.Jar;
            VittlesPlugin.Log.LogInfo("Vittles: the preserving jar is built from '" + mug.name
                + "' with " + shapeNote + ", holding " + Holds + ".");
            return jar;
        }

        // Every jar's contents, keyed by the jar's save instance id so they survive saving and
        // reloading.
        internal static Content Of(Component jar)
        {
            // Unlike Get, this never creates an entry: null means an unknown jar, and callers
            // treat that as empty.
            Content c;
            return _contents.TryGetValue(IdOf(jar), out c) ? c : null;
        }

        /// <summary>
        /// Creates contents for a jar on first use, for filling and sealing; a jar whose id is 0
        /// gets a throwaway Content, so what is written to it is lost.
        /// </summary>
        private static Content Get(Component jar)
        {
            int id = IdOf(jar);
            Content c;
            if (!_contents.TryGetValue(id, out c))
            {
                c = new Content();
                if (id != 0) _contents[id] = c;
            }
            return c;
        }

        /// <summary>
        /// 0 stands for no id, either a null component or one without SaveablePrefab, and 0 is
        /// never stored as a key.
        /// </summary>
        private static int IdOf(Component c)
        {
            SaveablePrefab sp = c != null ? c.GetComponent<SaveablePrefab>() : null;
            return sp != null ? sp.instanceId : 0;
        }

        /// <summary>
        /// Drops both this table's entry and the ingredient data MindVittles keeps for the jar, so
        /// a refilled jar starts with no leftover shares or cure.
        /// </summary>
        internal static void Forget(Component jar)
        {
            int id = IdOf(jar);
            if (id != 0) _contents.Remove(id);
            MindVittles.Clear(jar);
        }

        // Store instance-id -> contents in the mod data before every save; read after a load.
        internal static void BeforeSave(HashSet<int> alive)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<int, Content> kv in _contents)
            {
                if (alive != null && !alive.Contains(kv.Key)) continue;
                Content c = kv.Value;
                // Format is "id=ten comma fields" joined by ';', for example
                // "57=4.2,0.3,0.5,0,0.1,12,0,1,1,0"; field order must match the reads in
                // AfterLoad.
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append('=')
                  .Append(string.Join(",", new string[]
                  {
                      F(c.food), F(c.vit), F(c.prot), F(c.salt), F(c.spoil),
                      F(c.hours), c.soup ? "1" : "0", c.sealedJar ? "1" : "0",
                      c.method.ToString(CultureInfo.InvariantCulture), F(c.heat)
                  }));
            }
            // Replaces any earlier value under Key, and writes an empty string when nothing is
            // kept.
            GameState.modData[Key] = sb.ToString();
        }

        /// <summary>
        /// Invariant culture with at most four decimals: 0.123456 becomes "0.1235" and 2 becomes
        /// "2", so the value parses the same on any locale.
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An unreadable field reads as 0, so one bad number zeroes that value but does not drop
        /// the entry.
        /// </summary>
        private static float P(string s)
        {
            float v;
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
        }

        internal static void AfterLoad()
        {
            // Cleared first, so jars from a previous session never leak into the loaded one, even
            // when the key is missing.
            _contents.Clear();
            string blob;
            if (GameState.modData == null || !GameState.modData.TryGetValue(Key, out blob)
                || string.IsNullOrEmpty(blob))
            {
                return;
            }
            foreach (string part in blob.Split(';'))
            {
                int eq = part.IndexOf('=');
                int id;
                // Skips a piece with no '=' or one at the start, and a piece whose id is not an
                // integer.
                if (eq <= 0
                    || !int.TryParse(part.Substring(0, eq), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                {
                    continue;
                }
                string[] f = part.Substring(eq + 1).Split(',');
                // Nine fields are enough: the tenth, heat, is optional.
                if (f.Length < 9) continue;
                _contents[id] = new Content
                {
                    food = P(f[0]), vit = P(f[1]), prot = P(f[2]), salt = P(f[3]), spoil = P(f[4]),
                    hours = P(f[5]), soup = f[6] == "1", sealedJar = f[7] == "1",
                    method = Mathf.Clamp((int)P(f[8]), 0, 4),
                    // An old save without the heat reads as already cold.
                    heat = f.Length > 9 ? Mathf.Clamp01(P(f[9])) : 0f
                };
            }
        }

        private static bool IsJar(Component c)
        {
            // A JarItem marks a jar; a plain bottle or mug fails this test, so jar logic does not
            // touch it.
            return c != null && c.GetComponent<JarItem>() != null;
        }

        private static float Units(ShipItemBottle b)
        {
            // A bottle holds units only when health exceeds 0.001 and amount rounds to Liquid:
            // amount 23.2 with health 2 gives 2, while amount 0 with health 2 gives 0.
            return b != null && b.health > 0.001f && Mathf.RoundToInt(b.amount) == Liquid
                ? b.health : 0f;
        }

        // Fill the jar with one batch. Refills a part-filled jar of the same kind; a jar already
        // holding a sealed dish or another dish refuses the mix. food/vit/prot/salt/spoil are
        // per unit, method the kind of dish.
        private static bool Put(ShipItemBottle jar, float n,
            float food, float vit, float prot, float salt, float spoil, bool soup, int method,
            float heat = 0f, float cured = 1f, float rawPer = 0f)
        {
            // Get, not Of, so a first fill creates the entry.
            Content c = Get(jar);
            float units = Units(jar);
            // The refusal comes before any change, so a refused mix leaves both the jar and its
            // source as they were.
            if (units > 0f && (c.sealedJar || c.soup != soup || c.method != method))
            {
                VittlesPlugin.Note(c.sealedJar
                    ? "That jar is sealed." : "That jar holds another dish - one dish to a jar. To seal it, hold it and click a pot of plain boiling water.");
                return false;
            }
            // An empty jar starts unsealed, with no sealed hours and no heat; its old nutrition
            // fields need no reset because they weigh zero in the averages below.
            if (units <= 0f)
            {
                c.sealedJar = false;
                c.hours = 0f;
                c.heat = 0f;
            }

            float total = units + n;
            float cure0;
            float cRaw0;
            // Without prior units or prior cure data, the jar counts as fully cured with no raw
            // part.
            if (!(units > 0f && MindVittles.CureOf(jar, out cure0, out cRaw0)))
            {
                cure0 = 1f;
                cRaw0 = 0f;
            }
            // Cure and raw energy are averaged by units like the nutrition: 1 unit at cure 1 plus
            // 2 at cure 0.4 gives (1 + 0.8) / 3 = 0.6.
            MindVittles.SetCure(jar,
                (cure0 * units + Mathf.Clamp01(cured) * n) / total,
                (cRaw0 * units + Mathf.Max(0f, rawPer) * n) / total);
            c.heat = (c.heat * units + Mathf.Clamp01(heat) * n) / total;
            // Weighted by units: 1 unit at food 10 plus 2 at food 4 gives (10 + 8) / 3 = 6 per
            // unit.
            c.food = (c.food * units + food * n) / total;
            c.vit = (c.vit * units + vit * n) / total;
            c.prot = (c.prot * units + prot * n) / total;
            c.salt = (c.salt * units + salt * n) / total;
            c.spoil = (c.spoil * units + spoil * n) / total;
            c.soup = soup;
            c.method = method;
            // Setting amount to Liquid and health to the total is what makes Units see the fill.
            jar.amount = Liquid;
            jar.health = total;
            // The fill stands even if refreshing the look, the mass or the sound throws.
            try
            {
                jar.UpdateLookText();
                jar.itemRigidbodyC.UpdateMass();
                UISoundPlayer.instance.PlayUISound(UISounds.pouring, 0.6f, 0.9f);
            }
            catch (Exception)
            {
            }
            return true;
        }

        // A held jar clicked on a pot: plain boiling water seals a filled jar, a pot of food fills
        // it, and the pot gives up exactly what the jar took.
        internal static bool PotClick(ShipItemSoup pot, PickupableItem held, ref bool result)
        {
            // Returning false means this click is not a jar on a pot and is left alone; every
            // other path returns true after setting result to false.
            ShipItemBottle jar = held != null && IsJar(held) ? held.GetComponent<ShipItemBottle>() : null;
            if (jar == null || pot == null) { return false; }
            result = false;
            // An unsold jar or pot is handled with no effect.
            if (!jar.sold || !pot.sold) { return true; }
            CookableFood stove = pot.GetComponent<CookableFood>();
            float left = pot.currentEnergy + pot.currentUncookedEnergy;
            // Plain water means over 0.5 water and practically no energy, cooked or raw; only that
            // pot can seal.
            if (pot.currentWater > 0.5f && left <= 0.01f)
            {
                if (Units(jar) <= 0f)
                {
                    VittlesPlugin.Note("Fill the jar first, then seal it in boiling water.");
                    return true;
                }
                // Boiling means heat of at least 1; from 0.3 upward the hint says the water is hot
                // but not yet boiling.
                if (stove == null || stove.GetCurrentHeat() < 1f)
                {
                    VittlesPlugin.Note("The water must be boiling to seal the jar"
                        + (stove != null && stove.GetCurrentHeat() >= 0.3f
                            ? " - it is hot, but not boiling yet. Keep the pot on the fire."
                            : " - set the pot on a lit stove and let it boil."));
                    return true;
                }
                Content c = Get(jar);
                if (c.sealedJar)
                {
                    VittlesPlugin.Note("That jar is sealed already.");
                    return true;
                }
                // Sealing resets the sealed hours, so the 72-hour sauerkraut count starts here.
                c.sealedJar = true;
                c.hours = 0f;
                jar.UpdateLookText();
                jar.GetComponent<JarItem>().Refresh();
                try
                {
                    UISoundPlayer.instance.PlayUISound(UISounds.wakeup, 0.5f, 1.4f);
                }
                catch (Exception)
                {
                }
                VittlesPlugin.Note("The jar is sealed. It keeps twenty times as long.");
                return true;
            }
            // Salt at or above GrogMark marks the pot as grog, which a jar refuses.
            if (pot.currentSalted >= SailwindProvisions.Provisions.GrogMark)
            {
                VittlesPlugin.Note("A jar is for food - grog goes in bottles and barrels.");
                return true;
            }
            // By this point water alone cannot seal, so an empty pot only gets a hint; its wording
            // depends on whether the jar already has food.
            if (left <= 0.01f) { VittlesPlugin.Note(Units(jar) > 0f
                ? "To seal the jar the pot needs plain water in it, at the boil - this one has too little."
                : "That pot holds no food."); return true; }
            // Rotten above 0.9 spoil, the same mark the jar uses.
            if (pot.GetSpoiledPercentage() > 0.9f) { VittlesPlugin.Note("That is rotten."); return true; }

            // Fewer than one free unit counts as full, so a jar at 2.5 of 3 takes nothing more.
            float capacity = Holds - Units(jar);
            if (capacity < 1f)
            {
                VittlesPlugin.Note("The jar is full. To seal it, click it on a pot of plain boiling water - this pot has food in it.");
                return true;
            }

            if (!ColdPot.IsColdMix(pot))
            {
                // A soup: whole sips, as many as the jar holds and the pot has.
                float units = Mathf.Floor(Mathf.Min(capacity, pot.currentWater));
                if (units < 1f) { VittlesPlugin.Note("The pot is nearly empty."); return true; }
                float share = units / pot.currentWater;
                float cook = pot.GetCurrentCookedPercentage();
                // Cooking raises the value from 1 toward 1.25, plus the dish's extra for a pot.
                float bf = Mathf.Lerp(1f, 1.25f, cook) + Dishes.Extra(pot, Dishes.Method.Pot, cook);
                bool fresh = Units(jar) <= 0f;
                // The pot's salt per unit of water is passed to Put as the salt value.
                float cured = pot.currentSalted < SailwindProvisions.Provisions.GrogMark ? pot.currentSalted / pot.currentWater : 0f;
                float heatP = stove != null ? Mathf.Clamp01(stove.GetCurrentHeat()) : 0f;
                if (!Put(jar, units,
                        pot.currentEnergy / pot.currentWater * Jars.JarPreserved * bf,
                        pot.currentVitamins / pot.currentWater * bf, pot.currentProtein / pot.currentWater * bf,
                        cured,
                        pot.GetSpoiledPercentage(), true, 0, heatP, 1f, 0f))
                {
                    return true;
                }
                MindVittles.Transfer(pot, jar, share, fresh);
                // The pot loses the same share of each nutrient as went into the jar, and loses
                // water by whole units.
                pot.currentEnergy -= pot.currentEnergy * share;
                pot.currentUncookedEnergy -= pot.currentUncookedEnergy * share;
                pot.currentVitamins -= pot.currentVitamins * share;
                pot.currentProtein -= pot.currentProtein * share;
                pot.currentSpoiled -= pot.currentSpoiled * share;
                pot.currentSalted -= pot.currentSalted * share;
                pot.currentWater -= units;
                // Below 0.001 water the pot is zeroed completely, so no trace of energy or salt is
                // left behind.
                if (pot.currentWater < 0.001f)
                {
                    pot.currentWater = 0f;
                    pot.currentEnergy = 0f;
                    pot.currentUncookedEnergy = 0f;
                    pot.currentVitamins = 0f;
                    pot.currentProtein = 0f;
                    pot.currentSpoiled = 0f;
                    pot.currentSalted = 0f;
                }
            }
            else
            {
                // A cold mix: a whole number of bites.
                float bite = Mathf.Max(0.5f, VittlesPlugin.BiteEnergy.Value);
                // The 0.001 keeps an exact multiple from rounding up: 6 energy with a bite of 3
                // gives 2 meals, and 7 gives 3; the result stays between 1 and the whole free
                // units.
                int meals = Mathf.Clamp(Mathf.CeilToInt(left / bite - 0.001f), 1, Mathf.FloorToInt(capacity));
                // Fraction of the pot taken: 7 energy, 3 meals of 3, gives min(7, 9) / 7 = 1, all
                // of it; with room for 1 meal it gives 3 / 7.
                float taken = Mathf.Min(left, meals * bite) / left;
                float cook = pot.GetCurrentCookedPercentage();
                // A warmed mix counts as a stir-fry; a cold one keeps its own bite factor.
                bool warm = ColdPot.Warm(pot);
                Dishes.Method m = warm ? Dishes.Method.Pan : Dishes.Method.Cold;
                float bf = 1f + Dishes.Extra(pot, m, cook);
                bool fresh = Units(jar) <= 0f;
                // A cold mix still curing carries its cure into the jar.
                bool cure = !warm && pot.currentUncookedEnergy > 0.0001f && cook < 0.999f
                            && Dishes.Curing(pot);
                // bf0 is the value the raw part will have once fully cured as a cold dish, and
                // rawPer is the energy per meal still to come from curing.
                float bf0 = cure ? 1f + Dishes.Extra(pot, Dishes.Method.Cold, 1f) : 1f;
                float rawPer = cure
                    ? (pot.currentUncookedEnergy * bf0 + pot.currentEnergy * Mathf.Max(0f, bf0 - bf))
                      * taken * Jars.JarPreserved / meals
                    : 0f;
                // Only a warmed mix brings heat; a cold one enters the jar cold.
                float heatP = warm && stove != null ? Mathf.Clamp01(stove.GetCurrentHeat()) : 0f;
                // Per-unit values are the taken share divided by meals, so the total passed across
                // equals the pot's loss.
                if (!Put(jar, meals,
                        pot.currentEnergy * taken * Jars.JarPreserved * bf / meals,
                        pot.currentVitamins * taken * bf / meals,
                        pot.currentProtein * taken * bf / meals,
                        pot.currentSalted * taken / meals,
                        pot.GetSpoiledPercentage(), false, (int)m, heatP,
                        cure ? cook : 1f, rawPer))
                {
                    return true;
                }
                MindVittles.Transfer(pot, jar, taken, fresh);
                // The pot keeps 1 - taken of each nutrient; below 0.01 energy in all,
                // ColdPot.Empty clears it.
                float keep = 1f - taken;
                pot.currentEnergy *= keep;
                pot.currentUncookedEnergy *= keep;
                pot.currentVitamins *= keep;
                pot.currentProtein *= keep;
                pot.currentSpoiled *= keep;
                pot.currentSalted *= keep;
                if (pot.currentEnergy + pot.currentUncookedEnergy < 0.01f) ColdPot.Empty(pot);
            }
            // Refreshing the pot may throw, and the transfer already made stands.
            try
            {
                pot.UpdateLookText();
                pot.itemRigidbodyC.UpdateMass();
            }
            catch (Exception)
            {
            }
            return true;
        }

        // The jar fills from a pan as it does from a pot: a whole number of bites.
        internal static bool PanClick(SkilletItem sk, ShipItemBottle held)
        {
            if (sk == null || held == null || !IsJar(held)) { return false; }
            // Returns true with no effect when either item is unsold, as with the pot.
            if (!held.sold || !sk.Soup.sold) { return true; }
            ShipItemSoup pot = sk.Soup;
            // For a pan the food left is its energy, not water, so it always fills by whole bites.
            float left = sk.Energy;
            if (Bake.HasLoad(pot))
            {
                VittlesPlugin.Note("Take the bread out first - a jar is for dishes.");
                return true;
            }
            if (left <= 0.01f) { VittlesPlugin.Note("The " + sk.Pan + " is empty."); return true; }
            float capacity = Holds - Units(held);
            if (capacity < 1f)
            {
                VittlesPlugin.Note("The jar is full. To seal it, click it on a pot of plain boiling water.");
                return true;
            }
            float bite = Mathf.Max(0.5f, VittlesPlugin.BiteEnergy.Value);
            // Same rounding as a cold mix: the -0.001 keeps an exact multiple of the bite from
            // adding a meal.
            int meals = Mathf.Clamp(Mathf.CeilToInt(left / bite - 0.001f), 1, Mathf.FloorToInt(capacity));
            float taken = Mathf.Min(left, meals * bite) / left;
            float cook = pot.GetCurrentCookedPercentage(), burn = sk.Burn;
            Dishes.Method m = sk.Method;
            bool cold = m == Dishes.Method.Cold;
            // A cooked dish scales by cooking from 1 toward the Bonus setting, and by burn: a burn
            // of 0.2 cuts its value by 20%. A cold dish gets only its extra.
            float bf = cold
                ? 1f + Dishes.Extra(pot, m, cook)
                : (Mathf.Lerp(1f, VittlesPlugin.Bonus.Value, cook) + Dishes.Extra(pot, m, cook)) * (1f - burn);
            bool fresh = Units(held) <= 0f;
            // As in the pot path, a cold dish that is still curing carries its cure and raw
            // energy.
            bool cure = cold && pot.currentUncookedEnergy > 0.0001f && cook < 0.999f
                        && Dishes.Curing(pot);
            float bf0 = cure ? 1f + Dishes.Extra(pot, Dishes.Method.Cold, 1f) : 1f;
            float rawPer = cure
                ? (pot.currentUncookedEnergy * bf0 + pot.currentEnergy * Mathf.Max(0f, bf0 - bf))
                  * taken * Jars.JarPreserved / meals
                : 0f;
            float heatP = sk.Cooker != null ? Mathf.Clamp01(sk.Cooker.GetCurrentHeat()) : 0f;
            if (!Put(held, meals,
                    pot.currentEnergy * taken * Jars.JarPreserved * bf / meals,
                    pot.currentVitamins * taken * bf / meals,
                    pot.currentProtein * taken * bf / meals,
                    pot.currentSalted * taken / meals,
                    pot.GetSpoiledPercentage(), false, (int)m, heatP,
                    cure ? cook : 1f, rawPer))
            {
                return true;
            }
            MindVittles.Transfer(pot, held, taken, fresh);
            // The skillet removes its own share once Put has accepted the fill.
            sk.TakeShare(taken);
            return true;
        }

        // Bottle on bottle: a jar fills from a bowl, and serves into a bowl or a mug. A pot held
        // on a filled jar only gets the sealing hint.
        internal static bool BottleClick(ShipItemBottle target, PickupableItem held, ref bool result)
        {
            ShipItemBottle h = held != null ? held.GetComponent<ShipItemBottle>() : null;
            // A soup pot held on a filled jar, as opposed to a skillet, gets only the sealing
            // hint; an empty jar falls through and returns false.
            if (h == null && target != null && IsJar(target) && Units(target) > 0f && held != null
                && held.GetComponent<ShipItemSoup>() != null
                && held.GetComponent<SkilletItem>() == null)
            {
                result = false;
                VittlesPlugin.Note("To seal the jar, hold the jar and click it on a pot of boiling water.");
                return true;
            }
            if (target == null || h == null) { return false; }
            bool jarT = IsJar(target);
            bool jarH = IsJar(h);
            // Returns false when neither item is a jar, so ordinary bottles keep the game's
            // behaviour.
            if (!jarT && !jarH) { return false; }
            result = false;
            if (!target.sold || !h.sold) { return true; }

            if (jarH && !jarT)
            {
                BowlItem bowl = target.GetComponent<BowlItem>();
                if (bowl == null)
                {
                    VittlesPlugin.Note("A jar is for food: fill it from a pot, a pan or a bowl.");
                    return true;
                }
                // The bowl's liquid: 17 a dish, 18 a soup.
                int kind = bowl.Liquid;
                if (kind != VittlesPlugin.LiquidStirFry && kind != VittlesPlugin.LiquidSoup)
                {
                    VittlesPlugin.Note("That bowl holds no dish.");
                    return true;
                }
                // Units here are the bowl's health with no rounding, so half units from a bowl can
                // enter the jar.
                float units = Mathf.Min(target.health, Holds - Units(h));
                if (units < 1f) { VittlesPlugin.Note("The jar is full."); return true; }
                // Soup fills as a pot dish; a stir-fry fills as cold or pan, going by the bowl's
                // cold flag.
                Dishes.Method m = kind == VittlesPlugin.LiquidSoup ? Dishes.Method.Pot
                    : (bowl.cold ? Dishes.Method.Cold : Dishes.Method.Pan);
                bool fresh = Units(h) <= 0f;
                float cure0; float cRaw0;
                // Whatever cure the bowl's data gives is what Put blends into the jar.
                MindVittles.CureOf(bowl, out cure0, out cRaw0);
                if (!Put(h, units, bowl.foodPerUnit, bowl.vitPerUnit,
                    bowl.protPerUnit, bowl.saltPerUnit, bowl.spoil, kind == VittlesPlugin.LiquidSoup, (int)m,
                    bowl.heat, cure0, cRaw0))
                {
                    return true;
                }
                // The share is at most 1, because the divisor is never below 1.
                MindVittles.Transfer(bowl, h, units / Mathf.Max(1f, target.health), fresh);
                target.health -= units;
                // An emptied bowl also has its amount cleared, marking it as holding nothing.
                if (target.health <= 0.001f) { target.health = 0f; target.amount = 0f; }
                try { target.UpdateLookText(); } catch (Exception) { }
                bowl.Refresh(true);
                return true;
            }

            // The held object is a bowl or a mug: it takes whole bites or sips from the jar.
            if (jarT)
            {
                Content jc = Of(target);
                float units = Units(target);
                // A jar with units but no entry, for example one with id 0, counts as empty.
                if (units <= 0f || jc == null)
                {
                    VittlesPlugin.Note("The jar is empty.");
                    return true;
                }
                if (jc.sealedJar)
                {
                    VittlesPlugin.Note("The jar is sealed. Open it first: hold it to your mouth.");
                    return true;
                }
                BowlItem bowl = h.GetComponent<BowlItem>();
                // A mug takes only soup, and only when SoupMug accepts it; a stir-fry needs a
                // bowl.
                if (bowl == null
                    && (!jc.soup || !SoupMug.TakesSoup(h)))
                {
                    VittlesPlugin.Note(jc.soup ? "Serve it into a bowl or a mug." : "Serve it into a bowl.");
                    return true;
                }
                if (bowl != null)
                {
                    int want = jc.soup ? VittlesPlugin.LiquidSoup : VittlesPlugin.LiquidStirFry;
                    // A bowl that is empty (Liquid 0) or already holds the same kind accepts the
                    // serving.
                    if (bowl.Liquid != 0 && bowl.Liquid != want)
                    {
                        VittlesPlugin.Note("That bowl holds another dish.");
                        return true;
                    }
                    // Whole units only: room 2.5 and a jar of 3 give 2.
                    float served = Mathf.Floor(Mathf.Min(h.GetCapacity() - h.health, units));
                    if (served < 1f) { VittlesPlugin.Note("That bowl is full."); return true; }
                    int[] kinds = ColdPot.Kinds(target);
                    float cure0, cRaw0;
                    MindVittles.CureOf(target, out cure0, out cRaw0);
                    bool jarCold = jc.method == (int)Dishes.Method.Cold;
                    // Shares go across in proportion to the served part, and the bowl starts fresh
                    // only when it was empty.
                    MindVittles.Transfer(target, bowl, served / units,
                        bowl.Liquid == 0);
                    if (jc.soup)
                    {
                        bowl.TakeSoupUnits(served, jc.food, jc.vit, jc.prot, jc.spoil, jc.heat);
                    }
                    else
                    {
                        // The seventh argument is 0 only for a cold jar whose cure is below 0.85,
                        // and 1 otherwise.
                        bowl.TakeStirFry((int)served, jc.food, jc.vit, jc.prot, jc.salt, jc.spoil,
                            jc.heat,
                            jarCold && cure0 < 0.85f ? 0 : 1,
                            kinds[0], kinds[1], kinds[2],
                            jarCold, 0,
                            cure0, cRaw0);
                    }
                    target.health -= served;
                }
                else
                {
                    float served = Mathf.Floor(Mathf.Min(h.GetCapacity() - h.health, units));
                    if (served < 1f) { VittlesPlugin.Note("That mug is full."); return true; }
                    SoupMug.FillUnits(h, served, jc.food, jc.vit, jc.prot, jc.spoil);
                    target.health -= served;
                }
                // An emptied jar is cleared, and Forget drops its contents so the next fill starts
                // clean.
                if (target.health <= 0.001f)
                {
                    target.health = 0f;
                    target.amount = 0f;
                    Forget(target);
                }
                try
                {
                    target.UpdateLookText();
                    target.itemRigidbodyC.UpdateMass();
                    UISoundPlayer.instance.PlayUISound(UISounds.pouring, 0.6f, 0.9f);
                }
                catch (Exception)
                {
                }
                return true;
            }
            return false;
        }

        // The jar's page: what it holds and how long it keeps.
        internal static void Page(JarItem jar, List<string> lines, out string title)
        {
            ShipItemBottle b = jar.GetComponent<ShipItemBottle>();
            Content c = Of(jar);
            float units = Units(b);
            // An empty or unknown jar shows only the fill-and-seal hint.
            if (units <= 0f || c == null)
            {
                title = "Preserving jar";
                lines.Add("Empty. Fill it from a pot, a pan or a bowl - one dish to a jar - then seal it: hold it and click a pot of boiling water. Sealed, it keeps twenty times as long.");
                return;
            }
            // Whether it is cabbage in brine, on its way to sauerkraut.
            Dishes.Dish recognised = Dishes.Recognise(jar, Dishes.Method.Jar);
            string dish = DishName(jar, c);
            // A generic name is replaced by soup or dish wording; any other name gets its first
            // letter capitalised.
            title = dish == "food"
                ? (c.soup ? "Soup in a jar" : "A dish in a jar")
                : char.ToUpperInvariant(dish[0]) + dish.Substring(1);
            lines.Add("Preserving jar, " + Mathf.RoundToInt(units)
                + " of " + Holds + (c.soup ? " sips" : " bites")
                + " - " + (c.sealedJar ? "sealed" : "open") + ".");
            if (c.heat > 0.3f)
            {
                lines.Add("Still hot: it does not go off until it cools, as in the pan.");
            }
            float cured, cRaw;
            if (MindVittles.CureOf(jar, out cured, out cRaw))
            {
                lines.Add("The lime is still curing the fish - " + (cured * 100f).ToString("0", CultureInfo.InvariantCulture)
                          + "% cured.");
            }
            // Hours until spoil reaches 0.9: spoil 0.4, sealed, preserver 1.5 gives 0.5 * 24 * 30
            // = 360 hours; an open dish divides by 1.
            float hoursLeft = (0.9f - c.spoil) * 24f * SlowOf(c, Jars.JarKeeps(jar));
            // A preserver in the jar keeps a sealed dish longer.
            if (c.sealedJar && c.method != (int)Dishes.Method.Jar && Jars.JarKeeps(jar) > 1.01f)
            {
                lines.Add("Its " + Dishes.Preserver(jar) + " keeps it longer while it is sealed.");
            }
            // The time shown is at least one hour, so a jar near the mark never reads zero or a
            // negative time.
            lines.Add(c.spoil > 0.9f ? "ROTTEN - it will do you harm."
                : "Rotten in about " + TimeText.Span(Mathf.Max(1f, hoursLeft))
                  + (c.sealedJar ? " while it stays sealed." : "."));
            // Counts down only while sealed and before 72 hours; after the change, recognition
            // decides what the jar is called.
            if (recognised != null && c.sealedJar && c.hours < KrautHours)
            {
                lines.Add("Cabbage in brine: it turns to sauerkraut after three days sealed ("
                    + TimeText.Span(c.hours) + " so far).");
            }
            // What the batch is made of, each ingredient with its share.
            List<KeyValuePair<string, float>> shares = MindVittles.SharesOf(jar);
            if (shares.Count > 0)
            {
                List<string> parts = new List<string>();
                foreach (KeyValuePair<string, float> kv in shares)
                {
                    // Each share is a fraction shown as a whole percentage, for example 0.333 as
                    // 33%.
                    parts.Add(kv.Key + " " + Mathf.RoundToInt(kv.Value * 100f) + "%");
                }
                lines.Add("In it: " + string.Join(", ", parts.ToArray()));
            }
            lines.Add("Each " + (c.soup ? "sip" : "bite")
                + ": hunger +" + c.food.ToString("0.#", CultureInfo.InvariantCulture)
                + ", protein +" + c.prot.ToString("0.#", CultureInfo.InvariantCulture)
                + ", vitamins +" + c.vit.ToString("0.#", CultureInfo.InvariantCulture) + ".");
            lines.Add(c.sealedJar ? "Hold it to your mouth to break the seal."
                : (c.soup ? "Serve it into a bowl or a mug, or sip it from the jar." : "Serve it into a bowl, or eat it from the jar."));
        }

        // Breaking a sealed jar's seal takes a whole press: the jar opened and the moment it was
        // opened are kept.
        internal static ShipItemBottle WaitRelease;
        internal static float WaitSeen;
        internal const float WaitGap = 1.2f;

        /// <summary>
        /// Returning false stops the drink. A sealed jar is opened instead of eaten from, and
        /// nothing is opened while the eat cooldown runs.
        /// </summary>
        internal static bool BeforeDrink(ShipItemBottle b)
        {
            Content c = Of(b);
            // Unknown or empty jars, and every other bottle, drink as the game does.
            if (c == null || Units(b) <= 0f) { return true; }
            if (c.sealedJar)
            {
                if (PlayerNeeds.instance.eatCooldown > 0f) { return false; }
                // The cooldown of 0.8 set here keeps the same press from also taking a bite.
                PlayerNeeds.instance.eatCooldown = 0.8f;
                WaitRelease = b;
                WaitSeen = Time.time;
                c.sealedJar = false;
                b.UpdateLookText();
                b.GetComponent<JarItem>().Refresh();
                try
                {
                    UISoundPlayer.instance.PlayUISound(UISounds.wakeup, 0.6f, 1.2f);
                }
                catch (Exception)
                {
                }
                VittlesPlugin.Note("You break the seal.");
                return false;
            }
            // An open jar is eaten from as the game does; AfterDrink settles what the bite gave.
            return true;
        }

        /// <summary>
        /// before is the bottle's health ahead of the drink; nothing is credited unless it dropped
        /// by over 0.01.
        /// </summary>
        internal static void AfterDrink(ShipItemBottle b, float before)
        {
            Content c = Of(b);
            if (c == null || b.health >= before - 0.01f) { return; }
            // One unit's values are added per call, however much the health dropped.
            float food = c.food, vit = c.vit, prot = c.prot;
            // Soup adds 8 water; a dish takes away its salt.
            float water = c.soup ? 8f : -c.salt;
            // A spoiled bite harms rather than feeds.
            if (c.spoil > 0.9f)
            {
                // Between spoil 0.9 and 1 food slides toward minus three times its value: at 0.95
                // a bite of 10 gives -10, and vitamins and protein fall toward 0.
                float f = Mathf.InverseLerp(0.9f, 1f, c.spoil);
                food = Mathf.Lerp(food, -food * 3f, f);
                vit = Mathf.Lerp(vit, 0f, f);
                prot = Mathf.Lerp(prot, 0f, f);
            }
            // A bite that would empty the water leaves a little.
            if (PlayerNeeds.water + water <= 0f)
            {
                // Water ends at the smaller of its old value and 2: from 5 it ends at 2, and from
                // 1.5 it stays at 1.5.
                water = -PlayerNeeds.water + Mathf.Min(PlayerNeeds.water, 2f);
            }
            PlayerNeeds.food += food;
            PlayerNeeds.vitamins += vit;
            PlayerNeeds.protein += prot;
            PlayerNeeds.water += water;
            // The last bite clears the entry and its shares.
            if (b.health <= 0.001f) { Forget(b); }
        }

        // Ages the jar by the hours passed: it cools, spoils at its pace, a cold mix goes on
        // curing, and sealed cabbage turns to sauerkraut after three days.
        internal static void Age(ShipItemBottle b, float hours, float kept = 1f, float dt = 0f)
        {
            Content c = Of(b);
            // Nothing ages unless the jar is known, holds food and is sold.
            if (c == null || Units(b) <= 0f || !b.sold) { return; }
            // A hot dish cools, and spoils only as it cools.
            if (c.heat > 0f)
            {
                // Heat falls by the cooling loss for dt seconds, never below 0.
                c.heat = Mathf.Max(0f, c.heat - Cooling.Loss(dt, 1f));
            }
            // Spoil rises by a day's share per 24 hours, scaled by how much the heat allows and
            // divided by the slowing: 24 hours sealed with a divisor of 20 adds at most 0.05. It
            // is capped at 1.
            c.spoil = Mathf.Min(1f, c.spoil + hours / 24f * Cooling.SpoilShare(c.heat) / SlowOf(c, kept));
            if (!c.soup)
            {
                // A cold mix still curing credits the food only.
                float gain = MindVittles.CureOn(b, hours);
                if (gain > 0f) { c.food += gain; }
            }
            // Hours are counted only while sealed, so an opened jar's count stands still until it
            // is sealed again.
            if (c.sealedJar) { c.hours += hours; }
            // Cabbage sealed for three days is now sauerkraut, once.
            if (c.sealedJar && c.hours >= KrautHours && c.hours - hours < KrautHours
                && c.method != (int)Dishes.Method.Jar && Dishes.Recognise(b, Dishes.Method.Jar) != null)
            {
                // The check runs only on the step that crosses 72 hours, and not for a jar that is
                // sauerkraut already and sealed again, so the change happens once. The jar becomes
                // method Jar, vitamins rise to at least 2, and spoil under 0.5 drops to at most 0.1.
                c.vit = Mathf.Max(c.vit, 2f);
                c.method = (int)Dishes.Method.Jar;
                if (c.spoil < 0.5f) { c.spoil = Mathf.Min(c.spoil, 0.1f); }
            }
        }

        /// <summary>
        /// Sauerkraut has fixed divisors; any other dish is slowed only while sealed, by 20 times
        /// the preserver factor; an open one returns 1.
        /// </summary>
        private static float SlowOf(Content c, float kept = 1f)
        {
            if (c.method == (int)Dishes.Method.Jar)
            {
                return c.sealedJar ? Jars.KrautSealedSlow : Jars.KrautOpenSlow;
            }
            return c.sealedJar ? Jars.SealedSlow * kept : 1f;
        }

        // Whether the jar holds bites rather than sips.
        internal static bool HoldsBites(Component jar)
        {
            // An unknown jar returns false, just as a soup does.
            Content c = Of(jar);
            return c != null && !c.soup;
        }

        // A jar is labelled for what it holds: the dish's name when it is recognised as one,
        // otherwise the kind of dish it was made as.
        internal static string DishName(Component jar, Content c)
        {
            if (c == null) { return "food"; }
            try
            {
                // A cabbage cured in brine is named for what it became.
                if (c.method == (int)Dishes.Method.Jar)
                {
                    Dishes.Dish kr = Dishes.Recognise(jar, Dishes.Method.Jar);
                    if (kr != null) { return kr.name.ToLowerInvariant(); }
                }
                // Nothing known in it: just soup or food.
                if (MindVittles.SharesOf(jar).Count == 0) { return c.soup ? "soup" : "food"; }
                // Sauerkraut is looked up as a pot or cold dish; any other method is clamped to
                // 0..3 before the cast.
                Dishes.Method m = c.method == (int)Dishes.Method.Jar
                    ? (c.soup ? Dishes.Method.Pot : Dishes.Method.Cold)
                    : (Dishes.Method)Mathf.Clamp(c.method, 0, 3);
                Dishes.Dish dish = Dishes.Recognise(jar, m);
                if (dish != null) { return dish.name.ToLowerInvariant(); }
                // Unrecognised dishes fall back to a word for their method: soup for a pot, "your
                // own" for the oven, cold mix, or stir-fry.
                return c.soup || m == Dishes.Method.Pot ? "soup"
                    : (m == Dishes.Method.Oven ? "your own " + Pies.OwnWord(jar)
                    : (m == Dishes.Method.Cold ? "cold mix" : "stir-fry"));
            }
            catch (Exception)
            {
                return c.soup ? "soup" : "food";
            }
        }

        // Whether the jar holds cabbage in brine or the sauerkraut it became.
        internal static bool Brined(Component jar, Content c)
        {
            // Soup and unknown jars are never brined; otherwise the jar counts once it is
            // sauerkraut or is recognised as cabbage in brine.
            if (c == null || c.soup) { return false; }
            try
            {
                return c.method == (int)Dishes.Method.Jar
                    || Dishes.Recognise(jar, Dishes.Method.Jar) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // How much longer the jar's preserver keeps it: a spice a little, any other the jar's
        // full measure, none at all nothing extra.
        internal static float JarKeeps(Component jar)
        {
            string preserver = Dishes.Preserver(jar);
            // A preserver whose name contains "spice" gives 1.125; any other gives JarPreserved
            // (1.5); none gives 1.
            return preserver != null ? (preserver.Contains("spice") ? 1.125f : Jars.JarPreserved) : 1f;
        }
    }
}
