// Stand-in for the GCM client component (Gcm.Client): registration ids made here, intents delivered through the host's broadcasts.
using System;
using Android.Content;
using Android.Host;

namespace Gcm.Client
{
    public static class Constants
    {
        public const string PERMISSION_GCM_INTENTS = "com.google.android.c2dm.permission.SEND";
        public const string INTENT_FROM_GCM_MESSAGE = "com.google.android.c2dm.intent.RECEIVE";
        public const string INTENT_FROM_GCM_REGISTRATION_CALLBACK = "com.google.android.c2dm.intent.REGISTRATION";
        public const string INTENT_FROM_GCM_LIBRARY_RETRY = "com.google.android.gcm.intent.RETRY";
        public const string EXTRA_REGISTRATION_ID = "registration_id";
        public const string EXTRA_UNREGISTERED = "unregistered";
    }

    public static class GcmClient
    {
        const string Preferences = "com.google.android.gcm", RegistrationId = "regId";

        // The stand-in device has GCM, and the host finds the app's receivers from their attributes: nothing to check.
        public static void CheckDevice(Context context) { }
        public static void CheckManifest(Context context) { }

        // Like GCM, an install keeps its registration id once it has one.
        public static void Register(Context context, params string[] senderIds)
        {
            // The sender ids are ignored and the id is a random local value announced by a
            // synchronous broadcast, where the real client asks Google's GCM service for an id,
            // which arrives later through the registration callback.
            var id = GetRegistrationId(context);
            if (id == "")
            {
                id = "gcm-" + Guid.NewGuid().ToString("N");
                context.GetSharedPreferences(Preferences, FileCreationMode.Private).Edit().PutString(RegistrationId, id).Commit();
            }
            Device.SendBroadcast(new Intent(Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK).PutExtra(Constants.EXTRA_REGISTRATION_ID, id));
        }

        public static void UnRegister(Context context)
        {
            var id = GetRegistrationId(context);
            context.GetSharedPreferences(Preferences, FileCreationMode.Private).Edit().Remove(RegistrationId).Commit();
            Device.SendBroadcast(new Intent(Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK).PutExtra(Constants.EXTRA_UNREGISTERED, id));
        }

        public static string GetRegistrationId(Context context) =>
            context.GetSharedPreferences(Preferences, FileCreationMode.Private).GetString(RegistrationId, "");

        public static bool IsRegistered(Context context) => GetRegistrationId(context) != "";
    }

    public abstract partial class GcmServiceBase : Java.Lang.Object
    {
        protected GcmServiceBase(params string[] senderIds) { SenderIds = senderIds; }

        public string[] SenderIds { get; }

        protected abstract void OnRegistered(Context context, string registrationId);
        protected abstract void OnUnRegistered(Context context, string registrationId);
        protected abstract void OnMessage(Context context, Intent intent);
        protected abstract void OnError(Context context, string errorId);

        internal void Handle(Context context, Intent intent)
        {
            // OnError is never called and the retry action is dropped here, unlike the real
            // service base, which reports a registration callback's error extra through OnError.
            if (intent.Action == Constants.INTENT_FROM_GCM_MESSAGE)
                OnMessage(context, intent);
            else if (intent.Action == Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK && intent.HasExtra(Constants.EXTRA_UNREGISTERED))
                OnUnRegistered(context, intent.GetStringExtra(Constants.EXTRA_UNREGISTERED));
            else if (intent.Action == Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK)
                OnRegistered(context, intent.GetStringExtra(Constants.EXTRA_REGISTRATION_ID));
        }
    }

    public abstract partial class GcmBroadcastReceiverBase<T> : BroadcastReceiver where T : GcmServiceBase, new()
    {
        /// <summary>
        /// The service is built and run synchronously inside OnReceive, where the real receiver
        /// starts it as an Android service under a wake lock.
        /// </summary>
        public override void OnReceive(Context context, Intent intent) => new T().Handle(context, intent);
    }
}
