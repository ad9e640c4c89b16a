namespace EnemyTransform
{
    internal static class Hud
    {
        // Shows a message on the game's HUD, or logs it when there is none.
        public static void Toast(string msg)
        {
            HudMessageReceiver receiver = MonoSingleton<HudMessageReceiver>.Instance;
            if (receiver)
            {
                // Empty strings and zero delay use the receiver's defaults for the remaining
                // arguments.
                receiver.SendHudMessage(msg, "", "", 0, false, false, true);
                return;
            }
            // Without a HUD, for example outside a level, the message only reaches the log.
            Plugin.Log.LogInfo(msg);
        }

        public static void Draw()
        {
            FormHud.Ensure();
        }
    }
}
