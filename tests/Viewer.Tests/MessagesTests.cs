/*
 * Drives the message list against the local test service, from the main screen's footer link
 * through the list and the detail screen and back, and also checks the stored push log through
 * AppCore.PushLogDB. Each test starts a TestApp whose Data folder holds the service's pushlog.json
 * for app 1001, and some tests edit that file first to change what the service answers. Most tests
 * call Launch first, since it waits for the footer counter that marks the first refresh as done.
 * OpenList then waits for the list's adapter before rows are read. PushTests reuses the Launch and
 * AddMessage helpers.
 */
using System;
using System.IO;
using System.Linq;
using Android.Host;
using Android.Views;
using Android.Webkit;
using Android.Widget;
using GaldaLin.TouchApp.Viewer.Android;
using Xunit;

namespace GaldaLin.TouchApp.Viewer.Tests
{
    public class MessagesTests
    {
        [Fact]
        public void ListShowsTheNewestTenMessagesFromTheService()
        {
            // When Isolated.Enter() returns true the test ends at once; every test in these
            // classes begins this way.
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();

            var list = OpenList(Launch());

            // The service's ids run from 12 down to 1, and only the first ten show, newest first.
            Assert.Equal(new[] { 12, 11, 10, 9, 8, 7, 6, 5, 4, 3 }, Rows(list));
        }

        [Fact]
        public void ScrollingToTheEndLoadsMoreMessagesAlsoAfterComingBackFromOne()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var list = OpenList(Launch());
            Assert.Equal(10, list.ChildCount); // all ten rows show, so the next page loads

            // Position 11 is past the ten loaded rows. Reaching the end appends the next page, and
            // the visible window then ends at message 1, so it reads 10 down to 1.
            list.SetSelection(11);

            Assert.Equal(new[] { 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 }, Rows(list));

            // Opening a message and coming back reloads the first ten rows. The second
            // SetSelection checks that paging still works after that reload.
            list.PerformItemClick(null, 0, 0);
            Device.Back(); // the list reloads its first ten, then pages on
            Assert.Equal(10, list.ChildCount);
            list.SetSelection(11);
            Assert.Equal(new[] { 10, 9, 8, 7, 6, 5, 4, 3, 2, 1 }, Rows(list));
        }

        [Fact]
        public void NoMessagesShowsTheNoMessageText()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            // The service answers with an empty array, so there is nothing to list. The list is
            // reached through Settings because Launch waits for a counter of 12.
            File.WriteAllText(PushLog(app), "[]");
            Device.Launch();

            Assert.True(Device.SelectMenuItem(Resource.Id.menuSettings));
            Device.Top.FindViewById<Button>(Resource.Id.btnMessages).PerformClick();

