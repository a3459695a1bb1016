/*
 * Sets how fast a dish loses heat. Rate turns the configured minutes into a loss per second; Pace
 * scales that loss by how far the game clock runs past its starting timescale; Loss combines the
 * two with a vessel's keeping factor. SpoilShare gives how much spoiling applies at a given heat,
 * and AfterSoupUpdate takes the heat a sold pot off a lit stove loses beyond what the game removes
 * itself.
 */
using BepInEx.Configuration;
using System;
using UnityEngine;

namespace Vittles
{
    // A dish off the heat cools over a set number of real minutes. Whenever the game clock runs
    // fast - asleep, for one - it cools as fast as the clock runs, so a dish left all night has
    // gone cold by morning.
    internal static class Cooling
    {
        internal const float Boil = 2f;
        internal const float SteamOff = 0.5f;
        internal const float Hot = 0.3f;
        /// <summary>
        /// The heat per second the game already removes on its own, taken away from Loss in
        /// AfterSoupUpdate.
        /// </summary>
        internal const float GameRate = 0.0025f;
        internal static ConfigEntry<float> Minutes;
        /// <summary>
        /// The keeping factor for a mug; passed to Loss, it makes the mug cool four times slower.
        /// </summary>
        internal const float MugKeeps = 4f;

        internal static void Bind(ConfigFile cfg)
        {
            Minutes = cfg.Bind("Cooling", "Minutes to stop steaming", 4f, new ConfigDescription(
                "How many real minutes a pot, a pan or a bowl off the fire takes to stop steaming, from a full boil. A mug of soup keeps hot four times as long. Asleep, or whenever the game clock runs fast, a dish cools as fast as the clock runs, so one left out overnight is cold by morning. Nothing goes off while it is hot.",
                new AcceptableValueRange<float>(1f, 10f), Array.Empty<object>()));
        }

        internal static float Rate
        {
            // A boil of 1.5 heat lost over the configured minutes: 4 minutes gives 1.5 / 240 =
            // 0.00625 per second; it never drops below GameRate, which 10 minutes just reaches.
            get { float min = Minutes != null ? Mathf.Clamp(Minutes.Value, 1f, 10f) : 4f; return Mathf.Max(GameRate, 1.5f / (min * 60f)); }
        }

        // How much faster the game clock is running than its usual pace, between 1 and 100.
        internal static float Pace
        {
            // A missing sun or a timescale of zero or less gives 1.
            get { try { var s = Sun.sun; return s == null || s.initialTimescale <= 0f || s.timescale <= 0f ? 1f : Mathf.Clamp(s.timescale / s.initialTimescale, 1f, 100f); } catch (Exception) { return 1f; } }
        }

        // How much of its heat a dish loses this frame: the cooling rate, scaled by the pace the clock
        // is running at, divided by how much longer the vessel keeps its heat.
        internal static float Loss(float dt, float keeps = 1f) { return dt * Rate * Pace / Mathf.Max(0.01f, keeps); }

        // The share of spoiling a dish takes at its heat - none while it is hot, rising to all of it
        // as it cools.
        internal static float SpoilShare(float heat) { return heat >= Hot ? 0f : 1f - Mathf.Clamp01(heat / Hot); }

        // A pot of soup off a lit stove loses heat at the configured rate - the part beyond what the
        // game itself already takes away.
        public static void AfterSoupUpdate(CookableFoodSoup __instance)
        {
            try
            {
                if (__instance == null) return;
                float h = __instance.GetCurrentHeat();
                if (h <= 0f) return;
                StoveCookTrigger t = __instance.GetCurrentCookTrigger();
                // A pot on a stove that is giving heat is left to the game.
                if (t != null && t.stove != null && t.stove.GetHeat() > 0.01f) return;
                ShipItemSoup pot = __instance.GetComponent<ShipItemSoup>();
                if (pot == null || !pot.sold) return;
                // At 10 minutes and normal pace the extra loss is zero and nothing is changed; a
                // faster clock raises only this part.
                float loss = Loss(Time.deltaTime) - Time.deltaTime * GameRate;
                if (loss > 0f) __instance.SetHeat(Mathf.Max(0f, h - loss));
            }
            catch (Exception) { }
        }
    }
}
