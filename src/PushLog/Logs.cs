using System;
using SQLite.Net.Attributes;

namespace GaldaLin.TouchApp.PushLog
{
    /// <summary>
    /// One push message as the server's push log gives it; IsRead and IsDeleted are kept on the
    /// device only.
    /// </summary>
    public class Logs
    {
        [PrimaryKey]
        public int Id { get; set; }
        public string Title { get; set; }
        public string Message { get; set; }
        public string Url { get; set; }
        public DateTime DateSent { get; set; }
        public bool IsRead { get; set; }
        public bool IsDeleted { get; set; }
    }
}
