// Stand-in for Android's dialogs (Android.App and support v7 AlertDialog): shown dialogs stay with the host, their buttons pressable.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Host;

namespace Android.App
{
    public partial class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context) { Context = context; }
        public Context Context { get; }
        public bool IsShowing { get; private set; }
        public bool Cancelable { get; private set; } = true;
        public string Title { get; set; }
        public event EventHandler CancelEvent;
        public void SetCancelable(bool flag) => Cancelable = flag;
        public virtual void Show()
        {
            IsShowing = true;
            lock (Device.Sync) if (!Device.Dialogs.Contains(this)) Device.Dialogs.Add(this);
        }
        public void Dismiss()
        {
            if (!IsShowing) return;
            IsShowing = false;
        }
        public void Cancel()
        {
            if (!IsShowing) return;
            CancelEvent?.Invoke(this, EventArgs.Empty);
            Dismiss();
        }
    }

    public partial class AlertDialog : Dialog
    {
        internal readonly Dictionary<DialogButton, (string text, EventHandler<DialogClickEventArgs> handler)> Buttons =
            new Dictionary<DialogButton, (string, EventHandler<DialogClickEventArgs>)>();
        public AlertDialog(Context context) : base(context) { }
        public string Message { get; set; }
        public int Icon { get; set; }
        public void SetMessage(string message) => Message = message;
        public string ButtonText(DialogButton which) => Buttons.TryGetValue(which, out var b) ? b.text : null;
        // The host's finger: runs the button's handler and dismisses the dialog.
        public void Press(DialogButton which)
        {
            if (!IsShowing || !Buttons.TryGetValue(which, out var b)) throw new InvalidOperationException($"No {which} button showing");
            b.handler?.Invoke(this, new DialogClickEventArgs((int)which));
            Dismiss();
        }

        public partial class Builder : Java.Lang.Object
        {
            protected readonly Context context;
            readonly AlertDialog dialog;
            public Builder(Context context) { this.context = context; dialog = NewDialog(); }
            protected virtual AlertDialog NewDialog() => new AlertDialog(context);
            Builder Set(Action<AlertDialog> a) { a(dialog); return this; }
            public Builder SetTitle(string title) => Set(d => d.Title = title);
            public Builder SetMessage(string message) => Set(d => d.Message = message);
            public Builder SetIcon(int resId) => Set(d => d.Icon = resId);
            public Builder SetCancelable(bool cancelable) => Set(d => d.SetCancelable(cancelable));
            Builder Button(DialogButton b, string text, EventHandler<DialogClickEventArgs> h) => Set(d => d.Buttons[b] = (text, h));
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButton.Positive, text, handler);
            public Builder SetPositiveButton(int resId, EventHandler<DialogClickEventArgs> handler) => SetPositiveButton(context.GetString(resId), handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButton.Negative, text, handler);
            public Builder SetNegativeButton(int resId, EventHandler<DialogClickEventArgs> handler) => SetNegativeButton(context.GetString(resId), handler);
            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => Button(DialogButton.Neutral, text, handler);
            public Builder SetNeutralButton(int resId, EventHandler<DialogClickEventArgs> handler) => SetNeutralButton(context.GetString(resId), handler);
            /// <summary>
            /// Returns the single dialog that the constructor made, so repeated Create or Show
            /// calls share it, and setters called afterwards change it. Android's builder
            /// constructs a new dialog on each Create.
            /// </summary>
            public AlertDialog Create() => dialog;
            public AlertDialog Show() { dialog.Show(); return dialog; }
        }
    }

    public enum ProgressDialogStyle { Spinner = 0, Horizontal = 1 }

    public partial class ProgressDialog : AlertDialog
    {
        int progress;
        public ProgressDialog(Context context) : base(context) { }
        public ProgressDialogStyle Style { get; private set; }
        public void SetProgressStyle(ProgressDialogStyle style) => Style = style;
        public string ProgressNumberFormat { get; set; }
        public int Max { get; set; } = 100;
        public int Progress { get => progress; set => progress = Math.Clamp(value, 0, Max); }
    }
}

namespace Android.Support.V7.App
{
    public partial class AlertDialog : Android.App.AlertDialog
    {
        public AlertDialog(Android.Content.Context context) : base(context) { }

        public new partial class Builder : Android.App.AlertDialog.Builder
        {
            public Builder(Android.Content.Context context) : base(context) { }
            protected override Android.App.AlertDialog NewDialog() => new AlertDialog(context);
            public new AlertDialog Create() => (AlertDialog)base.Create();
            public new AlertDialog Show() => (AlertDialog)base.Show();
        }
    }
}
