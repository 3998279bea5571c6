/*
 * Declares two internal callback contracts: one for app policy changes, one for authorization
 * state.
 */
using Android.App;
using Android.OS;
using Android.Support.V7.App;

namespace GaldaLin.TouchApp.Viewer.Android
{
	internal interface IGDAppPolicyListener
	{
		void OnGDAppPolicyChange (ANGDAppPolicy policy);
	}


	internal interface IGDAuthListener
	{
		void OnGDAuthChanged(bool authorized);
	}


}
