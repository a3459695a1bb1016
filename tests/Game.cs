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

        // What is logged while the action runs.
        internal static string LogOf(Action action)
        {
            int from = Log.Length;
            action();
            return Log.Substring(from);
        }
    }
}
