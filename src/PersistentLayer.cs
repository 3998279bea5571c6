/*
 * Wraps Android's default shared preferences behind one static instance. The getters each read one
 * value and return the given default when it is absent, and Edit returns a chainable editor whose
 * Put and Remove calls stay pending until Commit writes them together.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Preferences;

namespace GaldaLin.TouchApp.Viewer
{
    /// <summary>
    /// Key/value settings kept in the app's default shared preferences.
    /// </summary>
    public class PersistentLayer
    {
        public static PersistentLayer Instance { get; } = new PersistentLayer();

        /// <summary>
        /// The preferences object is fetched from PreferenceManager with the application context on
        /// every access rather than kept in a field.
        /// </summary>
        ISharedPreferences Prefs
        {
            get { return PreferenceManager.GetDefaultSharedPreferences(Application.Context); }
        }

        public bool GetBool(string key, bool defaultValue)
        {
            return Prefs.GetBoolean(key, defaultValue);
        }

        public string GetString(string key, string defaultValue)
        {
            return Prefs.GetString(key, defaultValue);
        }

        public int GetInt(string key, int defaultValue)
        {
            return Prefs.GetInt(key, defaultValue);
        }

        public IPersistanceLayerEditor Edit()
        {
            // Each Edit call wraps a new Android editor, and nothing it collects is written unless
            // Commit is called on it.
            return new Editor(Prefs.Edit());
        }

        class Editor : IPersistanceLayerEditor
        {
            readonly ISharedPreferencesEditor _edit;

            public Editor(ISharedPreferencesEditor edit)
            {
                _edit = edit;
            }

            public IPersistanceLayerEditor PutInt(string key, int val)
            {
                _edit.PutInt(key, val);
                return this;
            }

            public IPersistanceLayerEditor PutLong(string key, long val)
            {
                _edit.PutLong(key, val);
                return this;
            }

            public IPersistanceLayerEditor PutString(string key, string val)
            {
                _edit.PutString(key, val);
                return this;
            }

            public IPersistanceLayerEditor PutStringSet(string key, ICollection<string> values)
            {
                _edit.PutStringSet(key, values);
                return this;
            }

            public IPersistanceLayerEditor PutBool(string key, bool val)
            {
                _edit.PutBoolean(key, val);
                return this;
            }

            public IPersistanceLayerEditor PutDateTime(string key, DateTime val)
            {
                // A DateTime is stored as its ToBinary long, so it has to be read back as a long
                // and passed to DateTime.FromBinary, which restores both the value and its Kind.
                _edit.PutLong(key, val.ToBinary());
                return this;
            }

            public IPersistanceLayerEditor RemoveKey(string key)
            {
                _edit.Remove(key);
                return this;
            }

            public void Commit()
            {
                // Android's Commit writes synchronously and returns whether it succeeded, and that
                // result is not passed on.
                _edit.Commit();
            }
        }
    }
}
