/*
 * Same columns as Content in its own SQLite table, plus a ready flag; the string id is
 * caller-supplied.
 */
using SQLite;

namespace BelraVel.Models
{
    public class SyncContent
    {
        [PrimaryKey]
        public string id { get; set; }

        public string userid { get; set; }

        public string name { get; set; }

        public bool beta { get; set; }

        public string startid { get; set; }

        public bool ready { get; set; }
    }
}
