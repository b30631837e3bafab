/*
 * Tests three helper groups against fixed expected values: the RegistryBase operations on
 * RegistryEx.HKLM.X64 under one scratch key, StringCompressor round trips, and JsonSerializer
 * together with RealTimeEventLogger's rewrite of a report payload. The registry test builds the
 * Source and Target keys step by step, so each assertion depends on the writes before it, and its
 * finally removes the whole scratch key whichever assertion fails.
 */
using System;
using System.Collections.Generic;
using BelreNia.DMCore.RealTimeEventModule;
using BelreNia.DMCore.Utilities;
using Evritra.Modern.Plugins.BelreNia.DMCore.Compressors;
using Evritra.Modern.Plugins.BelreNia.DMCore.Serializers;
using Xunit;

namespace DMCore.Tests
{
    [Collection("DMCore")]
    public class HelperTests
    {
        [Fact]
        public void RegistryHelpersReadWriteCopyAndDelete()
        {
            RegistryBase registry = RegistryEx.HKLM.X64;
            const string source = @"SOFTWARE\HelperTests\Source", target = @"SOFTWARE\HelperTests\Target";
            try
            {
                Assert.True(registry.Set(source, "Name", "alpha"));
                // Names and values pair up by index; the null value for Empty is expected to read
                // back later as an empty string.
                Assert.True(registry.Set(source, new[] { "Skip", "Empty" }, new[] { "beta", null }));
                Assert.True(registry.Set(source, "Count", "7", Microsoft.Win32.RegistryValueKind.DWord));
                Assert.Equal("alpha", registry.GetStr(source, "Name"));
                // Count is stored as a DWORD, so the string getter is expected to give null and
                // Get the number 7.
                Assert.Null(registry.GetStr(source, "Count"));
                Assert.Equal(7, registry.Get(source, "Count"));
                Assert.True(registry.Set(target, new[] { "Size" }, new[] { "8" }, Microsoft.Win32.RegistryValueKind.DWord));
                Assert.Equal(8, registry.Get(target, "Size"));
                // Target, made by the array Set just above, is deleted here so the IsExist check
                // below finds it absent.
                Assert.True(registry.DeleteSubKeyTree(@"SOFTWARE\HelperTests", "Target"));
                // The array getter gives one entry per name, with null for a missing value, but
                // when no name is found at all the next line expects null instead of an array.
                Assert.Equal(new[] { "alpha", null, "" }, registry.GetStr(source, new[] { "Name", "Missing", "Empty" }));
                Assert.Null(registry.GetStr(source, new[] { "Missing" }));
                Assert.Null(registry.GetStr(@"SOFTWARE\HelperTests\None", "Name"));
                Assert.True(RegistryEx.HKLM.IsExist(source));
                Assert.False(registry.IsExist(target));

                Assert.True(registry.Copy(source, target, registry, new[] { "Skip" }));
                // Skip is excluded from the copy; names are sorted case-insensitively before
                // comparing because the listing order is not fixed.
                Assert.Equal(new[] { "Empty", "Name" }, Sorted(registry.GetStr(target)));
                Assert.False(registry.Copy(@"SOFTWARE\HelperTests\None", target, registry));
                // The copy is expected to fail both from a key that does not exist and into the
                // read-only registry.
                Assert.False(registry.Copy(source, target, new ReadOnlyRegistry()));

                Assert.True(registry.Delete(target, "Name"));
                // Deleting a value that is already gone returns false, while deleting from a key
                // that does not exist is expected to return true.
                Assert.False(registry.Delete(target, "Name"));
                Assert.True(registry.Delete(@"SOFTWARE\HelperTests\None", "Name"));
                // Passing true lists subkey names; they were created as Source and Target but are
                // expected in lower case.
                Assert.Equal(new[] { "source", "target" }, Sorted(registry.GetStr(@"SOFTWARE\HelperTests", true)));
                Assert.True(registry.DeleteSubKeyTree(@"SOFTWARE\HelperTests", "Target"));
                Assert.False(registry.DeleteSubKeyTree(@"SOFTWARE\HelperTests", "Target"));
                Assert.False(registry.IsExist(target));
            }
            finally
            {
                registry.DeleteSubKeyTree("SOFTWARE", "HelperTests");
            }
        }

        /// <summary>
        /// A registry that can be read but refuses every write.
        /// </summary>
        private sealed class ReadOnlyRegistry : RegistryBase
        {
            /// <summary>
            /// Only GetKey is overridden: asking to open gives null, otherwise the HKLM root, and a
            /// Copy into this registry is expected to return false.
            /// </summary>
            public override Microsoft.Win32.RegistryKey GetKey(bool bOpen = false)
            {
                return bOpen ? null : Microsoft.Win32.Registry.LocalMachine;
            }
        }

        /// <summary>
        /// Sorts the array in place with OrdinalIgnoreCase and returns that same array.
        /// </summary>
        private static string[] Sorted(string[] names)
        {
            Array.Sort(names, StringComparer.OrdinalIgnoreCase);
            return names;
        }

        [Fact]
        public void CompressedTextRoundTripsAndNullIsRejected()
        {
            string text = "Grüße, " + new string('x', 1000);
            byte[] compressed = StringCompressor.Compress(text);
            // A thousand repeated x compress to under 100 bytes, and the umlaut and ß must survive
            // the round trip; empty text round-trips to empty and null input throws on both sides.
            Assert.True(compressed.Length < 100);
            Assert.Equal(text, StringCompressor.Decompress(compressed));
            Assert.Equal(string.Empty, StringCompressor.Decompress(StringCompressor.Compress(string.Empty)));
            Assert.Throws<ArgumentNullException>(() => StringCompressor.Compress(null));
            Assert.Throws<ArgumentNullException>(() => StringCompressor.Decompress(null));
        }

        [Fact]
        public void JsonSerializersWriteDictionariesAsObjectsAndReadThemBack()
        {
            var data = new Dictionary<string, string> { { "mode", "tent" }, { "count", "2" } };
            string json = JsonSerializer.Serialize(data);
            // A dictionary is written as a JSON object in insertion order; null gives null, and
            // blank input deserializes to null.
            Assert.Equal("{\"mode\":\"tent\",\"count\":\"2\"}", json);
            Assert.Equal(data, JsonSerializer.Deserialize<Dictionary<string, string>>(json));
            Assert.Null(JsonSerializer.Serialize(null));
            Assert.Null(JsonSerializer.Deserialize<Dictionary<string, string>>(" "));

            // The real-time logger reads its payload back and writes it again with the stored key.
            string key = new string('b', 128);
            // PutCredential takes an id and a 128-character key joined by a comma; DetectPostData
            // is expected to put that key in place of the payload's old APIKey, turn the dots in
            // the time part of e_time into colons and keep e_data as a nested object.
            CredentialMethods.PutCredential(Guid.NewGuid() + "," + key);
            string payload = "{\"identity\":{\"APIKey\":\"old\"},\"events\":[{\"e_name\":\"n\",\"e_time\":\"2026-01-02T10.15.30\",\"e_data\":{\"mode\":\"tent\"}}]}";
            string posted = new RealTimeEventLogger("http://127.0.0.1/report").DetectPostData(payload);
            Assert.Contains("\"APIKey\":\"" + key + "\"", posted);
            Assert.Contains("\"e_time\":\"2026-01-02T10:15:30\"", posted);
            Assert.Contains("\"e_data\":{\"mode\":\"tent\"}", posted);
        }
    }
}
