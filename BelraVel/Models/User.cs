/*
 * SQLite row for a user keyed by a caller-supplied string id, with license, names, email and
 * content settings.
 */
using System;
using SQLite;

namespace BelraVel.Models
{
    public class User
    {
        [PrimaryKey]
        public string id { get; set; }

        public string license { get; set; }

        public string repappname { get; set; }

        public string clientname { get; set; }

        public string username { get; set; }

        public string email { get; set; }

        public string startcontents { get; set; }

        public string laststartcontent { get; set; }

        /// <summary>
        /// Nullable and initialized to null, so a new User has no sync time until one is assigned.
        /// </summary>
        public DateTime? lastSync { get; set; } = null;

        public string downloadmode { get; set; }
    }
}
