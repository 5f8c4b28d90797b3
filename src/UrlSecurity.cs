using System;

namespace Finch
{
    /// <summary>
    /// Central allow-list + validation for URLs the plugin opens in the user's browser
    /// and for URLs it sends API / auth tokens to.
    ///
    /// Two distinct concerns, two different postures:
    ///  - TryValidateFinchUrl: for firing off to the browser / downloading a file. Must resolve to a
    ///    genuine vendor-portal.example host over HTTPS. Closes the open-redirect / URL-scheme / phishing
    ///    vector where a crafted "finch://"/"javascript:"/"http://" URL would otherwise be accepted.
    ///  - IsOwnApiHost: for deciding whether to attach a Bearer token.
    /// </summary>
    public static class UrlSecurity
    {
        /// <summary>
        /// Compared case-insensitively after any trailing dot is removed.
        /// </summary>
        private const string ApexHost = "vendor-portal.example";

        // Host suffixes we recognise as our own subdomains.
        private static readonly string[] AllowedHostSuffixes = new[] { ".vendor-portal.example" };

        /// <summary>
        /// True only for URLs safe to hand to the user's default browser: HTTPS, no inline
        /// userinfo (credentials-in-URL / path-UI confusion), port absent or 443, and a host that
        /// is exactly vendor-portal.example or a true subdomain of it (*.vendor-portal.example).
        /// Rejects everything else, including file://, javascript:, http://, IP literals and
        /// confusable hosts like vendor-portal.example.evil.example or vendor-portalmalicious.example.
        /// </summary>
        public static bool TryValidateFinchUrl(string url, out Uri uri)
        {
            uri = null;

            if (string.IsNullOrWhiteSpace(url))
                return false;

            Uri candidate;
            // Relative URLs are rejected; only absolute URLs carry a host to check.
            if (!Uri.TryCreate(url, UriKind.Absolute, out candidate))
                return false;

            // HTTPS only — never let the browser step outside the encrypted channel for our own host.
            if (!candidate.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                return false;

            // Reject user:pass@ userinfo outright; it disguises the real host (classic phishing).
            if (!string.IsNullOrEmpty(candidate.UserInfo))
                return false;

            // Explicit non-default port must be rejected; empty port == default for https.
            if (!candidate.IsDefaultPort)
                return false;

            // Reject IP-literal hosts outright — we only ever legitimately produce DNS names.
            if (candidate.HostNameType == UriHostNameType.IPv4 || candidate.HostNameType == UriHostNameType.IPv6)
                return false;

            // Punycode form means a non-ASCII look-alike compares as its xn-- form, which never
            // equals the allow-listed ASCII names.
            string host = candidate.IdnHost; // normalised, e.g. punycode for non-ASCII (rejects IDN homograph)
            if (!IsFinchHost(host))
                return false;

            uri = candidate;
            return true;
        }

        /// <summary>
        /// True only when the URL's host is the configured API base host (not merely any of our
        /// hosts — a subdomain like auth.vendor-portal.example is not necessarily the API host, so
        /// tokens must go to the exact API host the user is signed into).
        /// </summary>
        public static bool IsOwnApiHost(Uri uri)
        {
            if (uri == null)
                return false;

            string apiBase;
            // A missing or unreadable setting means no token is attached.
            try { apiBase = ConfigHelper.GetSetting("ApiBaseUrl"); }
            catch { return false; }

            if (string.IsNullOrEmpty(apiBase))
                return false;

            // The configured base is a host name (e.g. "staging.vendor-portal.example"), with a port
            // when it is not the default one (e.g. "localhost:5443"); match exactly.
            string host = StripTrailingDot(uri.IdnHost) + (uri.IsDefaultPort ? "" : ":" + uri.Port);
            return host.Equals(apiBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Convenience overload for string URLs.</summary>
        public static bool IsOwnApiHost(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return false;
            return IsOwnApiHost(uri);
        }

        private static bool IsFinchHost(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            host = StripTrailingDot(host);

            // Must be exactly the apex host, or end with the dotted suffix (true subdomain).
            // The leading-dot check is what blocks look-alike hosts that merely share the prefix.
            if (host.Equals(ApexHost, StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (string suffix in AllowedHostSuffixes)
            {
                // The suffix starts with a dot, so "x.vendor-portal.example" matches but
                // "evilvendor-portal.example" does not.
                if (host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        // A trailing dot is a valid FQDN form ("vendor-portal.example.") and must still match.
        private static string StripTrailingDot(string host)
        {
            // Length > 1 keeps a lone "." unchanged. Example: "vendor-portal.example." becomes
            // "vendor-portal.example".
            return (!string.IsNullOrEmpty(host) && host.Length > 1 && host[host.Length - 1] == '.')
                ? host.Substring(0, host.Length - 1)
                : host;
        }
    }
}
