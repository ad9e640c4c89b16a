/*
 * Patches that keep the puppeted Minos's own hazards away from the player. A prefix and a
 * finalizer wrap each listed attack method. While one runs for a puppet, Hazards.Scope is true:
 * projectiles woken then become friendly and any launch of the player is skipped. The puppet's
 * position goes to Hazards.Mark on entry and on exit. Explosions and shockwaves that start during
 * a transformation, and that Hazards.FromPuppet places at the puppet, have their player-hit flag
 * set before Start runs.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EnemyTransform
{
    // Marks every hazardous thing the puppet Minos makes (punch explosions, shockwaves, air strikes,
    // slams, rubble, rocks) as friendly and harmless to the player.
    [HarmonyPatch]
    internal static class MinosHazardScope
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (string name in new[] { "ProjectileShoot", "Explosion", "AirRaycastAttack",
                "UppercutActivate", "SnakeSwingStart", "Rubble", "DropAttackActivate",
                "RiderKickActivate", "Jump", "Teleport" })
            {
                var m = AccessTools.Method(typeof(MinosPrime), name);
                // Names not found on MinosPrime are skipped rather than yielded as null.
                if (m != null) yield return m;
            }
        }
        static void Prefix(MinosPrime __instance, out bool __state)
        {
            __state = Puppet.Is(__instance);
            if (__state)
            {
                Hazards.Scope = true;
                Hazards.Mark(__instance.transform.position);
            }
        }
        /// <summary>
        /// The finalizer runs even if the method throws, so Scope is cleared. __state keeps a call
        /// for a non-puppet from clearing a Scope it never set.
        /// </summary>
        static void Finalizer(MinosPrime __instance, bool __state)
        {
            if (!__state) return;
            Hazards.Scope = false;
            Hazards.Mark(__instance.transform.position);
        }
    }

    [HarmonyPatch(typeof(Projectile), "Awake")]
    internal static class PuppetProjectilesAreFriendly
    {
        static void Postfix(Projectile __instance)
        {
            if (Hazards.Scope) __instance.friendly = true;
        }
    }

    // The puppet's own explosions spare the player while transformed.
    [HarmonyPatch(typeof(Explosion), "Start")]
    internal static class PuppetExplosionsSparePlayer
    {
        static void Prefix(Explosion __instance)
        {
            if (Transformation.Instance && Transformation.Instance.Active
                && Hazards.FromPuppet(__instance.transform.position))
                hasHitPlayer(__instance) = true;
        }
        static readonly AccessTools.FieldRef<Explosion, bool> hasHitPlayer =
            AccessTools.FieldRefAccess<Explosion, bool>("hasHitPlayer");
    }

    [HarmonyPatch(typeof(PhysicalShockwave), "Start")]
    internal static class PuppetShockwavesSparePlayer
    {
        static void Prefix(PhysicalShockwave __instance)
        {
            if (Transformation.Instance && Transformation.Instance.Active
                && Hazards.FromPuppet(__instance.transform.position))
                __instance.hasHurtPlayer = true;
        }
    }

    // The puppet's attacks never launch the player.
    [HarmonyPatch(typeof(NewMovement), "LaunchFromPoint")]
    internal static class PuppetAttackNoPlayerLaunch
    {
        /// <summary>
        /// Skips every launch while any scoped method runs, whoever asked for it.
        /// </summary>
        static bool Prefix() => !Hazards.Scope;
    }
}
