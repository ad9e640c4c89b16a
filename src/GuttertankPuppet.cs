using EnemyTransform.Forms;
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EnemyTransform
{
    // A puppeted machine answers only to you: whatever it decides to do on its own is switched
    // off, your own commands switch it back on for as long as they run.
    [HarmonyPatch]
    internal static class GuttertankNoAutoAttacks
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // AccessTools.Method gives null when a name is missing, which then fails the patch.
            foreach (string m in new[] { "Punch", "PrepRocket", "PrepMine", "Halt" })
                yield return AccessTools.Method(typeof(Guttertank), m);
        }
        static bool Prefix(Guttertank __instance) =>
            !Puppet.Is(__instance) || GuttertankForm.Commanding;
    }

    // A puppet skips its periodic thinking, so it never wanders off on its own.
    [HarmonyPatch(typeof(Guttertank), "SlowUpdate")]
    internal static class GuttertankNoWander
    {
        static bool Prefix(Guttertank __instance) => !Puppet.Is(__instance);
    }

    // The walk animation follows the walk the puppet wants.
    [HarmonyPatch(typeof(Guttertank), "Update")]
    internal static class GuttertankWalkAnim
    {
        static void Postfix(Guttertank __instance)
        {
            if (__instance.gameObject.TryGetComponent(out Puppet p) && p.Anim)
                p.Anim.SetBool("Walking", p.WalkWanted);
        }
    }

    // A puppet's fall impact may deal damage; the window closes again when FallImpact ends.
    [HarmonyPatch(typeof(Guttertank), "FallImpact")]
    internal static class GuttertankSlipDamage
    {
        static void Prefix(Guttertank __instance) { if (Puppet.Is(__instance)) Puppet.AllowDamage = true; }
        /// <summary>
        /// Resets unconditionally, so the damage window also closes after an exception or for
        /// non-puppets.
        /// </summary>
        static void Finalizer() { Puppet.AllowDamage = false; }
    }

    // The puppet's rockets may hit every enemy type.
    [HarmonyPatch(typeof(Guttertank), "FireRocket")]
    internal static class GuttertankRocketOwner
    {
        static void Postfix(Guttertank __instance)
        {
            if (!Puppet.Is(__instance)) return;
            EnemyIdentifier eid = __instance.GetComponent<EnemyIdentifier>();
            // Scans every grenade in the scene for those fired by this puppet; cost grows with the
            // number of grenades.
            foreach (Grenade g in Object.FindObjectsOfType<Grenade>())
                if (g.originEnemy == eid) g.ignoreEnemyType.Clear();
        }
    }
}
