using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace V2pnSetup.Tests
{
    /// <summary>
    /// Writes files laid out as a packed setup executable: prefix, engine, metadata, then the
    /// trailer of engine length, metadata length (little-endian) and marker.
    /// </summary>
    internal static class Packed
    {
        public static void Write(string path, byte[] prefix, byte[] engine, string metadata,
            string marker = "V2PNSTP1")
        {
            byte[] text = Encoding.UTF8.GetBytes(metadata);
            using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(prefix);
                writer.Write(engine);
                writer.Write(text);
                writer.Write((long)engine.Length);
                writer.Write((long)text.Length);
                writer.Write(Encoding.ASCII.GetBytes(marker));
            }
        }

        /// <summary>
        /// Lower-case hex SHA-256, the form the metadata's sha256 line takes.
        /// </summary>
        public static string Sha256(byte[] data)
        {
            return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        }

        public static byte[] Bytes(int count)
        {
            var bytes = new byte[count];
            new Random(count).NextBytes(bytes);
            return bytes;
        }
    }
}
