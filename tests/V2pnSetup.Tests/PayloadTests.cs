/*
 * Checks how Payload reads the trailer and metadata of files built by Packed.Write, and how it
 * copies the engine out. Each test writes a fresh temporary file and calls Payload.Read. It then
 * asserts the parsed fields or calls ExtractEngine. A bad layout shows as null from Read, and a
 * bad or short engine as InvalidDataException carrying Text.Broken.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace V2pnSetup.Tests
{
    /// <summary>
    /// Shares the Text collection with TextTests, so xUnit runs them one at a time and Text.Ru
    /// cannot change while a message is compared with Text.Broken.
    /// </summary>
    [Collection("Text")]
    public class PayloadTests
    {
        [Fact]
        public void ReadFindsEngineAndMetadata()
        {
            string file = Path.GetTempFileName();
            // Seven prefix bytes put the engine at offset 7. The metadata shows that keys match in
            // any case and are trimmed, that the later version line wins, that only the first '='
            // splits, and that a line with an empty key or no '=' does no harm.
            Packed.Write(file, Packed.Bytes(7), Packed.Bytes(11),
                "version=0.9\r\nVERSION = 1.2.3=rc \r\n=skipped\r\nno equals\r\n Arch =arm64\r\nSha256=ABCdef\r\n");

            Payload payload = Payload.Read(file);

            Assert.Equal(7, payload.EngineOffset);
            Assert.Equal(11, payload.EngineLength);
            Assert.Equal("1.2.3=rc", payload.Version);
            Assert.Equal("arm64", payload.Arch);
            // The digest comes back lower-cased from ABCdef.
            Assert.Equal("abcdef", payload.Sha256);
        }

        [Fact]
        public void ReadFallsBackForMissingKeys()
        {
            string file = Path.GetTempFileName();
            Packed.Write(file, Packed.Bytes(7), Packed.Bytes(11), "name=V2pn");

            Payload payload = Payload.Read(file);

            // Keys absent from the metadata fall back to these defaults.
            Assert.Equal("0.0.0", payload.Version);
            Assert.Equal("x64", payload.Arch);
            Assert.Equal(string.Empty, payload.Sha256);
        }

        /// <summary>
        /// Each row breaks one rule: wrong marker, empty metadata, 65537 bytes of metadata, empty
        /// engine, or no prefix before the engine.
        /// </summary>
        [Theory]
        [InlineData(7, 11, 10, "V2PNSTP0")]
        [InlineData(7, 11, 0, "V2PNSTP1")]
        [InlineData(7, 11, 0x10001, "V2PNSTP1")]
        [InlineData(7, 0, 10, "V2PNSTP1")]
        [InlineData(0, 11, 10, "V2PNSTP1")]
        public void ReadRejectsTrailerThatDoesNotFit(int prefix, int engine, int metadata, string marker)
        {
            string file = Path.GetTempFileName();
            Packed.Write(file, Packed.Bytes(prefix), Packed.Bytes(engine), new string('#', metadata), marker);

            Assert.Null(Payload.Read(file));
        }

        [Fact]
        public void ReadRejectsFileShorterThanTrailer()
        {
            string file = Path.GetTempFileName();
            // 23 bytes is one short of the 24-byte trailer of two longs and an eight-character
            // marker.
            File.WriteAllBytes(file, Packed.Bytes(23));

            Assert.Null(Payload.Read(file));
        }

        [Fact]
        public void ExtractEngineCopiesEngineOverSeveralChunks()
        {
            string file = Path.GetTempFileName();
            string target = Path.GetTempFileName();
            // One MiB plus 5 bytes, so the copy needs more than one chunk and ends on a remainder.
            byte[] engine = Packed.Bytes((1 << 20) + 5);
            Packed.Write(file, Packed.Bytes(7), engine, "sha256=" + Packed.Sha256(engine));

            Payload.Read(file).ExtractEngine(target);

            Assert.Equal(engine, File.ReadAllBytes(target));
        }

        /// <summary>
        /// metadata null stands for the engine's right digest; cut shortens the file after Read.
        /// The timeout catches a copy loop that never ends on a short file.
        /// </summary>
        [Theory(Timeout = 30000)]
        [InlineData("sha256=0000000000000000000000000000000000000000000000000000000000000000", false)]
        [InlineData("version=1.2.3", false)]
        [InlineData(null, true)]
        public async Task ExtractEngineRejectsDamage(string metadata, bool cut)
        {
            string file = Path.GetTempFileName();
            string target = Path.GetTempFileName();
            byte[] engine = Packed.Bytes(3000);
            // The three rows give a digest that does not match, no sha256 line at all, and the
            // right digest on a file that is then cut.
            Packed.Write(file, Packed.Bytes(7), engine, metadata ?? "sha256=" + Packed.Sha256(engine));
            Payload payload = Payload.Read(file);
            // Cutting after Read leaves EngineLength larger than what remains, so ExtractEngine
            // meets the end of the file halfway through the engine.
            if (cut)
                using (var stream = new FileStream(file, FileMode.Open))
                    stream.SetLength(payload.EngineOffset + payload.EngineLength / 2);

            InvalidDataException e = await Assert.ThrowsAsync<InvalidDataException>(
                () => Task.Run(() => payload.ExtractEngine(target)));
            Assert.Equal(Text.Broken, e.Message);
        }
    }
}
