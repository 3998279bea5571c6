/*
 * Fluent editor contract for a key-value store. Each Put method and RemoveKey return the editor,
 * so calls can be chained. Commit returns nothing, so it closes a chain.
 */
using System;
using System.Collections.Generic;
using GaldaLin.TouchApp.Viewer.Utils;
using Newtonsoft.Json.Linq;

namespace GaldaLin.TouchApp.Viewer
{
	public interface IPersistanceLayerEditor
	{
		IPersistanceLayerEditor PutInt(string key, int val);
		IPersistanceLayerEditor PutLong(string key, long val);
		IPersistanceLayerEditor PutString(string key, string val);
		IPersistanceLayerEditor PutStringSet(string key, ICollection<string> values);
		IPersistanceLayerEditor PutBool(string key, bool val);
		IPersistanceLayerEditor PutDateTime(string key, DateTime val);
		IPersistanceLayerEditor RemoveKey (string key);
		void Commit();
	}
}
