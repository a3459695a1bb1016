// The start: does the host's part and no more. BepInEx's loader loads the plug-ins (the stove
// mod, the hook mod and the rain collector stand-ins, then Vittles), the game makes its item list
// and its world, and the engine runs frames. Everything else is the plug-in's own doing.
using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Vittles.Example
{
    public static class Program
    {
        static bool _started;

        // Loads the plug-ins and starts the game once; later calls do nothing.
        public static void Start()
        {
            if (_started) return;
            _started = true;
            Chainloader.Load(typeof(BetterStoves.GalleyRangePlugin).Assembly,
                typeof(HooksHangMore.HHM_Plugin).Assembly,
                typeof(ISA_RainCollector.Plugin).Assembly,
                typeof(VittlesPlugin).Assembly);
            World.Start();
            Engine.LoadScene();
        }

        public static void Main(string[] args)
        {
            Start();
            // Ten seconds of play: the first Update arms the late patches, and the shop window
            // opened by the scene's load stocks the shops every three seconds.
            Engine.Run(10f);
            Console.WriteLine("Example: ran " + Time.frameCount + " frames.");
        }
    }
}
