// Stand-in for the rain-collector mod that the plug-in reaches by name: while it rains, open
// vessels standing about (not carried) catch rain water. Only what the plug-in patches, and what
// makes it a plug-in the Chainloader starts.
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace ISA_RainCollector
{
    [BepInPlugin("com.isa.sailwind.raincollector", "ISA_RainCollector", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        // Liquid index of water (ShipItemBottle.amount).
        private const float Water = 1f;
        // Units of rain a vessel catches in a second of rain.
        private const float CatchRate = 0.05f;

        // The game keeps its rain systems in a field of its Rain; it is read by name.
        private static readonly FieldInfo _rains = typeof(Rain).GetField("rains", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private readonly HashSet<int> _told = new HashSet<int>();

        void Update()
        {
            if (!Raining()) return;
            foreach (ShipItemBottle container in FindObjectsOfType<ShipItemBottle>())
            {
                // Shop stock and a vessel in the hand catch nothing.
                if (container != null && container.sold && container.held == null) BarrelRainCollection(container);
            }
        }

        /// <summary>One frame's rain into this vessel: water only, up to its capacity.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BarrelRainCollection(ShipItemBottle container)
        {
            if (container == null) return;
            // Rain does not mix into another drink.
            if (container.health > 0.001f && Mathf.RoundToInt(container.amount) != (int)Water) return;
            float room = container.GetCapacity() - container.health;
            if (room <= 0f) return;
            if (_told.Add(container.GetInstanceID())) Logger.LogInfo("Collecting rain in " + container.name + ".");
            container.FillBottle(Water, Mathf.Min(room, CatchRate * Time.deltaTime));
        }

        // It rains while any of the game's rain systems plays and emits.
        private static bool Raining()
        {
            foreach (Rain rain in FindObjectsOfType<Rain>())
            {
                ParticleSystem[] systems = _rains != null ? _rains.GetValue(rain) as ParticleSystem[] : null;
                if (systems == null) continue;
                foreach (ParticleSystem ps in systems)
                {
                    if (ps != null && ps.isPlaying && ps.emission.enabled) return true;
                }
            }
            return false;
        }
    }
}
