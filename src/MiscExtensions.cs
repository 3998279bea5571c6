using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Android.Content;
using Android.OS;
using Android.Gms.Analytics;
using Android.Views;
using Android.Preferences;
using Android.Content.Res;
using Android.Graphics;
using Android.App;
using Android.Media;
using Android.Runtime;
using Android.Hardware;
using Android.Support.V7.App;
using Android.Util;
using Android.Webkit;
using Android.Widget;
using Android.Views.InputMethods;
using Com.Microsoft.Windowsazure.Messaging;

namespace GaldaLin.TouchApp.Viewer
{
    public static class MiscExtensions
    {
        /// <summary>
        /// Dictionary extension method to return the value of a key or the default value provided from 2-parameter method
        /// </summary>
        /// <typeparam name="TKey">Key type</typeparam>
        /// <typeparam name="TValue">Value type</typeparam>
        /// <param name="dict">The dictionary</param>
        /// <param name="key">The key to lookup</param>
        /// <param name="defVal">The defVal to substitute if key is not in dictionary</param>
        /// <returns>The value of the key or the default value</returns>
        public static TValue GetValue<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue defVal)
        {
            TValue val;

            // A stored value equal to default(TValue) is still returned; defVal is used only when
            // the key is absent. A null dict throws NullReferenceException. Null-key handling is
            // left to the dictionary's TryGetValue.
            if (dict.TryGetValue(key, out val))
            {
                return val;
            }

            return defVal;
        }
    }
}
