/*
 * Builds coloured rich-text lines for a pan's readout: Cooking turns a cook fraction into a bold
 * percentage and a bar, and Freshness turns spoilage into a bar. Each switch goes through On,
 * which first calls Look to search for Cooked Info's config. Once that plugin is found, its
 * entries decide; until then the four entries bound here do. FromBake and FromOvercook map the
 * game's own progress values onto the 0 to 1.5 scale that Cooking reads.
 */
using BepInEx.Configuration;
using System;
using System.Globalization;
using UnityEngine;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace Vittles
{
    // A cooking readout in the Cooked Info mod's own style - a percentage, a cooking bar and a
    // freshness bar, coloured. Where Cooked Info is installed its own settings rule this readout,
    // read through its config entries; without it Vittles' own bindings apply. The mod is looked
    // for again every few seconds until it is found.
    internal static class CookReadout
    {
        /// <summary>
        /// Rich-text colour codes for the raw, done and over stages, chosen in Cooking by the
        /// fraction.
        /// </summary>
        private const string Raw = "#CC7F00", Done = "#003300", Over = "#4D0000";
        private const string FreshNew = "#2861FC", FreshMid = "#1C3270", FreshOld = "#071336";

        /// <summary>
        /// The key under which BepInEx's Chainloader lists the other plugin.
        /// </summary>
        internal const string CookedInfoGuid = "pr0skynesis.cookedinfo";
        private static ConfigEntry<bool> _percent, _bar, _fresh, _colour;
        private static bool _found;
        private static float _nextLook;
        private static PluginInfo _ci;
        private static ConfigEntryBase _ciPercent, _ciBar, _ciFresh, _ciColour;

        internal static void Bind(ConfigFile cfg)
        {
            _percent = cfg.Bind("Cooking readout", "Show the cooking percentage", true, "A pan cooking or baking shows how far done it is, in Cooked Info's way: 0 to 100% raw, 100 to 125% done, over 125% burning, 150% burnt. Used only when Cooked Info is not installed - with it, its own settings (pr0skynesis.cookedinfo.cfg) rule Vittles' readout too.");
            _bar = cfg.Bind("Cooking readout", "Show the cooking bar", true, "A thin bar under the percentage filling as the pan cooks, until it is done. Used only when Cooked Info is not installed - with it, its own settings (pr0skynesis.cookedinfo.cfg) rule Vittles' readout too.");
            _fresh = cfg.Bind("Cooking readout", "Show the freshness bar", true, "A thin blue bar for how fresh a pan's dish still is - it empties as the dish goes off. Used only when Cooked Info is not installed - with it, its own settings (pr0skynesis.cookedinfo.cfg) rule Vittles' readout too.");
            _colour = cfg.Bind("Cooking readout", "Colour the readout", true, "The percentage and the cooking bar yellow while raw, green when done, red when burning; the freshness bar in three blues. Used only when Cooked Info is not installed - with it, its own settings (pr0skynesis.cookedinfo.cfg) rule Vittles' readout too.");
        }

        // Looks for Cooked Info at most every five seconds, until all four of its entries are found.
        private static void Look()
        {
            // Once every entry is found the search stops for good; until then it runs once every
            // five seconds of real time, whatever the game's timescale.
            if (_found || Time.realtimeSinceStartup < _nextLook) return;
            _nextLook = Time.realtimeSinceStartup + 5f;
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(CookedInfoGuid, out var info) || info == null || info.Instance == null) return;
                var c = info.Instance.Config;
                if (c == null) return;
                // Set as soon as the plugin has a config, even if some entries are missing; from
                // then on On follows the other plugin, and treats any missing entry as on.
                _ci = info;
                _ciColour = Entry(c, "Colored Text", "showColoredText");
                _ciPercent = Entry(c, "Cooking Percentage", "showCookingPercent");
                _ciBar = Entry(c, "Loading Bar", "showCookingBar");
                _ciFresh = Entry(c, "Freshness Bar", "showFreshnessBar");
                _found = _ciColour != null && _ciPercent != null && _ciBar != null && _ciFresh != null;
                if (_found) VittlesPlugin.Log.LogInfo("Vittles: Cooked Info found - the pans' cooking readout follows its settings.");
            }
            catch (Exception) { }
        }

        private static ConfigEntryBase Entry(ConfigFile c, string section, string key)
        {
            var def = new ConfigDefinition(section, key);
            // Returns null rather than throwing when the key is absent.
            return c.ContainsKey(def) ? c[def] : null;
        }

        private static bool On(ConfigEntryBase theirs, ConfigEntry<bool> ours)
        {
            Look();
            if (_ci != null)
            {
                // An entry that is missing or does not hold a bool counts as on.
                try { if (theirs != null && theirs.BoxedValue is bool b) return b; } catch (Exception) { }
                return true;
            }
            // Before Bind has run, our own entries are null and count as on.
            return ours == null || ours.Value;
        }

        internal static bool PercentOn => On(_ciPercent, _percent);
        private static bool BarOn => On(_ciBar, _bar);
        private static bool FreshOn => On(_ciFresh, _fresh);
        private static bool ColourOn => On(_ciColour, _colour);

        internal static string Cooking(float p)
        {
            // Written as a negated test so that NaN, zero and negative values all give an empty
            // line.
            if (!(p > 0f)) return "";
            string mix = "";
            // A fraction of 1.1 shows "110%".
            if (PercentOn) mix += "\n<b>" + Mathf.RoundToInt(p * 100f).ToString(CultureInfo.InvariantCulture) + "%</b>";
            if (BarOn) mix += Bar(p);
            if (mix.Length == 0) return "";
            // Below 1 is raw, below 1.25 is done, and anything beyond is over; one colour tag
            // wraps both the percentage and the bar.
            return ColourOn ? "<color=" + (p < 1f ? Raw : p < 1.25f ? Done : Over) + ">" + mix + "</color>" : mix;
        }

        internal static string Freshness(float spoil)
        {
            if (!FreshOn) return "";
            // The bar shows freshness that remains: spoil 0.4 fills 180 of the 300 cells and takes
            // the middle blue.
            string b = Bar(1f - spoil);
            if (b.Length == 0) return "";
            return ColourOn ? "<color=" + (spoil < 0.33f ? FreshNew : spoil < 0.66f ? FreshMid : FreshOld) + ">" + b + "</color>" : b;
        }

        // Cooked Info's own meter - a row of cells, the filled ones first; nothing at all when it
        // is empty or full.
        private const int Cells = 300;
        private const char Filled = '█';
        private const char Unfilled = '░';

        private static string Bar(float fill)
        {
            // Truncated: 0.5 fills 150 cells, anything below 1/300 fills none, and 1 or more fills
            // all, which shows no bar; so a pan that is done or past done has no cooking bar.
            int filled = (int)(fill * Cells);
            if (filled <= 0 || filled >= Cells) return "";
            // The size tag shrinks the 300 cells into one thin line.
            return "\n<size=3%>" + new string(Filled, filled) + new string(Unfilled, Cells - filled) + "</size>";
        }

        // A vanilla pan's baking progress onto the 0..150% scale Cooked Info uses: up to 1 as it is,
        // 1 to 1.5 squeezed into 1 to 1.25, and beyond that rising one for one.
        internal static float FromBake(float progress)
        { 
            // Progress 1.4 gives 1.2; progress 2.0 gives 1.25 + 0.5 = 1.75.
            return progress <= 1f ? Mathf.Max(0f, progress) : progress <= 1.5f ? 1f + (progress - 1f) * 0.5f : 1.25f + (progress - 1.5f);
        }

        // Vanilla overcook onto the same scale: up to 0.5 halved, beyond that rising one for one from 0.25.
        internal static float FromOvercook(float r)
        {
            // 0.4 gives 0.2; 1.0 gives 0.25 + 0.5 = 0.75.
            return r <= 0f ? 0f : r <= 0.5f ? r * 0.5f : 0.25f + (r - 0.5f);
        }
    }
}
