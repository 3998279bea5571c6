// Stand-in for Android's Android.Widget: widgets keep their state; clicks, checks and item clicks fire their events; ListView asks its adapter for rows.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Host;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public partial class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public TextView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public virtual string Text { get; set; } = "";
        public string Hint { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// Starts at black here; on a device the default text color comes from the theme.
        /// </summary>
        public int CurrentTextColor { get; private set; } = Color.Black;
        public void SetText(int resId) => Text = Context.GetString(resId);
        /// <summary>
        /// The icon is ignored here, whereas Android shows it beside the error.
        /// </summary>
        public void SetError(string error, Drawable icon) => Error = error;
        public void SetTextColor(Color color) => CurrentTextColor = color;
    }

    public partial class Button : TextView
    {
        public Button(Context context) : base(context) { }
        public Button(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
        public EditText(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class CompoundButton : Button
    {
        public partial class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) { IsChecked = isChecked; }
            public bool IsChecked { get; }
        }

        bool isChecked;
        public CompoundButton(Context context) : base(context) { }
        public CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public event EventHandler<CheckedChangeEventArgs> CheckedChange;
        public bool Checked
        {
            get => isChecked;
            set { if (isChecked == value) return; isChecked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
        }
        public void Toggle() => Checked = !Checked;
        /// <summary>
        /// Always returns true here; Android's CompoundButton returns whether a click listener ran.
        /// </summary>
        public override bool PerformClick() { Toggle(); base.PerformClick(); return true; }
    }

    public partial class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public Bitmap ImageBitmap { get; private set; }
        public int ImageResource { get; private set; }
        public Drawable Drawable { get; private set; }
        public int? ColorFilter { get; private set; }
        /// <summary>
        /// Each setter clears the other two here, so Drawable is null after a bitmap or resource is
        /// set; on Android, Drawable then gives the drawable built from it.
        /// </summary>
        public void SetImageBitmap(Bitmap bm) { ImageBitmap = bm; ImageResource = 0; Drawable = null; }
        public void SetImageResource(int resId) { ImageResource = resId; ImageBitmap = null; Drawable = null; }
        public void SetImageDrawable(Drawable d) { Drawable = d; ImageBitmap = null; ImageResource = 0; }
        /// <summary>
        /// Transparent black (ARGB 0) clears the filter here; Android still sets a SRC_ATOP filter
        /// for it.
        /// </summary>
        public void SetColorFilter(Color color) => ColorFilter = color.ToArgb() == 0 ? null : color.ToArgb();
        /// <summary>
        /// The mode is ignored here; Android filters with it.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode) => ColorFilter = color.ToArgb();
    }

    public partial class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs) { }
        int progress;
        /// <summary>
        /// Lowering Max leaves a larger Progress as it is here; Android cuts Progress down to the
        /// new Max.
        /// </summary>
        public int Max { get; set; } = 100;
        public int Progress { get => progress; set => progress = Math.Clamp(value, 0, Max); }
    }

    public partial class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }
        public RelativeLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class FrameLayout : ViewGroup
    {
        public new partial class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
        public FrameLayout(Context context) : base(context) { }
        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public partial class Toast : Java.Lang.Object
    {
        Toast(string text) { Text = text; }
        public string Text { get; }
        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);
        public static Toast MakeText(Context context, int resId, ToastLength duration) => new Toast(context.GetString(resId));
        public void Show() { lock (Device.Sync) Device.Toasts.Add(Text); }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public partial interface IListAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract partial class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event Action Changed;
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
        public virtual bool HasStableIds => false;
        public virtual void NotifyDataSetChanged() => Changed?.Invoke();
    }

    public abstract partial class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => this[position] as Java.Lang.Object;
    }

    public partial class AdapterView : ViewGroup
    {
        public partial class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public AdapterView(Context context) : base(context) { }
        public AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public event EventHandler<ItemClickEventArgs> ItemClick;
        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }
    }

    public enum ScrollState { Idle = 0, TouchScroll = 1, Fling = 2 }

    public partial class AbsListView : AdapterView
    {
        public partial interface IOnScrollListener
        {
            void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount);
            void OnScrollStateChanged(AbsListView view, ScrollState scrollState);
        }

        /// <summary>
        /// At most 10 rows are ever shown here; a device shows as many as fit the list's height.
        /// </summary>
        public const int VisibleRows = 10;
        IOnScrollListener scrollListener;
        int first;
        bool dirty;
        public AbsListView(Context context) : base(context) { }
        public AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public int FirstVisiblePosition { get { Measure(); return first; } }
        public int LastVisiblePosition => FirstVisiblePosition + ChildCount - 1;
        // As on a device, the listener hears of the rows shown so far at once.
        public void SetOnScrollListener(IOnScrollListener l) { scrollListener = l; Scrolled(); }
        // Scrolls so that the row at position is the first shown.
        public void SetSelection(int position) { first = Math.Max(0, position); RequestLayout(); }
        internal void RequestLayout() => dirty = true;

        // Shows the rows that fit (asking the adapter for each), then tells the scroll listener.
        internal override void Measure()
        {
            lock (this)
            {
                if (!dirty) return;
                dirty = false;
                var adapter = ListAdapter;
                RemoveAllViews();
                int total = adapter?.Count ?? 0;
                first = Math.Max(0, Math.Min(first, total - VisibleRows));
                // Every row is built with a null convertView here, while Android hands GetView an
                // old row for reuse when it has one.
                for (int i = first; i < Math.Min(total, first + VisibleRows); i++)
                    AddView(adapter.GetView(i, null, this));
            }
            Scrolled();
        }
        void Scrolled() => scrollListener?.OnScroll(this, first, ShownCount, ListAdapter?.Count ?? 0);
        internal virtual IListAdapter ListAdapter => null;
    }

    public partial class ListView : AbsListView
    {
        IListAdapter adapter;
        public ListView(Context context) : base(context) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        internal override IListAdapter ListAdapter => adapter;
        public IListAdapter Adapter
        {
            get => adapter;
            set
            {
                if (adapter is BaseAdapter old) old.Changed -= RequestLayout;
                adapter = value;
                if (adapter is BaseAdapter b) b.Changed += RequestLayout;
                SetSelection(0);
            }
        }
        public void RemoveAllViewsInLayout() => RemoveAllViews();
    }
}

namespace Android.Graphics.Drawables
{
    public partial class Drawable : Java.Lang.Object { }
}
