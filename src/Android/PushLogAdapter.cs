using System;
using System.Collections.Generic;

using Android.App;
using Android.Widget;
using Android.Views;
using Android.Graphics;

using GaldaLin.TouchApp.PushLog;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Simple data adapter for the push log activity
    /// </summary>
    public class PushLogAdapter : BaseAdapter<Logs>
    {
        /// <summary>
        /// The context for all the views, and also where inflation happens
        /// </summary>
        private Activity _ctx;

        /// <summary>
        /// The data source.  Not thread safe but then again this class?
        /// </summary>
        private List<Logs> _logs;

        /// <summary>
        /// Initializes a new instance of the <see cref="PushLogAdapter"/>
        /// class with the given context and existing logs
        /// </summary>
        /// <param name="ctx">Context to use for inflation and such</param>
        /// <param name="logs">List of logs to seed the data with</param>
        public PushLogAdapter(Activity ctx, List<Logs> logs)
        {
            _ctx = ctx;
            // The list is kept by reference, not copied, so AddLogs appends into the caller's list
            // and any change the caller makes shows up here without a NotifyDataSetChanged call.
            _logs = logs;
        }

        /// <summary>
        /// Int indexer to access log array
        /// </summary>
        /// <param name="index">Index to retrieve</param>
        /// <returns>Logs instance at that index</returns>
        public override Logs this[int index]
        {
            get { return _logs[index]; }
        }

        /// <summary>
        /// Gets the total number of logs in the list
        /// </summary>
        public override int Count
        {
            get { return _logs.Count; }
        }

        /// <summary>
        /// Allows us to get an item key apparently
        /// </summary>
        /// <param name="position">Index to use</param>
        /// <returns>position, since it's just a list</returns>
        public override long GetItemId(int position)
        {
            // The id is only the row position, so it shifts when RefreshLogs swaps the list;
            // HasStableIds stays false for this reason.
            return position;
        }

        /// <summary>
        /// Adds the given logs to the current list.
        /// 
        /// You should give us the page size amount otherwise we
        /// will screw up the paging logic
        /// </summary>
        /// <param name="logs">Logs to add to the end of the list</param>
        public void AddLogs(List<Logs> logs)
        {
            // Paging code elsewhere is expected to work out the next page from Count, so a batch
            // shorter than a page would throw that count off.
            _logs.AddRange(logs);
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Reset the internal list with the given values
        /// </summary>
        /// <param name="logs">New log list to use</param>
        public void RefreshLogs(List<Logs> logs)
        {
            // The new list is adopted by reference and the old one is dropped, so the caller must
            // not keep changing the list it passed in.
            _logs = logs;
            NotifyDataSetChanged();
        }

        /// <summary>
        /// Layouts the view on the device and uses convertView as a cache for
        /// rendering.  The convertView could be null if there isn't an existing
        /// view we can recycle.
        /// </summary>
        /// <param name="position">Position in the adapter being rendered</param>
        /// <param name="convertView">The view to recycle</param>
        /// <param name="parent">The overall ViewGroup parent</param>
        /// <returns>A view for displaying outside of the recycler</returns>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView;

            if (view == null)
            {
                // Passing the parent with attachToRoot false keeps the row's layout params without
                // adding it to the list twice; the ListView does the attaching.
                view = _ctx.LayoutInflater.Inflate(Resource.Layout.row_push_log, parent, false);
            }

            Logs log = this[position];
            view.FindViewById<TextView>(Resource.Id.LogTitle).Text = log.Title;
            view.FindViewById<TextView>(Resource.Id.LogMessage).Text = log.Message;
            view.FindViewById<TextView>(Resource.Id.LogDate).Text = log.DateSent.ToShortDateString();
            // Recycled rows keep the previous background, so it is reset before the read or unread
            // colour is chosen; the resource set just after this replaces the white.
            view.FindViewById<RelativeLayout>(Resource.Id.RowLayout).SetBackgroundColor(Color.White);

            if (log.IsRead)
            {
                view.FindViewById<RelativeLayout>(Resource.Id.RowLayout).SetBackgroundResource(Resource.Color.windowbackground);
            }
            else
            {
                view.FindViewById<RelativeLayout>(Resource.Id.RowLayout).SetBackgroundResource(Resource.Color.notificationbackground);
            }

            return view;
        }
    }
}
