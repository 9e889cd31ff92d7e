using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Mirror;
using UnityEngine;

namespace WeedGame.Economy
{
    /// <summary>
    /// Decides the key a player's save is stored under -- and then *remembers* that decision
    /// for the life of the connection, so every component on a connection uses one key.
    /// </summary>
    public static class SaveKeys
    {
        static readonly Dictionary<int, string> byConnection = new Dictionary<int, string>();

        /// <summary>
        /// The key to save this connection under. The first answer for a connection sticks;
        /// an id already held by another connection yields an empty key, which is not saved.
        /// </summary>
        public static string Claim(NetworkConnectionToClient conn, string reportedId)
        {
            if (conn == null) return string.Empty;
            // The first answer sticks even when empty, so a connection cannot switch ids later;
            // only Release frees it.
            if (byConnection.TryGetValue(conn.connectionId, out string cached)) return cached;
            string key = Clean(reportedId);
            // Cleaned keys are compared, so two reported ids that clean to the same key collide.
            if (key.Length > 0 && byConnection.ContainsValue(key)) key = string.Empty;   // spoofed onto a taken account -> idless path
            byConnection[conn.connectionId] = key;
            return key;
        }

        public static void Release(NetworkConnectionToClient conn)
        {
            if (conn != null) byConnection.Remove(conn.connectionId);
        }

        /// <summary>Forgets every claimed key.</summary>
        public static void Clear() => byConnection.Clear();

        /// <summary>
        /// Ids longer than 96 characters or holding anything beyond letters, digits, '-' and '_'
        /// are replaced by "h" plus their SHA-256 hex, which rules out path traversal. A hashed
        /// id already satisfies the charset, so cleaning it again changes nothing.
        /// </summary>
        public static string Clean(string id)
        {
            // Null or empty yields an empty key, which is never saved.
            if (string.IsNullOrEmpty(id)) return string.Empty;
            bool ok = id.Length <= 96;
            for (int i = 0; ok && i < id.Length; i++)
            {
                char c = id[i];
                ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')
                    || (c >= '0' && c <= '9') || c == '-' || c == '_';
            }
            if (ok) return id;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(id));
                // "h" plus 32 hash bytes at two hex digits each makes 65 characters, within the 96
                // limit.
                StringBuilder sb = new StringBuilder("h", 65);
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
