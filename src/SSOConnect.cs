using System;
using System.Security.Cryptography;

namespace Finch
{
    /// <summary>
    /// The secrets of one browser login, fresh and random for each instance. State ties the
    /// browser's return to this login; CodeVerifier holds the PKCE code verifier: its SHA-256 goes
    /// in the login URL, the verifier itself only in the code exchange.
    /// </summary>
    internal class SSOConnect
    {
        public string State { get; } = RandomUrlSafe(16);

        /// <summary>
        /// 43 characters of the base64url alphabet (32 random bytes), as PKCE asks of a verifier.
        /// </summary>
        public string CodeVerifier { get; } = RandomUrlSafe(32);

        private static string RandomUrlSafe(int byteCount)
        {
            var bytes = new byte[byteCount];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
