using System;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Webkit;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android.Fragments
{
    /// <summary>
    /// Asks whether a page's origin may use the location; the answer goes to the WebView's
    /// callback for this time only (not retained), and the prompt removes itself.
    /// </summary>
    public class GeoLocPromptFragment : Fragment
    {
        private string origin;
        private GeolocationPermissions.ICallback callback;

        public static GeoLocPromptFragment NewInstance(string origin, GeolocationPermissions.ICallback callback)
        {
            return new GeoLocPromptFragment { origin = origin, callback = callback };
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.geoloc_prompt, container, false);

            view.FindViewById<TextView>(Resource.Id.geoMessage).Text = String.Format("{0} wants to use your location.", origin);
            view.FindViewById<Button>(Resource.Id.btnAllow).Click += (s, e) => Answer(true);
            view.FindViewById<Button>(Resource.Id.btnDeny).Click += (s, e) => Answer(false);

            return view;
        }

        private void Answer(bool allow)
        {
            callback.Invoke(origin, allow, false);
            ((MainActivity)Activity).RemoveFragment(this);
        }
    }
}
