// Stand-in for Android's smaller namespaces: Preferences, Animation, Manifest, framework Resource ids, support v4/v7, and namespaces the app only imports.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Host;
using Android.Util;

namespace Android.Preferences
{
    public static partial class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) => Device.Preferences(Device.PackageName + "_preferences");
    }
}

namespace Android.Animation
{
    // Jumps to the end value when started (no frames are drawn).
    public partial class ObjectAnimator : Java.Lang.Object
    {
        object target;
        string property;
        float[] values;
        public long Duration { get; private set; } = 300;
        public static ObjectAnimator OfFloat(Java.Lang.Object target, string propertyName, params float[] values) =>
            new ObjectAnimator { target = target, property = propertyName, values = values };
        public ObjectAnimator SetDuration(long duration) { Duration = duration; return this; }
        public void Start() =>
            target.GetType().GetProperty(char.ToUpperInvariant(property[0]) + property.Substring(1)).SetValue(target, values.Last());
    }
}

namespace Android
{
    public static partial class Manifest
    {
        public static partial class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION", AccessCoarseLocation = "android.permission.ACCESS_COARSE_LOCATION",
                Camera = "android.permission.CAMERA";
        }
    }

    public static partial class Resource
    {
        public static partial class String
        {
            public const int Cancel = 0x01040000, No = 0x01040009, Ok = 0x0104000a, Yes = 0x01040013;
            internal static readonly Dictionary<int, string> Names = new Dictionary<int, string> { [Cancel] = "Cancel", [No] = "No", [Ok] = "OK", [Yes] = "Yes" };
        }
        public static partial class Drawable { public const int IcDialogAlert = 0x01080027; }
    }
}

namespace Android.Support.V4.Content
{
    public static partial class ContextCompat
    {
        /// <summary>
        /// A permission counts as granted only after it has been requested here, whereas Android
        /// grants normal permissions declared in the manifest at install.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission) =>
            Device.Granted.Contains(permission) ? Permission.Granted : Permission.Denied;
    }
}

namespace Android.Support.V4.App
{
    // The device's user grants every permission asked for.
    public static partial class ActivityCompat
    {
        /// <summary>
        /// This is always false, where Android gives true once the user has denied the permission.
        /// </summary>
        public static bool ShouldShowRequestPermissionRationale(Activity activity, string permission) => false;
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            lock (Device.Sync) Device.Granted.UnionWith(permissions);
            // The result arrives synchronously before RequestPermissions returns, where Android
            // shows a dialog and calls back later.
            activity.OnRequestPermissionsResult(requestCode, permissions, permissions.Select(p => Permission.Granted).ToArray());
        }
    }
}

namespace Android.Support.V7.App
{
    public partial class ActionBar : Java.Lang.Object
    {
        internal Android.Support.V7.Widget.Toolbar Bar;
        string title;
        public string Title { get => Bar?.Title ?? title; set { title = value; if (Bar != null) Bar.Title = value; } }
        public bool DisplayHomeAsUp { get; private set; }
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUp = showHomeAsUp;
    }

    public partial class AppCompatActivity : Activity
    {
        public ActionBar SupportActionBar { get; } = new ActionBar();
        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar) => SupportActionBar.Bar = toolbar;
    }
}

namespace Android.Support.V7.Widget
{
    public partial class Toolbar : Android.Views.ViewGroup
    {
        public Toolbar(Context context) : base(context) { }
        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public string Title { get; set; }
    }

    public partial class SwitchCompat : Android.Widget.CompoundButton
    {
        public SwitchCompat(Context context) : base(context) { }
        public SwitchCompat(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }
}

namespace Android.Provider
{
    public static partial class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE", ExtraOutput = "output";
    }
}

namespace Android.Views.InputMethods { public partial class InputMethodManager : Java.Lang.Object { } }
namespace Android.Telephony { public partial class TelephonyManager : Java.Lang.Object { } }
namespace Android.Hardware { public partial class SensorManager : Java.Lang.Object { } }
namespace Android.Media { public partial class AudioManager : Java.Lang.Object { } }
namespace Android.Text { public static partial class TextUtils { public static bool IsEmpty(string s) => string.IsNullOrEmpty(s); } }
