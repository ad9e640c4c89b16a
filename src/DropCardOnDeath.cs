/*
 * After the game finishes an enemy's death, this may drop a card for that enemy's type. It skips
 * puppets, kills that don't count, types already unlocked, and types that already have a card on
 * the ground.
 */
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform;

[HarmonyPatch(typeof(EnemyIdentifier), "ProcessDeath")]
internal static class DropCardOnDeath
{
    private static void Postfix(EnemyIdentifier __instance)
    {
        if (__instance.puppet || __instance.dontCountAsKills || Puppet.Is(__instance)) return;
        if (Unlocks.Has(__instance.enemyType) || EnemyCard.OnGround(__instance.enemyType)) return;
        // Random.value lies in [0,1], so a DropChance of 0.25 drops on about one death in four,
        // and 0 never drops.
        if (Random.value >= Plugin.DropChance.Value) return;
        var pos = __instance.overrideCenter
            ? __instance.overrideCenter.position
            : __instance.transform.position + Vector3.up * 1.5f;
        EnemyCard.Spawn(__instance.enemyType, pos);
        Plugin.Log.LogInfo($"{__instance.enemyType} dropped a card");
    }
}
