/*
 * SQLite row for a file download holding the file and blob ids, owning user, source URL, length
 * and type; id is generated on insert.
 */
using SQLite;

namespace BelraVel.Models
{
    public class FileDownload
    {
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public string fileid { get; set; }

        public string blobfileid { get; set; }

        public string userid { get; set; }

        public string downloadUrl { get; set; }

        public long length { get; set; }

        public int type { get; set; }
    }
}
