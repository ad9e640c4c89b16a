/*
 * Harmony patches that hand control of puppeted enemies to the player. A prefix that returns false
 * skips the game's method, so a puppet's own Update, FixedUpdate, pathfinding and Minos attack
 * picking stop, while other enemies run them normally. A puppet's melee swings are kept off the
 * player and past the hurt-exception check through the PuppetAttack.Active flag. DeliverDamage on
 * a puppet is blocked unless Puppet.AllowDamage is set, and while a transformation is active the
 * player's own jump, dodge and slide are skipped and damage goes to the form.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using EnemyTransform.Forms;

namespace EnemyTransform
{
    // A puppet's own AI does not run: the player drives it.
    [HarmonyPatch(typeof(Enemy), "Update")]
    internal static class SkipEnemyUpdate
    {
        private static bool Prefix(Enemy __instance)
        {
            return !Puppet.Is(__instance);
        }
    }

    [HarmonyPatch(typeof(Enemy), "FixedUpdate")]
    internal static class SkipEnemyFixedUpdate
    {
        private static bool Prefix(Enemy __instance)
        {
            return !Puppet.Is(__instance);
        }
    }

    [HarmonyPatch(typeof(ZombieMelee), "Update")]
    internal static class SkipFilthUpdate
    {
        private static bool Prefix(ZombieMelee __instance)
        {
            return !Puppet.Is(__instance);
        }
    }

    [HarmonyPatch(typeof(ZombieMelee), "FixedUpdate")]
    internal static class SkipFilthFixedUpdate
    {
        private static bool Prefix(ZombieMelee __instance)
        {
            return !Puppet.Is(__instance);
        }
    }

    [HarmonyPatch(typeof(ZombieMelee), "JumpStart")]
    internal static class FilthJumpStart
    {
        /// <summary>
        /// For a puppeted Filth the Filth form handles the jump start; any other Filth runs the
        /// game's JumpStart.
        /// </summary>
        private static bool Prefix(ZombieMelee __instance)
        {
            Puppet puppet;
            if (!__instance.TryGetComponent<Puppet>(out puppet))
                return true;
            ((FilthForm)Form.For(EnemyType.Filth)).JumpStart(puppet, __instance);
            return false;
        }
    }

    // A puppet's swings never hit the player wearing it.
    [HarmonyPatch(typeof(SwingCheck2), "CheckCollision")]
    internal static class PuppetSwingIgnoresPlayer
    {
        /// <summary>
        /// Reads the private eid field through a cached field reference instead of reflection on
        /// each call.
        /// </summary>
        private static readonly AccessTools.FieldRef<SwingCheck2, EnemyIdentifier> eid =
            AccessTools.FieldRefAccess<SwingCheck2, EnemyIdentifier>("eid");

        private static bool Prefix(SwingCheck2 __instance, Collider other)
        {
            // Skips the collision check only when both conditions hold: the swing belongs to a
            // puppet and the collider is tagged Player.
            return !Puppet.Is(eid(__instance)) || !other.CompareTag("Player");
        }
    }

    [HarmonyPatch(typeof(SwingCheck2), "Start")]
    internal static class PuppetSwingType
    {
        private static readonly AccessTools.FieldRef<SwingCheck2, EnemyIdentifier> eid =
            AccessTools.FieldRefAccess<SwingCheck2, EnemyIdentifier>("eid");
        private static readonly AccessTools.FieldRef<SwingCheck2, EnemyType> type =
            AccessTools.FieldRefAccess<SwingCheck2, EnemyType>("type");

        /// <summary>
        /// Runs after Start, so for puppet swings it overwrites the type that Start set; other
        /// swings keep theirs.
        /// </summary>
        private static void Postfix(SwingCheck2 __instance)
        {
            if (Puppet.Is(eid(__instance)))
                type(__instance) = (EnemyType)(-1);
        }
    }

    [HarmonyPatch(typeof(SwingCheck2), "CheckEidCollision")]
    internal static class PuppetSwingScope
    {
        private static readonly AccessTools.FieldRef<SwingCheck2, EnemyIdentifier> eid =
            AccessTools.FieldRefAccess<SwingCheck2, EnemyIdentifier>("eid");

        private static void Prefix(SwingCheck2 __instance)
        {
            // Set on entry and cleared in the Finalizer, which Harmony runs even when the method
            // throws, so the flag cannot stay on after the call. It is a plain static, so it
            // covers any CheckHurtException call made during this one.
            PuppetAttack.Active = Puppet.Is(eid(__instance));
        }

        private static void Finalizer()
        {
            PuppetAttack.Active = false;
        }
    }

    [HarmonyPatch]
    internal static class NoHurtExceptionForPuppet
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Covers every overload named CheckHurtException that is declared on EnemyIdentifier.
            return AccessTools.GetDeclaredMethods(typeof(EnemyIdentifier))
                .FindAll(m => m.Name == "CheckHurtException");
        }

        private static bool Prefix(ref bool __result)
        {
            if (!PuppetAttack.Active)
                return true;
            // Forcing false and skipping the original means no hurt exception applies to targets
            // of a puppet's swing.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemyIdentifier), "DeliverDamage")]
    internal static class PuppetDamageGate
    {
        private static bool Prefix(EnemyIdentifier __instance)
        {
            // Damage to a puppet goes through only while Puppet.AllowDamage is set.
            return !Puppet.Is(__instance) || Puppet.AllowDamage;
        }
    }

    // While transformed, hits on the player land on the form instead.
    [HarmonyPatch(typeof(NewMovement), "GetHurt")]
    internal static class RedirectHurtToForm
    {
        private static bool Prefix(NewMovement __instance, int damage, bool explosion)
        {
            // Hazards.Scope drops the hit outright, even when no transformation is active, because
            // it is checked first.
            if (Hazards.Scope)
                return false;
            Transformation transformation = Transformation.Instance;
            // The hit falls through to the game when there is no transformation, the
            // transformation is inactive, the player is already dead, or the damage is not
            // positive; a 0-damage call, for example, still runs normally.
            if (!transformation || !transformation.Active || __instance.dead || damage <= 0)
                return true;
            transformation.TakeHit(damage, explosion);
            return false;
        }
    }

    [HarmonyPatch(typeof(NewMovement), "Jump")]
    internal static class NoV1JumpWhileTransformed
    {
        private static bool Prefix()
        {
            // Transformation.Instance is tested with Unity's object-to-bool conversion, so a
            // destroyed instance counts as absent and V1's jump works again. Dodge and StartSlide
            // use the same test.
            return !Transformation.Instance || !Transformation.Instance.Active;
        }
    }

    [HarmonyPatch(typeof(NewMovement), "Dodge")]
    internal static class NoV1DodgeWhileTransformed
    {
        private static bool Prefix()
        {
            return !Transformation.Instance || !Transformation.Instance.Active;
        }
    }

    [HarmonyPatch(typeof(NewMovement), "StartSlide")]
    internal static class NoV1SlideWhileTransformed
    {
        private static bool Prefix()
        {
            return !Transformation.Instance || !Transformation.Instance.Active;
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "PickGroundedAttack")]
    internal static class MinosNoAutoGroundAttack
    {
        private static bool Prefix(MinosPrime __instance)
        {
            return !Puppet.Is(__instance);
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "PickAirAttack")]
    internal static class MinosNoAutoAirAttack
    {
        private static bool Prefix(MinosPrime __instance)
        {
            return !Puppet.Is(__instance);
        }
    }

    [HarmonyPatch(typeof(Enemy), "SetDestination")]
    internal static class PuppetNoPathfinding
    {
        private static bool Prefix(Enemy __instance)
        {
            return !Puppet.Is(__instance);
        }
    }
}
