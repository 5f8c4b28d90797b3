using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Finch
{
    /// <summary>
    /// Protects secrets at rest using Windows DPAPI in the current-user scope, together with a
    /// fixed entropy label (see <see cref="Entropy"/>).
    /// DPAPI ties the key to the signed-in Windows user; code that already runs as that same user
    /// can still decrypt, which is acceptable for this threat model (a stolen config file on
    /// another machine or under another account), not a malicious local process running as the
    /// user.
    /// </summary>
    internal static class TokenProtector
    {
        /// <summary>
        /// Stored values that start with this prefix are treated as protected; any other non-empty
        /// value is read back as legacy plaintext, so changing it turns every existing protected
        /// value into "legacy plaintext".
        /// </summary>
        private const string Marker = "DPAPI1:";

        /// <summary>
        /// Layout must match the native DATA_BLOB: a byte count followed by a pointer to the bytes.
        /// </summary>
        private struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Stops DPAPI from ever showing a prompt, which would block the Revit host thread.
        /// </summary>
        private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptProtectData(
            ref DATA_BLOB pDataIn,
            string szDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CryptUnprotectData(
            ref DATA_BLOB pDataIn,
            IntPtr ppszDataDescr,
            ref DATA_BLOB pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            int dwFlags,
            ref DATA_BLOB pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr hMem);

        /// <summary>
        /// Returns the DPAPI-protected token, prefixed with the version marker, Base64-encoded so
        /// it can be stored as a plain string.
        /// </summary>
        public static string Encrypt(string plaintext)
        {
            // Empty input round-trips as empty, and TryDecrypt maps an empty stored value straight
            // back to "" with success.
            if (string.IsNullOrEmpty(plaintext))
            {
                // Nothing to protect.
                return "";
            }

            byte[] protectedBytes = Transform(Encoding.UTF8.GetBytes(plaintext), protect: true);
            // Example: "DPAPI1:" followed by Base64, such as "DPAPI1:AQAAANCM...". The prefix is
            // what tells TryDecrypt to run DPAPI.
            return Marker + Convert.ToBase64String(protectedBytes);
        }

        /// <summary>
        /// Attempts to recover the plaintext from a stored config value.
        /// - If the value carries the "DPAPI1:" marker, it is Base64-decoded and DPAPI-unprotected.
        ///   Returns false if the blob cannot be decrypted on this machine/user — the
        ///   caller should treat that as "not signed in" rather than crash.
        /// - If the value has no marker, it is treated as legacy plaintext and returned as-is with
        ///   isLegacyPlaintext=true so the caller can re-save it protected (one-time migration).
        /// </summary>
        public static bool TryDecrypt(string stored, out string plaintext, out bool isLegacyPlaintext)
        {
            plaintext = "";
            isLegacyPlaintext = false;

            if (string.IsNullOrEmpty(stored))
            {
                return true;
            }

            // Ordinal comparison keeps the check independent of the current culture.
            if (!stored.StartsWith(Marker, StringComparison.Ordinal))
            {
                plaintext = stored;
                isLegacyPlaintext = true;
                return true;
            }

            try
            {
                // A malformed Base64 tail, a blob from another user or machine, or a different
                // entropy label all end up in the catch and return false.
                byte[] raw = Convert.FromBase64String(stored.Substring(Marker.Length));
                byte[] clearBytes = Transform(raw, protect: false);
                plaintext = Encoding.UTF8.GetString(clearBytes);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Both directions share this path so the same entropy label and flags are always used;
        /// changing either makes older blobs undecryptable.
        /// </summary>
        private static byte[] Transform(byte[] input, bool protect)
        {
            DATA_BLOB dataIn = new DATA_BLOB();
            DATA_BLOB entropyBlob = new DATA_BLOB();
            DATA_BLOB dataOut = new DATA_BLOB();

            try
            {
                InitBlob(input, ref dataIn);
                InitBlob(Entropy, ref entropyBlob);

                bool ok = protect
                    ? CryptProtectData(ref dataIn, null, ref entropyBlob, IntPtr.Zero,
                        IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref dataOut)
                    : CryptUnprotectData(ref dataIn, IntPtr.Zero, ref entropyBlob, IntPtr.Zero,
                        IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, ref dataOut);

                if (!ok)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                // Copy out before the finally block runs, because the output buffer belongs to
                // DPAPI and is released with LocalFree.
                byte[] result = new byte[dataOut.cbData];
                Marshal.Copy(dataOut.pbData, result, 0, dataOut.cbData);
                return result;
            }
            finally
            {
                // Input and entropy buffers come from AllocHGlobal, while the output comes from
                // DPAPI, so each is released with the allocator that matches it.
                if (dataIn.pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(dataIn.pbData);
                }
                if (entropyBlob.pbData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(entropyBlob.pbData);
                }
                if (dataOut.pbData != IntPtr.Zero)
                {
                    LocalFree(dataOut.pbData);
                }
            }
        }

        private static void InitBlob(byte[] data, ref DATA_BLOB blob)
        {
            blob.pbData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, blob.pbData, data.Length);
            blob.cbData = data.Length;
        }

        // Domain-separation label folded into the DPAPI transform. DPAPI already binds the blob to
        // the Windows user; this just ensures this blob can't be unprotected by an unrelated
        // app that happens to hold the same user's DPAPI key.
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("FinchRevitPlugin.RefreshToken.v1");
    }
}
