/*
 * Converts text to GZip-compressed UTF-8 bytes and back, with each call building its own in-memory
 * streams. Compress and Decompress are inverses: Decompress expects GZip data and decodes the
 * payload as UTF-8 text.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Evritra.Modern.Utilities.Services.Logging;

namespace Evritra.Modern.Plugins.BelreNia.DMCore.Compressors
{
    /// <summary>
    /// String compressor.
    /// </summary>
    public sealed class StringCompressor
    {
        /// <summary>
        /// Compresses the string.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <returns>A byte[].</returns>
        public static byte[] Compress(string text)
        {
            if (text == null)
            {
                // Null is rejected. An empty string is allowed and still produces a non-empty GZip
                // stream holding only the header and footer.
                throw new ArgumentNullException("text");
            }

            byte[] compressedData = null;

            using (MemoryStream compressedStream = new MemoryStream())
            {
                using (GZipStream zipStream = new GZipStream(compressedStream, CompressionMode.Compress, false))
                {
                    byte[] data = Encoding.UTF8.GetBytes(text);
                    zipStream.Write(data, 0, data.Length);
                    zipStream.Flush();
                    // Closing the GZip stream writes the final compressed block and footer into
                    // the memory stream; reading the buffer before this would give truncated data.
                    // ToArray still works after the memory stream has been closed along with it.
                    zipStream.Close();

                    compressedData = compressedStream.ToArray();
                }
            }

            return compressedData;
        }

        /// <summary>
        /// Decompresses the string.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns>A string.</returns>
        public static string Decompress(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            string result = null;

            // The memory stream is a read-only view over the caller's array. Data that is not
            // valid GZip makes the read throw InvalidDataException, which propagates to the
            // caller.
            using (MemoryStream compressedStream = new MemoryStream(data, false))
            {
                using (GZipStream zipStream = new GZipStream(compressedStream, CompressionMode.Decompress, false))
                {
                    using (StreamReader reader = new StreamReader(zipStream, Encoding.UTF8))
                    {
                        result = reader.ReadToEnd();
                        reader.Close();
                    }

                    zipStream.Close();
                }
            }

            return result;
        }
    }
}
