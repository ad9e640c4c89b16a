/*
 * Holds shared arm and device placement values and lets a text command change them by part name.
 */
using UnityEngine;

namespace EnemyTransform;

// Live-tunable arm and device placement.
internal static class Pose
{
    public static Vector3 ArmPos = new Vector3(0.62f, -0.58f, 1.35f);
    public static Vector3 ArmDir = new Vector3(-0.6f, 0.35f, 0.7f);
    public static Vector3 ArmRot = Vector3.zero;
    public static float Roll = 270f;
    public static Vector3 DevPos = Vector3.zero;
    public static Vector3 DevRot = Vector3.zero;
    public static float DevScale = 1f;

    /// <summary>
    /// x, y and z are stored as given, with no range checks.
    /// </summary>
    public static string Set(string part, float x, float y, float z)
    {
        var v = new Vector3(x, y, z);
        // Part names match case-insensitively, and "roll" and "devscale" use only x. An unknown
        // part changes nothing and returns the list of valid parts; a known part returns the new
        // state from Dump.
        switch (part.ToLowerInvariant())
        {
            case "armpos": ArmPos = v; break;
            case "armrot": ArmRot = v; break;
            case "armdir": ArmDir = v; break;
            case "roll": Roll = x; break;
            case "devpos": DevPos = v; break;
            case "devrot": DevRot = v; break;
            case "devscale": DevScale = x; break;
            default: return "parts: armpos armdir armrot roll devpos devrot devscale";
        }
        return Dump();
    }

    public static string Dump() =>
        $"armpos={ArmPos} armdir={ArmDir} armrot={ArmRot} roll={Roll} devpos={DevPos} devrot={DevRot} devscale={DevScale}";
}
