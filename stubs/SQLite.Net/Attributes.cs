// Stand-in for SQLite.Net-PCL's SQLite.Net.Attributes: SQLiteConnection.CreateTable hands them on to sqlite-net.
using System;

namespace SQLite.Net.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }
}
