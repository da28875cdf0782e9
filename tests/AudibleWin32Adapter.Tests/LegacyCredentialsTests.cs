using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace AudibleWin32Adapter.Tests
{
    /// <summary>
    /// Called as the host calls them, over a credential store folder of the test's own.
    /// </summary>
    public sealed class LegacyCredentialsTests : IDisposable
    {
        // The stand-in reads the native environment, which Environment.SetEnvironmentVariable
        // does not change on Linux.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [DllImport("libc")]
        private static extern int unsetenv(string name);

        private readonly LegacyCredentials credentials = new LegacyCredentials();
        /// <summary>
        /// xUnit runs the constructor and Dispose around each test, so each test gets a new store
        /// folder.
        /// </summary>
        private readonly string store = Path.Combine(Path.GetTempPath(), "credentials-" + Guid.NewGuid().ToString("N"));

        public LegacyCredentialsTests()
        {
            Directory.CreateDirectory(Path.Combine(store, "service"));
            File.WriteAllText(Path.Combine(store, "service", "stored"), "secret");
            File.WriteAllText(Path.Combine(store, "service", "empty"), "");
            // The final 1 lets each test's store replace any value left in the native environment.
            setenv("CREDENTIAL_STORE", store, 1);
        }

        public void Dispose()
        {
            unsetenv("CREDENTIAL_STORE");
            Directory.Delete(store, true);
        }

        [Fact]
        public async Task ReadLegacy_GivesStoredEmptyAndMissingAccounts()
        {
            // The result is a JSON object of account name to value.
            string json = (string)await credentials.ReadLegacy("{\"service\":\"service\",\"accounts\":[\"stored\",\"empty\",\"missing\"]}");

            var values = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            Assert.Equal("secret", values["stored"]);
            Assert.Equal("", values["empty"]);
            // An empty file reads as "", while a missing account reads as null.
            Assert.Null(values["missing"]);
        }

        [Fact]
        public async Task DeleteLegacy_RemovesStoredAccountsAndPassesOverMissingOnes()
        {
            // Deleting a missing account is not an error, and the call returns null.
            Assert.Null(await credentials.DeleteLegacy("{\"service\":\"service\",\"accounts\":[\"stored\",\"missing\"]}"));

            Assert.False(File.Exists(Path.Combine(store, "service", "stored")));
            // Accounts not named in the request are kept.
            Assert.True(File.Exists(Path.Combine(store, "service", "empty")));
        }

        [Fact]
        public async Task Requests_WithoutServiceOrWithBadAccounts_AreRefused()
        {
            // The requests below are refused: one with no service, an empty list, 17 accounts, and
            // an account name containing '/'.
            string seventeen = JsonConvert.SerializeObject(Enumerable.Range(0, 17).Select(i => "a" + i));
            foreach (string request in new[]
            {
                "{\"accounts\":[\"stored\"]}",
                "{\"service\":\"service\",\"accounts\":[]}",
                "{\"service\":\"service\",\"accounts\":" + seventeen + "}",
                "{\"service\":\"service\",\"accounts\":[\"a/b\"]}",
            })
            {
                await Assert.ThrowsAsync<ArgumentException>(() => credentials.ReadLegacy(request));
            }
        }
    }
}
