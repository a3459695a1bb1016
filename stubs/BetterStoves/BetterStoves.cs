// Stand-in for the stove mod that the plug-in reaches by name: its range (a stove with two eyes, an
// oven and a gridiron), the places' kinds, the oven's rule for what it takes, the open hearth, the
// copper boiler and its ladle. When the game's scene loads, the mod sets its range and its hearth,
// lit, and the boiler on the hearth aboard the player's boat beside her stove. Only the members the
// plug-in reads or patches, and what makes the mod a plug-in the Chainloader starts.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BetterStoves
{
    [BepInPlugin(Guid, "BetterStoves", "1.0.20")]
    public class GalleyRangePlugin : BaseUnityPlugin
    {
        public const string Guid = "com.alsatra.sailwind.betterstoves";

        // The share of a boiler's contents one ladle takes.
        private const float Portion = 0.1f;
        // The game's cooking stove and big pot in its prefab list, which the mod's things are made
        // from, and the boiler's own save number there.
        private const int GameStove = 300, BigPot = 157, BoilerIndex = 301;
        private static bool _patched;
        internal static GalleyRangePlugin Instance;

        void Awake()
        {
            Instance = this;
            // Patched once, however often the plug-in is started.
            if (_patched) return;
            _patched = true;
            SceneManager.sceneLoaded += (scene, mode) => SetAboard();
            Harmony h = new Harmony(Guid);
            // Every cook passes the oven's rule; the pot's cooking part declares its own Cook.
            HarmonyMethod gate = new HarmonyMethod(typeof(GRSlot), nameof(GRSlot.BeforeCook));
            h.Patch(AccessTools.Method(typeof(CookableFood), "Cook"), prefix: gate);
            h.Patch(AccessTools.Method(typeof(CookableFoodSoup), "Cook"), prefix: gate);
            h.Patch(AccessTools.Method(typeof(ShipItemStove), "OnItemClick"), prefix: new HarmonyMethod(typeof(GRSlot), nameof(GRSlot.BeforeStoveClick)));
            h.Patch(AccessTools.Method(typeof(ShipItemSoup), "OnItemClick"), postfix: new HarmonyMethod(typeof(GRBoiler), nameof(GRBoiler.AfterClick)));
            h.Patch(AccessTools.Method(typeof(ShipItemSoup), "AllowOnItemClick"), postfix: new HarmonyMethod(typeof(GRBoiler), nameof(GRBoiler.AfterAllow)));
            h.Patch(AccessTools.Method(typeof(PrefabsDirectory), "PopulateShipItems"), postfix: new HarmonyMethod(typeof(GalleyRangePlugin), nameof(AfterPopulate)));
        }

        // The boiler joins the game's prefab list at its save number, so it is saved and loaded as
        // itself: a copy of the big pot, kept switched off as a prefab is.
        public static void AfterPopulate(PrefabsDirectory __instance)
        {
            if (__instance.directory[BoilerIndex] != null) return;
            GameObject holder = new GameObject("stove mod prefabs");
            holder.SetActive(false);
            GameObject boiler = Instantiate(__instance.directory[BigPot], holder.transform, false);
            boiler.AddComponent<GRBoiler>();
            boiler.GetComponent<ShipItem>().name = "copper boiler";
            boiler.GetComponent<SaveablePrefab>().prefabIndex = BoilerIndex;
            __instance.directory[BoilerIndex] = boiler;
        }

        // The range and the hearth, lit, beside the boat's stove, and the boiler on the hearth, saved
        // with the player's things; once.
        private static void SetAboard()
        {
            Transform boat = GameState.currentBoat;
            if (boat == null || PrefabsDirectory.instance == null || boat.GetComponentInChildren<GRRange>() != null) return;
            GameObject[] prefabs = PrefabsDirectory.instance.directory;
            ShipItemStove range = (ShipItemStove)Aboard(prefabs[GameStove], boat, new Vector3(1.2f, 1f, 3f));
            range.name = "range";
            range.gameObject.AddComponent<GRRange>();
            range.Light(86400f);
            ShipItemStove hearth = (ShipItemStove)Aboard(prefabs[GameStove], boat, new Vector3(-1.2f, 1f, 3f));
            hearth.name = "open hearth";
            hearth.gameObject.AddComponent<HearthItem>();
            hearth.Light(86400f);
            ShipItem boiler = Aboard(prefabs[BoilerIndex], boat, new Vector3(-1.2f, 2f, 3f));
            boiler.GetComponent<SaveablePrefab>().RegisterToSave();
            boiler.GetComponent<CookableFood>().InsertIntoCookTrigger(hearth.slots[0]);
        }

        // A copy of the prefab standing on the boat's deck at `at`, the player's.
        private static ShipItem Aboard(GameObject prefab, Transform boat, Vector3 at)
        {
            float half = prefab.GetComponent<MeshFilter>().sharedMesh.bounds.extents.y;
            GameObject go = Instantiate(prefab, boat.TransformPoint(at + Vector3.up * half), boat.rotation);
            go.transform.SetParent(boat, true);
            ShipItem item = go.GetComponent<ShipItem>();
            item.sold = true;
            item.currentActualBoat = boat;
            return item;
        }

        /// <summary>Ladles a portion out of a boiler into the pot in the player's hand: a tenth of
        /// all the boiler holds, or what fits, so what is left keeps its make-up. Mugs and bowls are
        /// left to the plug-in that fills them. Returns the share taken (0 when nothing was).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float Ladle(ShipItemSoup pot)
        {
            GoPointer hand = FindObjectOfType<GoPointer>();
            ShipItemSoup into = hand != null ? hand.GetHeldItem() as ShipItemSoup : null;
            if (pot == null || into == null || into == pot || pot.GetComponent<GRBoiler>() == null || pot.currentWater <= 0.001f) return 0f;
            float share = Mathf.Min(Portion, (into.capacity - into.currentWater) / pot.currentWater);
            if (share <= 0f) return 0f;
            // The share of one of the boiler's measures, taken out of it.
            float Take(ref float v) { float t = v * share; v -= t; return t; }
            into.currentWater += Take(ref pot.currentWater);
            into.currentEnergy += Take(ref pot.currentEnergy);
            into.currentUncookedEnergy += Take(ref pot.currentUncookedEnergy);
            into.currentProtein += Take(ref pot.currentProtein);
            into.currentVitamins += Take(ref pot.currentVitamins);
            into.currentSalted += Take(ref pot.currentSalted);
            into.currentSpoiled += Take(ref pot.currentSpoiled);
            pot.UpdateLookText();
            into.UpdateLookText();
            return share;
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
        // oven when the oven takes it, else onto the free other place nearest the hand.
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
                else if (other == null || Reach(heldItem, place) < Reach(heldItem, other)) other = place;
            }
            // A stove of the game's own is left to the game.
            if (!ours) return true;
            StoveCookTrigger to = oven != null && Takes(food) ? oven : other;
            if (to != null) food.InsertIntoCookTrigger(to);
            __result = to != null && food.GetCurrentCookTrigger() == to;
            return false;
        }

        // How far the held item, where the hand holds it, is from the place.
        private static float Reach(PickupableItem held, StoveCookTrigger place)
        {
            return (place.transform.position - held.transform.position).sqrMagnitude;
        }
    }

    /// <summary>Marks a pot as a boiler: the big copper pot a ladle serves from.</summary>
    public class GRBoiler : MonoBehaviour
    {
        // Postfix on a pot's click: a pot held to a boiler is served a ladleful.
        public static void AfterClick(ShipItemSoup __instance, PickupableItem heldItem)
        {
            if (__instance != null && __instance.GetComponent<GRBoiler>() != null && heldItem is ShipItemSoup) GalleyRangePlugin.Instance.Ladle(__instance);
        }

        // A held pot may be used on a boiler.
        public static void AfterAllow(GoPointerButton lookedAtButton, ref bool __result)
        {
            __result = __result || (lookedAtButton != null && lookedAtButton.GetComponent<GRBoiler>() != null);
        }
    }

    /// <summary>Marks a stove as an open hearth.</summary>
    public class HearthItem : MonoBehaviour { }

    /// <summary>Makes its stove a range: two eyes on top, an oven in its box and a gridiron behind
    /// the eyes, which become the stove's cook places in place of its own.</summary>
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
                Place(stove, "cook place gridiron", GRSlot.Kind.Grill, new Vector3(-0.2f, 0.35f, 0.4f)),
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
