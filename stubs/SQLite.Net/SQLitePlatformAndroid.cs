// Stand-in for SQLite.Net-PCL's platform types: sqlite-net-pcl brings its own native SQLite, so they carry nothing.
namespace SQLite.Net.Interop
{
    public interface ISQLitePlatform
    {
    }
}

namespace SQLite.Net.Platform.XamarinAndroid
{
    public class SQLitePlatformAndroid : SQLite.Net.Interop.ISQLitePlatform
    {
    }
}
