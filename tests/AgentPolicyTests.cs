/*
 * Builds agent files in memory and checks AgentPolicy against them. Agent and Append produce a
 * minimal x64 PE head followed by a settings payload, its length and a trailer. Most tests change
 * one byte or one settings line and expect InvalidDataException. MadeVendor and Configured build a
 * seeded vendor base and a configured copy of it for ValidateVendorBase. The last tests write
 * temporary files to disk to cover IsUnchanged and the zone mark.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MiraRix.Tests
{
    public class AgentPolicyTests
    {
        /// <summary>
        /// Copied after the 4-byte length as the last 16 bytes of every built file; the trailer
        /// test changes only its final byte.
        /// </summary>
        static readonly byte[] Trailer = {
            0xb9, 0x96, 0x01, 0x58, 0x80, 0x54, 0x4a, 0x19,
            0xb7, 0xf7, 0xe9, 0xbe, 0x44, 0x91, 0x4c, 0x19
        };
        /// <summary>
        /// A settings payload that passes under the default mode. MeshID carries 96 hex digits
        /// after 0x and ServerID carries 96 characters; two of the broken-settings cases lengthen
        /// each by one.
        /// </summary>
        static readonly string Settings = "MeshName=LorreZa-5d6e7f80-1a2b-4c3d-8e9f-a0b1c2d3e4f5\nMeshType=2\nMeshID=0x" + new string('a', 96) +
            "\nServerID=" + new string('B', 96) + "\nMeshServer=wss://lorreza.com/control/agent.ashx\nInstallFlags=1\n";

        // The agent layout: head, zero padding, payload, its big-endian length and the trailer.
        static byte[] Append(byte[] head, byte[] payload, int padding)
        {
            // The 20 extra bytes are the 4-byte length plus the 16-byte trailer. Padding bytes
            // stay zero from the array allocation.
            byte[] file = new byte[head.Length + padding + payload.Length + 20];
            head.CopyTo(file, 0);
            payload.CopyTo(file, head.Length + padding);
            int at = file.Length - 20;
            for (int i = 0; i < 4; i++)
            {
                // Writes the length most significant byte first, so a 101-byte payload gives 00 00
                // 00 65.
                file[at + i] = (byte)(payload.Length >> (24 - 8 * i));
            }
            Trailer.CopyTo(file, at + 4);
            return file;
        }

        // MZ, PE header at 128 for x64 with a 240-byte PE32+ optional header, settings from 512.
        static byte[] Agent(string settings)
        {
            byte[] head = new byte[512];
            head[0] = 0x4d;
            head[1] = 0x5a;
            // Offsets follow the PE format. 0x3c holds the PE header offset. The machine field at
            // PE+4 and the optional header size at PE+20 are little-endian, and the optional
            // header magic at PE+24 reads 0x20b.
            head[0x3c] = 128;
            head[128] = 0x50;
            head[129] = 0x45;
            head[132] = 0x64;
            head[133] = 0x86;
            head[148] = 240;
            head[152] = 0x0b;
            head[153] = 0x02;
            // No padding is used, so the settings begin at 512, the byte that the UTF-8 test
            // overwrites.
            return Append(head, Encoding.UTF8.GetBytes(settings), 0);
        }

        static string TempFile(byte[] bytes)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void ChecksTheAgentFormatAndRefusesAnyOtherVendorBase()
        {
            // InstallFlags=1 is read as Temporary and 2 as Permanent; the temporary file fails the
            // format check under Permanent.
            byte[] temporary = Agent(Settings);
            byte[] permanent = Agent(Settings.Replace("InstallFlags=1", "InstallFlags=2"));
            AgentPolicy.ValidateFormat(temporary);
            AgentPolicy.ValidateFormat(permanent, AgentMode.Permanent);
            Assert.Throws<InvalidDataException>(() => AgentPolicy.ValidateFormat(temporary, AgentMode.Permanent));
            // ValidateBytes and ValidateFile refuse files that pass ValidateFormat, as the test
            // name's refusal of any other vendor base says.
            Assert.Throws<InvalidDataException>(() => AgentPolicy.ValidateBytes(permanent, AgentMode.Permanent));
            Assert.Throws<InvalidDataException>(() => AgentPolicy.ValidateFile(TempFile(temporary)));
        }

        [Theory]
        [InlineData("LorreZa-", "LorreZb-")]
        [InlineData("LorreZa-", "LorreZa-x")]
        [InlineData("5d6e7f80-1a2b-4c3d-8e9f-a0b1c2d3e4f5", "00000000-0000-0000-0000-000000000000")]
        [InlineData("MeshID=0x", "MeshID=0xa")]
        [InlineData("ServerID=", "ServerID=B")]
        [InlineData("lorreza.com", "lorreza.net")]
        [InlineData("MeshType=2\n", "MeshType=2\nColor=1\n")]
        [InlineData("MeshType=2\n", "MeshType=2\ntranslation=a\ntranslation=b\n")]
        [InlineData("MeshType=2\n", "MeshType=2\ntranslation=a\u0001\n")]
        public void RefusesBrokenSettings(string find, string replace)
        {
            // Each case breaks one setting: the name prefix, the device GUID, MeshID and ServerID
            // one character too long, the server's domain, an unknown key, a repeated key or a
            // control character in a value.
            Assert.Throws<InvalidDataException>(() => AgentPolicy.ValidateFormat(Agent(Settings.Replace(find, replace))));
        }

        [Theory]
        [InlineData(0, 0x4e)]
        [InlineData(132, 0x4c)]
        [InlineData(152, 0x0a)]
        [InlineData(-1, 0x18)]
        public void RefusesBrokenHeadersAndTrailer(int offset, byte value)
        {
            byte[] file = Agent(Settings);
            // A negative offset counts from the end, so -1 changes the trailer's last byte. Offset
            // 0 breaks the MZ mark, 132 the machine field and 152 the optional header magic.
            file[offset < 0 ? file.Length + offset : offset] = value;
            Assert.Throws<InvalidDataException>(() => AgentPolicy.ValidateFormat(file));
        }

        [Fact]
        public void RefusesInvalidUtf8Settings()
        {
            byte[] file = Agent(Settings);
            file[512] = 0xff;
            // The first settings byte becomes 0xff, which is never valid UTF-8, and the decoder's
            // exception is expected instead of InvalidDataException.
            Assert.Throws<DecoderFallbackException>(() => AgentPolicy.ValidateFormat(file));
        }

        // A made 4096-byte base with 600 certificate bytes: the size field at 200, the entry at 3496.
        static AgentPolicy.VendorProof MadeVendor(out byte[] vendorBase)
        {
            vendorBase = new byte[4096];
            // Seed 7 makes the random base identical on each run, so the proof's hash stays
            // stable.
            new Random(7).NextBytes(vendorBase);
            BitConverter.GetBytes(600).CopyTo(vendorBase, 200);
            // The entry at 3496 plus its 600 bytes ends exactly at 4096, the end of the base.
            BitConverter.GetBytes(600).CopyTo(vendorBase, 3496);
            string sha = Convert.ToHexString(SHA256.HashData(vendorBase)).ToLowerInvariant();
            return new AgentPolicy.VendorProof(4096, 200, 3496, 600, sha);
        }

        // A 101-byte payload needs 7 bytes of padding, so both size fields grow by 128.
        static byte[] Configured(byte[] vendorBase, int padding)
        {
            // With padding 7 the file grows by 7 + 101 + 4 + 16 = 128 bytes, to 4224. The size
            // fields are rewritten in the same byte order MadeVendor used.
            byte[] file = Append(vendorBase, new byte[101], padding);
            BitConverter.GetBytes(600 + 128).CopyTo(file, 200);
            BitConverter.GetBytes(600 + 128).CopyTo(file, 3496);
            return file;
        }

        [Fact]
        public void AcceptsAConfiguredCopyOfTheVendorBase()
        {
            byte[] vendorBase;
            AgentPolicy.VendorProof proof = MadeVendor(out vendorBase);
            AgentPolicy.ValidateVendorBase(Configured(vendorBase, 7), proof);
        }

        [Theory]
        [InlineData(10, 1, 7)]
        [InlineData(4096, 1, 7)]
        [InlineData(200, 1, 7)]
        [InlineData(3496, 1, 7)]
        [InlineData(0, 0, 8)]
        public void RefusesAnyOtherVendorCopy(int offset, byte flip, int padding)
        {
            byte[] vendorBase;
            AgentPolicy.VendorProof proof = MadeVendor(out vendorBase);
            byte[] file = Configured(vendorBase, padding);
            // Offset 10 changes a hashed base byte and 4096 the first padding byte; 200 and 3496
            // each change a size field from 728 to 729. The last case flips nothing but pads 8
            // bytes, so the appended part is 129 bytes while the fields still say 128.
            file[offset] ^= flip;
            Assert.Throws<InvalidDataException>(() => AgentPolicy.ValidateVendorBase(file, proof));
        }

        [Fact]
        public void IsUnchangedIsFalseForWhatCannotBeUsed()
        {
            string path = TempFile(Agent(Settings));
            // Null, a missing path, and an existing file whose recorded hash and length are empty
            // and zero all give false instead of throwing.
            Assert.False(AgentPolicy.IsUnchanged(null));
            Assert.False(AgentPolicy.IsUnchanged(new ValidatedAgent(path + ".gone", "", 0, AgentMode.Temporary, "", "")));
            Assert.False(AgentPolicy.IsUnchanged(new ValidatedAgent(path, "", 0, AgentMode.Temporary, "", "")));
        }

        [Fact]
        public void MarksTheFileAsFromTheInternet()
        {
            string path = TempFile(new byte[1]);
            AgentPolicy.MarkInternetZone(path);
            // The mark is read back from the Zone.Identifier alternate data stream, so this test
            // needs an NTFS volume.
            Assert.Contains("ZoneId=3", File.ReadAllText(path + ":Zone.Identifier"));
        }
    }
}
