// Stand-in for ScriptHookVDotNet's GTA.UI.Screen: the subtitle is kept by the stand-in world
// and printed by the host.
namespace GTA.UI
{
    public static class Screen
    {
        public static void ShowSubtitle(string message, int duration = 2500)
        {
            SHVDN.GameWorld.ShowSubtitle(message, duration);
        }
    }
}
