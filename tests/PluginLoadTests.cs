/*
 * Checks that loading the plugin writes every setting to its config file, reads the unlocks file,
 * patches each method its patch classes name, and leaves a hidden object alive across level loads.
 * The patch targets are found by reflection over the plugin's assembly, so a new patch class is
 * checked without any change to the test.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace EnemyTransform.Tests
{
    public class PluginLoadTests : GameTest
    {
        // Every method that a [HarmonyPatch] class of the plugin names.
        private static IEnumerable<MethodBase> Targets()
        {
            foreach (System.Type t in typeof(Plugin).Assembly.GetTypes())
            {
                var attrs = t.GetCustomAttributes<HarmonyPatch>().ToList();
                if (attrs.Count == 0) continue;
                // A class with a TargetMethods method names its own targets. Otherwise the class's
                // attributes are merged into one declaring type, method name and argument list.
                MethodInfo many = t.GetMethod("TargetMethods", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
                if (many != null)
                {
                    foreach (MethodBase m in (IEnumerable<MethodBase>)many.Invoke(null, null)) yield return m;
                    continue;
                }
                HarmonyMethod info = HarmonyMethod.Merge(attrs.Select(a => a.info).ToList());
                yield return AccessTools.Method(info.declaringType, info.methodName, info.argumentTypes);
            }
        }

        [Fact]
        public void PluginLoads()
        {
            Game.Start();

            string cfg = File.ReadAllText(Path.Combine(Game.Config, Plugin.Guid + ".cfg"));
            foreach (string key in new[] { "DropChance", "Cooldown", "TurnBackKey", "CameraViewKey", "ThirdPersonByDefault",
                         "WristDeviceSlotKey", "Distance", "Enabled = true" })
                Assert.Contains(key, cfg);
            // Game.Start wrote Stray, an empty line and an unknown name to the unlocks file, so
            // only Stray is loaded.
            Assert.Equal(new[] { EnemyType.Stray }, Game.UnlockedAtLoad);

            List<MethodBase> targets = Targets().ToList();
            Assert.NotEmpty(targets);
            foreach (MethodBase m in targets)
                Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(m).Owners);

            // The persistent object outlived the level load and carries the plugin's parts.
            GameObject keeper = Transformation.Instance.gameObject;
            // A valid scene after Game.Start loaded the level shows that the object survived the
            // load.
            Assert.True(keeper.scene.IsValid());
            Assert.Equal(HideFlags.HideAndDontSave, keeper.hideFlags);
            Assert.NotNull(keeper.GetComponent<WristDevice>());
            Assert.NotNull(keeper.GetComponent<DebugBridge>());
            Assert.Contains("[Info   :Ultratrix] Ultratrix 1.0.0 loaded. 1 enemies unlocked.", Game.Log);
        }
    }
}
