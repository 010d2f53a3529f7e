/*
 * Keeps one row per user who signed in, for offline sign-in. A user is found either by the Guid,
 * stored as its ToString text, or by username, hash and group code together. Replace overwrites
 * the row with the same Id, and ClearApiKeys changes every row at once.
 */
using System;
using System.Linq;
using SQLite;

namespace Cosmos.CalsaRo.Renderers.SmartCore.DB
{
    /// <summary>
    /// A user who signed in on this device, with the hash of the password and the stores (JSON)
    /// that let the same user sign in offline.
    /// </summary>
    public class User
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int UserId { get; set; }
        [Indexed]
        public string UserGuid { get; set; }
        public string Username { get; set; }
        public string ApiKey { get; set; }
        public string Email { get; set; }
        public int DefaultStoreId { get; set; }
        public string GroupCode { get; set; }
        public string Hash { get; set; }
        public string Stores { get; set; }

        public void Insert()
        {
            Database.Main.Insert(this);
        }

        public void Replace()
        {
            Database.Main.InsertOrReplace(this);
        }

        public static User Get(Guid userGuid)
        {
            var guid = userGuid.ToString();
            lock (Database.Main)
            {
                return Database.Main.Table<User>().FirstOrDefault(u => u.UserGuid == guid);
            }
        }

        public static User Get(string username, string hash, string groupCode)
        {
            lock (Database.Main)
            {
                // All three must match exactly. The hash is compared as the stored text, and
                // nothing here computes it; null comes back if any part differs.
                return Database.Main.Table<User>().FirstOrDefault(u => u.Username == username && u.Hash == hash && u.GroupCode == groupCode);
            }
        }

        public static void ClearApiKeys()
        {
            lock (Database.Main)
            {
                // Overwrites ApiKey on every row with an empty string, with no filter. The table
                // name is quoted in the SQL.
                Database.Main.Execute("update \"User\" set ApiKey = ?", "");
            }
        }
    }
}
