// The plug-in started once for every test, the way the example starts it, with what it logs kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vittles.Tests
{
    internal static class Game
    {
        static readonly StringWriter _log = new StringWriter();

        static Game()
        {
            Console.SetOut(TextWriter.Synchronized(_log));
            Example.Program.Start();
            Engine.Run(1f);
        }

        // Touching this starts the game if no test has yet.
        internal static string Log => _log.ToString();

        // A bought item set down on the boat's deck, in front of the player.
        internal static T Buy<T>(int prefabIndex) where T : ShipItem
        {
            return (T)World.Spawn(prefabIndex, World.Boat.TransformPoint(new Vector3(0f, 1f, -3.5f)));
        }

        // The player takes the item in hand (from wherever it is) and a frame runs.
        internal static void Hold(ShipItem item)
        {
            World.Player.DropItem();
            World.Player.PickUpItem(item);
            Engine.Step();
        }

        // The player presses use while looking at the target (null: at nothing), and a frame runs.
        internal static void Use(GoPointerButton target)
        {
            World.Player.PointAt(target);
            World.Player.PressUse();
            Engine.Step();
        }

        // The notes shown to the player while the action runs.
        internal static string NotesOf(Action action)
        {
            int from = NotificationUi.instance.notes.Count;
            action();
            return string.Join("\n", NotificationUi.instance.notes.GetRange(from, NotificationUi.instance.notes.Count - from));
        }

        // What is logged while the action runs.
        internal static string LogOf(Action action)
        {
            int from = Log.Length;
            action();
            return Log.Substring(from);
        }

        // The notes shown while the action runs, their folded lines joined again.
        internal static string Said(Action action) => NotesOf(action).Replace("\n", " ");

        // What the player reads on the item while looking at it.
        internal static string Look(ShipItem item)
        {
            World.Player.PointAt(item);
            Engine.Step();
            return item.description;
        }

        // The player picks the item up looking at nothing, so a pot or pan comes up whole.
        internal static void Take(ShipItem item)
        {
            World.Player.PointAt(null);
            Hold(item);
        }

        // So many game hours pass in three seconds of play: one pass of the plug-in's three-second clocks.
        // Those clocks come round a frame late at times, so play runs on until they have run once.
        internal static void PassHours(float hours)
        {
            float due = HarmonyLib.Traverse.Create(UnityEngine.Object.FindObjectOfType<VittlesPlugin>()).Field("_nextCheck").GetValue<float>();
            float was = Sun.sun.timescale;
            Sun.sun.timescale = hours / 3f;
            Engine.Run(3f);
            while (Time.time < due) Engine.Step();
            Sun.sun.timescale = was;
        }

        // The player's own foods of this save number lying about.
        internal static List<ShipItemFood> Owned(int prefabIndex)
        {
            return UnityEngine.Object.FindObjectsOfType<ShipItemFood>().Where(f => f.sold && f.GetComponent<SaveablePrefab>().prefabIndex == prefabIndex).ToList();
        }

        // A bought bottle holding so many units of a liquid.
        internal static ShipItemBottle Filled(int prefab, int liquid, float units)
        {
            ShipItemBottle b = Buy<ShipItemBottle>(prefab);
            b.amount = liquid;
            b.health = units;
            b.UpdateLookText();
            return b;
        }

        // A pot filled from a fresh bottle of water, with the foods bought and put in it, on the deck.
        internal static ShipItemSoup PotOf(int pot, params int[] foods)
        {
            ShipItemSoup soup = Buy<ShipItemSoup>(pot);
            ShipItemBottle water = Buy<ShipItemBottle>(111);
            Hold(water);
            Use(soup);
            water.DestroyItem();
            foreach (int f in foods)
            {
                Hold(Buy<ShipItemFood>(f));
                Use(soup);
            }
            return soup;
        }

        // Items made by a test go, with what their crates hold.
        internal static void Gone(params ShipItem[] items)
        {
            World.Player.DropItem();
            foreach (ShipItem item in items)
            {
                if (item == null) continue;
                CrateInventory inside = item.GetComponent<CrateInventory>();
                if (inside != null) foreach (ShipItem held in inside.containedItems.ToArray()) held.DestroyItem();
                item.DestroyItem();
            }
            Engine.Step();
        }

        // The player back on the boat's deck where the game starts her, looking ahead.
        internal static void Aboard()
        {
            World.PlacePlayer(World.Boat.TransformPoint(new Vector3(0f, 1f, -4.5f)), World.Boat.TransformPoint(new Vector3(0f, 1f, 3f)));
        }
    }
}
