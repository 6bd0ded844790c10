/*
 * Classifies URL strings for the connector client. Absolute screens the raw text and parses it,
 * IsTrustedPage narrows that to HTTPS on lorreza.com port 443, and the page, download and
 * agent-server checks add exact path and query rules on top. TryAgentDownload maps the
 * installflags parameter to the AgentMode that AgentPolicy then enforces inside the downloaded
 * file. IsMeshServer checks the MeshServer setting read from that file.
 */
using System;
using System.Collections.Generic;

namespace MiraRix
{
    public static class UrlPolicy
    {
        public const string Origin = "https://lorreza.com";

        /// <summary>
        /// Rejects text that is blank, longer than 16384 characters, padded with whitespace, or
        /// contains a backslash or any control character. A parsed URI carrying user info, as in
        /// user@host, also fails.
        /// </summary>
        static bool Absolute(string value, out Uri uri)
        {
            uri = null;
            if (string.IsNullOrWhiteSpace(value) || value.Length > 16384 || value != value.Trim() || value.IndexOf('\\') >= 0)
            {
                return false;
            }
            foreach (char ch in value)
            {
                if (char.IsControl(ch))
                {
                    return false;
                }
            }
            if (Uri.TryCreate(value, UriKind.Absolute, out uri))
            {
                return string.IsNullOrEmpty(uri.UserInfo);
            }
            return false;
        }

        public static bool IsTrustedPage(string value)
        {
            Uri uri;
            // IdnHost gives the ASCII form of the host, so the name is compared in its punycode
            // spelling. An explicit :443 passes and any other port fails.
            return Absolute(value, out uri) && uri.Scheme == Uri.UriSchemeHttps && string.Equals(uri.IdnHost, "lorreza.com", StringComparison.OrdinalIgnoreCase) && uri.Port == 443;
        }

        public static bool IsViewer(string value)
        {
            Uri uri;
            // Only the path is fixed here; a query or fragment is still allowed.
            return IsTrustedPage(value) && Uri.TryCreate(value, UriKind.Absolute, out uri) && string.Equals(uri.AbsolutePath, "/control/sharing", StringComparison.Ordinal);
        }

        // Verifica la forma /conectar/{identificador}/{acceso|instalador}/ y
        // solo devuelve el GUID del dispositivo.
        public static bool TryDeviceAccessPage(string value, out string deviceId)
        {
            deviceId = null;
            Uri uri;
            if (!IsTrustedPage(value) || !Uri.TryCreate(value, UriKind.Absolute, out uri) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }
            // A trailing slash is required: "/conectar/{guid}/acceso/" splits into five parts, the
            // first and last empty. The returned ID is rewritten in lowercase D format even if the
            // URL used uppercase hex.
            string[] segments = uri.AbsolutePath.Split('/');
            Guid parsed;
            if (segments.Length != 5 || segments[0] != "" || segments[1] != "conectar" || segments[4] != "" || (segments[3] != "acceso" && segments[3] != "instalador") || !Guid.TryParseExact(segments[2], "D", out parsed) || parsed == Guid.Empty)
            {
                return false;
            }
            deviceId = parsed.ToString("D");
            return true;
        }

        public static bool IsSafeExternal(string value)
        {
            Uri uri;
            // Any HTTPS address that is not a trusted lorreza.com page qualifies, provided it has
            // neither query nor fragment.
            return Absolute(value, out uri) && uri.Scheme == Uri.UriSchemeHttps && !IsTrustedPage(value) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment);
        }

        public static string DisplayDestination(string value)
        {
            Uri uri;
            if (!Absolute(value, out uri))
            {
                return "enlace no permitido";
            }
            // Keeps scheme, host, port and path, dropping query and fragment.
            return uri.GetLeftPart(UriPartial.Path);
        }

        /// <summary>
        /// Every '%' must be followed by two hex digits, otherwise FormatException is thrown. '+'
        /// becomes a space before unescaping, and a decoded NUL, CR or LF is also refused.
        /// </summary>
        static string Decode(string value)
        {
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '%')
                {
                    if (i + 2 >= value.Length || !Hex(value[i + 1]) || !Hex(value[i + 2]))
                    {
                        throw new FormatException();
                    }
                    i += 2;
                }
            }
            string decoded = Uri.UnescapeDataString(value.Replace("+", " "));
            if (decoded.IndexOfAny(new[] { '\0', '\r', '\n' }) >= 0)
            {
                throw new FormatException();
            }
            return decoded;
        }

        static bool Hex(char ch)
        {
            return (ch >= '0' && ch <= '9') || (ch >= 'a' && ch <= 'f') || (ch >= 'A' && ch <= 'F');
        }

        public static bool IsAgentDownload(string value)
        {
            AgentMode ignored;
            return TryAgentDownload(value, out ignored);
        }

        // Acepta solo /control/meshagents con exactamente los parámetros
        // id=4, meshid e installflags (1 o 2).
        public static bool TryAgentDownload(string value, out AgentMode mode)
        {
            mode = AgentMode.Temporary;
            Uri uri;
            if (!IsTrustedPage(value) || !Uri.TryCreate(value, UriKind.Absolute, out uri) || !string.Equals(uri.AbsolutePath, "/control/meshagents", StringComparison.Ordinal) || !string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }
            try
            {
                Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // An empty query splits into one empty part, which has no '=' and returns false.
                // Keys are compared after decoding, so "%69d" counts as id.
                foreach (string part in uri.Query.TrimStart('?').Split('&'))
                {
                    int equals = part.IndexOf('=');
                    if (equals <= 0)
                    {
                        return false;
                    }
                    string key = Decode(part.Substring(0, equals));
                    if (key != "id" && key != "meshid" && key != "installflags")
                    {
                        return false;
                    }
                    if (values.ContainsKey(key))
                    {
                        return false;
                    }
                    values.Add(key, Decode(part.Substring(equals + 1)));
                }
                // With only three allowed keys and duplicates refused, a count of three means each
                // key appears once. The meshid length limits apply to the decoded text.
                if (values.Count != 3 || values["id"] != "4" || values["meshid"].Length < 8 || values["meshid"].Length > 8192)
                {
                    return false;
                }
                if (values["installflags"] == "1")
                {
                    mode = AgentMode.Temporary;
                }
                else if (values["installflags"] == "2")
                {
                    mode = AgentMode.Permanent;
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Malformed escapes return false; any other exception type is rethrown unchanged.
                if (ex is FormatException || ex is UriFormatException || ex is KeyNotFoundException)
                {
                    return false;
                }
                throw;
            }
        }

        /// <summary>
        /// Requires the wss scheme, the lorreza.com host on port 443, the path /control/agent.ashx,
        /// and no query or fragment.
        /// </summary>
        public static bool IsMeshServer(string value)
        {
            Uri uri;
            return Absolute(value, out uri) && uri.Scheme == "wss" && string.Equals(uri.IdnHost, "lorreza.com", StringComparison.OrdinalIgnoreCase) && uri.Port == 443 && string.Equals(uri.AbsolutePath, "/control/agent.ashx", StringComparison.Ordinal) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment);
        }
    }
}
