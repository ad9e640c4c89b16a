using HarmonyLib;
using UnityEngine;

namespace EnemyTransform;

// While a device weapon is held, keep the mouse wheel away from the gun selector.
[HarmonyPatch(typeof(GunControl), "Update")]
internal static class DeviceOwnsScrollWheel
{
    private static readonly AccessTools.FieldRef<GunControl, float> scrollCooldown =
        AccessTools.FieldRefAccess<GunControl, float>("scrollCooldown");

    private static void Prefix(GunControl __instance)
    {
        // Runs before every Update and refills the cooldown each frame, so it never runs out while
        // a device is held.
        if (__instance.currentWeapon && __instance.currentWeapon.GetComponent<DeviceWeapon>())
            scrollCooldown(__instance) = 1f;
    }
}
