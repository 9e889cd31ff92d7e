using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace WeedGame.Admin
{
    /// <summary>
    /// Owner-only admin access. A machine qualifies when the salted SHA-256 of its
    /// device identifier matches one of the owner hashes; the answer is computed
    /// once and cached for the session.
    /// </summary>
    public static class AdminAccess
    {
        // Salted SHA-256 of the owner's device identifier (SystemInfo.deviceUniqueIdentifier).
        // The raw ID never appears in source.
        private const string Salt = "wg-admin-v1|";
        private static readonly string[] OwnerHashes =
        {
            "OWNER_DEVICE_HASH_PLACEHOLDER",
        };

        /// <summary>
        /// Null until first read. After that, every read returns the first answer for the rest of
        /// the session.
        /// </summary>
        private static bool? cached;

        public static bool IsOwnerMachine
        {
            get
            {
                if (cached == null)
                    cached = Compute();
                return cached.Value;
            }
        }

        private static bool Compute()
        {
            try
            {
                using (var sha = SHA256.Create())
                {
                    // Owner hashes must be lowercase hex of SHA-256 over the UTF-8 of Salt
                    // followed by the identifier. Changing Salt invalidates every stored hash.
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Salt + SystemInfo.deviceUniqueIdentifier));
                    var sb = new StringBuilder(hash.Length * 2);
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    string mine = sb.ToString();
                    foreach (string h in OwnerHashes)
                        if (mine == h) return true;
                }
            }
            catch { }
            // Any exception while hashing also ends here, so a failure reads as not the owner.
            return false;
        }
    }
}
