/*
 * Takes a photo through an external camera app, previews it, then hands it to a send app addressed
 * to the e-mail taken from the launching intent's url. OnCreate reads the address, points the
 * camera at a fixed file in the external cache directory and starts it. OnActivityResult decodes
 * that file into the preview and enables sending, and SendPressed shares the same file. The
 * activity finishes when no camera app is found, when no photo is taken, or once a send app has
 * started.
 */
using System;

using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Provider;
using Android.Widget;

using GaldaLin.TouchApp.Footer;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Footer camera action (extra "url" = native://camera?email=...): takes a photo with the
    /// camera app, shows it, and the send button mails it to the link's e-mail address.
    /// </summary>
    [Activity(Label = "Photo", Icon = "@drawable/icon")]
    public class PhotoPreviewActivity : Activity
    {
        private const string TAG = "PhotoPreview";
        /// <summary>
        /// Matched in OnActivityResult so that only the camera's answer is handled.
        /// </summary>
        private const int CAMERA_REQUESTCODE = 1;

        private ImageView imgPreview;
        private Button btnSend;
        private string email;
        private Java.IO.File photoFile;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.photo_preview);

            imgPreview = FindViewById<ImageView>(Resource.Id.imgPreview);
            btnSend = FindViewById<Button>(Resource.Id.btnSend);
            // Kept disabled until the camera reports a photo, so sending is not offered before the
            // file was written.
            btnSend.Enabled = false;
            btnSend.Click += SendPressed;

            email = FooterNativeUri.Parse(Intent.GetStringExtra("url")).QueryValues.GetValue("email", null);

            // The camera app writes the photo to this file, where the mail app can read it too.
            photoFile = new Java.IO.File(ExternalCacheDir, "photo.jpg");

            var cameraIntent = new Intent(MediaStore.ActionImageCapture);
            cameraIntent.PutExtra(MediaStore.ExtraOutput, global::Android.Net.Uri.FromFile(photoFile));
            try
            {
                StartActivityForResult(cameraIntent, CAMERA_REQUESTCODE);
            }
            catch (ActivityNotFoundException)
            {
                Toast.MakeText(this, "No camera app found", ToastLength.Long).Show();
                // Without a camera app there is nothing to preview, so the activity closes at
                // once.
                Finish();
            }
        }

        protected override void OnStart()
        {
            base.OnStart();
            AppCore.Analytics.SendScreenView("Photo Preview");
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (requestCode != CAMERA_REQUESTCODE)
                return;

            // No photo taken: nothing to preview or send.
            if (resultCode != Result.Ok)
            {
                Finish();
                return;
            }

            // Reads the file the camera wrote through the ExtraOutput uri rather than anything in
            // data.
            imgPreview.SetImageBitmap(BitmapFactory.DecodeFile(photoFile.AbsolutePath));
            btnSend.Enabled = true;
        }

        private void SendPressed(object sender, EventArgs e)
        {
            var sendIntent = new Intent(Intent.ActionSend);
            sendIntent.SetType("image/jpeg");
            sendIntent.PutExtra(Intent.ExtraEmail, new string[] { email });
            sendIntent.PutExtra(Intent.ExtraStream, global::Android.Net.Uri.FromFile(photoFile));
            try
            {
                StartActivity(sendIntent);
                // Finishes only once a send app was found; when none is found the toast shows and
                // the activity stays open with the photo.
                Finish();
            }
            catch (ActivityNotFoundException)
            {
                Toast.MakeText(this, "No app found to send the photo", ToastLength.Long).Show();
                TraceLog.Warn(TAG, "No Activity found to send photo to {0}", email);
            }
        }
    }
}
