/*
 * Binds the visible tenants to an Android list, showing each tenant's name and an icon read from
 * its settings, or the splash drawable when there is no icon. ResetTenants rebuilds the list from
 * the tenant database. Changes are made under a lock, and NotifyDataSetChanged is called after the
 * lock is released so the list redraws.
 */
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android.Adapters
{
    public class TenantAdapter : BaseAdapter<Tenant>
    {
        /// <summary>
        /// Activity whose LayoutInflater builds each row.
        /// </summary>
        Activity _ctx;
        private const string TAG = "TenantAdapter";

        public TenantAdapter(Activity ctx)
        {
            _ctx = ctx;
        }

        public override int Count
        {
            get { return _tenants.Count; }
        }

        public override Tenant this[int position]
        {
            get { return _tenants[position]; }
        }

        /// <summary>
        /// Returns the tenant's Id rather than the row position, which is what lets HasStableIds
        /// return true; PositionForId maps an Id back to a row.
        /// </summary>
        public override long GetItemId (int position)
        {
            return _tenants[position].Id;
        }

        public override bool HasStableIds
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// The name, check box and image are set on every call, so a recycled row never keeps the
        /// previous tenant's icon.
        /// </summary>
        public override View GetView (int position, View convertView, ViewGroup parent)
        {
            if (convertView == null)
            {
                convertView = _ctx.LayoutInflater.Inflate (Resource.Layout.row_tenant_chooser, parent, false);
            }

            Tenant t = this[position];
            convertView.FindViewById<TextView> (Resource.Id.TenantName).Text = t.Name;
            convertView.FindViewById<CheckBox>(Resource.Id.TenantCheck).Visibility = ViewStates.Gone;

            Bitmap img = OpenImage(t);
            if (img != null)
            {
                convertView.FindViewById<ImageView> (Resource.Id.TenantImage).SetImageBitmap (img);
            }
            else
            {
                convertView.FindViewById<ImageView>(Resource.Id.TenantImage).SetImageResource(Resource.Drawable.splash);
            }

            return convertView;
        }

        /// <summary>
        /// Returns null when the tenant has no settings or no icon path. Otherwise the file is
        /// decoded on the calling thread each time a row is drawn, and a file that cannot be
        /// decoded also gives null.
        /// </summary>
        private Bitmap OpenImage(Tenant tenant)
        {
            TenantSettings ts = AppCore.TenantDB.FindSettings(tenant.Id);
            if (ts == null || ts.IconFileLoc == null)
            {
                return null;
            }

            return BitmapFactory.DecodeFile(ts.IconFileLoc);
        }

        private void AddTenants (IEnumerable<Tenant> tenants)
        {
            lock (_lock)
            {
                _tenants.AddRange(tenants);
            }
            NotifyDataSetChanged();
        }

        public void ResetTenants ()
        {
            lock(_lock)
            {
                TraceLog.Info(TAG, "Resetting Tenants");
                _tenants.Clear();
                // Example: tenants with DisplayOrder 3, 1 (hidden) and 2 leave the list holding
                // the order-2 tenant, then the order-3 tenant.
                _tenants.AddRange(from t in AppCore.TenantDB.Tenants
                                 where !t.Hidden
                                 orderby t.DisplayOrder
                                 select t);
            }
            NotifyDataSetChanged();
        }

        public void ClearTenants ()
        {
            lock (_lock)
            {
                _tenants.Clear();
            }
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Returns -1 when no tenant has that id.
        /// </summary>
        public int PositionForId (int id)
        {
            return _tenants.FindIndex(t => t.Id == id);
        }

        private readonly object _lock = new object();
        private List<Tenant> _tenants = new List<Tenant>();
    }
}
