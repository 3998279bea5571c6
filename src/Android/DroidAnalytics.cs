/*
 * Sends screen views, events and exception reports through one analytics tracker that is created
 * on first use from the build's tracking id. SetTenant changes that tracker's state, so the tenant
 * goes with the hits sent after it.
 */
using Android.App;
using Android.Gms.Analytics;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Sends analytics hits through Google Analytics with the build's tracking id.
    /// </summary>
    public class DroidAnalytics : IAnalytics
    {
        Tracker _tracker;

        Tracker Tracker
        {
            // Created on first access, so the analytics library and BuildInfoData are read only
            // when the first hit or tenant is sent; later calls reuse this tracker.
            get { return _tracker ?? (_tracker = GoogleAnalytics.GetInstance(Application.Context).NewTracker(AppCore.BuildInfoData.AnalyticsTrackingId)); }
        }

        public void SendScreenView(string name)
        {
            Tracker.SetScreenName(name);
            Tracker.Send(new HitBuilders.ScreenViewBuilder().Build());
        }

        public void SendEvent(string category, string action, string label = null, long? value = null)
        {
            HitBuilders.EventBuilder builder = new HitBuilders.EventBuilder().SetCategory(category).SetAction(action);
            // Label and value are optional: a null label or an absent value is left unset rather
            // than sent empty.
            if (label != null)
                builder.SetLabel(label);
            if (value.HasValue)
                builder.SetValue(value.Value);
            Tracker.Send(builder.Build());
        }

        public void SendError(string text, bool fatal)
        {
            Tracker.Send(new HitBuilders.ExceptionBuilder().SetDescription(text).SetFatal(fatal).Build());
        }

        public void SetTenant(int id)
        {
            // custom dimension 1 carries the tenant on every later hit
            Tracker.Set("&cd1", id.ToString());
        }
    }
}
