// The plug-in started once for every test, the way the example starts it, with what it logs kept.
using System;
using System.IO;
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
    }
}
