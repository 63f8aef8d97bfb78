using SQLite;

namespace BelraVel.Models
{
    public class Tracking
    {
        /// <summary>
        /// Key is assigned by SQLite on insert; rows are never merged.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public long date { get; set; }

        public string tag { get; set; }

        public string data { get; set; }
    }
}
