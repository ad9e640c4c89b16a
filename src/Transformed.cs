/*
 * While a transformation is active, prefixes skip the fist and hook-arm methods, so punching and
 * whiplash are off. Transformed.Now is the shared test.
 */
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform
{
    internal static class Transformed
    {
        public static bool Now => Transformation.Instance && Transformation.Instance.Active;
    }

    // Your arm is yours while transformed: no fist, no punch, no whiplash.
    [HarmonyPatch(typeof(FistControl), "YesFist")]
    internal static class NoFistWhileTransformed
    {
        static bool Prefix() => !Transformed.Now;
    }
    [HarmonyPatch(typeof(FistControl), "Update")]
    internal static class NoPunchWhileTransformed
    {
        static bool Prefix() => !Transformed.Now;
    }
    [HarmonyPatch(typeof(HookArm), "Update")]
    internal static class NoWhiplashWhileTransformed
    {
        static bool Prefix(HookArm __instance)
        {
            if (!Transformed.Now) return true;
            // A hook that is not Ready is cancelled first, so it is not left mid-use while its
            // Update and FixedUpdate are skipped.
            if (__instance.state != HookState.Ready) __instance.Cancel();
            return false;
        }
    }
    [HarmonyPatch(typeof(HookArm), "FixedUpdate")]
    internal static class NoWhiplashPhysicsWhileTransformed
    {
        static bool Prefix() => !Transformed.Now;
    }
}
