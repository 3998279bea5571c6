// Stand-in for SQLite.Net-PCL's SQLiteConnection: the served sqlite-net-pcl connection under SQLite.Net-PCL's names.
using System;
using System.Linq;
using SQLite.Net.Interop;

namespace SQLite.Net
{
    public class SQLiteConnection : global::SQLite.SQLiteConnection
    {
        public SQLiteConnection(ISQLitePlatform sqlitePlatform, string databasePath)
            : base(databasePath)
        {
        }

        /// <summary>
        /// sqlite-net knows only its own attribute types, so SQLite.Net's [PrimaryKey] is handed on as
        /// sqlite-net's implicit key, which is the property named Id.
        /// </summary>
        public int CreateTable<T>() where T : new()
        {
            var key = typeof(T).GetProperties().FirstOrDefault(p => p.IsDefined(typeof(Attributes.PrimaryKeyAttribute), true));
            if (key != null && key.Name != "Id")
                throw new NotSupportedException("The stand-in takes [PrimaryKey] on a property named Id only: " + typeof(T).Name);

            var result = base.CreateTable<T>(key != null ? global::SQLite.CreateFlags.ImplicitPK : global::SQLite.CreateFlags.None);
            return result == global::SQLite.CreateTableResult.Created ? 1 : 0;
        }

        public new TableQuery<T> Table<T>() where T : new()
        {
            return new TableQuery<T>(this);
        }
    }
}
