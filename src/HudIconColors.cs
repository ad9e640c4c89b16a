using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace EnemyTransform;

// While a device weapon is held, show its HUD picture untinted with a glowing border.
[HarmonyPatch(typeof(WeaponHUD), "UpdateImage")]
internal static class HudIconColors
{
    public static Color Glow = Color.red;

    /// <summary>
    /// Captured once from the first image seen and reused afterwards, so leaving device mode can
    /// restore the game's own setting.
    /// </summary>
    private static bool? originalAspect;

    private static void Postfix(WeaponHUD __instance)
    {
        var image = __instance.GetComponent<Image>();
        var border = __instance.transform.childCount > 0
            ? __instance.transform.GetChild(0).GetComponent<Image>()
            : null;
        if (!image) return;
        // The game forces icons to fit their slot; device pictures can be any shape.
        originalAspect ??= image.preserveAspect;
        var gun = MonoSingleton<GunControl>.Instance;
        // The plain device silhouette is excluded, so only a device's own picture gets the
        // untinted, glowing treatment.
        bool device = gun && gun.currentWeapon && gun.currentWeapon.GetComponent<DeviceWeapon>()
                      && image.sprite != Icons.Device;
        image.preserveAspect = device || originalAspect.Value;
        if (border) border.preserveAspect = image.preserveAspect;
        // Non-device icons keep whatever colour the game set; only their aspect setting is
        // restored.
        if (!device) return;
        image.color = Color.white;
        if (border) border.color = new Color(Glow.r, Glow.g, Glow.b, 0.8f);
    }
}
