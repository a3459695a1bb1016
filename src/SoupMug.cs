/*
 * Lets soup be carried and drunk from a mug or bottle, behind Harmony patches that Arm installs
 * unless an older Better Stoves is loaded. Fill ladles from a pot and FillUnits pours a ready
 * blend; both add a SoupMug component that keeps per-unit food, vitamins and protein, plus heat
 * and spoil, blended by how much each pour adds. The patches name the soup liquid, feed its
 * numbers to the player on a drink, relabel the look text, hand numbers between bottles on a
 * click, and carry them through save and load. Each frame the component cools the soup, rots it,
 * steams while hot and removes itself once the bottle no longer holds soup.
 */
using System;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    /// <summary>
    /// Soup carried from a pot, in a real cup - the mug or bottle you drink from. Pour and
    /// the cup holds heat, goes cold, steams while it cools, and rots like any soup; the
    /// quality of the soup stays with the cup.
    ///
    /// Better Stoves before 1.0.1 fills these cups itself, so all of this stays off while
    /// such a version is loaded; from 1.0.1 on it is left to Vittles.
    /// </summary>
    public class SoupMug : MonoBehaviour
    {
        /// <summary>
        /// Reported as the hydration of the soup liquid, cast to int, so 8.
        /// </summary>
        private const float Hydration = 8;
        /// <summary>
        /// Largest capacity TakesSoup accepts.
        /// </summary>
        private const float MaxVessel = 10f;

        /// <summary>
        /// Set only after every patch below is in place; an early return or a throw partway leaves
        /// it false.
        /// </summary>
        internal static bool On;
        internal static void Arm(Harmony h)
        {
            try
            {
                // A missing plugin or one without metadata falls through to patching, as does any
                // version from 1.0.1 up.
                if (Chainloader.PluginInfos.TryGetValue(VittlesPlugin.BetterStovesGuid, out BepInEx.PluginInfo bs) && bs?.Metadata != null
                    && bs.Metadata.Version < new Version(1, 0, 1))
                {
                    VittlesPlugin.Log.LogInfo("Vittles: Better Stoves " + bs.Metadata.Version + " is loaded and fills mugs with soup itself - Vittles leaves that to it (Better Stoves 1.0.1 hands it over).");
                    return;
                }
                // The three Liquids prefixes replace the answer only for the soup index and let
                // the game's own method run for every other liquid.
                h.Patch(AccessTools.Method(typeof(Liquids), "GetLiquidName"),
                    prefix: new HarmonyMethod(typeof(SoupMug), nameof(BeforeLiquidName)));
                h.Patch(AccessTools.Method(typeof(Liquids), "GetLiquidHydration"),
                    prefix: new HarmonyMethod(typeof(SoupMug), nameof(BeforeLiquidHydration)));
                h.Patch(AccessTools.Method(typeof(Liquids), "GetLiquidAlcohol"),
                    prefix: new HarmonyMethod(typeof(SoupMug), nameof(BeforeLiquidAlcohol)));
                // Prefix and postfix share a Vector2 through Harmony's __state, so the postfix can
                // compare the bottle before and after the drink.
                h.Patch(AccessTools.Method(typeof(ShipItemBottle), "Drink"),
                    prefix: new HarmonyMethod(typeof(SoupMug), nameof(BeforeDrink)),
                    postfix: new HarmonyMethod(typeof(SoupMug), nameof(AfterDrink)));
                h.Patch(AccessTools.Method(typeof(ShipItemBottle), nameof(ShipItemBottle.UpdateLookText)),
                    postfix: new HarmonyMethod(typeof(SoupMug), nameof(AfterLookText)));
                h.Patch(AccessTools.Method(typeof(ShipItemBottle), "OnItemClick"),
                    postfix: new HarmonyMethod(typeof(SoupMug), nameof(AfterBottleClick)));
                // The save and load postfixes must use the same extra value slots, in the same
                // order.
                h.Patch(AccessTools.Method(typeof(SaveablePrefab), nameof(SaveablePrefab.PrepareSaveData)),
                    postfix: new HarmonyMethod(typeof(SoupMug), nameof(AfterPrepareSave)));
                h.Patch(AccessTools.Method(typeof(SaveablePrefab), nameof(SaveablePrefab.Load)),
                    postfix: new HarmonyMethod(typeof(SoupMug), nameof(AfterPrefabLoad)));
                On = true;
                VittlesPlugin.Log.LogInfo("Vittles: soup in a mug is on (a mug or bottle clicked on a pot of soup takes a mugful).");
            }
            catch (Exception e)
            {
                VittlesPlugin.Log.LogWarning("Vittles: soup in a mug could not start - " + e.Message);
            }
        }

        public const int Liquid = 16; //the liquid index soup is stored under

        //a mug or bottle, anything that could hold it
        internal static bool TakesSoup(ShipItemBottle b) { return b != null && b.sold && b.GetComponent<BowlItem>() == null && b.GetComponent<SackItem>() == null
            && b.GetComponent<JarItem>() == null && b.GetCapacity() <= MaxVessel //a mug, not a bucket
            && (b.health <= 0f || LiquidOf(b.amount) == Liquid); } //empty, or already soup
        //one mugful of a per-unit blend, mixed into what the mug already holds
        internal static void FillUnits(ShipItemBottle mug, float units, float food, float vit, float prot, float spoil)
        {
            // The component is added the first time a bottle gets soup and is reused after that.
            SoupMug dish = mug.GetComponent<SoupMug>();
            if (dish == null) dish = mug.gameObject.AddComponent<SoupMug>();
            // Only soup already in the mug counts in the blend; an empty mug or another liquid
            // counts as zero, so its numbers are dropped. Example: 2 units at food 4 plus 3 units
            // at food 6 gives (4*2+6*3)/5 = 5.2.
            float old = mug.health > 0f && LiquidOf(mug.amount) == Liquid ? mug.health : 0f;
            float sum = old + units;
            dish.foodPerUnit = (dish.foodPerUnit * old + food * units) / sum;
            dish.vitPerUnit = (dish.vitPerUnit * old + vit * units) / sum;
            dish.protPerUnit = (dish.protPerUnit * old + prot * units) / sum;
            // The poured units bring no heat, so the heat only thins: heat 1 over 2 units plus 3
            // new units gives 1*2/5 = 0.4.
            dish.heat = dish.heat * old / sum;
            dish.spoil = (dish.spoil * old + spoil * units) / sum;
            // amount holds the liquid index and health holds the quantity.
            mug.amount = Liquid;
            mug.health = sum;
            // The soup is already set by here, so a failing look, mass or sound update does not
            // undo the fill.
            try
            {
                mug.UpdateLookText();
                mug.itemRigidbodyC.UpdateMass();
                UISoundPlayer.instance.PlayLiquidPourSound();
            }
            catch (Exception) { }
        }

        public float foodPerUnit, vitPerUnit, protPerUnit, spoil;
        private ParticleSystem _steam;
        private float _nextSteam;
        public float heat = 1f;
        private ShipItemBottle _mug;

        /// <summary>
        /// The liquid index is stored as a float, so it is rounded first; 15.6 reads as 16.
        /// </summary>
        private static int LiquidOf(float amount) { return Mathf.RoundToInt(amount); }

        /// <summary>
        /// A pot qualifies when it is not a skillet, has water and some cooked or raw energy, is
        /// salted below GrogMark and is not a rice or dough pot by Dry.RiceDoughPot.
        /// </summary>
        internal static bool HasSoup(ShipItemSoup pot) { return pot != null && pot.GetComponent<SkilletItem>() == null && pot.currentWater > 0f
            && pot.currentEnergy + pot.currentUncookedEnergy > 0f && pot.currentSalted < SailwindProvisions.Provisions.GrogMark && !Dry.RiceDoughPot(pot); }
        //ladle soup from the pot into the mug
        internal static void Fill(ShipItemSoup pot, ShipItemBottle mug)
        {
            // Spoil above 0.9 is the same mark where drinking turns harmful and the look text says
            // rotten.
            if (pot.GetSpoiledPercentage() > 0.9f) { VittlesPlugin.Note("That soup is rotten."); return; }
            float mugful;
            float room = mug.GetCapacity() - mug.health;
            // took is what goes into the mug; mugful comes back from Pots.Take and scales every
            // per-unit value below.
            float took = Pots.Take(room, pot.currentWater, out mugful);
            // Under one unit nothing moves; the note blames the mug when it has less than one unit
            // of room, otherwise the pot.
            if (took < 1f) { VittlesPlugin.Note(room < 1f ? "That is full." : "The pot is empty."); return; }
            // With mugful under 1 the whole pot's water is counted as taken, so the pot empties
            // while the mug still gets took.
            float portion = mugful < 1f ? pot.currentWater : took;
            // share is the fraction of every pot stock that leaves: 2 of 8 water gives 0.25.
            float share = portion / pot.currentWater;
            CookableFood heatSource = pot.GetComponent<CookableFood>();
            float cooked = pot.GetCurrentCookedPercentage();
            // Fully cooked soup is worth 25 percent more; half cooked gives 1.125.
            float cook = Mathf.Lerp(1f, 1.25f, cooked);
            float extra = Dishes.Extra(pot, Dishes.Method.Pot, cooked);
            // Example: energy 40 in 8 water, fully cooked, no extra, mugful 1 gives 40/8*1.5*1.25
            // = 9.375 food per unit. Vitamins and protein skip the 1.5.
            float perUnit = pot.currentEnergy / pot.currentWater * 1.5f * (cook + extra) * mugful;
            float vitPerUnit = pot.currentVitamins / pot.currentWater * (cook + extra) * mugful;
            float protPerUnit = pot.currentProtein / pot.currentWater * (cook + extra) * mugful;
            // A pot without CookableFood pours cold soup; heat is clamped to 0..1 to match the
            // mug's range.
            float heatPerUnit = heatSource != null ? Mathf.Clamp01(heatSource.GetCurrentHeat()) : 0f;
            SoupMug dish = mug.GetComponent<SoupMug>();
            if (dish == null) dish = mug.gameObject.AddComponent<SoupMug>();
            // Same blend as FillUnits, except the pot's heat is mixed in by amount instead of the
            // soup arriving cold.
            float old = mug.health > 0f && LiquidOf(mug.amount) == Liquid ? mug.health : 0f;
            float sum = old + took;
            dish.foodPerUnit = (dish.foodPerUnit * old + perUnit * took) / sum;
            dish.vitPerUnit = (dish.vitPerUnit * old + vitPerUnit * took) / sum;
            dish.protPerUnit = (dish.protPerUnit * old + protPerUnit * took) / sum;
            dish.heat = (dish.heat * old + heatPerUnit * took) / sum;
            dish.spoil = (dish.spoil * old + pot.GetSpoiledPercentage() * took) / sum;
            // Runs before the pot is reduced; the last argument is true when the mug held no soup
            // before.
            MindVittles.Transfer(pot, mug, share, old <= 0f);
            // Each stock shrinks by share, which came from the water before this pour, so water is
            // reduced last.
            pot.currentEnergy -= pot.currentEnergy * share;
            pot.currentUncookedEnergy -= pot.currentUncookedEnergy * share;
            pot.currentVitamins -= pot.currentVitamins * share;
            pot.currentProtein -= pot.currentProtein * share;
            pot.currentSpoiled -= pot.currentSpoiled * share;
            pot.currentSalted -= pot.currentSalted * share;
            pot.currentWater -= portion;
            // A tiny remainder is wiped, stocks and recorded contents alike, so the pot counts as
            // empty.
            if (pot.currentWater < 0.02f)
            {
                pot.currentWater = 0f;
                pot.currentEnergy = 0f;
                pot.currentUncookedEnergy = 0f;
                pot.currentVitamins = 0f;
                pot.currentProtein = 0f;
                pot.currentSpoiled = 0f;
                pot.currentSalted = 0f;
                MindVittles.Clear(pot);
                MindVittles.ClearDrinks(pot);
            }
            mug.amount = Liquid;
            mug.health += took;
            // The sound has its own try so a failing look or mass update does not silence it.
            try
            {
                mug.UpdateLookText();
                pot.UpdateLookText();
                mug.itemRigidbodyC.UpdateMass();
                pot.itemRigidbodyC.UpdateMass();
            }
            catch (Exception) { }
            try { UISoundPlayer.instance.PlayLiquidPourSound(); }
            catch (Exception) { }
        }

        /// <summary>
        /// Returning false skips the game's method and keeps the result set here.
        /// </summary>
        public static bool BeforeLiquidName(float liquidIndexAsAmount, ref string __result)
        {
            if (LiquidOf(liquidIndexAsAmount) != Liquid) return true;
            __result = "soup"; return false;
        }

        public static bool BeforeLiquidHydration(float liquidIndexAsAmount, ref int __result)
        {
            if (LiquidOf(liquidIndexAsAmount) != Liquid) return true;
            __result = (int)Hydration; return false;
        }

        public static bool BeforeLiquidAlcohol(float liquidIndexAsAmount, ref int __result)
        {
            if (LiquidOf(liquidIndexAsAmount) != Liquid) return true;
            __result = 0; return false;
        }

        /// <summary>
        /// A null bottle records zero, which the postfix treats as not soup.
        /// </summary>
        public static void BeforeDrink(ShipItemBottle __instance, out Vector2 __state)
        {
            __state = __instance != null ? new Vector2(__instance.amount, __instance.health) : Vector2.zero;
        }

        public static void AfterDrink(ShipItemBottle __instance, Vector2 __state)
        {
            try
            {
                // The index from before the drink is checked, so the test still holds if the drink
                // changed amount.
                if (__instance == null || LiquidOf(__state.x) != Liquid) return; //not soup going down
                // The 0.01 margin ignores float noise when nothing was drunk.
                if (__instance.health >= __state.y - 0.01f) return; //the drink was not taken
                SoupMug dish = __instance.GetComponent<SoupMug>();
                if (dish == null) return;
                // Each drink gives one unit's worth of the numbers, whatever the size of the sip.
                float food = dish.foodPerUnit, vit = dish.vitPerUnit, prot = dish.protPerUnit;
                if (dish.spoil > 0.9f)
                {
                    // rot runs 0..1 as spoil goes from 0.9 to 1. At spoil 0.95, food 4 becomes
                    // Lerp(4, -12, 0.5) = -4 and vitamins and protein are halved.
                    float rot = Mathf.InverseLerp(0.9f, 1f, dish.spoil);
                    food = Mathf.Lerp(food, -food * 3f, rot);
                    vit = Mathf.Lerp(vit, 0f, rot);
                    prot = Mathf.Lerp(prot, 0f, rot);
                }
                PlayerNeeds.food += food; PlayerNeeds.vitamins += vit; PlayerNeeds.protein += prot;
                // The last sip drops the recorded contents and the component, so a refill starts
                // fresh.
                if (__instance.health <= 0f)
                { //last sip: the soup is gone
                    MindVittles.Clear(__instance);
                    UnityEngine.Object.Destroy(dish);
                }
            }
            catch (Exception) { }
        }

        //the mug or bottle reads soup of what is in it: "hot" while it steams,
        //then cold, then rotten
        public static void AfterLookText(ShipItemBottle __instance)
        {
            try
            {
                // Empty bottles and other liquids keep the game's text.
                if (__instance == null || LiquidOf(__instance.amount) != Liquid || __instance.health <= 0f) return; //nothing of ours there
                SoupMug dish = __instance.GetComponent<SoupMug>();
                string name = MindVittles.MugDish(__instance);
                // Uses the same 0.9 rot and 0.3 heat marks that Update watches to refresh the
                // text.
                string what = dish == null ? name
                    : dish.spoil > 0.9f ? "rotten " + name
                    : dish.heat > 0.3f ? "hot " + name
                    : "cold " + name;
                // Only the " of soup" part changes; text without it is left as it is.
                __instance.description = __instance.description.Replace(" of soup", " of " + what);
            }
            catch (Exception) { }
        }

        //a mug clicked on a mug or bottle of soup: whichever of the two holds soup
        //without its numbers takes them from the other
        public static void AfterBottleClick(ShipItemBottle __instance, PickupableItem heldItem)
        {
            try
            {
                // Only a held bottle can trade numbers.
                ShipItemBottle held = heldItem != null ? heldItem.GetComponent<ShipItemBottle>() : null;
                if (held == null) return;
                // Both directions are tried; Copy skips any bottle that already has a SoupMug, so
                // only one without numbers receives them.
                Copy(__instance, held);
                Copy(held, __instance);
            }
            catch (Exception) { }
        }

        private static void Copy(ShipItemBottle from, ShipItemBottle to)
        {
            // The target must hold soup and have no numbers of its own.
            if (to == null || to.health <= 0f || LiquidOf(to.amount) != Liquid || to.GetComponent<SoupMug>() != null) return;
            SoupMug src = from != null ? from.GetComponent<SoupMug>() : null;
            // A source without SoupMug leaves the new component at the defaults set below.
            SoupMug dish = to.gameObject.AddComponent<SoupMug>();
            if (src != null)
            {
                dish.foodPerUnit = src.foodPerUnit; dish.vitPerUnit = src.vitPerUnit;
                dish.protPerUnit = src.protPerUnit; dish.heat = src.heat; dish.spoil = src.spoil;
            }
            else { dish.foodPerUnit = 3f; dish.heat = 0f; } //plain, and cold
            to.UpdateLookText();
        }

        //the mug or bottle keeps the soup and its heat across save and reload
        public static void AfterPrepareSave(SaveablePrefab __instance, SavePrefabData __result)
        {
            try
            {
                if (__instance == null || __result == null) return;
                ShipItemBottle mug = __instance.GetComponent<ShipItemBottle>();
                if (mug == null || LiquidOf(mug.amount) != Liquid || mug.health <= 0f) return;
                SoupMug dish = mug.GetComponent<SoupMug>();
                if (dish == null) return;
                // Only soup with a SoupMug writes these slots.
                __result.extraValue0 = dish.foodPerUnit;
                __result.extraValue1 = dish.vitPerUnit;
                __result.extraValue2 = dish.protPerUnit;
                __result.extraValue3 = dish.heat;
                __result.extraValue4 = dish.spoil;
            }
            catch (Exception) { }
        }

        public static void AfterPrefabLoad(SaveablePrefab __instance, SavePrefabData data)
        {
            try
            {
                if (__instance == null || data == null) return;
                ShipItemBottle mug = __instance.GetComponent<ShipItemBottle>();
                if (mug == null || LiquidOf(mug.amount) != Liquid || mug.health <= 0f) return;
                SoupMug dish = mug.GetComponent<SoupMug>();
                if (dish == null) dish = mug.gameObject.AddComponent<SoupMug>();
                dish.foodPerUnit = data.extraValue0;
                dish.vitPerUnit = data.extraValue1;
                dish.protPerUnit = data.extraValue2;
                // Heat and spoil are clamped to the 0..1 range the rest of the code assumes; the
                // nutrition values load as saved.
                dish.heat = Mathf.Clamp01(data.extraValue3);
                dish.spoil = Mathf.Clamp01(data.extraValue4);
                mug.UpdateLookText();
            }
            catch (Exception) { }
        }

        private void Update()
        {
            try
            {
                // The bottle is looked up once and cached.
                if (_mug == null) _mug = GetComponent<ShipItemBottle>();
                // Any change away from soup ends the steam and removes the component.
                if (_mug == null || _mug.health <= 0f || LiquidOf(_mug.amount) != Liquid)
                {
                    Steam(0f);
                    Destroy(this); //poured, drunk or emptied
                    return;
                }
                // Spoil runs on game time through the sun's timescale, while heat below uses real
                // frame time.
                float seconds = Time.deltaTime * Sun.sun.timescale;
                bool wasHot = heat > 0.3f, wasRotten = spoil > 0.9f;
                heat = Mathf.Max(0f, heat - Cooling.Loss(Time.deltaTime, 4f));
                // Spoil gains seconds/24 scaled by Cooling.SpoilShare at the current heat, and
                // stops at 1.
                spoil = Mathf.Min(1f, spoil + seconds / 24f * Cooling.SpoilShare(heat));
                // The look text only changes when heat crosses 0.3 or spoil crosses 0.9, so it is
                // refreshed just then.
                if (wasHot != heat > 0.3f || wasRotten != spoil > 0.9f) _mug.UpdateLookText();
                // Steam is retuned twice a second rather than every frame.
                if (Time.time >= _nextSteam)
                {
                    _nextSteam = Time.time + 0.5f;
                    // At 0.3 and below, emission stops, matching the switch to "cold".
                    Steam(heat > 0.3f ? heat : 0f);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The steam lives on its own child object, so it is removed here along with the component.
        /// </summary>
        private void OnDestroy()
        {
            try { if (_steam != null) Destroy(_steam.gameObject); }
            catch (Exception) { }
        }

        //steady steam while hot, off as soon as the mug is cold
        private void Steam(float strength)
        {
            // Emission stops but the system stays, so particles already out fade on their own and
            // a reheat reuses it.
            if (strength <= 0f)
            {
                if (_steam != null) { var off = _steam.emission; off.rateOverTime = 0f; }
                return;
            }
            // The system is built the first time the soup is hot enough to steam.
            if (_steam == null)
            {
                GameObject g = new GameObject("soup steam");
                g.transform.SetParent(transform, false);
                float top = 0.12f;
                Renderer r = GetComponent<Renderer>();
                // Puffs start just above the renderer's bounds height, or at 0.12 without a
                // renderer.
                if (r != null) top = r.bounds.size.y + 0.01f;
                g.transform.localPosition = new Vector3(0f, top, 0f);
                _steam = g.AddComponent<ParticleSystem>();
                var main = _steam.main;
                main.startLifetime = 1.4f;
                main.startSpeed = 0.18f;
                main.startSize = 0.06f;
                main.startColor = new Color(1f, 1f, 1f, 0.22f);
                main.maxParticles = 30; //capped
                // World space leaves puffs behind as the mug moves rather than dragging them
                // along.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                var shape = _steam.shape;
                shape.shapeType = ParticleSystemShapeType.Cone;
                shape.radius = 0.02f;
                shape.angle = 8f;
                var grow = _steam.sizeOverLifetime;
                grow.enabled = true;
                // Each puff grows from half to 2.2 times its start size over its life.
                grow.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 2.2f));
                var fade = _steam.colorOverLifetime;
                fade.enabled = true;
                var keys = new Gradient();
                // Alpha fades from 0.25 to nothing, so puffs vanish rather than pop.
                keys.SetKeys(new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0.25f, 0f), new GradientAlphaKey(0f, 1f) });
                fade.color = keys;
                ParticleSystemRenderer sr = g.GetComponent<ParticleSystemRenderer>();
                Material mat = null;
                try //the game's own steam material, from prefab 157
                {
                    // The length check and the try leave the default material when the directory
                    // or prefab is missing.
                    GameObject prefab = PrefabsDirectory.instance != null && PrefabsDirectory.instance.directory.Length > VittlesPlugin.BigPot ? PrefabsDirectory.instance.directory[VittlesPlugin.BigPot] : null;
                    ParticleSystemRenderer potRenderer = prefab != null ? prefab.GetComponent<ParticleSystemRenderer>() : null;
                    if (potRenderer != null) mat = potRenderer.sharedMaterial;
                }
                catch (Exception) { }
                if (mat != null) sr.sharedMaterial = mat;
            }
            var emission = _steam.emission;
            // Full heat gives 7 puffs a second; heat 0.31 gives about 2.2, and maxParticles caps
            // the count.
            emission.rateOverTime = 7f * strength;
        }
    }
}
