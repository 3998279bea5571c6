/*
 * Declares the broadcast receiver that passes GCM messages, registration callbacks and library
 * retry intents on to GcmService, and that also listens for boot completed. Senders must hold the
 * GCM intents permission. The class adds no code of its own, so all handling comes from the
 * generic Gcm.Client base.
 */
using Android.App;
using Android.Content;
using Android.Util;

using Microsoft.WindowsAzure.Messaging;


using Gcm.Client;

namespace GaldaLin.TouchApp.Viewer.Android
{
    [BroadcastReceiver(Permission = Gcm.Client.Constants.PERMISSION_GCM_INTENTS)]
    [IntentFilter(new[] { Intent.ActionBootCompleted})]
    [IntentFilter(new[] { Gcm.Client.Constants.INTENT_FROM_GCM_MESSAGE }, Categories =new[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new[] { Gcm.Client.Constants.INTENT_FROM_GCM_REGISTRATION_CALLBACK }, Categories = new[] { "@PACKAGE_NAME@" })]
    [IntentFilter(new[] { Gcm.Client.Constants.INTENT_FROM_GCM_LIBRARY_RETRY }, Categories = new[] { "@PACKAGE_NAME@" })]
    public class AzureBroadcastReceiver : GcmBroadcastReceiverBase<GcmService>
    {
        public AzureBroadcastReceiver()
        {
        }
    }
}
