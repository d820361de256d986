/*
 * Stand-in for ScriptHookVDotNet's GTA.UI, not the real library: notifications and subtitles are
 * passed to the host's report (Host.cs) instead of the screen.
 */
namespace GTA.UI
{
    public static class Notification
    {
        private static int _lastHandle;

        public static int Show(string message, bool blinking = false)
        {
            Host.Report("notification", message);
            return ++_lastHandle;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Reported when the text differs from the subtitle shown in the frame before.
        /// </summary>
        public static void ShowSubtitle(string message, int duration = 2500)
        {
            if (!Host.LastFrameSubtitles.Contains(message) && !Host.FrameSubtitles.Contains(message))
                Host.Report("subtitle", message);
            Host.FrameSubtitles.Add(message);
        }
    }
}
