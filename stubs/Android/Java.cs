// Stand-in for Xamarin's Java.Lang / Java.IO bindings and Android.Runtime attributes: plain .NET objects.
using System;

namespace Java.Lang
{
    public partial class Object : IDisposable
    {
        /// <summary>
        /// There is no Java peer: the handle is always zero, where Xamarin's objects carry a JNI
        /// reference.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
        /// <summary>
        /// This is a plain C# cast that gives null when the type does not match, where Xamarin's
        /// JavaCast throws InvalidCastException.
        /// </summary>
        public T JavaCast<T>() where T : class => this as T;
        public static implicit operator Object(string s) => s == null ? null : new String(s);
        public static implicit operator Object(Object[] items) => items == null ? null : new Android.Runtime.JavaArray<Object>(items);
        public static explicit operator string(Object o) => o?.ToString();
    }

    public partial class String : Object
    {
        readonly string value;
        public String(string s) { value = s; }
        public override string ToString() => value;
        public override bool Equals(object o) => o is String s && s.value == value;
        public override int GetHashCode() => value.GetHashCode();
    }

    public partial class Throwable : System.Exception
    {
        public Throwable() { }
        public Throwable(string message) : base(message) { }
        public Throwable(string message, System.Exception inner) : base(message, inner) { }
    }

    public partial class Exception : Throwable
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public partial class RuntimeException : Exception
    {
        public RuntimeException() { }
        public RuntimeException(string message) : base(message) { }
    }

}

namespace Java.IO
{
    public partial class IOException : Java.Lang.Exception
    {
        public IOException() { }
        public IOException(string message) : base(message) { }
    }

    public partial class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }
        public File(File dir, string name) { Path = System.IO.Path.Combine(dir.Path, name); }
        public string Path { get; }
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
        public string Name => System.IO.Path.GetFileName(Path);
        public bool Exists() => System.IO.File.Exists(Path) || System.IO.Directory.Exists(Path);
        public override string ToString() => Path;
    }
}

namespace Android.Runtime
{
    public partial class JavaArray<T> : Java.Lang.Object, System.Collections.Generic.IReadOnlyList<T>
    {
        readonly T[] items;
        public JavaArray(T[] items) { this.items = items; }
        public int Count => items.Length;
        public T this[int index] => items[index];
        public System.Collections.Generic.IEnumerator<T> GetEnumerator() => ((System.Collections.Generic.IEnumerable<T>)items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.All)]
    public sealed partial class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed partial class GeneratedEnumAttribute : Attribute { }
}

namespace Java.IO
{
    public partial class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }
}

namespace Java.Lang
{
    public partial class IllegalStateException : RuntimeException
    {
        public IllegalStateException(string message) : base(message) { }
    }

    public partial class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message) { }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class ExportAttribute : Attribute
    {
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}
