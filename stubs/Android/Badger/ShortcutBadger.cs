// Stand-in for ShortcutBadger (ME.Leolin.Shortcutbadger): keeps the launcher icon's badge count.
using Android.Content;
using Android.Util;

namespace ME.Leolin.Shortcutbadger
{
    public partial class ShortcutBadger : Java.Lang.Object
    {
        // Stand-in only: the count the launcher icon shows (0 = no badge).
        public static int Count { get; private set; }

        public static bool ApplyCount(Context context, int badgeCount)
        {
            Count = badgeCount;
            Log.Debug("ShortcutBadger", "Badge count " + badgeCount);
            return true;
        }

        public static bool RemoveCount(Context context) => ApplyCount(context, 0);
    }
}
