/*
 * Harmony postfixes on the Guttertank's punch, rocket, mine and stop methods cue the first-person
 * arms after the tank's own method has run. Each postfix gets the arms through GtFp.Arms, so tanks
 * that are not puppets are left untouched. The windup and aim cues also require
 * GuttertankForm.Commanding. The strike, fire, mine and release cues do not.
 */
using EnemyTransform.Forms;
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform
{
    // First-person combat with the Guttertank: its own methods do the work, this only adds the arms.
    internal static class GtFp
    {
        /// <summary>
        /// Yields null for any tank that is not a puppet, and the ?. calls in the patches then do
        /// nothing.
        /// </summary>
        public static FirstPersonArms Arms(Guttertank g) => Puppet.Is(g) ? FirstPersonArms.Current : null;
    }

    [HarmonyPatch(typeof(Guttertank), "Punch")]
    internal static class GtFpPunchPrep
    {
        static void Postfix(Guttertank __instance)
        { if (GuttertankForm.Commanding) GtFp.Arms(__instance)?.GtPunchWindup(); }
    }

    [HarmonyPatch(typeof(Guttertank), "PunchActive")]
    internal static class GtFpPunch
    {
        static void Postfix(Guttertank __instance) { GtFp.Arms(__instance)?.GtPunch(); }
    }

    [HarmonyPatch(typeof(Guttertank), "PrepRocket")]
    internal static class GtFpAim
    {
        static void Postfix(Guttertank __instance)
        { if (GuttertankForm.Commanding) GtFp.Arms(__instance)?.GtAim(); }
    }

    [HarmonyPatch(typeof(Guttertank), "FireRocket")]
    internal static class GtFpFire
    {
        static void Postfix(Guttertank __instance) { GtFp.Arms(__instance)?.GtFire(); }
    }

    [HarmonyPatch(typeof(Guttertank), "PlaceMine")]
    internal static class GtFpMine
    {
        static void Postfix(Guttertank __instance) { GtFp.Arms(__instance)?.GtMine(); }
    }

    [HarmonyPatch(typeof(Guttertank), "StopAction")]
    internal static class GtFpRelease
    {
        /// <summary>
        /// There is no Commanding check here, so a puppet's arms are released after every
        /// StopAction, however the action began.
        /// </summary>
        static void Postfix(Guttertank __instance) { GtFp.Arms(__instance)?.Release(); }
    }
}
