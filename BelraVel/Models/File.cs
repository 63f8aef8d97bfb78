/*
 * SQLite row describing a stored file, linked to its user, content and module by string ids.
 */
using SQLite;

namespace BelraVel.Models
{
    public class File
    {
        /// <summary>
        /// The integer key is generated on insert, so the string id below carries no uniqueness
        /// constraint.
        /// </summary>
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

        public bool unzipped { get; set; }
    }
}
