// Stand-in for Android's Android.Views: views that keep their state, touch/click dispatch, inflaters, menus, gestures.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public partial interface IViewParent { }

    public partial class View : Java.Lang.Object
    {
        public partial interface IOnTouchListener { bool OnTouch(View v, MotionEvent e); }

        IOnTouchListener touchListener;

        public View(Context context) { Context = context; }
        public View(Context context, IAttributeSet attrs) : this(context) { }

        public Context Context { get; }
        public int Id { get; set; } = -1;
        public virtual ViewStates Visibility { get; set; }
        public virtual bool Enabled { get; set; } = true;
        public float Alpha { get; set; } = 1;
        public float TranslationY { get; set; }
        public float Rotation { get; set; }
        public int ScrollY { get; set; }
        public int Height { get; set; }
        public IViewParent Parent { get; internal set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public int BackgroundColor { get; private set; }
        public int BackgroundResource { get; private set; }
        /// <summary>
        /// A visible view with no parent counts as shown here; Android gives false for a view that
        /// is not attached to a window.
        /// </summary>
        public bool IsShown => Visibility == ViewStates.Visible && (Parent as View)?.IsShown != false;

        public event EventHandler Click;

        public void SetOnTouchListener(IOnTouchListener l) => touchListener = l;
        public virtual bool PerformClick()
        {
            if (Click == null) return false;
            Click(this, EventArgs.Empty);
            return true;
        }
        public virtual bool DispatchTouchEvent(MotionEvent e) =>
            touchListener != null && Enabled && touchListener.OnTouch(this, e) || OnTouchEvent(e);
        /// <summary>
        /// Always false: unlike Android, a touch never leads to PerformClick, so clicks come only
        /// from direct PerformClick calls.
        /// </summary>
        public virtual bool OnTouchEvent(MotionEvent e) => false;

        /// <summary>
        /// Runs the action at once, unlike Android, which queues it to the UI thread.
        /// </summary>
        public bool Post(Action action) { action(); return true; }
        public void Invalidate() { }
        public void SetBackgroundColor(Android.Graphics.Color color) { BackgroundColor = color.ToArgb(); BackgroundResource = 0; }
        public void SetBackgroundResource(int resId) { BackgroundResource = resId; BackgroundColor = 0; }

        public T FindViewById<T>(int id) where T : View => FindViewById(id) as T;
        public View FindViewById(int id) => FindViewTraversal(id);
        protected internal virtual View FindViewTraversal(int id) => id == Id ? this : null;
    }

    public partial class ViewGroup : View, IViewParent
    {
        public partial class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1, WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        readonly List<View> children = new List<View>();
        public ViewGroup(Context context) : base(context) { }
        public ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public int ChildCount { get { Measure(); return children.Count; } }
        public View GetChildAt(int index) { Measure(); return index >= 0 && index < children.Count ? children[index] : null; }
        internal int ShownCount => children.Count;
        // The layout pass, run when a view's children are first looked at after a change (there is no frame loop).
        internal virtual void Measure() { }
        public virtual void AddView(View child) => AddView(child, -1);
        public virtual void AddView(View child, int index)
        {
            if (child.Parent != null) throw new Java.Lang.IllegalStateException("The specified child already has a parent.");
            if (index < 0) children.Add(child); else children.Insert(index, child);
            child.Parent = this;
        }
        public virtual void AddView(View child, LayoutParams lp) { child.LayoutParameters = lp; AddView(child); }
        public virtual void RemoveView(View child) { if (children.Remove(child)) child.Parent = null; }
        public virtual void RemoveAllViews() { foreach (var c in children) c.Parent = null; children.Clear(); }
        protected internal override View FindViewTraversal(int id)
        {
            Measure();
            return base.FindViewTraversal(id) ?? children.Select(c => c.FindViewTraversal(id)).FirstOrDefault(v => v != null);
        }
    }

    public enum Axis { X = 0, Y = 1 }

    public enum MotionEventActions { Down = 0, Up = 1, Move = 2, Cancel = 3 }

    public partial class MotionEvent : Java.Lang.Object
    {
        /// <summary>
        /// The downTime and metaState arguments are dropped, so the event keeps neither, unlike
        /// Android's MotionEvent.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) =>
            new MotionEvent { EventTime = eventTime, Action = action, X = x, Y = y };
        public long EventTime { get; private set; }
        public MotionEventActions Action { get; private set; }
        public float X { get; private set; }
        public float Y { get; private set; }
        public float GetX() => X;
        public float GetY() => Y;
        public float GetAxisValue(Axis axis) => axis == Axis.X ? X : axis == Axis.Y ? Y : 0;
    }

    // Builds views from the layout XML: element -> class, android:id -> the app's Resource.Id value.
    public partial class LayoutInflater : Java.Lang.Object
    {
        const string A = "{http://schemas.android.com/apk/res/android}";
        LayoutInflater(Context context) { Context = context; }
        public Context Context { get; }
        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);
        /// <summary>
        /// With attachToRoot false the root is not used at all; Android still uses it to give the
        /// inflated view its layout parameters.
        /// </summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var v = Build(Device.ResourceXml("layout", "Layout", resource));
            if (root == null || !attachToRoot) return v;
            root.AddView(v);
            return root;
        }

        View Build(System.Xml.Linq.XElement e)
        {
            var type = ViewType(e.Name.LocalName);
            var attrs = new XmlAttributeSet(e);
            var view = (View)(type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) }) != null
                ? Activator.CreateInstance(type, Context, attrs) : Activator.CreateInstance(type, Context));
            string Attr(string n) => Device.ResolveText((string)e.Attribute(A + n));
            if (Attr("id") is string id) view.Id = Device.ResourceId("Id", id.Substring(id.IndexOf('/') + 1));
            if (Attr("visibility") is string vis) view.Visibility = Enum.Parse<ViewStates>(vis, true);
            if (Attr("enabled") is string en) view.Enabled = bool.Parse(en);
            // Only a height in dp is read, into Height; other units and layout attributes are
            // skipped, unlike Android's inflater.
            if (Attr("layout_height") is string h && h.EndsWith("dp")) view.Height = (int)(float.Parse(h[..^2], System.Globalization.CultureInfo.InvariantCulture) * Context.Resources.DisplayMetrics.Density);
            if (view is Android.Widget.TextView tv)
            {
                if (Attr("text") is string text) tv.Text = text;
                if (Attr("hint") is string hint) tv.Hint = hint;
            }
            if (view is Android.Widget.CompoundButton cb && Attr("checked") is string ch) cb.Checked = bool.Parse(ch);
            if (view is ViewGroup g) foreach (var c in e.Elements()) g.AddView(Build(c));
            return view;
        }

        static readonly System.Reflection.Assembly Stand = typeof(View).Assembly;
        static Type ViewType(string name) => name.Contains('.')
            ? Stand.GetTypes().Concat(Device.App.GetTypes()).First(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase))
            : new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." }.Select(ns => Stand.GetType(ns + name)).First(t => t != null);
    }

    class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        readonly System.Xml.Linq.XAttribute[] attrs;
        internal XmlAttributeSet(System.Xml.Linq.XElement e) { attrs = e.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray(); }
        public string GetAttributeValue(string ns, string name) => attrs.FirstOrDefault(a => a.Name == System.Xml.Linq.XName.Get(name, ns ?? ""))?.Value;
    }

    public partial interface IMenuItem
    {
        int ItemId { get; }
        string TitleFormatted { get; }
    }

    public partial interface IMenu
    {
        int Size();
        IMenuItem GetItem(int index);
        IMenuItem FindItem(int id);
    }

    class Menu : Java.Lang.Object, IMenu
    {
        internal readonly List<MenuItem> Items = new List<MenuItem>();
        public int Size() => Items.Count;
        public IMenuItem GetItem(int index) => Items[index];
        public IMenuItem FindItem(int id) => Items.FirstOrDefault(i => i.ItemId == id);
    }

    class MenuItem : Java.Lang.Object, IMenuItem
    {
        internal MenuItem(int id, string title) { ItemId = id; TitleFormatted = title; }
        public int ItemId { get; }
        public string TitleFormatted { get; }
    }

    public partial class MenuInflater : Java.Lang.Object
    {
        const string A = "{http://schemas.android.com/apk/res/android}";
        public MenuInflater(Context context) { }
        public void Inflate(int menuRes, IMenu menu)
        {
            // Only direct item elements are read, with their id and title; groups, submenus and
            // attributes such as icon are skipped, unlike Android.
            foreach (var e in Device.ResourceXml("menu", "Menu", menuRes).Elements("item"))
            {
                var id = (string)e.Attribute(A + "id");
                ((Menu)menu).Items.Add(new MenuItem(id == null ? 0 : Device.ResourceId("Id", id.Substring(id.IndexOf('/') + 1)),
                    Device.ResolveText((string)e.Attribute(A + "title"))));
            }
        }
        internal static IMenu NewMenu() => new Menu();
    }

    // Recognises scrolls (any move after a down) and flings (an up faster than the minimum velocity) from touch events.
    public partial class GestureDetector : Java.Lang.Object
    {
        public partial interface IOnGestureListener
        {
            bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY);
            bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY);
        }

        public partial class SimpleOnGestureListener : Java.Lang.Object, IOnGestureListener
        {
            public virtual bool OnScroll(MotionEvent e1, MotionEvent e2, float distanceX, float distanceY) => false;
            public virtual bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY) => false;
        }

        public partial class ScrollEventArgs : EventArgs
        {
            public ScrollEventArgs(bool handled, MotionEvent e1, MotionEvent e2, float distanceX, float distanceY)
            { Handled = handled; E1 = e1; E2 = e2; DistanceX = distanceX; DistanceY = distanceY; }
            public bool Handled { get; set; }
            public MotionEvent E1 { get; }
            public MotionEvent E2 { get; }
            public float DistanceX { get; }
            public float DistanceY { get; }
        }

        public partial class FlingEventArgs : EventArgs
        {
            public FlingEventArgs(bool handled, MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
            { Handled = handled; E1 = e1; E2 = e2; VelocityX = velocityX; VelocityY = velocityY; }
            public bool Handled { get; set; }
            public MotionEvent E1 { get; }
            public MotionEvent E2 { get; }
            public float VelocityX { get; }
            public float VelocityY { get; }
        }

        const float MinFlingVelocity = 50;
        readonly IOnGestureListener listener;
        MotionEvent down, last;
        bool moved;

        public GestureDetector(Context context, IOnGestureListener listener) { this.listener = listener; }

        public bool OnTouchEvent(MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    down = last = e; moved = false;
                    return false;
                case MotionEventActions.Move when down != null:
                    var r = listener.OnScroll(down, e, last.X - e.X, last.Y - e.Y);
                    last = e; moved = true;
                    return r;
                case MotionEventActions.Up when down != null:
                    var d = down; down = null;
                    if (!moved) return false;
                    // Velocity is the average over the whole gesture in pixels per second: 300 px
                    // in 200 ms gives 1500. Android instead measures recent movement with a
                    // velocity tracker.
                    float secs = Math.Max(1, e.EventTime - d.EventTime) / 1000f, vx = (e.X - d.X) / secs, vy = (e.Y - d.Y) / secs;
                    return (Math.Abs(vx) > MinFlingVelocity || Math.Abs(vy) > MinFlingVelocity) && listener.OnFling(d, e, vx, vy);
            }
            return false;
        }
    }
}
