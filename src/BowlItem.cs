/*
 * Keeps the food state of a bowl item that sits beside the game's ShipItemBottle. The bottle's
 * amount holds the liquid id and its health holds the unit count, while this component holds
 * per-unit nutrition, salt, heat, spoil and look. FillSoup, TakeColdMix, TakeStirFry and
 * TakeSoupUnits merge new food into the bowl as averages weighted by unit count. Update cools,
 * spoils and cures the food, drives the steam and calls Refresh, which rebuilds the heap, pie or
 * surface disc only when a visual signature string changes. Eaten, Describe and Save/Load read the
 * same fields.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Vittles
{
    // A bowl holding stir-fry or cold mix (liquid 17) or soup (liquid 18), with the food shown inside it.
    public class BowlItem : MonoBehaviour
    {
        /// <summary>
        /// The value is clamped to 0..2 before it indexes Walls, Floor and Rim, so an out-of-range
        /// value falls back to the nearest model.
        /// </summary>
        public int kind;           // bowl model, 0..2
        /// <summary>
        /// Bowl-local height of the base; every height in Walls, Floor and Rim is added to this.
        /// </summary>
        public float baseY;
        /// <summary>
        /// When false, Refresh still records its signature but builds no visuals, and Start leaves
        /// the Mug's own liquid display alone.
        /// </summary>
        public bool ourModel;
        /// <summary>
        /// Per-unit values kept as weighted averages across merges; Eaten adds one unit's worth of
        /// each to the player.
        /// </summary>
        public float foodPerUnit;
        public float vitPerUnit;
        public float protPerUnit;
        /// <summary>
        /// Only stir-fry uses it: Eaten subtracts it from water, and every soup path sets it to
        /// zero.
        /// </summary>
        public float saltPerUnit;
        public float heat;         // 0 cold .. 1 hot
        /// <summary>
        /// Runs 0..1; above 0.9 the food counts as rotten everywhere (text, visuals, eating).
        /// </summary>
        public float spoil;
        public int look;           // 0 raw, 1 cooked, 2 burnt
        /// <summary>
        /// Zero in k0 means no kinds were recorded; TakeStirFry only overwrites these when the bowl
        /// was empty or k0 is zero.
        /// </summary>
        public int k0;             // ingredient kinds shown in the heap
        public int k1;
        public int k2;
        public bool cold;          // a cold mix
        public int pie;            // pie style, 0 none
        internal bool SpiltFood;

        /// <summary>
        /// Refreshed once a second in Update; _preservedBy divides the spoil rate and is floored at
        /// 1 there.
        /// </summary>
        private bool _preserved;
        private float _preservedBy = 1f;
        /// <summary>
        /// Time.time deadlines that throttle the preserver check and the curing text updates.
        /// </summary>
        private float _nextPreserved;
        private float _nextCureWords;

        /// <summary>
        /// Pies.ShowInBowl receives these by ref and keeps them up to date; the mesh is released in
        /// OnDestroy.
        /// </summary>
        private Transform _pie;
        private Mesh _pieMesh;
        private string _pieSig = "";
        /// <summary>
        /// One disc mesh shared by every bowl, built on first use in Disc.
        /// </summary>
        private static Mesh _disc;

        private ShipItemBottle _b;
        private Mug _mug;

        /// <summary>
        /// Child objects made lazily by Refresh: one holds the heap of food, the other a flat disc
        /// for soup or dry contents.
        /// </summary>
        private Transform _heap;
        private GameObject _soup;
        /// <summary>
        /// Time.time deadlines; the look refreshes every 0.3 s and the steam every 0.5 s.
        /// </summary>
        private float _nextLook;
        private float _nextSteam;
        /// <summary>
        /// The last signature Refresh built for; Load clears it so the next Refresh rebuilds.
        /// </summary>
        private string _sig = "";

        /// <summary>
        /// Shared by every bowl; read once from the player mouth collider's eatAudio field through
        /// Harmony's Traverse.
        /// </summary>
        private static AudioSource _eat;

        /// <summary>
        /// Sound played when a cold mix is spooned into the bowl.
        /// </summary>
        private static readonly UISounds MixSound = (UISounds)4;

        /// <summary>
        /// Caches the ShipItemBottle on first access.
        /// </summary>
        internal ShipItemBottle Bottle { get { if (_b == null) _b = GetComponent<ShipItemBottle>(); return _b; } }

        /// <summary>
        /// A missing bottle or one with health at or below 0 counts as empty and yields 0;
        /// otherwise the rounded amount is the liquid id, so an amount of 18.0 gives 18.
        /// </summary>
        internal int Liquid
        {
            get
            {
                ShipItemBottle bottle = Bottle;
                if (bottle == null || bottle.health <= 0f)
                    return 0;
                return Mathf.RoundToInt(bottle.amount);
            }
        }

        /// <summary>
        /// Converts a bowl-local height to a height above the base and looks it up in the clamped
        /// kind's wall profile; passed as a delegate to Heap.Build and Pies.ShowInBowl.
        /// </summary>
        private float InnerR(float yLocal)
        {
            return Pack.Interp(Walls[Mathf.Clamp(kind, 0, 2)], yLocal - baseY);
        }

        /// <summary>
        /// For our own model the Mug's liquid mesh and particles are switched off so they do not
        /// draw over the food; any failure there is ignored, and a forced Refresh then builds the
        /// first visuals.
        /// </summary>
        private void Start()
        {
            _mug = GetComponent<Mug>();
            try
            {
                if (_mug != null && ourModel)
                {
                    if (_mug.liquidMesh != null)
                        _mug.liquidMesh.enabled = false;
                    if (_mug.liquidParticles != null)
                    {
                        // Unity's emission module is a struct proxy, so setting enabled on this
                        // copy still changes the particle system.
                        ParticleSystem.EmissionModule emission = _mug.liquidParticles.emission;
                        emission.enabled = false;
                        _mug.liquidParticles.Stop();
                    }
                }
            }
            catch (Exception) { }
            Refresh(true);
        }

        private void Update()
        {
            try
            {
                ShipItemBottle bottle = Bottle;
                if (bottle == null)
                    return;
                int liq = Liquid;
                // Any other liquid wipes leftover food state, but only when something is set, so
                // Reset (which forces a Refresh) does not run every frame.
                if (liq != VittlesPlugin.LiquidStirFry && liq != VittlesPlugin.LiquidSoup)
                {
                    if (foodPerUnit != 0f || spoil != 0f || heat != 0f || k0 != 0)
                        Reset();
                }
                else if (bottle.sold)
                {
                    // Spoil advances on game-scaled time. With SpoilShare 1 and no preserver it
                    // goes from 0 to 1 in 24 scaled units; with SpoilShare 0.5 and _preservedBy 2
                    // it takes 96.
                    float dt = Time.deltaTime * Sun.sun.timescale;
                    // Captured before the changes so the look text is rebuilt only when heat
                    // crosses 0.3 or spoil crosses 0.9.
                    bool wasHot = heat > 0.3f;
                    bool wasRotten = spoil > 0.9f;
                    // Heat loss uses unscaled deltaTime and is clamped at 0.
                    heat = Mathf.Max(0f, heat - Cooling.Loss(Time.deltaTime, 1f));
                    if (Time.time >= _nextPreserved)
                    {
                        _nextPreserved = Time.time + 1f;
                        // Only a cold stir-fry can be preserved; the divisor comes from
                        // Dishes.KeepsOf and stays 1 otherwise.
                        _preserved = cold && liq == VittlesPlugin.LiquidStirFry && Dishes.Preserver(this) != null;
                        _preservedBy = _preserved ? Dishes.KeepsOf(this) : 1f;
                    }
                    spoil = Mathf.Min(1f, spoil + dt / 24f * Cooling.SpoilShare(heat) / (_preserved ? Mathf.Max(1f, _preservedBy) : 1f));
                    if (wasHot != heat > 0.3f || wasRotten != spoil > 0.9f)
                        bottle.UpdateLookText();
                    if (cold && liq == VittlesPlugin.LiquidStirFry)
                    {
                        // Food gained from curing this frame is folded straight into the per-unit
                        // food value.
                        float gained = MindVittles.CureOn(this, dt);
                        if (gained > 0f)
                        {
                            foodPerUnit += gained;
                            float cure, raw;
                            bool curing = MindVittles.CureOf(this, out cure, out raw);
                            // A raw look turns cooked once curing stops or cure reaches 0.85, the
                            // same 0.85 threshold TakeColdMix uses for cooked.
                            if (look == 0)
                            {
                                if (!curing || cure >= 0.85f)
                                    look = 1;
                            }
                            // While curing, the text updates at most once a second; once curing
                            // reports done it updates at once.
                            if (!curing || Time.time >= _nextCureWords)
                            {
                                _nextCureWords = Time.time + 1f;
                                bottle.UpdateLookText();
                            }
                        }
                    }
                }
                if (Time.time >= _nextSteam) // the steam tracks the food's heat
                {
                    _nextSteam = Time.time + 0.5f;
                    // Steam is sent only when the bowl holds something, and heat of 0.3 or below
                    // is sent as 0.
                    if (_mug != null && liq != 0)
                        _mug.SetHeat(heat > 0.3f ? heat : 0f);
                }
                if (Time.time >= _nextLook)
                {
                    _nextLook = Time.time + 0.3f;
                    // Not forced, so nothing is rebuilt unless the signature changed.
                    Refresh(false);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Zeroes every food field, drops this bowl's MindVittles records and forces a Refresh so
        /// the visuals clear; used when the liquid changes or the last unit is eaten.
        /// </summary>
        private void Reset()
        {
            foodPerUnit = vitPerUnit = protPerUnit = saltPerUnit = heat = spoil = 0f;
            look = 0;
            k0 = k1 = k2 = 0;
            cold = false;
            pie = 0;
            MindVittles.Clear(this);
            Refresh(true);
        }

        private void OnDestroy()
        {
            Pies.Free(ref _pieMesh);
        }

        /// <summary>
        /// Adds n units and merges each value as an average weighted by units. Only existing
        /// stir-fry counts as "had", so other contents are replaced. Example: 2 units of food 10
        /// plus 1 of food 4 gives (20+4)/3 = 8. Callers limit n to the free room; TakeColdMix
        /// clamps it.
        /// </summary>
        internal void TakeStirFry(int n, float food, float vit, float prot, float salt, float sp, float hot, int lk, int kind0, int kind1, int kind2, bool coldMix, int pieStyle = 0, float cured = 1f, float rawPer = 0f)
        {
            ShipItemBottle bottle = Bottle;
            float had = Liquid == VittlesPlugin.LiquidStirFry ? bottle.health : 0f;
            float total = had + n;
            float cure, raw;
            // An empty bowl or one with no cure record counts as fully cured with no raw food.
            if (!(had > 0f) || !MindVittles.CureOf(this, out cure, out raw))
            {
                cure = 1f;
                raw = 0f;
            }
            MindVittles.SetCure(this, (cure * had + Mathf.Clamp01(cured) * n) / total, (raw * had + Mathf.Max(0f, rawPer) * n) / total);
            // The mix stays cold only if both parts are cold; a pie style survives only if both
            // match, so pie 2 plus pie 3 gives 0.
            cold = had > 0f ? cold & coldMix : coldMix;
            pie = had > 0f ? (pie == pieStyle ? pie : 0) : pieStyle;
            foodPerUnit = (foodPerUnit * had + food * n) / total;
            vitPerUnit = (vitPerUnit * had + vit * n) / total;
            protPerUnit = (protPerUnit * had + prot * n) / total;
            saltPerUnit = (saltPerUnit * had + salt * n) / total;
            spoil = (spoil * had + sp * n) / total;
            heat = (heat * had + hot * n) / total;
            // A rounded weighted average: 1 unit of look 0 plus 1 of look 2 gives 1.
            look = had > 0f ? Mathf.RoundToInt((look * had + lk * n) / total) : lk;
            // The shown ingredient kinds come from the first batch only.
            if (had <= 0f || k0 == 0)
            {
                k0 = kind0;
                k1 = kind1;
                k2 = kind2;
            }
            // The liquid id goes in amount and the unit count in health, which is how Liquid and
            // Refresh read them back.
            bottle.amount = VittlesPlugin.LiquidStirFry;
            bottle.health = had + n;
            bottle.UpdateLookText();
            try { bottle.itemRigidbodyC.UpdateMass(); } catch (Exception) { }
            Refresh(true);
        }

        /// <summary>
        /// A cold-mix pot goes to TakeColdMix. Each refusal below shows a note and leaves both pot
        /// and bowl unchanged. The order matters: a stir-fry bowl is refused before the drink,
        /// dough and empty-pot checks.
        /// </summary>
        internal void FillSoup(ShipItemSoup pot)
        {
            ShipItemBottle bottle = Bottle;
            if (bottle == null || !bottle.sold)
                return;
            if (ColdPot.IsColdMix(pot))
            {
                TakeColdMix(pot);
                return;
            }
            if (Liquid == VittlesPlugin.LiquidStirFry)
            {
                VittlesPlugin.Note("That bowl holds stir-fry.");
                return;
            }
            // A salted level at or above GrogMark marks the pot as a drink.
            if (pot.currentSalted >= SailwindProvisions.Provisions.GrogMark)
            {
                VittlesPlugin.Note("That is a drink - a bowl is for soup and stir-fry. Use a mug.");
                return;
            }
            if (Dry.IsDoughPot(pot))
            {
                VittlesPlugin.Note("That pot holds dough. Take it out with an empty hand.");
                return;
            }
            if (Dry.RiceDoughPot(pot))
            {
                VittlesPlugin.Note("That is cooked rice: an empty hand on the pot takes out a ball.");
                return;
            }
            if (pot.currentWater <= 0f)
            {
                VittlesPlugin.Note("The pot is empty.");
                return;
            }
            if (pot.currentEnergy + pot.currentUncookedEnergy <= 0f)
            {
                VittlesPlugin.Note("That pot holds only water.");
                return;
            }
            if (pot.GetSpoiledPercentage() > 0.9f)
            {
                VittlesPlugin.Note("That soup is rotten.");
                return;
            }
            float strength;
            // Pots.Take gets the free room and the pot water and returns whole units plus a
            // strength factor. Under one unit is refused, and the note depends on whether the room
            // itself is under 1.
            float units = Pots.Take(bottle.GetCapacity() - bottle.health, pot.currentWater, out strength);
            if (units < 1f)
            {
                VittlesPlugin.Note(bottle.GetCapacity() - bottle.health < 1f ? "That bowl is full." : "The pot is empty.");
                return;
            }
            // With strength below 1 the whole pot water is taken; otherwise exactly the units. The
            // share is the fraction of the pot removed, applied to every pot total below.
            float water = strength < 1f ? pot.currentWater : units;
            float share = water / pot.currentWater;
            CookableFood cookable = pot.GetComponent<CookableFood>();
            float cooked = pot.GetCurrentCookedPercentage();
            // The bonus runs from 1 raw to 1.25 fully cooked plus the dish extra; cooked 0.5 with
            // no extra gives 1.125.
            float bonus = Mathf.Lerp(1f, 1.25f, cooked) + Dishes.Extra(pot, Dishes.Method.Pot, cooked);
            // Per-unit food is pot energy per water times 1.5, bonus and strength: energy 30 in
            // water 10 at bonus 1 and strength 1 gives 4.5.
            float food = pot.currentEnergy / pot.currentWater * 1.5f * bonus * strength;
            float vit = pot.currentVitamins / pot.currentWater * bonus * strength;
            float prot = pot.currentProtein / pot.currentWater * bonus * strength;
            // Without a CookableFood the soup comes in cold.
            float hot = cookable != null ? Mathf.Clamp01(cookable.GetCurrentHeat()) : 0f;
            // This runs before bottle.amount is set below, so its last argument reflects whether
            // the bowl already held soup.
            MindVittles.Transfer(pot, this, share, !(Liquid == VittlesPlugin.LiquidSoup));
            float had = Liquid == VittlesPlugin.LiquidSoup ? bottle.health : 0f;
            float total = had + units;
            foodPerUnit = (foodPerUnit * had + food * units) / total;
            vitPerUnit = (vitPerUnit * had + vit * units) / total;
            protPerUnit = (protPerUnit * had + prot * units) / total;
            heat = (heat * had + hot * units) / total;
            spoil = (spoil * had + pot.GetSpoiledPercentage() * units) / total;
            // Soup carries no salt and always has look 0.
            saltPerUnit = 0f;
            look = 0;
            pot.currentEnergy -= pot.currentEnergy * share;
            pot.currentUncookedEnergy -= pot.currentUncookedEnergy * share;
            pot.currentVitamins -= pot.currentVitamins * share;
            pot.currentProtein -= pot.currentProtein * share;
            pot.currentSpoiled -= pot.currentSpoiled * share;
            pot.currentSalted -= pot.currentSalted * share;
            pot.currentWater -= water;
            // Below 0.02 water the pot is zeroed completely, and its MindVittles food and drink
            // records are cleared, so no trace amounts linger.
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
            bottle.amount = VittlesPlugin.LiquidSoup;
            bottle.health = had + units;
            // All four updates share one try, so a throw skips the ones after it.
            try
            {
                bottle.UpdateLookText();
                pot.UpdateLookText();
                bottle.itemRigidbodyC.UpdateMass();
                pot.itemRigidbodyC.UpdateMass();
            }
            catch (Exception) { }
            try { UISoundPlayer.instance.PlayLiquidPourSound(); } catch (Exception) { }
            Refresh(true);
        }

        /// <summary>
        /// The same weighted merge as FillSoup, but from values supplied by the caller and with no
        /// pot to deplete; it also clears the cold flag.
        /// </summary>
        internal void TakeSoupUnits(float units, float food, float vit, float prot, float sp, float hot = 0f)
        {
            ShipItemBottle bottle = Bottle;
            float had = Liquid == VittlesPlugin.LiquidSoup ? bottle.health : 0f;
            float total = had + units;
            foodPerUnit = (foodPerUnit * had + food * units) / total;
            vitPerUnit = (vitPerUnit * had + vit * units) / total;
            protPerUnit = (protPerUnit * had + prot * units) / total;
            heat = (heat * had + Mathf.Clamp01(hot) * units) / total;
            spoil = (spoil * had + sp * units) / total;
            saltPerUnit = 0f;
            look = 0;
            cold = false;
            bottle.amount = VittlesPlugin.LiquidSoup;
            bottle.health = total;
            try
            {
                bottle.UpdateLookText();
                bottle.itemRigidbodyC.UpdateMass();
            }
            catch (Exception) { }
            Refresh(true);
        }

        private void TakeColdMix(ShipItemSoup pot)
        {
            ShipItemBottle bottle = Bottle;
            if (Liquid == VittlesPlugin.LiquidSoup)
            {
                VittlesPlugin.Note("That bowl holds soup.");
                return;
            }
            if (pot.GetSpoiledPercentage() > 0.9f)
            {
                VittlesPlugin.Note("That is rotten.");
                return;
            }
            // The 0.001 tolerance makes a free room of 2.9996 count as 3 whole units.
            int room = Mathf.FloorToInt(bottle.GetCapacity() - bottle.health + 0.001f);
            if (room < 1)
            {
                VittlesPlugin.Note("That bowl is full.");
                return;
            }
            float energy = pot.currentEnergy + pot.currentUncookedEnergy;
            // Units are energy divided by bite size, rounded up and clamped to 1..room. Example:
            // energy 10, bite 3 gives ceil(3.332) = 4; with room 5 the share is min(10, 12)/10 =
            // 1, and with room 2 it is 6/10 = 0.6.
            float bite = Mathf.Max(0.5f, VittlesPlugin.BiteEnergy.Value);
            int units = Mathf.Clamp(Mathf.CeilToInt(energy / bite - 0.001f), 1, room);
            float share = Mathf.Min(energy, units * bite) / energy;
            float cooked = pot.GetCurrentCookedPercentage();
            // A warm cold-pot counts as a pan dish and keeps its heat; otherwise it is a cold dish
            // with heat 0.
            bool warm = ColdPot.Warm(pot);
            float bonus = 1f + Dishes.Extra(pot, warm ? Dishes.Method.Pan : Dishes.Method.Cold, cooked);
            CookableFood cookable = pot.GetComponent<CookableFood>();
            float hot = warm && cookable != null ? Mathf.Clamp01(cookable.GetCurrentHeat()) : 0f;
            // The share's total is split evenly over the units taken.
            float food = pot.currentEnergy * share * 1.5f * bonus / units;
            float vit = pot.currentVitamins * share * bonus / units;
            float prot = pot.currentProtein * share * bonus / units;
            float salt = pot.currentSalted * share / units;
            float sp = pot.GetSpoiledPercentage();
            int[] kinds = ColdPot.Kinds(pot);
            // Curing applies only to a cold, not fully cooked mix that still has uncooked energy
            // and that Dishes.Curing accepts.
            bool curing = !warm && pot.currentUncookedEnergy > 0.0001f && cooked < 0.999f && Dishes.Curing(pot);
            float cureBonus = curing ? 1f + Dishes.Extra(pot, Dishes.Method.Cold, 1f) : 1f;
            // Raw food still to cure per unit: the uncooked energy at the cured bonus, plus the
            // extra the cooked energy gains when that bonus beats the current one, times share and
            // 1.5 over units.
            float rawPer = curing ? (pot.currentUncookedEnergy * cureBonus + pot.currentEnergy * Mathf.Max(0f, cureBonus - bonus)) * share * 1.5f / units : 0f;
            // Runs before TakeStirFry changes the liquid, so the flag sees the bowl's old
            // contents.
            MindVittles.Transfer(pot, this, share, !(Liquid == VittlesPlugin.LiquidStirFry));
            // Look is cooked at 0.85 or more; cold means not warm; no pie; and cured is the cooked
            // fraction only while curing.
            TakeStirFry(units, food, vit, prot, salt, sp, hot, cooked >= 0.85f ? 1 : 0, kinds[0], kinds[1], kinds[2], !warm, 0, curing ? cooked : 1f, rawPer);
            // Pot totals shrink by the share; the pot's water is not touched on this path.
            float left = 1f - share;
            pot.currentEnergy *= left;
            pot.currentUncookedEnergy *= left;
            pot.currentVitamins *= left;
            pot.currentProtein *= left;
            pot.currentSpoiled *= left;
            pot.currentSalted *= left;
            if (pot.currentEnergy + pot.currentUncookedEnergy < 0.01f)
            {
                ColdPot.Empty(pot);
            }
            else
            {
                try
                {
                    pot.UpdateLookText();
                    pot.itemRigidbodyC.UpdateMass();
                }
                catch (Exception) { }
            }
            try { UISoundPlayer.instance.PlayUISound(MixSound, 0.6f, 0.9f); } catch (Exception) { }
        }

        /// <summary>
        /// Applies one unit's nutrition to the player. It does not lower bottle.health itself but
        /// checks it afterwards, so the caller must remove the unit first.
        /// </summary>
        internal void Eaten(int liq)
        {
            float food = foodPerUnit;
            float vit = vitPerUnit;
            float prot = protPerUnit;
            float water = 0f;
            if (liq == VittlesPlugin.LiquidStirFry)
            {
                // Salt lowers water. If that would leave water at 0 or below, water ends at
                // min(current, 2) instead: from 5 with salt 6 it drops to 2, and from 1.5 with
                // salt 3 it stays 1.5.
                water = -saltPerUnit;
                if (PlayerNeeds.water + water <= 0f)
                    water = -PlayerNeeds.water + Mathf.Min(PlayerNeeds.water, 2f);
            }
            if (spoil > 0.9f)
            {
                // Rot goes 0 to 1 as spoil goes 0.9 to 1. At spoil 0.95 (rot 0.5), food 6 becomes
                // lerp(6, -18, 0.5) = -6, and stir-fry also loses up to foodPerUnit/1.5 water.
                float rot = Mathf.InverseLerp(0.9f, 1f, spoil);
                if (liq == VittlesPlugin.LiquidStirFry)
                    water += Mathf.Lerp(0f, -(foodPerUnit / 1.5f), rot);
                food = Mathf.Lerp(food, -food * 3f, rot);
                vit = Mathf.Lerp(vit, 0f, rot);
                prot = Mathf.Lerp(prot, 0f, rot);
            }
            PlayerNeeds.food += food;
            PlayerNeeds.vitamins += vit;
            PlayerNeeds.protein += prot;
            PlayerNeeds.water += water;
            if (liq == VittlesPlugin.LiquidStirFry)
            {
                try
                {
                    if (_eat == null && Refs.playerMouthCol != null)
                        _eat = Traverse.Create(Refs.playerMouthCol).Field("eatAudio").GetValue<AudioSource>();
                    if (_eat != null && _eat.clip != null)
                        _eat.PlayOneShot(_eat.clip, 0.8f);
                }
                catch (Exception) { }
            }
            // The last unit eaten resets the bowl; otherwise the visuals refresh for the new
            // count.
            if (Bottle.health <= 0f)
            {
                Reset();
                return;
            }
            Refresh(true);
        }

        /// <summary>
        /// Clears lookText and writes the description. Only one prefix is used, in priority order:
        /// rotten, then burnt, then raw (never on a cold mix) for stir-fry, and rotten, hot, cold
        /// for soup. The second line shows units over capacity.
        /// </summary>
        internal void Describe()
        {
            ShipItemBottle bottle = Bottle;
            if (bottle == null || !bottle.sold)
                return;
            bottle.lookText = "";
            int liq = Liquid;
            if (liq == VittlesPlugin.LiquidStirFry)
            {
                // Recognition uses the cold method for a cold mix, the oven for a pie, and the pan
                // otherwise; the fallback names follow the same order.
                Dishes.Dish dish = Dishes.Recognise(this, cold ? Dishes.Method.Cold : pie != 0 ? Dishes.Method.Oven : Dishes.Method.Pan);
                string name = dish != null ? dish.name.ToLowerInvariant() : cold ? "cold mix" : pie != 0 ? Pies.OwnWord(this) : "stir-fry";
                float cure, raw;
                string curing = cold && MindVittles.CureOf(this, out cure, out raw) ? Dishes.CuringWords(cure) : "";
                bottle.description = "bowl of " + (spoil > 0.9f ? "rotten " + name : look >= 2 ? "burnt " + name : look == 0 && !cold ? "raw " + name : name) + curing + "\n" + bottle.health.ToString() + " / " + bottle.GetCapacity().ToString();
                return;
            }
            if (liq == VittlesPlugin.LiquidSoup)
            {
                Dishes.Dish dish = Dishes.Recognise(this, Dishes.Method.Pot);
                string name = dish != null ? dish.name.ToLowerInvariant() : "soup";
                bottle.description = "bowl of " + (spoil > 0.9f ? "rotten " + name : heat > 0.3f ? "hot " + name : "cold " + name) + "\n" + bottle.health.ToString() + " / " + bottle.GetCapacity().ToString();
                return;
            }
            // Any other liquid uses the game's own liquid name.
            if (liq != 0)
            {
                bottle.description = "bowl of " + Liquids.GetLiquidName(bottle.amount) + "\n" + bottle.health.ToString() + " / " + bottle.GetCapacity().ToString();
                return;
            }
            bottle.description = "bowl";
        }

        /// <summary>
        /// The signature holds every value that changes the visuals. When it matches and force is
        /// false nothing is rebuilt; it is stored even when ourModel is false, so the comparison
        /// stays current.
        /// </summary>
        internal void Refresh(bool force)
        {
            ShipItemBottle bottle = Bottle;
            if (bottle == null)
                return;
            int liq = Liquid;
            int units = Mathf.RoundToInt(bottle.health);
            string sig = liq + "|" + units + "|" + look + "|" + k0 + "," + k1 + "," + k2 + "|" + (spoil > 0.9f ? 1 : 0) + "|" + pie + "|" + (cold ? 1 : 0);
            if (!force && sig == _sig)
                return;
            _sig = sig;
            if (!ourModel)
                return;
            if (_heap == null)
            {
                GameObject heapObject = new GameObject("bowl food");
                heapObject.layer = gameObject.layer;
                heapObject.transform.SetParent(transform, false);
                _heap = heapObject.transform;
            }
            float floor = baseY + Floor[Mathf.Clamp(kind, 0, 2)];
            float rim = baseY + Rim[Mathf.Clamp(kind, 0, 2)];
            // The fill fraction uses a capacity of at least 1: 3 units in a bowl of 6 gives 0.5.
            float fill = Mathf.Clamp01(units / Mathf.Max(1f, bottle.GetCapacity()));
            // A pie is shown only for stir-fry with units in the bowl, and rotten food is passed
            // as look 3.
            Pies.ShowInBowl(this, liq == VittlesPlugin.LiquidStirFry && units > 0 ? pie : 0, spoil > 0.9f ? 3 : look, fill, floor, rim, InnerR, ref _pie, ref _pieMesh, ref _pieSig);
            // The heap is built when there is no pie or the pie produced no object. It gets 8
            // pieces per unit, a radius of 78% of the inner radius just above the floor, and a
            // height of 26% to 71% of the depth as fill rises.
            if (liq == VittlesPlugin.LiquidStirFry && units > 0 && (pie == 0 || _pie == null))
            {
                int heapLook = spoil > 0.9f ? 3 : look;
                Heap.Build(_heap, new int[] { k0, k1, k2 }, units * 8, heapLook, InnerR(floor + 0.012f) * 0.78f, (rim - floor) * (0.26f + 0.45f * fill), floor, InnerR, 0.021f, GetInstanceID(), 0f, !cold, this, units * Mathf.Max(0.5f, VittlesPlugin.BiteEnergy.Value));
            }
            else
            {
                // Called with empty arguments to clear the heap.
                Heap.Build(_heap, null, 0, 0, 0f, 0f, 0f, InnerR, 0f, 0, 0f, true, null, 0f);
            }
            bool dry = Dry.IsDry(liq);
            // Soup and dry liquids show as a flat disc with a matching material.
            if ((liq == VittlesPlugin.LiquidSoup || dry) && units > 0)
            {
                if (_soup == null)
                {
                    _soup = new GameObject("bowl soup");
                    _soup.layer = gameObject.layer;
                    _soup.transform.SetParent(transform, false);
                    _soup.AddComponent<MeshFilter>().sharedMesh = Disc();
                    _soup.AddComponent<MeshRenderer>().sharedMaterial = VittlesPlugin.SoupSurface;
                }
                Material surface = dry ? VittlesPlugin.DryMat(liq) : VittlesPlugin.SoupSurface;
                MeshRenderer renderer = _soup.GetComponent<MeshRenderer>();
                // The material is swapped only when it differs and is not null.
                if (renderer != null && renderer.sharedMaterial != surface && surface != null)
                    renderer.sharedMaterial = surface;
                // The surface rises to at most 92% of the depth less 6 mm. The disc mesh is 1
                // wide, so scaling by twice the radius fits it, inset 1.5 mm from the wall with a
                // 5 mm minimum.
                float y = floor + (rim - floor - 0.006f) * fill * 0.92f;
                float radius = Mathf.Max(0.005f, InnerR(y) - 0.0015f);
                _soup.transform.localPosition = new Vector3(0f, y, 0f);
                _soup.transform.localScale = new Vector3(radius * 2f, 1f, radius * 2f);
                _soup.SetActive(true);
                return;
            }
            if (_soup != null)
                _soup.SetActive(false);
        }

        /// <summary>
        /// Builds the shared disc once: a centre vertex and 32 rim vertices at radius 0.5, fanned
        /// into 32 triangles with upward normals and UVs mapped over the unit square.
        /// </summary>
        private static Mesh Disc()
        {
            if (_disc != null)
                return _disc;
            Vector3[] vertices = new Vector3[33];
            Vector3[] normals = new Vector3[33];
            Vector2[] uv = new Vector2[33];
            int[] triangles = new int[96];
            vertices[0] = Vector3.zero;
            normals[0] = Vector3.up;
            uv[0] = new Vector2(0.5f, 0.5f);
            for (int i = 0; i < 32; i++)
            {
                float angle = i * Mathf.PI * 2f / 32f;
                vertices[i + 1] = new Vector3(Mathf.Cos(angle) * 0.5f, 0f, Mathf.Sin(angle) * 0.5f);
                normals[i + 1] = Vector3.up;
                uv[i + 1] = new Vector2(0.5f + Mathf.Cos(angle) * 0.5f, 0.5f + Mathf.Sin(angle) * 0.5f);
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = 1 + (i + 1) % 32;
                triangles[i * 3 + 2] = 1 + i;
            }
            _disc = new Mesh { name = "soup disc", vertices = vertices, normals = normals, uv = uv, triangles = triangles };
            _disc.RecalculateBounds();
            return _disc;
        }

        /// <summary>
        /// For stir-fry, extraValue3 holds flags times 1000 plus salt, where flags are look + 4 if
        /// cold + pie × 8. Look 1, cold, pie 2 and salt 12.5 give 21012.5. Salt is clamped below
        /// 999 so it cannot carry into the flags. Other liquids write nothing.
        /// </summary>
        internal void Save(SavePrefabData d)
        {
            int liq = Liquid;
            if (liq == VittlesPlugin.LiquidStirFry)
            {
                d.extraValue0 = foodPerUnit;
                d.extraValue1 = vitPerUnit;
                d.extraValue2 = protPerUnit;
                d.extraValue3 = (Mathf.Clamp(look, 0, 3) + (cold ? 4 : 0) + Mathf.Clamp(pie, 0, 9) * 8) * 1000f + Mathf.Clamp(saltPerUnit, 0f, 999f);
                // Spoil is stored in 64 steps alongside three slice ids.
                d.extraValue4 = Pack.Encode(Mathf.RoundToInt(Mathf.Clamp01(spoil) * 63f), Slices.IdOf(k0), Slices.IdOf(k1), Slices.IdOf(k2));
                return;
            }
            if (liq == VittlesPlugin.LiquidSoup)
            {
                d.extraValue0 = foodPerUnit;
                d.extraValue1 = vitPerUnit;
                d.extraValue2 = protPerUnit;
                d.extraValue3 = heat;
                d.extraValue4 = spoil;
            }
        }

        /// <summary>
        /// Reverses Save. The 0.0001 tolerance guards the floor against float error, and 79 is the
        /// largest flag set (pie 9 × 8 + 7). Example: 21012.5 gives flags 21, so look 1, cold, pie
        /// 2, salt 12.5.
        /// </summary>
        internal void Load(SavePrefabData d)
        {
            int liq = d.itemHealth > 0f ? Mathf.RoundToInt(d.itemAmount) : 0;
            if (liq == VittlesPlugin.LiquidStirFry)
            {
                foodPerUnit = d.extraValue0;
                vitPerUnit = d.extraValue1;
                protPerUnit = d.extraValue2;
                int flags = Mathf.Clamp(Mathf.FloorToInt(d.extraValue3 / 1000f + 0.0001f), 0, 79);
                look = flags & 3;
                cold = (flags & 4) != 0;
                pie = flags >> 3;
                saltPerUnit = Mathf.Max(0f, d.extraValue3 - flags * 1000f);
                int spoilStep, id0, id1, id2;
                Pack.Decode(d.extraValue4, out spoilStep, out id0, out id1, out id2);
                spoil = spoilStep / 63f;
                k0 = Slices.PrefabOfId(id0);
                k1 = Slices.PrefabOfId(id1);
                k2 = Slices.PrefabOfId(id2);
                // Stir-fry heat is not saved, so it loads cold.
                heat = 0f;
            }
            else if (liq == VittlesPlugin.LiquidSoup)
            {
                foodPerUnit = d.extraValue0;
                vitPerUnit = d.extraValue1;
                protPerUnit = d.extraValue2;
                heat = Mathf.Clamp01(d.extraValue3);
                spoil = Mathf.Clamp01(d.extraValue4);
                saltPerUnit = 0f;
                look = 0;
                cold = false;
                pie = 0;
            }
            _sig = "";
        }

        // inner wall profiles (radius, height above the base) of the three bowl models
        private static readonly Vector2[][] Walls = new Vector2[][]
        {
            new Vector2[] { new Vector2(0.016f, 0f), new Vector2(0.0168f, 0.0286f), new Vector2(0.0207f, 0.0515f), new Vector2(0.0282f, 0.0672f), new Vector2(0.0391f, 0.0781f), new Vector2(0.0514f, 0.0858f), new Vector2(0.0669f, 0.091f), new Vector2(0.0776f, 0.0937f), new Vector2(0.08f, 0.096f) },
            new Vector2[] { new Vector2(0.0026f, 0f), new Vector2(0.005f, 0.0537f), new Vector2(0.0086f, 0.0574f), new Vector2(0.0194f, 0.0705f), new Vector2(0.0336f, 0.0816f), new Vector2(0.0493f, 0.0882f), new Vector2(0.0631f, 0.0914f), new Vector2(0.0707f, 0.0923f), new Vector2(0.0757f, 0.0929f), new Vector2(0.0789f, 0.0944f), new Vector2(0.08f, 0.0966f) },
            new Vector2[] { new Vector2(0.0147f, 0f), new Vector2(0.0151f, 0.0219f), new Vector2(0.0174f, 0.0437f), new Vector2(0.0241f, 0.0609f), new Vector2(0.0365f, 0.0761f), new Vector2(0.0518f, 0.0863f), new Vector2(0.0647f, 0.0918f), new Vector2(0.0741f, 0.0948f), new Vector2(0.0786f, 0.0961f), new Vector2(0.08f, 0.0978f) }
        };

        /// <summary>
        /// Offsets above baseY for the food floor and the rim, indexed by clamped kind; all three
        /// rims are the same height.
        /// </summary>
        private static readonly float[] Floor = new float[] { 0.016f, 0.0026f, 0.0147f };
        private static readonly float[] Rim = new float[] { 0.0795f, 0.0795f, 0.0795f };
    }
}
