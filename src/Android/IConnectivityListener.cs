/*
 * Callback contract for code notified when network availability changes.
 */
using Android.Content;
using Android.Net;

namespace GaldaLin.TouchApp.Viewer.Android
{
	public interface IConnectivityListener
	{
		void ConnectivityChanged (bool isAvailable);
	}
}
