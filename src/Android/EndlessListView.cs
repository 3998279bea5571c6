using System;

using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android
{
    public class EndlessListEventArgs : EventArgs
    {
        public EndlessListEventArgs(int page)
        {
            Page = page;
        }

        /// <summary>
        /// Rows the list shows already.
        /// </summary>
        public int Page { get; private set; }
    }

    /// <summary>
    /// Scroll listener that asks for the next page once the last row shows; it asks again only after
    /// rows were added, and stops when a page came back shorter than pageSize.
    /// </summary>
    public class EndlessListView : Java.Lang.Object, AbsListView.IOnScrollListener
    {
        public event EventHandler<EndlessListEventArgs> loadMoreEvent;

        private readonly int _pageSize;
        private int _shown;
        private bool _loading = true;
        private bool _more = true;

        public EndlessListView(int pageSize, int start = 0)
        {
            _pageSize = pageSize;
            _shown = start;
        }

        public void OnScroll(AbsListView view, int firstVisibleItem, int visibleItemCount, int totalItemCount)
        {
            if (totalItemCount < _shown)
            {   // the list was reloaded
                _shown = totalItemCount;
                _loading = false;
                _more = true;
            }
            else if (_loading && totalItemCount > _shown)
            {
                _more = totalItemCount - _shown >= _pageSize;
                _shown = totalItemCount;
                _loading = false;
            }

            if (!_loading && _more && firstVisibleItem + visibleItemCount >= totalItemCount)
            {
                _loading = true;
                loadMoreEvent?.Invoke(this, new EndlessListEventArgs(totalItemCount));
            }
        }

        public void OnScrollStateChanged(AbsListView view, ScrollState scrollState)
        {
        }
    }
}
