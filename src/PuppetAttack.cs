namespace EnemyTransform;

/// <summary>
/// Marks enemy code that is acting as the possessing player.
/// Thread-local, so it only covers the code running under it.
/// </summary>
internal static class PuppetAttack
{
    /// <summary>
    /// Each thread has its own copy, which starts false.
    /// </summary>
    [System.ThreadStatic]
    public static bool Active;
}
