/*
 * The BepInEx entry point binds the settings, loads the unlocks and applies every Harmony patch.
 * It then creates one hidden, persistent object carrying the Transformation and WristDevice
 * components, plus DebugBridge when debug mode is on. Prefabs finds the game's spawnable objects
 * database, caches it, and looks up enemy entries and prefabs by enemy type.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace EnemyTransform
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake.
        /// </summary>
        public const string Guid = "teldavio.ultratrix";
        public const string Name = "Ultratrix";
        public const string Version = "1.0.0";

        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static ConfigEntry<float> DropChance;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<Key> TurnBackKey;
        internal static ConfigEntry<Key> SlotKey;
        internal static ConfigEntry<Key> ViewKey;
        internal static ConfigEntry<bool> ThirdPersonDefault;
        internal static ConfigEntry<float> CameraDistance;
        internal static ConfigEntry<bool> DebugMode;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            DropChance = Config.Bind("Cards", "DropChance", 0.1f,
                "Chance (0-1) that a killed enemy drops its Enemy Card.");
            Cooldown = Config.Bind("Transformation", "Cooldown", 10f,
                "Cooldown after a transformation ends, in seconds.");
            TurnBackKey = Config.Bind("Controls", "TurnBackKey", Key.T,
                "Turn back into V1 while transformed.");
            ViewKey = Config.Bind("Controls", "CameraViewKey", Key.F7,
                "Switch between first-person and third-person view while transformed.");
            ThirdPersonDefault = Config.Bind("Camera", "ThirdPersonByDefault", false,
                "Start transformations in third person instead of first person.");
            SlotKey = Config.Bind("Controls", "WristDeviceSlotKey", Key.Digit7,
                "Equip the wrist device (its own weapon slot 7).");
            CameraDistance = Config.Bind("Camera", "Distance", 6f,
                "Third-person camera distance while transformed.");
            DebugMode = Config.Bind("Debug", "Enabled", false,
                "Developer test commands (BepInEx/config/Ultratrix.cmd). Leave off.");
            Unlocks.Load();
            // PatchAll with no argument applies every [HarmonyPatch] class in this assembly.
            new Harmony(Guid).PatchAll();
            var go = new GameObject(Name);
            DontDestroyOnLoad(go);
            // DontDestroyOnLoad keeps the object across scene loads. HideAndDontSave keeps it out
            // of the hierarchy and out of saved scenes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Transformation>();
            go.AddComponent<WristDevice>();
            // DebugBridge is added only when debug mode was on at load, so turning the setting on
            // later has no effect until the next load.
            if (DebugMode.Value) go.AddComponent<DebugBridge>();
            Log.LogInfo($"{Name} {Version} loaded. {Unlocks.Count} enemies unlocked.");
        }
    }

    internal static class Prefabs
    {
        /// <summary>
        /// Cached after the first successful search. It stays null while no database is found, so
        /// each later call searches again.
        /// </summary>
        static SpawnableObjectsDatabase db;

        public static GameObject Get(EnemyType type)
        {
            SpawnableObject so = Spawnable(type);
            return so ? so.gameObject : null;
        }

        // The enemy's entry in the game's spawnable objects database.
        public static SpawnableObject Spawnable(EnemyType type)
        {
            // The first database with a non-empty enemies array is taken, so an empty one found
            // earlier is passed over.
            if (!db) db = Resources.FindObjectsOfTypeAll<SpawnableObjectsDatabase>()
                .FirstOrDefault(d => d.enemies != null && d.enemies.Length > 0);
            if (!db) { Plugin.Log.LogWarning("SpawnableObjectsDatabase not found"); return null; }
            // Returns the first entry whose type matches and whose gameObject is set, or null.
            // When types repeat, the earlier entry wins.
            return db.enemies.FirstOrDefault(e => e && e.enemyType == type && e.gameObject);
        }

        // Every enemy in the database, with its prefab name.
        public static string Describe()
        {
            // Get is called only to fill the cache. Its result is discarded, and Filth is simply a
            // type to look up.
            if (!db) Get(EnemyType.Filth);
            if (!db) return "no database";
            // Null entries are skipped, and an entry without a prefab is listed as "null".
            return string.Join(", ", db.enemies.Where(e => e).Select(e =>
                $"{e.enemyType}:{(e.gameObject ? e.gameObject.name : "null")}"));
        }
    }
}
