using HarmonyLib;
using UnityEngine;

namespace EnemyTransform
{
    // The puppet's own rockets and mines never go off on the player or on the puppet itself,
    // and their blasts are marked as the puppet's so they spare the player.

    #region Shared

    internal static class PuppetOwned
    {
        /// <summary>
        /// The owner must exist and be a puppet; a null owner returns false.
        /// </summary>
        public static bool Is(EnemyIdentifier owner) =>
            owner && Puppet.Is(owner);

        // A hit on the player, anything under the player, or anything under the owner.
        public static bool IsV1OrOwner(Collider other, EnemyIdentifier owner)
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            // Colliders anywhere under the player's object count too, not only the one tagged
            // Player.
            if (other.CompareTag("Player") || (nm && other.transform.IsChildOf(nm.transform)))
                return true;
            return owner && other.transform.IsChildOf(owner.transform);
        }
    }

    #endregion

    #region Rocket (Grenade)

    [HarmonyPatch(typeof(Grenade), "OnTriggerEnter")]
    internal static class PuppetRocketTrigger
    {
        static bool Prefix(Grenade __instance, Collider other) =>
            !PuppetOwned.Is(__instance.originEnemy) || !PuppetOwned.IsV1OrOwner(other, __instance.originEnemy);
    }

    [HarmonyPatch(typeof(Grenade), "OnCollisionEnter")]
    internal static class PuppetRocketCollision
    {
        static bool Prefix(Grenade __instance, Collision collision) =>
            !PuppetOwned.Is(__instance.originEnemy) || !PuppetOwned.IsV1OrOwner(collision.collider, __instance.originEnemy);
    }

    [HarmonyPatch(typeof(Grenade), "Explode")]
    internal static class PuppetRocketExplosion
    {
        static void Prefix(Grenade __instance)
        { if (PuppetOwned.Is(__instance.originEnemy)) Hazards.Mark(__instance.transform.position); }
    }

    #endregion

    #region Landmine

    // A puppet's mine ignores the player and its owner, and arms at once when a living enemy
    // other than a puppet steps on it.
    [HarmonyPatch(typeof(Landmine), "OnTriggerEnter")]
    internal static class PuppetMineTrigger
    {
        static readonly AccessTools.FieldRef<Landmine, bool> activated =
            AccessTools.FieldRefAccess<Landmine, bool>("activated");
        static bool Prefix(Landmine __instance, Collider other)
        {
            if (!PuppetOwned.Is(__instance.originEnemy)) return true;
            // Returns false for the player too, not only the owner.
            if (PuppetOwned.IsV1OrOwner(other, __instance.originEnemy)) return false; // owner touch
            // Layers 10 and 11 are checked for an enemy hit part; dead enemies and other puppets
            // do not set it off.
            if (!activated(__instance) &&
                (other.gameObject.layer == 10 || other.gameObject.layer == 11) &&
                other.TryGetComponent(out EnemyIdentifierIdentifier eii) &&
                eii.eid && !eii.eid.dead && !Puppet.Is(eii.eid))
            { __instance.Activate(1f); return false; }
            return true;
        }
    }

    [HarmonyPatch(typeof(Landmine), "Explode", new[] { typeof(bool) })]
    internal static class PuppetMineExplosion
    {
        static void Prefix(Landmine __instance)
        { if (PuppetOwned.Is(__instance.originEnemy)) Hazards.Mark(__instance.transform.position); }
    }

    #endregion
}
