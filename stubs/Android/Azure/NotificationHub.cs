// Stand-in for Azure Notification Hubs' Android client: registrations kept in memory; Send delivers GCM message intents through the host.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Host;

namespace Microsoft.WindowsAzure.Messaging
{
    public partial class Registration : Java.Lang.Object
    {
        public string RegistrationId { get; internal set; }
        public string PNSHandle { get; internal set; }
        public string NotificationHubPath { get; internal set; }
        public ICollection<string> Tags { get; internal set; }
    }

    public partial class NotificationHub : Java.Lang.Object
    {
        static readonly List<Registration> registrations = new List<Registration>();
        readonly string path;

        public NotificationHub(string notificationHubPath, string connectionString, Context context) { path = notificationHubPath; }

        // A handle's registration is replaced by a new one, as the client updates its stored registration.
        public Registration Register(string pnsHandle, params string[] tags)
        {
            var registration = new Registration
            {
                RegistrationId = Guid.NewGuid().ToString("N"), PNSHandle = pnsHandle, NotificationHubPath = path, Tags = tags.ToList()
            };
            lock (registrations)
            {
                UnregisterAll(pnsHandle);
                registrations.Add(registration);
            }
            return registration;
        }

        public void UnregisterAll(string pnsHandle)
        {
            lock (registrations)
                registrations.RemoveAll(r => r.PNSHandle == pnsHandle && r.NotificationHubPath == path);
        }

        // Stand-in only: the hub's registrations.
        public static IReadOnlyList<Registration> Registrations
        {
            get { lock (registrations) return registrations.ToArray(); }
        }

        // Stand-in only: the service sends a GCM message (extras = data) to the registrations with one of the tags (no tags = all);
        // returns how many got it.
        public static int Send(IDictionary<string, string> data, params string[] tags)
        {
            var targets = Registrations.Where(r => tags.Length == 0 || r.Tags.Intersect(tags).Any()).ToArray();
            foreach (var registration in targets)
            {
                var intent = new Intent(Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE);
                foreach (var kv in data)
                    intent.PutExtra(kv.Key, kv.Value);
                Device.SendBroadcast(intent);
            }
            return targets.Length;
        }
    }
}

namespace Com.Microsoft.Windowsazure.Messaging
{
    // The app only imports this namespace; the hub's exception gives it a type.
    public partial class NotificationHubException : Java.Lang.Exception
    {
        public NotificationHubException(string message) : base(message) { }
    }
}
