/*
 * SQLite row for a content entry, keyed by a caller-supplied string id since the key has no
 * AutoIncrement.
 */
using SQLite;

namespace BelraVel.Models
{
    public class Content
    {
        [PrimaryKey]
        public string id { get; set; }

        public string userid { get; set; }

        public string name { get; set; }

        public bool beta { get; set; }

        public string startid { get; set; }
    }
}
