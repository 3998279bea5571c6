/*
 * Data access contract for push log entries. It inserts, updates, deletes and queries Logs
 * records, singly or in collections. FetchLogAsync and RefreshDataAsync take a timeout that
 * defaults to 30, and ResetRefreshTimeout goes with the refresh call.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite.Net;
using SQLite.Net.Attributes;

namespace GaldaLin.TouchApp.Viewer
{
	public interface IPushLogDB
	{
		int Delete (int logId);
		int DeleteAll ();
		Task<PushLog.Logs> FetchLogAsync (int logId, int timeout = 30);
		PushLog.Logs Get (int logId);
		IEnumerable<PushLog.Logs> GetLatestDecending ();
		IEnumerable<PushLog.Logs> GetLogs (bool includeDeleted = false);
		int GetNewLogCount ();
		int Insert (PushLog.Logs log);
		int InsertAll (IEnumerable<PushLog.Logs> logs);
		int InsertOrIgnore (PushLog.Logs log);
		int InsertOrIgnoreAll (IEnumerable<PushLog.Logs> logs);
		int InsertOrReplace (PushLog.Logs log);
		int InsertOrReplaceAll (IEnumerable<PushLog.Logs> logs);
		/// <summary>
		/// Separate from Delete, and takes either a record or its id.
		/// </summary>
		void MarkDeleted (PushLog.Logs log);
		void MarkDeleted (int logId);
		Task RefreshDataAsync (int timeout = 30);
		void ResetRefreshTimeout ();
		int Update (PushLog.Logs log);
		int UpdateAll (IEnumerable<PushLog.Logs> logs);
	}
}
