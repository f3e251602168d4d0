// Stand-in for ScriptHookVDotNet's v3 API and the game behind it: not the real ScriptHookVDotNet3.dll.
namespace GTA.UI
{
    public static class Notification
    {
        // The message is kept for the host to show; the number is its place among them
        public static int PostTicker(string message, bool isImportant, bool cacheMessage = true)
        {
            // Both flags are ignored here, unlike the library.
            Host.Notifications.Add(message);
            return Host.Notifications.Count;
        }
    }

    public static class Screen
    {
        // The stand-in renders no screen, so there is nothing to fade
        public static void FadeOut(int time)
        {
        }

        public static void FadeIn(int time)
        {
        }
    }
}
