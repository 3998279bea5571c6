using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using SQLite.Net;
using SQLite.Net.Attributes;
using SQLite.Net.Platform.XamarinAndroid;
using GaldaLin.TouchApp.Viewer.Utils;

namespace GaldaLin.TouchApp.Viewer
{
	/// <summary>
	/// Store for the organisations (tenants) the user follows and their per-tenant settings.
	/// </summary>
	internal interface ITenantDB
	{
		Tenant CurrentTenant { get; }
		TableQuery<Tenant> Tenants { get; }
		TableQuery<TenantSettings> TenantSettings { get; }
		/// <summary>
		/// Builds a tenant from link data and returns a Uri.
		/// </summary>
		Uri AddTenantFromBranchLink(IDictionary<string, object> data);
		/// <summary>
		/// Download icon URL as stream and store to filesystem
		/// </summary>
		/// <returns>The icon.</returns>
		/// <param name="t">Tenant object which we want to download icon for.</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		Task<int> DownloadIcon(Tenant t, CancellationToken cancellationToken = default(CancellationToken));
		/// <returns>The splash screen asynchronously.</returns>
		/// <param name="t">Tenant object which we want to download the splash screen for.</param>
		Task DownloadSplash(Tenant t);
		/// <summary>
		/// Tenants whose icon still needs a DownloadIcon call.
		/// </summary>
		IEnumerable<Tenant> FindMissingIcons();
		TenantSettings FindSettings(int id);
		Tenant FindTenant(int id);
		IEnumerable<string> NotifyList();
		/// <summary>
		/// Queues DownloadSplash to run later, unlike the awaitable DownloadSplash.
		/// </summary>
		void ScheduleDownloadSplash(Tenant t);
		void UnsubscribeAllTenants();
		void UnsubscribeTenant(Tenant tenant);
		/// <summary>
		/// Overload by id for when only the id is at hand rather than a Tenant object.
		/// </summary>
		void UnsubscribeTenant (int tenantId);
		int UpdateSetting(TenantSettings setting);
		/// <summary>
		/// Batch form; the int result may count the settings written.
		/// </summary>
		int UpdateSetting(IEnumerable<TenantSettings> settings);
		Task UpdateTenantList();
	}
}
