// Stand-in for the stove mod that the plug-in reaches by name: its ranges (a stove with two eyes
// and an oven), the slots' kinds, the oven's rule for what it takes, the boiler pot and its ladle,
// and the hearth marker. Only the members the plug-in reads or patches, and what makes the mod a
// plug-in the Chainloader starts.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterStoves
{
    [BepInPlugin(Guid, "BetterStoves", "1.0.20")]
    public class GalleyRangePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.alsatra.sailwind.betterstoves";

        // The share of a boiler's contents one ladle takes.
        private const float Portion = 0.1f;
        private static bool _patched;

        void Awake()
        {
            // Patched once, however often the plug-in is started.
            if (_patched) return;
            _patched = true;
            Harmony h = new Harmony(Guid);
            // Every cook passes the oven's rule; the pot's cooking part declares its own Cook.
            HarmonyMethod gate = new HarmonyMethod(typeof(GRSlot), nameof(GRSlot.BeforeCook));
            h.Patch(AccessTools.Method(typeof(CookableFood), "Cook"), prefix: gate);
            h.Patch(AccessTools.Method(typeof(CookableFoodSoup), "Cook"), prefix: gate);
            h.Patch(AccessTools.Method(typeof(ShipItemStove), "OnItemClick"), prefix: new HarmonyMethod(typeof(GRSlot), nameof(GRSlot.BeforeStoveClick)));
        }

        /// <summary>Ladles a portion out of a boiler: a tenth of all it holds, so what is left
        /// keeps its make-up. Returns the share taken (0 when nothing was).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Ladle(ShipItemSoup pot)
        {
            if (pot == null || pot.GetComponent<GRBoiler>() == null || pot.currentWater + pot.currentEnergy + pot.currentUncookedEnergy <= 0.001f) return 0f;
            float keep = 1f - Portion;
            pot.currentWater *= keep;
            pot.currentEnergy *= keep;
            pot.currentUncookedEnergy *= keep;
            pot.currentProtein *= keep;
            pot.currentVitamins *= keep;
            pot.currentSalted *= keep;
            pot.currentSpoiled *= keep;
            pot.UpdateLookText();
            return Portion;
        }
    }

    /// <summary>A cook place's kind, on the StoveCookTrigger's own object.</summary>
    public class GRSlot : MonoBehaviour
    {
        public enum Kind { Oven, Grill, Eye, EyeGrill }

        public Kind kind;

        /// <summary>What an oven takes and cooks. Another mod may hand in its own rule; this
        /// mod's own takes only this mod's things.</summary>
        public static Func<CookableFood, bool> OvenTakes = food => food != null
            && food.GetComponents<Component>().Any(c => c != null && c.GetType().Assembly == typeof(GRSlot).Assembly);

        /// <summary>Whether ovens have doors to open. This mod's ovens are open.</summary>
        public static bool DoorOven;

        private static bool Takes(CookableFood food)
        {
            Func<CookableFood, bool> takes = OvenTakes;
            return takes != null && takes(food);
        }

        // Prefix on every Cook: food in an oven cooks only when the oven takes it.
        public static bool BeforeCook(CookableFood __instance)
        {
            StoveCookTrigger place = __instance != null ? __instance.GetCurrentCookTrigger() : null;
            GRSlot slot = place != null ? place.GetComponent<GRSlot>() : null;
            return slot == null || slot.kind != Kind.Oven || Takes(__instance);
        }

        // Prefix on a stove's click: on a stove with these places, a held food goes into the free
        // oven when the oven takes it, else onto the first free other place.
        public static bool BeforeStoveClick(ShipItemStove __instance, PickupableItem heldItem, ref bool __result)
        {
            CookableFood food = heldItem != null ? heldItem.GetComponent<CookableFood>() : null;
            if (food == null || __instance.slots == null || heldItem.GetComponent<StoveFuel>() != null) return true;
            StoveCookTrigger oven = null;
            StoveCookTrigger other = null;
            bool ours = false;
            foreach (StoveCookTrigger place in __instance.slots)
            {
                GRSlot slot = place != null ? place.GetComponent<GRSlot>() : null;
                if (slot == null) continue;
                ours = true;
                if (place.currentFood != null) continue;
                if (slot.kind == Kind.Oven) { if (oven == null) oven = place; }
                else if (other == null) other = place;
            }
            // A stove of the game's own is left to the game.
            if (!ours) return true;
            StoveCookTrigger to = oven != null && Takes(food) ? oven : other;
            if (to != null) food.InsertIntoCookTrigger(to);
            __result = to != null && food.GetCurrentCookTrigger() == to;
            return false;
        }
    }

    /// <summary>Marks a pot as a boiler: the big copper pot a ladle serves from.</summary>
    public class GRBoiler : MonoBehaviour { }

    /// <summary>Marks a stove as an open hearth.</summary>
    public class HearthItem : MonoBehaviour { }

    /// <summary>Makes its stove a range: two eyes on top and an oven in its box, which become the
    /// stove's cook places in place of its own.</summary>
    public class GRRange : MonoBehaviour
    {
        void Awake()
        {
            ShipItemStove stove = GetComponent<ShipItemStove>();
            if (stove == null) return;
            StoveCookTrigger[] places =
            {
                Place(stove, "cook place eye 1", GRSlot.Kind.Eye, new Vector3(-0.17f, 0.35f, 0f)),
                Place(stove, "cook place eye 2", GRSlot.Kind.Eye, new Vector3(0.17f, 0.35f, 0f)),
                Place(stove, "cook place oven", GRSlot.Kind.Oven, new Vector3(0f, 0.05f, 0.1f)),
            };
            // The stove's former places go, so nothing is set on a place the stove no longer heats.
            foreach (StoveCookTrigger old in stove.slots ?? new StoveCookTrigger[0])
            {
                if (old != null && !places.Contains(old)) Destroy(old.gameObject);
            }
            stove.slots = places;
        }

        // A copy of a range already carries its places: those are kept.
        private static StoveCookTrigger Place(ShipItemStove stove, string name, GRSlot.Kind kind, Vector3 at)
        {
            Transform known = stove.transform.Find(name);
            StoveCookTrigger trigger = known != null ? known.GetComponent<StoveCookTrigger>() : null;
            if (trigger == null)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(stove.transform, false);
                go.transform.localPosition = at;
                BoxCollider box = go.AddComponent<BoxCollider>();
                box.isTrigger = true;
                box.size = new Vector3(0.3f, 0.2f, 0.3f);
                go.AddComponent<GRSlot>().kind = kind;
                trigger = go.AddComponent<StoveCookTrigger>();
            }
            trigger.stove = stove;
            return trigger;
        }
    }
}
