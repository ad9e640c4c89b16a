using System;
using System.IO;
using System.Text;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnemyTransform.Tests
{
    /// <summary>
    /// The game as the tests see it: one game root for the run, the plugin loaded once as BepInEx
    /// loads it (with the debug bridge on and an unlocks file already there), and a fresh level
    /// for each test. Everything printed is kept, so a test can read the log.
    /// </summary>
    internal static class Game
    {
        private static readonly StringBuilder output = new StringBuilder();
        private static bool loaded;

        public static string Root { get; } = Path.Combine(Path.GetTempPath(), "ultratrix-tests-" + Environment.ProcessId);
        public static string Config => Path.Combine(Root, "BepInEx", "config");
        public static string Log => output.ToString();

        /// <summary>Loads the plugin the first time, then builds the level anew.</summary>
        public static void Start()
        {
            if (!loaded)
            {
                loaded = true;
                Console.SetOut(new Capture());
                Paths.GameRootPath = Root;
                Directory.CreateDirectory(Config);
                File.WriteAllLines(Path.Combine(Config, "Ultratrix.unlocks.txt"), new[] { "Stray", "", "NotAnEnemy" });
                File.WriteAllText(Path.Combine(Config, Plugin.Guid + ".cfg"), "[Debug]\nEnabled = true\n");
                Driver.Load();
            }
            Level.Build();
            Host.Frame();
        }

        public static string LogSince(int mark) => output.ToString(mark, output.Length - mark);

        private sealed class Capture : TextWriter
        {

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (output) output.Append(value);
            }

            public override void Write(string value)
            {
                lock (output) output.Append(value);
            }
        }
    }
}
