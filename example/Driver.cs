using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using EnemyTransform;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// BepInEx's part and the frame loop: loads the plugin as the loader does, runs frames at 60 a
    /// second of game time, and turns lines of input into the game's keys, actions and wheel.
    /// </summary>
    public static class Driver
    {
        public static string CmdPath => Path.Combine(Paths.ConfigPath, Plugin.Name + ".cmd");
        public static string OutPath => Path.Combine(Paths.ConfigPath, Plugin.Name + ".out");

        private static Plugin plugin;

        /// <summary>Starts the plugin as BepInEx does: a GameObject gets the Plugin component.</summary>
        public static Plugin Load()
        {
            if (plugin) return plugin;
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            return plugin = manager.AddComponent<Plugin>();
        }

        private static PlayerInput Input => InputManager.Instance ? InputManager.Instance.InputSource : null;

        /// <summary>Runs one frame with the given game actions performed in it.</summary>
        public static void Frame(params string[] actions)
        {
            PlayerInput input = Input;
            if (input != null)
            {
                foreach (InputActionState a in input.Buttons) a.WasPerformedThisFrame = a.IsPressed = false;
                foreach (string name in actions)
                {
                    var a = (InputActionState)typeof(PlayerInput).GetField(name, System.Reflection.BindingFlags.Public
                        | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase).GetValue(input);
                    a.WasPerformedThisFrame = a.IsPressed = true;
                }
            }
            // The host's part of a scene load: when the game asked for another scene, the level is built anew.
            string scene = SceneHelper.CurrentScene;
            Host.Frame();
            if (SceneHelper.CurrentScene != scene) Level.Build();
        }

        public static void Wait(float seconds)
        {
            for (int i = 0, n = Frames(seconds); i < n; i++) Frame();
        }

        private static int Frames(float seconds) => Math.Max(1, (int)Math.Round(seconds * Host.FrameRate));

        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>Runs one line of input; returns false on quit.</summary>
        public static bool Run(string line, TextWriter output)
        {
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) { Frame(); return true; }
            switch (a[0].ToLowerInvariant())
            {
                case "quit":
                    return false;
                case "key":
                    Keyboard.current.Hold(Parse<Key>(a[1]));
                    Frame();
                    break;
                case "hold":
                    // W, A, S and D walk V1 as the game binds them: Move reads their direction while held.
                    Key key = Parse<Key>(a[1]);
                    Vector2? walk = key == Key.W ? new Vector2(0f, 1f) : key == Key.S ? new Vector2(0f, -1f)
                        : key == Key.A ? new Vector2(-1f, 0f) : key == Key.D ? new Vector2(1f, 0f) : (Vector2?)null;
                    if (walk.HasValue) Input.Move.Value = walk.Value;
                    for (int i = 0, n = Frames(F(a[2])); i < n; i++)
                    {
                        Keyboard.current.Hold(key);
                        Frame();
                    }
                    if (walk.HasValue) Input.Move.Value = Vector2.zero;
                    break;
                case "act":
                    Frame(a[1]);
                    break;
                case "scroll":
                    Mouse.current.Scroll(F(a[1]));
                    Frame();
                    break;
                case "move":
                    Input.Move.Value = new Vector2(F(a[1]), F(a[2]));
                    Wait(F(a[3]));
                    Input.Move.Value = Vector2.zero;
                    break;
                case "kill":
                    output.WriteLine(Kill(Parse<EnemyType>(a[1])));
                    Frame();
                    break;
                case "wait":
                    Wait(F(a[1]));
                    break;
                default:
                    output.Write(Command(line.Trim()));
                    break;
            }
            return true;
        }

        private static T Parse<T>(string s) where T : struct => (T)Enum.Parse(typeof(T), s, true);

        /// <summary>The nearest live enemy of the type dies through the game's own damage path.</summary>
        public static string Kill(EnemyType type)
        {
            Vector3 me = NewMovement.Instance ? NewMovement.Instance.transform.position : Vector3.zero;
            EnemyIdentifier eid = Object.FindObjectsOfType<EnemyIdentifier>()
                .Where(e => e.enemyType == type && !e.dead && !e.name.StartsWith("Possessed "))
                .OrderBy(e => Vector3.Distance(e.transform.position, me)).FirstOrDefault();
            if (!eid) return "no live " + type;
            eid.DeliverDamage(eid.gameObject, Vector3.zero, eid.transform.position, eid.health + 1f, false);
            return "killed " + type;
        }

        /// <summary>Appends a line to the plugin's command file, as an outside tool does, and waits for the answer.</summary>
        public static string Command(string line)
        {
            long before = File.Exists(OutPath) ? new FileInfo(OutPath).Length : 0;
            File.AppendAllText(CmdPath, line + "\n");
            for (int i = 0; i < 120 && File.Exists(CmdPath); i++) Frame();
            Frame();
            if (!File.Exists(OutPath)) return "";
            using var stream = new FileStream(OutPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(before, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }
    }
}
