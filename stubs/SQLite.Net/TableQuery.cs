// Stand-in for SQLite.Net-PCL's TableQuery<T>: sqlite-net's query (LINQ where/orderby/take turn into SQL).
namespace SQLite.Net
{
    public class TableQuery<T> : global::SQLite.TableQuery<T>
    {
        public TableQuery(global::SQLite.SQLiteConnection conn) : base(conn)
        {
        }
    }
}
