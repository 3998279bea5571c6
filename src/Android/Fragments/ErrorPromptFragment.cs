/*
 * Shows an error prompt with a message for the kind of failure and three buttons that act on the
 * hosting MainActivity. The failure details may arrive before or after the view exists. The Setup
 * methods store the type, url and description and call ShowMessage. ShowMessage writes to the text
 * view only once OnCreateView has found it, and OnCreateView calls it again so that details stored
 * earlier appear.
 */
using System;

using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace GaldaLin.TouchApp.Viewer.Android.Fragments
{
    /// <summary>
    /// Shown over the page when it could not load: retry loads the failing url again, back goes
    /// back in the WebView, home loads the home page.
    /// </summary>
    public class ErrorPromptFragment : Fragment
    {
        /// <summary>
        /// Stays General until a setup call changes it, so a prompt shown without setup uses the
        /// description text with an empty description.
        /// </summary>
        private ErrorPromptType type = ErrorPromptType.General;
        private string failingUrl;
        private string description;
        private TextView txtMessage;

        public static ErrorPromptFragment NewInstance()
        {
            return new ErrorPromptFragment();
        }

        /// <summary>
        /// May be called before the fragment is shown, or again while it shows.
        /// </summary>
        public void SetupForWebViewError(WebViewErrorEventArgs args, bool online)
        {
            // Offline turns any WebView error into the no-connection text. For example,
            // online=false shows the connect message whatever description the WebView gave.
            type = online ? ErrorPromptType.General : ErrorPromptType.NoConnection;
            failingUrl = args.FailingUrl;
            description = args.Description;
            ShowMessage();
        }

        public void SetupForSSLError(WebViewPageSSLErrorEventArgs args)
        {
            type = ErrorPromptType.SSL;
            failingUrl = args.SslError.Url;
            description = null;
            ShowMessage();
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.error_prompt, container, false);

            txtMessage = view.FindViewById<TextView>(Resource.Id.errorMessage);
            // The handlers read failingUrl when clicked, not when wired, so a later setup call
            // changes what retry loads. Each cast assumes the fragment is hosted by MainActivity.
            view.FindViewById<Button>(Resource.Id.btnRetry).Click += (s, e) => ((MainActivity)Activity).LoadUrl(failingUrl);
            view.FindViewById<Button>(Resource.Id.btnBack).Click += (s, e) => ((MainActivity)Activity).GoBack();
            view.FindViewById<Button>(Resource.Id.btnHome).Click += (s, e) => ((MainActivity)Activity).LoadHomePage();

            ShowMessage();
            return view;
        }

        private void ShowMessage()
        {
            // Before OnCreateView there is no text view; the values stored until then are shown by
            // the call in OnCreateView.
            if (txtMessage == null)
                return;

            switch (type)
            {
                case ErrorPromptType.NoConnection:
                    txtMessage.Text = "No connection. Connect to a network and retry.";
                    break;
                case ErrorPromptType.SSL:
                    txtMessage.Text = String.Format("Page not displayed, invalid certificate for {0}", failingUrl);
                    break;
                default:
                    txtMessage.Text = String.Format("The page could not be loaded: {0}", description);
                    break;
            }
        }
    }
}
