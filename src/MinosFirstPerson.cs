/*
 * Harmony patches for the puppeted Minos. One gives its air raycast attack a temporary collider to
 * hit when no environment lies along the aim, and removes it as soon as the attack returns or
 * throws. The rest are postfixes on attack methods that cue the first-person arms. They share
 * MinosFp.Current: Combo, Boxing and DownSwing set it, SnakeSwingStart reads it to choose a punch,
 * a swing or an overhead strike, and StopAction resets it to None. Each of them does nothing when
 * the Minos is not a puppet.
 */
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform
{
    // His air raycast only lands when there is anything within range, so above the arena it rays
    // into nothing and drops the attack. A temporary wall along the aim gives it something to hit.
    [HarmonyPatch(typeof(MinosPrime), "AirRaycastAttack")]
    internal static class MinosAirAttackBackstop
    {
        /// <summary>
        /// The out __state carries the created wall from this prefix to the finalizer. It is set to
        /// null first, so every early return leaves the finalizer nothing to destroy.
        /// </summary>
        static void Prefix(MinosPrime __instance, Vector3 direction, out GameObject __state)
        {
            __state = null;
            if (!Puppet.Is(__instance) || !__instance.aimingBone) return;
            Vector3 origin = __instance.aimingBone.position;
            // A real environment surface already lies along the aim within 250 units, so no wall
            // is made.
            if (Physics.Raycast(origin, direction, 250f, LayerMaskDefaults.Get(LMD.Environment))) return;
            var wall = new GameObject("MinosBackstop") { layer = 8 };
            // The wall stands 100 units out along the aim and faces back toward the origin. The 80
            // by 80 box also catches the ray when it is not aimed at the wall's centre.
            wall.transform.SetPositionAndRotation(origin + direction.normalized * 100f, Quaternion.LookRotation(-direction));
            wall.AddComponent<BoxCollider>().size = new Vector3(80f, 80f, 1f);
            // This pushes the new transform to the physics scene now, so a raycast later in this
            // same call can hit the wall.
            Physics.SyncTransforms();
            __state = wall;
        }
        /// <summary>
        /// A finalizer runs whether the attack returns or throws, so the wall is removed within the
        /// same call. DestroyImmediate takes it out at once rather than at the end of the frame.
        /// </summary>
        static void Finalizer(GameObject __state)
        {
            if (__state) Object.DestroyImmediate(__state);
        }
    }

    // First-person combat with the puppet Minos. The puppet's own methods still deal the
    // damage; this only adds the arms.
    internal static class MinosFp
    {
        public enum Mode { None, Combo, Boxing, Overhead }
        /// <summary>
        /// Stays at its last value until a StopAction of a puppet clears it, so a swing uses the
        /// mode of the most recent Combo, Boxing or DownSwing.
        /// </summary>
        public static Mode Current;

        public static FirstPersonArms Arms(MinosPrime mp)
        {
            return Puppet.Is(mp) ? FirstPersonArms.Current : null;
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "Combo")]
    internal static class MinosFpCombo
    {
        static void Postfix(MinosPrime __instance)
        {
            if (MinosFp.Arms(__instance) != null) MinosFp.Current = MinosFp.Mode.Combo;
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "Boxing")]
    internal static class MinosFpBoxing
    {
        static void Postfix(MinosPrime __instance)
        {
            if (MinosFp.Arms(__instance) != null) MinosFp.Current = MinosFp.Mode.Boxing;
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "DownSwing")]
    internal static class MinosFpDownSwing
    {
        static void Postfix(MinosPrime __instance)
        {
            var arms = MinosFp.Arms(__instance);
            if (arms == null) return;
            MinosFp.Current = MinosFp.Mode.Overhead;
            arms.OverheadWindup();
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "SnakeSwingStart")]
    internal static class MinosFpSwing
    {
        static void Postfix(MinosPrime __instance, int limb)
        {
            var arms = MinosFp.Arms(__instance);
            if (arms == null) return;
            // An out-of-range limb or a missing array falls back to the right side, because side
            // defaults to 1.
            Transform tr = __instance.swingLimbs != null && limb >= 0 && limb < __instance.swingLimbs.Length
                ? __instance.swingLimbs[limb] : null;
            // Only a limb whose name contains "Left", matched case-sensitively, gives -1. For
            // example, limb 5 with three swing limbs gives null and so side 1.
            int side = tr && tr.name.Contains("Left") ? -1 : 1;
            switch (MinosFp.Current)
            {
                case MinosFp.Mode.Boxing: arms.Punch(side); break;
                // In overhead mode the limb is ignored, and both sides strike, left (-1) then
                // right (1).
                case MinosFp.Mode.Overhead:
                    arms.OverheadStrike(-1);
                    arms.OverheadStrike(1);
                    break;
                default: arms.Swing(side); break;
            }
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "UppercutActivate")]
    internal static class MinosFpUppercut
    {
        static void Postfix(MinosPrime __instance)
        {
            MinosFp.Arms(__instance)?.Uppercut();
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "ProjectileCharge")]
    internal static class MinosFpCharge
    {
        static void Postfix(MinosPrime __instance)
        {
            MinosFp.Arms(__instance)?.Charge();
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "ProjectileShoot")]
    internal static class MinosFpThrow
    {
        static void Postfix(MinosPrime __instance)
        {
            MinosFp.Arms(__instance)?.Throw();
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "Dropkick")]
    internal static class MinosFpDropkick
    {
        static void Postfix(MinosPrime __instance)
        {
            MinosFp.Arms(__instance)?.Brace();
        }
    }

    /// <summary>
    /// The dropkick and the rider kick share the same Brace pose.
    /// </summary>
    [HarmonyPatch(typeof(MinosPrime), "RiderKick")]
    internal static class MinosFpRiderKick
    {
        static void Postfix(MinosPrime __instance)
        {
            MinosFp.Arms(__instance)?.Brace();
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "DropAttack")]
    internal static class MinosFpDropAttack
    {
        static void Postfix(MinosPrime __instance)
        {
            MinosFp.Arms(__instance)?.SlamWindup();
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "DropAttackActivate")]
    internal static class MinosFpSlam
    {
        static void Postfix(MinosPrime __instance)
        {
            MinosFp.Arms(__instance)?.Slam();
        }
    }

    [HarmonyPatch(typeof(MinosPrime), "Jump")]
    internal static class MinosFpJump
    {
        static void Postfix(MinosPrime __instance)
        {
            MinosFp.Arms(__instance)?.Hop();
        }
    }

    /// <summary>
    /// Resetting Current here keeps a later swing from reusing the mode of a finished attack.
    /// </summary>
    [HarmonyPatch(typeof(MinosPrime), "StopAction")]
    internal static class MinosFpRelease
    {
        static void Postfix(MinosPrime __instance)
        {
            FirstPersonArms arms = MinosFp.Arms(__instance);
            if (arms == null) return;
            MinosFp.Current = MinosFp.Mode.None;
            arms.Release();
        }
    }
}