            var text = Assert.IsType<PushLogListActivity>(Device.Top).FindViewById<TextView>(Resource.Id.txtNoMessage);
            // The no-message text is waited for, not checked at once.
            Assert.True(Device.WaitFor(() => text.Visibility == ViewStates.Visible));
        }

        [Fact]
        public void RefreshAsksTheServiceAgainOnlyAfterTheTimeoutIsReset()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var main = Launch();
            // Message 13 reaches the service only after the first refresh, so only a new request
            // can bring it.
            AddMessage(app, 13, "");

            // Within the refresh timeout the list keeps the stored messages and still starts at
            // 12.
            Assert.Equal(12, Rows(OpenList(main))[0]);
            Device.Back();
            // Resetting the timeout makes the next opening ask the service again, and 13 then
            // heads the list.
            AppCore.PushLogDB.ResetRefreshTimeout();
            Assert.Equal(13, Rows(OpenList(main))[0]);
        }

        [Fact]
        public void OpenedMessageShowsItsTextIsMarkedReadAndItsLinkLoadsInTheMainView()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var main = Launch();

            // Row 2 is message 10, since rows run 12, 11, 10.
            OpenList(main).PerformItemClick(null, 2, 2);
            var details = Assert.IsType<PushLogDetailsActivity>(Device.Top);
            Assert.Equal("Message 10: offer.", details.FindViewById<TextView>(Resource.Id.DetailMessage).Text);
            Device.Back();
            // Two Backs return to the main screen. The footer counter then falls from 12 to 11
            // because message 10 is now read.
            Device.Back();
            Assert.True(Device.WaitFor(() => Footer(main).Scripts.Last() == "showCounter('11')"));

            OpenList(main).PerformItemClick(null, 2, 2);
            // The open-link button leaves the main screen on top, with the message's link loaded
            // in its page view.
            Device.Top.FindViewById<Button>(Resource.Id.btnOpenLink).PerformClick();
            Assert.Same(main, Device.Top);
            Assert.Equal(app.Url + "site/about.html", main.FindViewById<WebView>(Resource.Id.htmlView).Url);
        }

        [Fact]
        public void PushLogKeepsLocalStateAcrossRefreshesOrdersByDateAndCountsUnread()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var db = AppCore.PushLogDB;
            // Replacing this text in the service's log gives message 1 the latest date, so it
            // sorts first below.
            TestApp.Edit(PushLog(app), "2026-12-01T", "2026-12-31T");
            db.RefreshDataAsync().Wait();

            // Local changes made between two refreshes: the delete of 12 and the read mark on 11
            // must both outlive the second refresh, which the timeout reset forces.
            db.MarkDeleted(12);
            var log = db.Get(11);
            log.IsRead = true;
            db.Update(log);
            db.ResetRefreshTimeout();
            db.RefreshDataAsync().Wait();

            // Order follows date, not id. Message 1 leads, 12 is gone because it was deleted, and
            // the rest run from 11 down to 2.
            Assert.Equal(new[] { 1, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2 }, db.GetLatestDecending().Select(l => l.Id));
            Assert.True(db.Get(11).IsRead);
            // Eleven messages remain and 11 is read, so 10 are unread.
            Assert.Equal(10, db.GetNewLogCount());
        }

        [Fact]
        public void ListWithTheServiceDownShowsTheStoredMessages()
        {
            if (Isolated.Enter()) return;
            using var app = TestApp.Start();
            var main = Launch();
            // Disposing the TestApp stops the service while the app keeps its messages from the
            // first refresh.
            app.Dispose(); // the service is down
            AppCore.PushLogDB.ResetRefreshTimeout();

            // With the timeout reset, the refresh goes to the stopped service and fails. The list
            // still opens on the stored messages, starting at 12.
            Assert.ThrowsAny<Exception>(() => AppCore.PushLogDB.RefreshDataAsync().Wait());
            Assert.Equal(12, Rows(OpenList(main))[0]);
        }

        // Launches the app and waits for the footer's message counter (the first refresh is done then).
        internal static MainActivity Launch()
        {
            Device.Launch();
            var main = Assert.IsType<MainActivity>(Device.Top);
            Assert.True(Device.WaitFor(() => Footer(main).Scripts.Contains("showCounter('12')")));
            return main;
        }

        static WebView Footer(MainActivity main) => main.FindViewById<WebView>(Resource.Id.footerView);

        // Opens the messages from the footer's link and waits for the list.
        static ListView OpenList(MainActivity main)
        {
            Footer(main).TapLink("native://pushlog");
            var list = Assert.IsType<PushLogListActivity>(Device.Top).FindViewById<ListView>(Resource.Id.lstView);
            // Rows are read only after the list has an adapter, so callers do not read a list that
            // has not loaded yet.
            Assert.True(Device.WaitFor(() => list.Adapter != null));
            return list;
        }

        // The message ids of the rows shown ("Message 12: ...").
        static int[] Rows(ListView list) => Enumerable.Range(0, list.ChildCount)
            .Select(i => int.Parse(list.GetChildAt(i).FindViewById<TextView>(Resource.Id.LogMessage).Text.Split(' ', ':')[1])).ToArray();

        /// <summary>
        /// This is the service's stored log for app 1001 under the TestApp data folder; editing it
        /// changes what the next refresh receives.
        /// </summary>
        internal static string PushLog(TestApp app) => Path.Combine(app.Data, "apps", "1001", "pushlog.json");

        /// <summary>
        /// Replaces the log's opening bracket with the bracket plus a new entry, so the entry comes
        /// first in the array. Its text keeps the "Message N: ..." form that Rows splits on space
        /// and colon, where "Message 13: new." yields "13" at index 1.
        /// </summary>
        internal static void AddMessage(TestApp app, int id, string url) => TestApp.Edit(PushLog(app), "[",
            $"[{{\"Id\":{id},\"Title\":\"New\",\"Message\":\"Message {id}: new.\",\"Url\":\"{url}\",\"DateSent\":\"2026-12-13T10:00:00Z\"}},");
    }
}
