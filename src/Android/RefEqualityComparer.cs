using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace GaldaLin.TouchApp.Viewer.Android
{
    /// <summary>
    /// Compares by reference, ignoring any Equals/GetHashCode the type overrides.
    /// </summary>
    public class RefEqualityComparer<T> : IEqualityComparer<T> where T : class
    {
        public bool Equals(T x, T y)
        {
            return object.ReferenceEquals(x, y);
        }

        public int GetHashCode(T obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
