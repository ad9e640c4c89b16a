using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnemyTransform.Tests
{
    /// <summary>A test of the game: no message may have thrown while it ran.</summary>
    public abstract class GameTest : IDisposable
    {
        public void Dispose() => Assert.Empty(Host.Errors);
    }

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
        public static int Mark => output.Length;

        /// <summary>The unlocked types as the plugin loaded them.</summary>
        public static List<EnemyType> UnlockedAtLoad { get; private set; }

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
                UnlockedAtLoad = Unlocks.All.ToList();
            }
            // Nothing of an earlier test carries over: no form, no cooldown, no cards, the defaults.
            Transformation.Instance.End("TEST");
            Traverse.Create(Transformation.Instance).Property("CooldownLeft").SetValue(0f);
            Unlocks.Reset();
            Traverse.Create(WristDevice.Instance).Property("Selected").SetValue(null);
            Plugin.DropChance.Value = 0.1f;
            Plugin.Cooldown.Value = 10f;
            FormCamera.ThirdPerson = false;
            SceneHelper.LoadScene("Level 0-1");
            Level.Build();
            Host.Errors.Clear();
            Host.Frame();
        }

        /// <summary>Runs input lines as the start command does; returns what they printed.</summary>
        public static string Run(params string[] lines)
        {
            var writer = new StringWriter();
            foreach (string line in lines) Driver.Run(line, writer);
            return writer.ToString();
        }

        /// <summary>Unlocks and selects the type, takes the device out and fires.</summary>
        public static string Become(EnemyType type)
        {
            Unlocks.Unlock(type);
            WristDevice.Instance.Select(type);
            Run("key Digit7", "act Fire1", "wait 0.1");
            return Transformation.Instance.Active ? null : "not transformed";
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
