/*
 * Tracks whether the device has a network and tells listeners only when that state flips.
 * OnReceive reads the active network from ConnectivityManager and hands the result to
 * SetNetworkAvailability, which compares it with the stored state. Listeners are held through weak
 * references, so a listener can be collected without removing itself; dead entries are pruned
 * whenever Listeners is read. RegisterSelf and UnregisterSelf attach the receiver to a context for
 * connectivity broadcasts. mListeners doubles as the lock for every listener change.
 */
using System;
using System.Linq;
using Android.Content;
using Android.Net;
using System.Collections;
using System.Collections.Generic;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public class ConnectivityReceiver : BroadcastReceiver
	{

		const string TAG = "ConnectivityReceiver";
		/// <summary>
		/// Last known state; the constructors without a flag start at true, so a first broadcast
		/// that also says connected notifies nobody.
		/// </summary>
		protected bool isAvailable;
		/// <summary>
		/// Matches listeners by reference, so two distinct listeners that compare equal are both
		/// kept.
		/// </summary>
		protected static readonly RefEqualityComparer<IConnectivityListener> s_refEquality = new RefEqualityComparer<IConnectivityListener>();
		public ConnectivityReceiver() : this(true, null)
		{}

		public ConnectivityReceiver(bool available) : this(available, null)
		{}

		public ConnectivityReceiver(params IConnectivityListener[] listeners) : this(true, listeners)
		{}

		protected List<WeakReference> mListeners = new List<WeakReference>();

		public ConnectivityReceiver(bool available, params IConnectivityListener[] listeners)
		{
			isAvailable = available;
			if (listeners == null || listeners.Length == 0)
			{
				return;
			}
			// The lock is reentrant, so AddListener can take it again inside this loop.
			lock (mListeners)
			{
				foreach (IConnectivityListener listener in listeners)
				{
					if (listener == null)
					{
						continue;
					}
					AddListener(listener);
				}
			}
		}

		public IEnumerable<IConnectivityListener> Listeners
		{
			get
			{
				lock (mListeners)
				{
					mListeners.RemoveAll(t => !t.IsAlive);
					// Copied under the lock; a target collected meanwhile is left out.
					return mListeners.Select(w => w.Target as IConnectivityListener).Where(l => l != null).ToList();
				}
			}
		}

		public override void OnReceive(Context context, Intent intent)
		{
			if (intent == null)
				return;
			if(intent.Action!=ConnectivityManager.ConnectivityAction)
				return;
			var cm = context.GetSystemService(Context.ConnectivityService) as ConnectivityManager;
			bool connectivity = false;
			// With no active network the state is reported as unavailable.
			if (cm != null && cm.ActiveNetworkInfo != null)
			{
				connectivity = cm.ActiveNetworkInfo.IsConnectedOrConnecting;
			}
			SetNetworkAvailability(connectivity);
		}

		public void AddListener(IConnectivityListener listener)
		{
			if (listener == null)
			{
				throw new ArgumentNullException("listener");
			}
			lock (mListeners)
			{
				// Reads Listeners under the same lock, which also prunes dead entries, then skips
				// a duplicate.
				if (Listeners.Contains(listener, s_refEquality))
				{
					return;
				}
				mListeners.Add(new WeakReference(listener));
			}
		}

		public bool RemoveListener(IConnectivityListener listener)
		{
			if (listener == null)
			{
				throw new ArgumentNullException("listener");
			}
			lock (mListeners)
			{
				if (mListeners.Count == 0)
				{
					return false;
				}
				int removed = mListeners.RemoveAll(delegate(WeakReference w)
				{
					// Dead references are left for Listeners to prune.
					return w.IsAlive && object.ReferenceEquals(w.Target, listener);
				});
				return removed > 0;
			}
		}

		public void ClearListeners()
		{
			lock (mListeners)
			{
				mListeners.Clear();
			}
		}

		public void SetNetworkAvailability(bool connectivity)
		{
			// Only transitions notify: a second "disconnected" broadcast after the first one calls
			// no listener.
			if (connectivity != isAvailable)
			{
				isAvailable = connectivity;

              
				// Listeners returns a copy, so callbacks run without holding mListeners and a
				// listener may add or remove listeners during its callback.
				var listeners = Listeners.ToList();
				
                foreach (var t in listeners)
				{
					t.ConnectivityChanged(connectivity);
				}
			}
		}

		public void RegisterSelf(Context ctx)
		{
			IntentFilter iff = new IntentFilter(ConnectivityManager.ConnectivityAction);

			ctx.RegisterReceiver(this, iff);
		}

		public void UnregisterSelf(Context ctx)
		{
			ctx.UnregisterReceiver(this);
		}
	}
}
