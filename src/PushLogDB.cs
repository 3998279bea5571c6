/*
 * Keeps push messages in a SQLite Logs table keyed by Id and fills it with JSON from the server's
 * push log for the current app. RefreshDataAsync allows one download per timeout window, and every
 * caller in that window gets the same task; the window is reset on failure. Downloaded rows
 * replace stored ones but keep the device-only read and deleted flags, so a log hidden with
 * MarkDeleted stays hidden after a refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using Newtonsoft.Json;
using SQLite.Net;

using GaldaLin.TouchApp.PushLog;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// Push log kept in SQLite and filled from the server's push log of the current app.
    /// </summary>
    public class PushLogDB : IPushLogDB
    {
        private const string TAG = "PushLogDB";
        private readonly SQLiteConnection _conn;
        private readonly object _lock = new object();
        /// <summary>
        /// MinValue makes the first RefreshDataAsync call start a download.
        /// </summary>
        private DateTime _nextRefresh = DateTime.MinValue;
        private Task _refresh = Task.CompletedTask;

        public PushLogDB(SQLiteConnection conn)
        {
            _conn = conn;
            _conn.CreateTable<Logs>();
        }

        private static string PushLogUrl
        {
            // The url is built on each access by plain concatenation, so ServiceUrl has to end
            // with '/'; with AppID 7 it gives ServiceUrl plus "apps/7/pushlog".
            get { return AppCore.BuildInfoData.ServiceUrl + "apps/" + AppCore.CurrentAppInfo.AppID + "/pushlog"; }
        }

        public int Delete(int logId)
        {
            return _conn.Delete<Logs>(logId);
        }

        public int DeleteAll()
        {
            return _conn.DeleteAll<Logs>();
        }

        public async Task<Logs> FetchLogAsync(int logId, int timeout = 30)
        {
            // One log comes from the list url plus "/" and its id, and HTTP failures surface from
            // GetStringAsync as WebException.
            Logs log = JsonConvert.DeserializeObject<Logs>(await GetStringAsync(PushLogUrl + "/" + logId, timeout));
            // A log already stored keeps its read and deleted flags.
            InsertOrIgnore(log);
            // The log is read back from the table, so the caller gets the stored flags rather than
            // the downloaded ones.
            return Get(logId);
        }

        public Logs Get(int logId)
        {
            return _conn.Find<Logs>(logId);
        }

        public IEnumerable<Logs> GetLatestDecending()
        {
            // Newest first by DateSent, and logs sent at the same moment fall back to descending
            // Id.
            return _conn.Table<Logs>().Where(l => !l.IsDeleted).OrderByDescending(l => l.DateSent).ThenByDescending(l => l.Id);
        }

        public IEnumerable<Logs> GetLogs(bool includeDeleted = false)
        {
            if (includeDeleted)
                return _conn.Table<Logs>();
            return _conn.Table<Logs>().Where(l => !l.IsDeleted);
        }

        public int GetNewLogCount()
        {
            return _conn.Table<Logs>().Count(l => !l.IsRead && !l.IsDeleted);
        }

        public int Insert(Logs log)
        {
            return _conn.Insert(log);
        }

        public int InsertAll(IEnumerable<Logs> logs)
        {
            return _conn.InsertAll(logs);
        }

        public int InsertOrIgnore(Logs log)
        {
            // With "OR IGNORE", an existing row with the same Id is left untouched and the call
            // returns 0.
            return _conn.Insert(log, "OR IGNORE");
        }

        public int InsertOrIgnoreAll(IEnumerable<Logs> logs)
        {
            return _conn.InsertAll(logs, "OR IGNORE");
        }

        public int InsertOrReplace(Logs log)
        {
            return _conn.InsertOrReplace(log);
        }

        public int InsertOrReplaceAll(IEnumerable<Logs> logs)
        {
            return _conn.InsertAll(logs, "OR REPLACE");
        }

        public void MarkDeleted(Logs log)
        {
            log.IsDeleted = true;
            // The flag is written with an UPDATE, so a log that is not in the table is not added.
            Update(log);
        }

        public void MarkDeleted(int logId)
        {
            Logs log = Get(logId);
            if (log != null)
                MarkDeleted(log);
        }

        public Task RefreshDataAsync(int timeout = 30)
        {
            // Callers within the timeout share the last refresh, so they wait for one still running.
            lock (_lock)
            {
                // With timeout 30, a call at second 0 starts a download and moves the next allowed
                // start to second 30, and a call at second 10 gets that same task whether it is
                // still running or already finished.
                if (DateTime.UtcNow >= _nextRefresh)
                {
                    _nextRefresh = DateTime.UtcNow.AddSeconds(timeout);
                    _refresh = DoRefreshAsync(timeout);
                }
                return _refresh;
            }
        }

        private async Task DoRefreshAsync(int timeout)
        {
            try
            {
                List<Logs> logs = JsonConvert.DeserializeObject<List<Logs>>(await GetStringAsync(PushLogUrl, timeout));
                // All stored rows, deleted ones included, are loaded so that their flags can be
                // copied onto the matching downloaded logs.
                Dictionary<int, Logs> local = _conn.Table<Logs>().ToDictionary(l => l.Id);
                foreach (Logs log in logs)
                {
                    Logs old;
                    if (local.TryGetValue(log.Id, out old))
                    {
                        log.IsRead = old.IsRead;
                        log.IsDeleted = old.IsDeleted;
                    }
                }
                // Only the ids in the download are written, so rows the server no longer lists
                // stay in the table unchanged.
                InsertOrReplaceAll(logs);
                TraceLog.Debug(TAG, "Refreshed {0} push logs", logs.Count);
            }
            catch
            {
                // A failed refresh may be tried again at once.
                ResetRefreshTimeout();
                // The exception reaches every caller awaiting the shared task.
                throw;
            }
        }

        public void ResetRefreshTimeout()
        {
            lock (_lock)
            {
                // Also callable from outside, to make the next RefreshDataAsync download even
                // within the current window.
                _nextRefresh = DateTime.MinValue;
            }
        }

        public int Update(Logs log)
        {
            return _conn.Update(log);
        }

        public int UpdateAll(IEnumerable<Logs> logs)
        {
            return _conn.UpdateAll(logs);
        }

        private static async Task<string> GetStringAsync(string url, int timeout)
        {
            HttpWebRequest request = WebRequest.CreateHttp(url);
            request.Timeout = timeout * 1000;
            // A non-success status makes GetResponseAsync throw WebException, so a failed request
            // never reaches JSON parsing.
            using (WebResponse response = await request.GetResponseAsync())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return await reader.ReadToEndAsync();
            }
        }
    }
}
