// Stand-in for the hook mod that the plug-in reaches by name: items other than lamps hang on the
// game's hooks. An item registered by name with AddHangingOffset is hung when clicked on a hook,
// and held at its offset under the hook. Only what the plug-in calls, and what makes the mod a
// plug-in the Chainloader starts.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HooksHangMore
{
    [BepInPlugin("com.pridalio.hookshangmore", "HooksHangMore", "1.0.0")]
    public class HHM_Plugin : BaseUnityPlugin
    {
        private struct Offset
        {
            public Vector3 position;
            public Vector3 rotation;
        }

        // By the item's object name, as another mod registers it (a spawned copy's ends in "(Clone)").
        private static readonly Dictionary<string, Offset> _offsets = new Dictionary<string, Offset>();
        private static bool _patched;

        void Awake()
        {
            // Patched once, however often the plug-in is started.
            if (_patched) return;
            _patched = true;
            Harmony h = new Harmony("com.pridalio.hookshangmore");
            // The hand may use a registered item on a hook, whichever kind of item it is.
            foreach (Type t in typeof(ShipItem).Assembly.GetTypes())
            {
                MethodInfo allow = typeof(ShipItem).IsAssignableFrom(t) ? t.GetMethod("AllowOnItemClick", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) : null;
                if (allow != null) h.Patch(allow, postfix: new HarmonyMethod(typeof(HHM_Plugin), nameof(AfterAllow)));
            }
            h.Patch(AccessTools.Method(typeof(ShipItemLampHook), "OnItemClick"), postfix: new HarmonyMethod(typeof(HHM_Plugin), nameof(AfterHookClick)));
            h.Patch(AccessTools.Method(typeof(HangableItem), "LateUpdate"), postfix: new HarmonyMethod(typeof(HHM_Plugin), nameof(AfterHangLateUpdate)));
        }

        /// <summary>Lets the item of this name hang on a hook, at this offset from the hook. The two
        /// switches are taken and not acted on here.</summary>
        public static void AddHangingOffset(string itemName, Vector3 positionOffset, Vector3 rotationOffset, bool b1, bool b2)
        {
            _offsets[itemName] = new Offset { position = positionOffset, rotation = rotationOffset };
        }

        public static void AfterAllow(ShipItem __instance, GoPointerButton lookedAtButton, ref bool __result)
        {
            if (!__result && lookedAtButton is ShipItemLampHook && _offsets.ContainsKey(__instance.gameObject.name)) __result = true;
        }

        // After the hook's click: a registered item the game did not hang is hung. A click that
        // a prefix refused (the original skipped) is left refused.
        public static void AfterHookClick(ShipItemLampHook __instance, PickupableItem heldItem, ref bool __result, bool __runOriginal)
        {
            if (!__runOriginal || __result || heldItem == null || !_offsets.ContainsKey(heldItem.name)) return;
            Collider hook = __instance.GetComponentInChildren<Collider>();
            if (hook == null) return;
            HangableItem hang = heldItem.GetComponent<HangableItem>();
            if (hang == null) hang = heldItem.gameObject.AddComponent<HangableItem>();
            if (heldItem.held != null) heldItem.held.DropItem();
            hang.currentHook = hook;
            __result = true;
        }

        // After the hang's own placing: a registered item sits at its offset from the hook.
        public static void AfterHangLateUpdate(HangableItem __instance, Collider ___currentHook)
        {
            if (___currentHook == null || !_offsets.TryGetValue(__instance.name, out Offset o)) return;
            Transform hook = ___currentHook.transform;
            __instance.transform.SetPositionAndRotation(hook.position + o.position, hook.rotation * Quaternion.Euler(o.rotation.x, o.rotation.y, o.rotation.z));
        }
    }
}
