/*
 * A prefix on the Minos physics step marks a puppet as grounded when a solid surface lies just
 * below it, and Support.Under does that test with a downward sphere cast. It only checks when the
 * game's own ground check reports no ground, the puppet is not jumping, and its upward speed is at
 * most 1.
 */
using HarmonyLib;
using UnityEngine;

namespace EnemyTransform
{
    #region Grounded means supported
    // The game's own ground test can miss a thin edge, so while the puppet is neither jumping nor
    // rising, a floor is looked for directly under it.
    [HarmonyPatch(typeof(MinosPrime), "CustomPhysics")]
    internal static class MinosGroundOnAnySurface
    {
        static readonly AccessTools.FieldRef<MinosPrime, GroundCheckEnemy> gce =
            AccessTools.FieldRefAccess<MinosPrime, GroundCheckEnemy>("gce");
        static readonly AccessTools.FieldRef<MinosPrime, bool> jumping =
            AccessTools.FieldRefAccess<MinosPrime, bool>("jumping");
        static readonly AccessTools.FieldRef<MinosPrime, Rigidbody> rb =
            AccessTools.FieldRefAccess<MinosPrime, Rigidbody>("rb");
        static void Prefix(MinosPrime __instance)
        {
            if (!Puppet.Is(__instance)) return;
            GroundCheckEnemy g = gce(__instance);
            Rigidbody body = rb(__instance);
            if (!g || g.onGround || jumping(__instance) || (body && body.velocity.y > 1f)) return;
            // This only ever sets onGround to true and never clears it.
            if (Support.Under(__instance.transform, 0.6f)) g.onGround = true;
        }
    }
    internal static class Support
    {
        public static bool Under(Transform t, float depth)
        {
            NewMovement nm = MonoSingleton<NewMovement>.Instance;
            // The cast starts 0.75 above the transform and travels 0.75 plus depth downward. With
            // depth 0.6, its centre reaches 0.6 below the transform, plus the 0.4 radius. Hits on
            // the object's own hierarchy or on the player do not count, and neither do hits on
            // bodies that physics moves (non-kinematic rigidbodies).
            foreach (RaycastHit h in Physics.SphereCastAll(t.position + Vector3.up * 0.75f, 0.4f,
                Vector3.down, 0.75f + depth, ~0, QueryTriggerInteraction.Ignore))
                if (h.collider && !h.collider.transform.IsChildOf(t.root)
                    && !(nm && h.collider.transform.IsChildOf(nm.transform))
                    && (!h.collider.attachedRigidbody || h.collider.attachedRigidbody.isKinematic))
                    return true;
            return false;
        }
    }
    #endregion
}
