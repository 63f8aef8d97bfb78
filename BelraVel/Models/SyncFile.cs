/*
 * A row of the SyncFile table, one per file tracked for a user's content; key is the
 * auto-increment primary key and is separate from the id string.
 */
using SQLite;

namespace BelraVel.Models
{
    public class SyncFile
    {
        [PrimaryKey, AutoIncrement]
        public int key { get; set; }
        public string id { get; set; }
        public string userid { get; set; }
        public string contentid { get; set; }
        public string moduleid { get; set; }
		public string blobfileid { get; set; }
		public string name { get; set; }
		public string ext { get; set; }
		public string md5 { get; set; }
		public long length { get; set; }
		public int type { get; set; }
		public bool cacheable { get; set; }
		/// <summary>
		/// Rows with downloaded false count toward the pending size that InitValues reports.
		/// </summary>
		public bool downloaded { get; set; }
		public bool unzipped { get; set; }
    }
}
