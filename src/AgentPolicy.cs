/*
 * Checks a downloaded connector executable before it is used. ParseFormat walks the PE headers,
 * then reads a key=value settings block appended just before a fixed 16-byte trailer.
 * ValidateVendorBase then confirms that everything before that appended block hashes to a pinned
 * value once two certificate size fields are reset. ValidateFile and ValidateSnapshot run both
 * checks in that order and record the path, whole-file SHA-256, size, mode and mesh values in a
 * ValidatedAgent. IsUnchanged later repeats the file check and compares hashes. Every failed rule
 * throws InvalidDataException through Require.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MiraRix
{
    /// <summary>
    /// The numeric values matter: ParseFormat requires InstallFlags to equal the mode's integer as
    /// invariant text, so Temporary needs "1" and Permanent needs "2".
    /// </summary>
    public enum AgentMode
    {
        Temporary = 1,
        Permanent = 2
    }

    public static class AgentPolicy
    {
        /// <summary>
        /// BaseBytes is the file length before the appended block. The two offsets locate
        /// little-endian size fields that must hold the grown certificate length. CertificateBytes
        /// is that length before appending, and Sha256 is the lowercase hex digest of the base with
        /// both fields restored.
        /// </summary>
        internal sealed class VendorProof
        {
            internal readonly int BaseBytes, CertificateSizeOffset, CertificateAddress, CertificateBytes;
            internal readonly string Sha256;
            internal VendorProof(int bytes, int sizeOffset, int address, int certificateBytes, string sha)
            {
                BaseBytes = bytes;
                CertificateSizeOffset = sizeOffset;
                CertificateAddress = address;
                CertificateBytes = certificateBytes;
                Sha256 = sha;
            }
        }

        /// <summary>
        /// Both ValidateBytes and ValidateSnapshot hand this single pinned description to
        /// ValidateVendorBase, so every accepted file must share this exact base length and digest.
        /// </summary>
        static readonly VendorProof PinnedVendor = new VendorProof(
            3453760, 476, 3444736, 9024,
            "12c372ef4635fdd0603492a11c4d62ae930e94200d7c4bb2d0b2a8af1e35d191");
        /// <summary>
        /// The file must end with exactly these bytes; ParseFormat compares them position by
        /// position against the last 16 bytes.
        /// </summary>
        static readonly byte[] Trailer = new byte[] {
            0xb9,0x96,0x01,0x58,0x80,0x54,0x4a,0x19,
            0xb7,0xf7,0xe9,0xbe,0x44,0x91,0x4c,0x19
        };
        /// <summary>
        /// 32 MiB; the metadata size check in ValidateFile and the array size check in ParseFormat
        /// both use this limit.
        /// </summary>
        public const long MaximumBytes = 33554432L;

        static void Require(bool condition)
        {
            if (!condition)
            {
                throw new InvalidDataException("El conector no cumple la política de LorreZa.");
            }
        }

        /// <summary>
        /// Reads four bytes at the offset as an unsigned little-endian integer, throwing through
        /// Require when fewer than four bytes remain.
        /// </summary>
        static uint Little32(byte[] b, int at)
        {
            Require(at >= 0 && at <= b.Length - 4);
            return (uint)(b[at] | b[at + 1] << 8 | b[at + 2] << 16 | b[at + 3] << 24);
        }

        /// <summary>
        /// Defaults to Temporary, so a file built for permanent install fails here because its
        /// InstallFlags is "2".
        /// </summary>
        public static void ValidateBytes(byte[] bytes)
        {
            ValidateBytes(bytes, AgentMode.Temporary);
        }

        public static void ValidateBytes(byte[] bytes, AgentMode mode)
        {
            ParseFormat(bytes, mode);
            ValidateVendorBase(bytes, PinnedVendor);
        }

        internal static void ValidateFormat(byte[] bytes)
        {
            ParseFormat(bytes, AgentMode.Temporary);
        }

        internal static void ValidateFormat(byte[] bytes, AgentMode mode)
        {
            ParseFormat(bytes, mode);
        }

        /// <summary>
        /// Returns the parsed settings with keys matched case-insensitively; ValidateSnapshot
        /// indexes MeshName and MeshID directly because the final checks guarantee both exist.
        /// </summary>
        static Dictionary<string, string> ParseFormat(byte[] bytes, AgentMode mode)
        {
            Require(mode == AgentMode.Temporary || mode == AgentMode.Permanent);
            Require(bytes != null && bytes.Length >= 512 && bytes.LongLength <= MaximumBytes);
            // The checks follow the PE layout: "MZ" at the start, the header offset at 0x3C, the
            // "PE\0\0" signature, machine 0x8664 (x64) and optional header magic 0x20B (PE32+).
            // The bound on pe keeps every later header read inside the array.
            Require(bytes[0] == 0x4d && bytes[1] == 0x5a);
            uint pe = Little32(bytes, 0x3c);
            Require(pe >= 64 && pe < bytes.Length - 256L);
            int at = (int)pe;
            Require(Little32(bytes, at) == 0x4550);
            Require(bytes[at + 4] == 0x64 && bytes[at + 5] == 0x86);
            // The optional header size comes from the COFF header; it must be at least 112 bytes
            // and end before the last 20 bytes, which hold the length field and trailer.
            int optional = bytes[at + 20] | bytes[at + 21] << 8;
            Require(optional >= 112 && at + 24 + optional < bytes.Length - 20);
            Require(bytes[at + 24] == 0x0b && bytes[at + 25] == 0x02);

            int end = bytes.Length;
            for (int i = 0; i < Trailer.Length; i++)
            {
                Require(bytes[end - Trailer.Length + i] == Trailer[i]);
            }
            // The file ends with the settings text, then a 4-byte big-endian length, then the
            // 16-byte trailer. For a 1,000,000-byte file with length 300, lengthAt is 999,980 and
            // the text spans bytes 999,680 to 999,979.
            int lengthAt = end - 20;
            uint payloadLength = (uint)bytes[lengthAt] << 24 | (uint)bytes[lengthAt + 1] << 16 | (uint)bytes[lengthAt + 2] << 8 | bytes[lengthAt + 3];
            Require(payloadLength > 0 && payloadLength <= 1048576 && payloadLength <= lengthAt);
            int payloadStart = lengthAt - (int)payloadLength;
            // The settings text must start after the optional header, so it cannot overlap the
            // headers just checked.
            Require(payloadStart > at + 24 + optional);

            // The strict decoder throws DecoderFallbackException on invalid UTF-8 instead of
            // substituting characters; IsUnchanged catches that type.
            string text = new UTF8Encoding(false, true).GetString(bytes, payloadStart, (int)payloadLength);
            Require(text.IndexOf('\0') < 0);
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only these exact spellings pass, because the set is ordinal; "meshname" fails even
            // though the result dictionary ignores case.
            HashSet<string> allowedKeys = new HashSet<string>(new[] {
                "MeshName",
                "MeshType",
                "MeshID",
                "ServerID",
                "MeshServer",
                "InstallFlags",
                "translation"
            }, StringComparer.Ordinal);
            foreach (string rawLine in text.Split('\n'))
            {
                // Both LF and CRLF endings are accepted. Blank lines are skipped, but every other
                // line needs a non-empty key before its first '='.
                string line = rawLine.EndsWith("\r", StringComparison.Ordinal) ? rawLine.Substring(0, rawLine.Length - 1) : rawLine;
                if (line.Length == 0)
                {
                    continue;
                }
                int equals = line.IndexOf('=');
                Require(equals > 0);
                string key = line.Substring(0, equals);
                Require(key.Length <= 64 && char.IsLetter(key[0]) && key.Trim() == key);
                Require(allowedKeys.Contains(key));
                foreach (char ch in key)
                {
                    Require((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_');
                }
                // A repeated key is an error, not an override.
                Require(!values.ContainsKey(key));
                string value = line.Substring(equals + 1);
                // Control characters in values are rejected, including a lone CR left in the
                // middle of a line.
                foreach (char ch in value)
                {
                    Require(!char.IsControl(ch));
                }
                values.Add(key, value);
            }
            Guid parsed;
            // The name is "LorreZa-" (8 characters) plus a 36-character "D"-format GUID, 44
            // characters in all. A zero GUID is rejected.
            Require(values.ContainsKey("MeshName") && values["MeshName"].StartsWith("LorreZa-", StringComparison.Ordinal) &&
                values["MeshName"].Length == 44 && Guid.TryParseExact(values["MeshName"].Substring(8), "D", out parsed) && parsed != Guid.Empty);
            // The comparison is exact text, so leading zeros or spaces around the flag fail.
            Require(values.ContainsKey("InstallFlags") && values["InstallFlags"] == ((int)mode).ToString(CultureInfo.InvariantCulture));
            Require(values.ContainsKey("MeshType") && values["MeshType"] == "2");
            Require(values.ContainsKey("MeshServer") && UrlPolicy.IsMeshServer(values["MeshServer"]));
            Require(values.ContainsKey("MeshID") && ValidMeshIdentifier(values["MeshID"]));
            Require(values.ContainsKey("ServerID") && ValidIdentifier(values["ServerID"]));
            return values;
        }

        static void WriteLittle32(byte[] bytes, int offset, uint value)
        {
            Require(offset >= 0 && offset <= bytes.Length - 4);
            bytes[offset] = (byte)value;
            bytes[offset + 1] = (byte)(value >> 8);
            bytes[offset + 2] = (byte)(value >> 16);
            bytes[offset + 3] = (byte)(value >> 24);
        }

        /// <summary>
        /// The appended block is zero padding, the settings text, the length field and the trailer,
        /// sized so the certificate area stays a multiple of 8. With CertificateBytes 9024 and a
        /// 301-byte payload, 9024+301+20 = 9345, so padding is 7 and metadata is 328. The file must
        /// then be BaseBytes+328 bytes, and both size fields must read 9352.
        /// </summary>
        internal static void ValidateVendorBase(byte[] configured, VendorProof proof)
        {
            Require(configured != null && configured.Length >= 20 && proof.BaseBytes > 0 && proof.CertificateBytes > 0);
            int at = configured.Length - 20;
            uint payload = (uint)configured[at] << 24 | (uint)configured[at + 1] << 16 | (uint)configured[at + 2] << 8 | configured[at + 3];
            Require(payload > 0 && payload <= 1048576);
            // The outer modulo keeps padding at 0 rather than 8 when the sum is already aligned.
            int padding = (int)((8L - ((proof.CertificateBytes + payload + 20L) % 8L)) % 8L);
            long metadata = padding + payload + 20L;
            // The exact length match ties the payload length read here to the one ParseFormat
            // used.
            Require(proof.BaseBytes + metadata == configured.LongLength);
            Require(proof.CertificateAddress >= 0 && proof.CertificateAddress <= proof.BaseBytes - 4);
            Require(proof.CertificateSizeOffset >= 0 && proof.CertificateSizeOffset <= proof.BaseBytes - 4);
            long signed = proof.CertificateBytes + metadata;
            Require(signed <= uint.MaxValue);
            Require(Little32(configured, proof.CertificateSizeOffset) == (uint)signed);
            Require(Little32(configured, proof.CertificateAddress) == (uint)signed);
            // The padding bytes sit directly after the base, before the settings text.
            for (int i = 0; i < padding; i++)
            {
                Require(configured[proof.BaseBytes + i] == 0);
            }
            // Only the first BaseBytes bytes are hashed, with both size fields rewritten to
            // CertificateBytes. Any configured file built on the same base therefore yields the
            // pinned digest whatever its settings.
            byte[] normalized = new byte[proof.BaseBytes];
            Buffer.BlockCopy(configured, 0, normalized, 0, normalized.Length);
            WriteLittle32(normalized, proof.CertificateSizeOffset, (uint)proof.CertificateBytes);
            WriteLittle32(normalized, proof.CertificateAddress, (uint)proof.CertificateBytes);
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter produces uppercase hex with dashes; stripping and lowering it
                // matches the stored lowercase digest.
                string actual = BitConverter.ToString(sha.ComputeHash(normalized)).Replace("-", "").ToLowerInvariant();
                Require(string.Equals(actual, proof.Sha256, StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Accepts only 96 or 128 hex characters in either case; an empty string fails the length
        /// test.
        /// </summary>
        static bool ValidIdentifier(string value)
        {
            if (value.Length != 96 && value.Length != 128)
            {
                return false;
            }
            foreach (char ch in value)
            {
                if (!(ch >= 'a' && ch <= 'f') && !(ch >= 'A' && ch <= 'F') && !(ch >= '0' && ch <= '9'))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// MeshID may also carry a "0x" prefix, giving 98 or 130 characters in total; ServerID may
        /// not.
        /// </summary>
        static bool ValidMeshIdentifier(string value)
        {
            return ValidIdentifier(value) ||
                (value.StartsWith("0x", StringComparison.Ordinal) && ValidIdentifier(value.Substring(2)));
        }

        public static ValidatedAgent ValidateFile(string path)
        {
            return ValidateFile(path, AgentMode.Temporary);
        }

        public static ValidatedAgent ValidateFile(string path, AgentMode mode)
        {
            // Size and the reparse-point attribute are checked from metadata before any bytes are
            // read, so oversized files are refused without loading them.
            FileInfo info = new FileInfo(path);
            Require(info.Exists && info.Length >= 512 && info.Length <= MaximumBytes && (info.Attributes & FileAttributes.ReparsePoint) == 0);
            byte[] raw = File.ReadAllBytes(path);
            return ValidateSnapshot(path, raw, mode);
        }

        /// <summary>
        /// The digest covers the full bytes as read, settings included, unlike the normalized base
        /// hash. The stored identifier is MeshName after its 8-character prefix.
        /// </summary>
        internal static ValidatedAgent ValidateSnapshot(string path, byte[] data, AgentMode mode)
        {
            Dictionary<string, string> values = ParseFormat(data, mode);
            ValidateVendorBase(data, PinnedVendor);
            using (SHA256 sha = SHA256.Create())
            {
                return new ValidatedAgent(Path.GetFullPath(path), BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant(),
                    data.LongLength, mode, values["MeshName"].Substring(8), values["MeshID"]);
            }
        }

        // Marca el archivo como procedente de Internet.
        public static void MarkInternetZone(string path)
        {
            // The stream is written beside the file and read back. If it was not stored, the read
            // throws an IOException or the missing zone line makes Require throw.
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n", Encoding.ASCII);
            Require(File.ReadAllText(path + ":Zone.Identifier").Contains("ZoneId=3"));
        }

        /// <summary>
        /// Returns true only when the recorded path still validates in the recorded mode and its
        /// whole-file hash matches. A null argument and the listed exception types give false;
        /// exceptions of other types propagate.
        /// </summary>
        public static bool IsUnchanged(ValidatedAgent expected)
        {
            if (expected == null)
            {
                return false;
            }
            try
            {
                ValidatedAgent now = ValidateFile(expected.FilePath, expected.Mode);
                return string.Equals(expected.Sha256, now.Sha256, StringComparison.Ordinal);
            }
            catch (InvalidDataException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
            catch (System.Security.SecurityException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }
}
