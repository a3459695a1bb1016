using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Vittles
{
    // Dry goods (flour, rice, oatmeal, spices) and dough of flour and water.
    // Flour and water pour into the same pot until there is a pot of dough.
    internal static class Dry
    {
        // liquid indexes 19..22
        internal const int Oatmeal = 19;
        internal const int Flour = 20;
        internal const int Rice = 21;
        internal const int Spices = 22;
        internal const float UnitEnergy = 1.8f;
        internal const float PinchEnergy = 0.2f;     // a pinch of spices
        internal const float BallFlour = 5f;         // one ball of dough takes this much flour
        internal const float BallWater = 3f;         // and this much water
        internal const float RiceFlour = 1f;
        internal const float RiceWater = 0.5f;

        // flour is kept per pot in this dictionary
        private const string FlourKey = "Vittles.flour";
        private static readonly Dictionary<int, float> _flour = new Dictionary<int, float>();

        // ---------- dry goods ----------

        internal static bool IsDry(float liquid)
        {
            var i = Mathf.RoundToInt(liquid);
            return i >= Oatmeal && i <= Spices;
        }

        // InvariantCulture: at German settings 18.5 would be written 18,5
        private static string N(float v)
        {
            // One decimal at most, so 5 shows as "5" and 2.5 as "2.5".
            return v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static string Name(int l)
        {
            return l == Spices ? "spices" : l == Rice ? "rice" : l == Flour ? "flour" : l == Oatmeal ? "oatmeal" : null;
        }

        internal static bool IsSack(Component c)
        {
            return c != null && c.GetComponent<SackItem>() != null;
        }

        // a bottle that holds some of a dry good
        internal static bool HoldsDry(ShipItemBottle b)
        {
            return b != null && b.health > 0.001f && IsDry(b.amount);
        }

        private static int LiquidOf(ShipItemBottle b)
        {
            return b != null && b.health > 0.001f ? Mathf.RoundToInt(b.amount) : 0;
        }

        private static int IdOf(Component c)
        {
            var sp = c != null ? c.GetComponent<SaveablePrefab>() : null;
            // 0 means the item has no saveable id. SetFlour never stores under 0, so such a pot
            // always reads as having no flour.
            return sp != null ? sp.instanceId : 0;
        }

        internal static float FlourIn(Component pot)
        {
            float v;
            return _flour.TryGetValue(IdOf(pot), out v) ? v : 0f;
        }

        private static void SetFlour(Component pot, float v)
        {
            var id = IdOf(pot);
            if (id == 0) return;
            // Near-zero leftovers are dropped, so IsDoughPot and the save see no dust of flour.
            if (v <= 0.001f) _flour.Remove(id);
            else _flour[id] = v;
        }

        // flour lives outside the pot, so it has to be saved and put back by hand
        internal static void BeforeSave(HashSet<int> alive)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var kv in _flour)
            {
                // A null set keeps every entry.
                if (alive != null && !alive.Contains(kv.Key)) continue; // pot put away: the flour left with it
                if (sb.Length > 0) sb.Append(';');
                // Written as "id=amount;id=amount", for example "1234=12.5;88=3", with up to three
                // decimals.
                sb.Append(kv.Key.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('=').Append(kv.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            }
            // Written even when empty, so flour from an earlier save is not carried into this one.
            GameState.modData[FlourKey] = sb.ToString();
        }

        internal static void AfterLoad()
        {
            // Cleared first, so pots of an earlier session never keep flour after a load that has
            // none.
            _flour.Clear();
            string s;
            if (GameState.modData == null || !GameState.modData.TryGetValue(FlourKey, out s) || string.IsNullOrEmpty(s)) return;
            foreach (var part in s.Split(';'))
            {
                var eq = part.IndexOf('=');
                int id;
                float v;
                // Parts with no id, a bad number or an amount of zero or less are skipped one by
                // one. The rest still load.
                if (eq > 0 && int.TryParse(part.Substring(0, eq), System.Globalization.NumberStyles.Integer,
                        System.Globalization.CultureInfo.InvariantCulture, out id)
                    && float.TryParse(part.Substring(eq + 1), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out v) && v > 0f)
                    _flour[id] = v;
            }
        }

        // ---------- dough: a pot of flour and water ----------

        internal static bool IsDoughPot(ShipItemSoup p)
        {
            return p != null && p.GetComponent<SkilletItem>() == null && FlourIn(p) > 0.001f;
        }

        // a pot of dough holds whole balls
        internal static int Balls(ShipItemSoup p)
        {
            // The 0.001 absorbs float error, so 15 flour counts as 3 balls even if 15/5 comes out
            // as 2.9999. For example, 12 flour and 7 water give min(2, 2) = 2 balls.
            return Mathf.Min(Mathf.FloorToInt(FlourIn(p) / BallFlour + 0.001f),
                             Mathf.FloorToInt(p.currentWater / BallWater + 0.001f));
        }

        // what a pour takes: a bowl always gives its contents, a spice bag a pinch,
        // oatmeal a little into a pot, and any other bottle a fixed amount
        private static float PourOf(ShipItemBottle from, bool pan)
        {
            // A bowl pours its whole contents at once.
            if (from.GetComponent<BowlItem>() != null) return from.health;
            var sk = from.GetComponent<SackItem>();
            if (sk != null && sk.bag) return 1f;                          // a spice bag gives a pinch
            if (!pan && LiquidOf(from) == Oatmeal) return 2f;             // oatmeal: less per pour
            // A pour of 5 into a pot is exactly one ball's worth of flour.
            return pan ? 3f : 5f;
        }

        private static void Took(ShipItemBottle from, float u)
        {
            // When the bottle runs out, clearing amount along with health means an empty bottle
            // names no good.
            from.health -= u;
            if (from.health <= 0.001f)
            {
                from.health = 0f;
                from.amount = 0f;
            }
            // A failed look or mass update must not stop the pour that already happened.
            try { from.UpdateLookText(); from.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            // an empty sack or spice bag goes when its contents do
            try
            {
                var sk = from.GetComponent<SackItem>();
                // Only a bought sack is thrown away when empty.
                if (sk != null && from.sold && from.health <= 0.001f)
                {
                    VittlesPlugin.Note("The " + (sk.bag ? "spice bag" : "sack") + " is empty - you throw it away.");
                    from.DestroyItem();
                }
            }
            catch (Exception) { }
        }

        // a dry good goes into a pot of water; flour and water go in the same pot,
        // little by little, until there is dough.
        internal static bool PourIntoPot(ShipItemSoup pot, ShipItemBottle from)
        {
            if (pot == null || !HoldsDry(from)) return false;
            // Returning true means the pour is dealt with, even when nothing moves. False comes
            // only when this is not a dry pour into a pot.
            if (!pot.sold || !from.sold) return true; // not bought: ignore

            var l = LiquidOf(from);
            var name = Name(l);

            if (pot.currentSalted >= SailwindProvisions.Provisions.GrogMark) { VittlesPlugin.Note("That pot holds a drink."); return true; }

            var foodE = pot.currentEnergy + pot.currentUncookedEnergy;
            var flour = FlourIn(pot);
            var unit = PourOf(from, false);
            // A pour never takes more than the bottle holds.
            unit = Mathf.Min(unit, from.health);

            if (l == Flour)
            {
                if (foodE > 0.01f)
                {
                    VittlesPlugin.Note("There is food in that pot. Dough is flour and water in a clean pot.");
                    return true;
                }
                // A pot holds up to one and a half times its capacity in flour, whole units only.
                // For example, capacity 10 gives 15 flour, which is three balls.
                var room = Mathf.Floor(pot.GetCapacity() * 1.5f) - flour;
                if (room < 0.5f)
                {
                    VittlesPlugin.Note("The pot is full.");
                    return true;
                }
                unit = Mathf.Min(unit, room);
                SetFlour(pot, flour + unit);
                Took(from, unit);
                Poured(pot);
                return true;
            }

            // a pot with dough already in it is for dough
            if (flour > 0.001f)
            {
                VittlesPlugin.Note("That pot holds dough. Take the dough out first, or tip it out.");
                return true;
            }

            if (l == Spices)
            {
                if (foodE <= 0.01f && pot.currentWater <= 0.001f)
                {
                    VittlesPlugin.Note("Spices go into a dish: water and food first, or a cold mix.");
                    return true;
                }
                // Spices always pour as a single pinch of 0.2 cooked energy.
                unit = 1f;
                pot.currentEnergy += PinchEnergy * unit;
                MindVittles.Record(pot, "spices", PinchEnergy * unit);
                Took(from, unit);
                Poured(pot);
                return true;
            }

            // Everything but flour and spices needs water already in the pot.
            if (pot.currentWater <= 0.001f)
            {
                VittlesPlugin.Note("Water first, then the " + name + ".");
                return true;
            }
            // raw rice cooks in water of its own
            if (l == Rice && foodE > 0.01f)
            {
                VittlesPlugin.Note("Raw rice cooks in water of its own. Cook it, then drop a ball of cooked rice into the soup.");
                return true;
            }

            var dry = UnitEnergy * unit;
            // Each unit of water carries up to 6 energy of food. For example, 2 water with 10
            // energy already in the pot leaves room for 2.
            var room2 = pot.currentWater * 6f - foodE;
            if (room2 < 0.9f)
            {
                VittlesPlugin.Note(pot.currentWater < pot.GetCapacity() ? "Not enough water!" : "Pot is full!");
                return true;
            }
            if (dry > room2)
            {
                // Rounds down to half units, but never below 0.5. Since room2 is at least 0.9
                // here, a 0.5 unit (0.9 energy) always fits. For example, room2 = 2 gives
                // floor(2.22) / 2 = 1 unit, which is 1.8 energy.
                unit = Mathf.Max(0.5f, Mathf.Floor(room2 / UnitEnergy * 2f) / 2f);
                dry = UnitEnergy * unit;
            }
            // Clearing the records before the first Record means an empty pot takes its kind from
            // this grain alone.
            if (foodE <= 0.01f) MindVittles.Clear(pot); // the first grain decides what the pot is
            // A quarter goes in as cooked energy and three quarters as uncooked.
            pot.currentEnergy += dry * 0.25f;
            pot.currentUncookedEnergy += dry * 0.75f;
            // Each unit adds 0.2 protein.
            pot.currentProtein += 0.2f * unit;
            MindVittles.Record(pot, name, dry);
            Took(from, unit);
            Poured(pot);
            return true;
        }

        private static void Poured(ShipItemSoup pot)
        {
            try { UISoundPlayer.instance.PlayUISound(UISounds.placeItem, 0.6f, 0.8f); } catch (Exception) { }
            try { pot.UpdateLookText(); pot.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            try { ShowMound(pot); } catch (Exception) { }
        }

        private static Mesh _mound;

        // flour is shown as a mound in the pot; it goes when the flour goes
        internal static void ShowMound(ShipItemSoup pot)
        {
            if (pot == null) return;
            var t = pot.transform.Find("flour mound");
            var f = FlourIn(pot);
            // With no flour left, the mound is removed and nothing else is drawn.
            if (f <= 0.001f) { if (t != null) UnityEngine.Object.Destroy(t.gameObject); return; }
            var mf0 = pot.GetComponent<MeshFilter>();
            if (mf0 == null || mf0.sharedMesh == null) return; // the pot mesh comes later: drawn at the next pour
            var mb = mf0.sharedMesh.bounds;
            var r = Mathf.Min(mb.extents.x, mb.extents.z) * 0.8f;
            var topY = mb.min.y + 0.008f;
            if (t == null)
            {
                var go = new GameObject("flour mound") { layer = pot.gameObject.layer };
                go.transform.SetParent(pot.transform, false);
                // One mesh is built once and shared by every pot.
                if (_mound == null) _mound = Mound();
                go.AddComponent<MeshFilter>().sharedMesh = _mound;
                go.AddComponent<MeshRenderer>();
                t = go.transform;
            }
            var dough = pot.currentWater > 0.001f;
            // The fill is measured against the same 1.5 times capacity as the flour limit. The Max
            // keeps the divisor at 1 or more.
            var fraction = Mathf.Clamp01(f / Mathf.Max(1f, pot.GetCapacity() * 1.5f));
            // Dough sits lower than dry flour, and the height scales with the pot's height over
            // 0.3.
            var h = 0.012f + (dough ? 0.07f : 0.11f) * fraction * (mb.size.y / 0.3f);
            t.localPosition = new Vector3(mb.center.x, topY, mb.center.z);
            t.localScale = new Vector3(r * (dough ? 0.98f : 0.95f), h, r * (dough ? 0.98f : 0.95f));
            var mr = t.GetComponent<MeshRenderer>();
            var mat = dough ? VittlesPlugin.DoughPaint() : VittlesPlugin.DryMat(Flour);
            // The material is set only when it differs.
            if (mr != null && mat != null && mr.sharedMaterial != mat) mr.sharedMaterial = mat;
        }

        private static Mesh Mound()
        {
            var prof = new Vector2[9];
            // The profile runs from the rim (radius 1, height 0) to the top (height 1). The radius
            // never reaches zero.
            for (var i = 0; i < 9; i++)
            {
                var t = i / 8f;
                // slumped like a heap: steep at the apron, rolling over at the top
                prof[i] = new Vector2(Mathf.Max(0.001f, 1f - t), Mathf.Pow(1f - (1f - t) * (1f - t), 0.5f));
            }
            prof[0] = new Vector2(1f, 0f);
            prof[8] = new Vector2(0.001f, 1f);
            // A fixed seed gives the same wobble on every build.
            var rnd = new System.Random(5); // a fixed wobble: one mesh, one look, every pot
            var ph = (float)rnd.NextDouble() * 6f;
            return SailwindProvisions.Provisions.Lathe("flour mound", 28, prof, (th, y) =>
                1f + 0.06f * Mathf.Sin(3f * th + ph + y * 4f) + 0.04f * Mathf.Sin(5f * th),
                (r, u, p) => new Vector2(p.x * 3f, p.z * 3f));
        }

        // a dry good goes into the pan's mix; a pan grilling a whole piece takes none
        internal static bool PourIntoPan(SkilletItem sk, ShipItemBottle from)
        {
            if (sk == null || !HoldsDry(from)) return false;
            if (!sk.Soup.sold || !from.sold) return true; // not bought: ignore
            if (Bake.HasLoad(sk.Soup) && !sk.DoughIntoMix()) return true;
            if (sk.Grilling != null)
            {
                VittlesPlugin.Note("The " + sk.Pan + " is grilling a whole piece. Take it out first.");
                return true;
            }
            var l = LiquidOf(from);
            // spices are a pinch
            var unit = l == Spices ? 1f : Mathf.Min(PourOf(from, true), from.health);
            var per = l == Spices ? PinchEnergy : UnitEnergy;
            var room = VittlesPlugin.Holds.Value - sk.Energy;
            if (room < per * 0.5f) { VittlesPlugin.Note("The " + sk.Pan + " is full."); return true; }
            // Too big a pour is cut to half units, at least 0.5. For example, room 2 with flour
            // gives 1 unit.
            if (unit * per > room) unit = Mathf.Max(0.5f, Mathf.Floor(room / per * 2f) / 2f);
            // Spices add no uncooked share and no protein.
            sk.AddDry(Name(l), unit * per, l == Spices ? 0f : 0.75f, l == Spices ? 0f : 0.2f * unit);
            Took(from, unit);
            return true;
        }

        // scoop a dry good into a bowl that is empty or holds the same good
        internal static bool Scoop(BowlItem bowl, ShipItemBottle sack)
        {
            var bottle = bowl != null ? bowl.Bottle : null;
            if (bottle == null || sack == null || !bottle.sold || !sack.sold) return true; // not bought
            if (!HoldsDry(sack))
            {
                VittlesPlugin.Note(IsSack(sack) ? "That " + SackName(sack) + " is empty." : "Nothing there to scoop.");
                return true;
            }
            var l = LiquidOf(sack);
            var into = LiquidOf(bottle);
            // 0 means an empty bowl, which takes any dry good.
            if (into != 0 && into != l)
            {
                // A bowl holding something other than a dry good is named by the game's liquid
                // name.
                VittlesPlugin.Note("That bowl holds " + (Name(into) ?? Liquids.GetLiquidName(bottle.amount)) + ".");
                return true;
            }
            // The bowl fills up to its capacity, or to what the sack holds if that is less.
            var unit = Mathf.Min(bottle.GetCapacity() - bottle.health, sack.health);
            if (unit < 0.5f) { VittlesPlugin.Note("That bowl is full."); return true; }
            bottle.amount = l;
            bottle.health += unit;
            Took(sack, unit);
            try { bottle.UpdateLookText(); bottle.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            bowl.Refresh(true);
            try { UISoundPlayer.instance.PlayUISound(UISounds.placeItem, 0.6f, 0.8f); } catch (Exception) { }
            return true;
        }

        // what a sack kind of bottle is called: "sack" or "bag"
        internal static string SackName(Component c)
        {
            var sk = c != null ? c.GetComponent<SackItem>() : null;
            return sk != null && sk.bag ? "bag" : "sack";
        }

        // a sack takes dry goods only, and a dry good goes into nothing but a sack;
        // a spice bag takes only spices, and a sack holds one good at a time
        internal static bool FillAllowed(ShipItemBottle into, float liquidIndex)
        {
            var ok = IsDry(liquidIndex);
            var sack = IsSack(into);
            // Neither a dry good nor a sack: this rule does not apply.
            if (!ok && !sack) return true;
            // A dry good into something other than a sack, or anything else into a sack, is
            // refused.
            if (ok != sack) return false;
            var sk = into.GetComponent<SackItem>();
            var l = (int)Mathf.Round(liquidIndex);
            // A bag takes spices only, and a sack takes anything but spices.
            if (sk.bag != (l == Spices)) return false;
            // An empty sack takes any allowed good. Otherwise it takes only the good it already
            // holds.
            return into.health <= 0.001f || Mathf.RoundToInt(into.amount) == l;
        }

        // ---------- patches ----------

        public static bool NotDrunk(ShipItemBottle __instance)
        {
            if (__instance == null || !HoldsDry(__instance)) return true;
            // The eat cooldown keeps the note to once a second.
            if (PlayerNeeds.instance != null && PlayerNeeds.instance.eatCooldown <= 0f)
            {
                PlayerNeeds.instance.eatCooldown = 1f;
                VittlesPlugin.Note(Name(LiquidOf(__instance)) == "spices" ? "Spices go into a dish." : "Cook it first: pour it into a pot of water.");
            }
            // Drinking a dry good is always skipped.
            return false;
        }

        public static bool BeforeLadle(ShipItemSoup pot)
        {
            if (!IsDoughPot(pot)) return true;
            VittlesPlugin.Note("That pot holds dough. Take the dough out first.");
            return false;
        }

        // a pot of dough or of cooked rice is not eaten from
        public static bool NotDough(ShipItemSoup __instance)
        {
            if (IsDoughPot(__instance)) return false;
            if (RiceDoughPot(__instance))
            {
                if (PlayerNeeds.instance != null && PlayerNeeds.instance.eatCooldown <= 0f)
                {
                    PlayerNeeds.instance.eatCooldown = 1f;
                    VittlesPlugin.Note("That is cooked rice: an empty hand on the pot takes out a ball.");
                }
                return false;
            }
            return true;
        }

        // tipping out: dough and flour tip out, cooked rice tips out with its water
        public static bool NotDoughSpill(ShipItemSoup __instance, bool spillOut)
        {
            if (IsDoughPot(__instance))
            {
                // Only a bought pot is emptied. An unbought one is just not spilled.
                if (spillOut && __instance.sold) { SetFlour(__instance, 0f); __instance.currentWater = 0f; VittlesPlugin.Note("You tip the dough out of the pot."); Poured(__instance); }
                return false;
            }
            if (RiceDoughPot(__instance) && spillOut && __instance.sold)
            {
                __instance.currentWater = 0f;
                __instance.currentEnergy = 0f;
                __instance.currentUncookedEnergy = 0f;
                __instance.currentSpoiled = 0f;
                __instance.currentVitamins = 0f;
                __instance.currentProtein = 0f;
                __instance.currentSalted = 0f;
                MindVittles.Clear(__instance);
                MindVittles.ClearDrinks(__instance);
                VittlesPlugin.Note("You tip the rice out of the pot.");
                Poured(__instance);
                return false;
            }
            // When not tipping out, the same rule as eating applies.
            return NotDough(__instance);
        }

        internal static void DescribeRice(ShipItemSoup pot)
        {
            pot.lookText = "";
            // Rice balls are counted by energy (1.8 each) and by water (0.5 each), whichever gives
            // fewer.
            var balls = Mathf.Min(Mathf.FloorToInt((pot.currentEnergy + pot.currentUncookedEnergy) / UnitEnergy + 0.001f),
                                  Mathf.FloorToInt(pot.currentWater / RiceWater + 0.001f));
            if (RiceDoughPot(pot))
                pot.description = "pot of cooked rice\n" + balls + (balls == 1 ? " ball" : " balls") + " - off the fire, an empty hand takes one";
            else
                pot.description = "pot of rice and water\n" + Mathf.RoundToInt(pot.GetCurrentCookedPercentage() * 100f) + "% cooked - on a lit stove it becomes cooked rice";
        }

        // ---------- liquid colour ----------

        // Called after the pot's liquid colour is set: a pot of only rice shows rice
        // (textured once cooked), a pot of only oatmeal shows porridge
        public static void AfterLiquidColor(ShipItemSoup ___soup, Material ___liquidMat)
        {
            try
            {
                if (___soup == null || ___liquidMat == null) return;
                var only = OnlyGrain(___soup);
                if (only == Rice)
                {
                    // Uses the same 0.9 threshold as RiceDoughPot, so the texture and the
                    // ball-taking agree.
                    var cooked = ___soup.GetCurrentCookedPercentage() >= 0.9f;
                    var tex = cooked ? VittlesPlugin.DryTexture(Rice) : null;
                    // Texture and scale are set only on change, so the material is not touched
                    // every frame.
                    if (___liquidMat.mainTexture != tex)
                    {
                        ___liquidMat.mainTexture = tex;
                        ___liquidMat.mainTextureScale = new Vector2(5f, 5f);
                    }
                    ___liquidMat.color = cooked ? new Color(0.97f, 0.96f, 0.92f)
                        : Color.Lerp(___liquidMat.color, new Color(0.86f, 0.86f, 0.80f), 0.8f);
                    return;
                }
                if (only == Oatmeal)
                {
                    if (___liquidMat.mainTexture != null) ___liquidMat.mainTexture = null;
                    ___liquidMat.color = Color.Lerp(___liquidMat.color, new Color(0.84f, 0.76f, 0.6f), 0.85f);
                    return;
                }
                // Pots that are no longer a single grain lose any texture set earlier.
                if (___liquidMat.mainTexture != null) ___liquidMat.mainTexture = null;
            }
            catch (Exception) { /* cosmetic only */ }
        }

        // ---------- rice: cook the pot, then a ball comes out of it ----------

        // whether a pot holds only rice, cached until the mix records change
        private static readonly Dictionary<int, bool> _onlyRice = new Dictionary<int, bool>();
        private static int _onlyRiceVer = -1;

        // an empty hand on a pot of dough takes out a ball of dough; on a pot of cooked rice, a ball of rice
        public static bool BeforePickUp(GoPointer __instance, PickupableItem item, bool __runOriginal)
        {
            try
            {
                // Another prefix that has already cancelled the pickup is left alone.
                if (!__runOriginal || !Patches.PointedAt(__instance, item)) return __runOriginal;
                var pot = item != null ? item.GetComponent<ShipItemSoup>() : null;
                // A pot in hand is not scooped from.
                if (pot == null || !pot.sold || pot.GetComponent<SkilletItem>() != null || pot.held != null) return true;
                // a pot of dough: an empty hand takes out a ball
                if (IsDoughPot(pot))
                {
                    // With less than a ball's worth, the pot is picked up as usual.
                    if (Balls(pot) < 1) return true;
                    var ball = VFoods.Spawn(VFoods.Ball, pot.transform.position + Vector3.up * 0.25f, pot.transform.rotation);
                    if (ball == null) return true;
                    // Flour and water are taken only after the ball exists, so a failed spawn
                    // loses nothing.
                    SetFlour(pot, FlourIn(pot) - BallFlour);
                    pot.currentWater = Mathf.Max(0f, pot.currentWater - BallWater);
                    Poured(pot);
                    VittlesPlugin.HandOver(__instance, ball);
                    return false;
                }
                if (RicePot(pot) && !RiceDoughPot(pot))
                {
                    VittlesPlugin.Note("The rice is not cooked yet: put the pot on a lit stove.");
                    return true;
                }
                if (!RiceDoughPot(pot)) return true;
                // a pot still on a stove gives no ball yet
                {
                    var cook = pot.GetComponent<CookableFood>();
                    // A cook trigger means the pot is on a stove. It is picked up as usual, and no
                    // ball comes out.
                    if (cook != null && cook.GetCurrentCookTrigger() != null) return true;
                }
                // one ball of cooked rice off the mix, and its share of the water
                var riceBall = VFoods.Spawn(VFoods.RiceSmall, pot.transform.position + Vector3.up * 0.25f, pot.transform.rotation);
                if (riceBall == null) return true;
                try
                {
                    riceBall.amount = 1f;
                    var ballCook = riceBall.GetComponent<CookableFood>();
                    if (ballCook != null) ballCook.UpdateMaterial();
                }
                catch (Exception) { }
                var was = pot.currentEnergy + pot.currentUncookedEnergy;
                var qty = UnitEnergy; // one ball
                // This is the share left after one ball is taken. For example, 9 energy gives 1 -
                // 1.8/9 = 0.8 kept, and 1.8 energy gives 0 kept. The 0.01 floor keeps the division
                // off zero.
                var keep = Mathf.Clamp01(1f - qty / Mathf.Max(0.01f, was));
                pot.currentEnergy *= keep;
                pot.currentUncookedEnergy *= keep;
                pot.currentProtein *= keep;
                pot.currentVitamins *= keep;
                pot.currentSpoiled *= keep;
                MindVittles.ScaleMix(pot, keep);
                // Each ball of rice takes half a unit of water.
                pot.currentWater = Mathf.Max(0f, pot.currentWater - RiceWater);
                Poured(pot);
                VittlesPlugin.HandOver(__instance, riceBall);
                return false;
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (dough): " + e.Message); }
            return true;
        }

        // A pot of only rice cooks over time while the heat is up, once per pot per frame,
        // so two fires do not add up.
        public static bool BeforeRiceCook(CookableFoodSoup __instance, float addedHeat)
        {
            try
            {
                var pot = __instance != null ? __instance.GetComponent<ShipItemSoup>() : null;
                if (pot == null || !RicePot(pot)) return true;
                var heat = __instance.GetCurrentHeat();
                var id = pot.GetInstanceID();
                int frame;
                // Only the first call for a pot in a frame cooks it, so two heat sources do not
                // cook it twice.
                if (!_riceFrame.TryGetValue(id, out frame) || frame != Time.frameCount)
                {
                    _riceFrame[id] = Time.frameCount;
                    if (heat >= 0.25f)
                    {
                        var need = pot.currentEnergy + pot.currentUncookedEnergy;
                        // The whole food energy cooks in RiceMinutes minutes, and never in less
                        // than half a minute. For example, RiceMinutes = 5 spreads it over 300
                        // seconds of heat.
                        pot.Cook(need * Time.deltaTime / (Mathf.Max(0.5f, VittlesPlugin.RiceMinutes.Value) * 60f));
                    }
                }
                // Heat still builds, capped at 2, whether or not the pot cooked this frame.
                // Returning false skips the game's own cooking of this pot.
                __instance.SetHeat(Mathf.Min(heat + addedHeat * 0.033f * 0.66f, 2f));
                return false;
            }
            catch (Exception e) { VittlesPlugin.Log.LogWarning("Vittles (rice cook): " + e.Message); return true; }
        }

        private static readonly Dictionary<int, int> _riceFrame = new Dictionary<int, int>();

        // a pot of nothing but rice and water, fully cooked: an empty hand takes out a ball
        internal static bool RiceDoughPot(ShipItemSoup pot)
        {
            if (!RicePot(pot)) return false;
            return pot.GetCurrentCookedPercentage() >= 0.9f;
        }

        // a pot of rice and water that only rice has been poured into (not a dough pot, not a skillet)
        internal static bool RicePot(ShipItemSoup pot)
        {
            // Needs at least half a unit of water and a whole ball's worth of energy (1.8) to
            // count as a rice pot.
            if (pot == null || pot.GetComponent<SkilletItem>() != null || pot.currentWater < RiceWater - 0.001f
                || pot.currentSalted >= SailwindProvisions.Provisions.GrogMark) return false;
            if (pot.currentEnergy + pot.currentUncookedEnergy < UnitEnergy - 0.01f) return false;
            // Any change to the mix records drops every cached answer.
            if (_onlyRiceVer != MindVittles.Version) { _onlyRice.Clear(); _onlyRiceVer = MindVittles.Version; }
            var id = MindVittles.IdOf(pot);
            bool cached;
            if (_onlyRice.TryGetValue(id, out cached)) return cached;
            cached = OnlyRice(pot);
            _onlyRice[id] = cached;
            return cached;
        }

        // a pot of only rice, or of only oatmeal
        private static int OnlyGrain(ShipItemSoup pot)
        {
            if (pot == null || pot.GetComponent<SkilletItem>() != null) return 0;
            if (pot.currentWater <= 0.001f || pot.currentEnergy + pot.currentUncookedEnergy <= 0.01f
                || pot.currentSalted >= SailwindProvisions.Provisions.GrogMark) return 0;
            string name = null;
            foreach (var kv in MindVittles.SharesOf(pot))
            {
                // Traces of 0.02 or less do not count as a second grain.
                if (kv.Value <= 0.02f) continue;
                if (name == null) name = kv.Key;
                else if (name != kv.Key) return 0;
            }
            return name == "rice" ? Rice : name == "oatmeal" ? Oatmeal : 0;
        }

        private static bool OnlyRice(ShipItemSoup pot)
        {
            var sh = MindVittles.SharesOf(pot);
            foreach (var kv in sh)
                if (kv.Key != "rice" && kv.Value > 0.02f) return false;
            // A pot with no mix records is not a rice pot.
            return sh.Count > 0;
        }

        // the description of a pot of dough, kept for half a second while flour and water stay the same
        private sealed class DoughLabel { public float flour, water, until; public string desc; }
        private static readonly Dictionary<int, DoughLabel> _doughLabels = new Dictionary<int, DoughLabel>();

        internal static void Describe(ShipItemSoup pot)
        {
            pot.lookText = "";
            var flour = FlourIn(pot);
            var water = pot.currentWater;
            var id = pot.GetInstanceID();
            DoughLabel dl;
            // Exact float compare: any change to flour or water rebuilds the text.
            if (_doughLabels.TryGetValue(id, out dl) && dl.flour == flour && dl.water == water && Time.time < dl.until)
            {
                pot.description = dl.desc;
                return;
            }
            var balls = Balls(pot);
            var amt = Mathf.RoundToInt(flour) + " flour, " + Mathf.RoundToInt(water) + " water";
            if (balls >= 1) pot.description = "pot of dough\n" + balls + (balls == 1 ? " ball (" : " balls (") + amt + ")";
            else if (water <= 0.001f)
                pot.description = "pot of flour\n" + Mathf.RoundToInt(flour) + " - add water: " + N(BallWater)
                    + " to every pour of flour (hold use with it in hand to tip it out)";
            else pot.description = "pot of flour and water\n" + amt + " - a ball takes " + N(BallFlour) + " flour and " + N(BallWater) + " water";
            try { ShowMound(pot); } catch (Exception) { }
            if (dl == null)
            {
                // The whole cache is dropped at once when it grows past 256 pots.
                if (_doughLabels.Count > 256) _doughLabels.Clear(); // shed entries of pots long gone
                dl = new DoughLabel(); _doughLabels[id] = dl;
            }
            dl.flour = flour; dl.water = water; dl.desc = pot.description; dl.until = Time.time + 0.5f;
        }

        internal static void Page(ShipItemSoup pot, List<string> lines)
        {
            var flour = FlourIn(pot);
            var water = pot.currentWater;
            var balls = Balls(pot);
            lines.Add("Flour " + Mathf.RoundToInt(flour) + ", water " + Mathf.RoundToInt(water) + " - a pour of flour (" + N(BallFlour) + ") and " + N(BallWater) + " water makes a ball of dough.");
            if (balls >= 1) lines.Add(balls + (balls == 1 ? " ball of dough" : " balls of dough") + " to take out: an empty hand on the pot takes one (" + N(BallFlour) + " flour and " + N(BallWater) + " water each).");
            else lines.Add(water < BallWater ? "Pour in water for the dough (" + N(BallWater) + " to a ball: a mugful)." : "Pour in more flour (" + N(BallFlour) + " to a ball).");
            lines.Add("Cut a ball on a table with the knife: two halves, and each half again into two small pieces. Salt it if it is to keep (hold it and click a salt barrel). Bake it in a skillet or on a baking sheet in an oven.");
            lines.Add("Hold the use key with the pot in hand to tip it all out.");
        }

        // hold the use key with the pot in hand to tip the dough out
        private static float _alt;
        private static int _altFrame = -10;
        internal static void OnAlt(ShipItemSoup pot)
        {
            if (pot == null || !pot.sold || pot.held == null || !IsDoughPot(pot)) return;
            // A gap of more than two frames means the key was let go, so the hold starts counting
            // from zero.
            if (_altFrame < Time.frameCount - 2) _alt = 0f;
            _altFrame = Time.frameCount;
            _alt += Time.deltaTime;
            // The key has to be held for more than 1.3 seconds in all.
            if (_alt <= 1.3f) return;
            // Pushes the counter far below zero, so a hold that goes on does not tip again until a
            // gap of frames resets it.
            _alt = -999f;
            SetFlour(pot, 0f);
            pot.currentWater = 0f;
            VittlesPlugin.Note("You tip the dough out of the pot.");
            Poured(pot);
        }
    }
}
