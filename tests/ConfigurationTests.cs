/*
 * Builds configuration through AddBitwarden against the sample vault. The tests check the loaded
 * keys and their JSON values, the exception on wrong credentials, and the exception when no bw
 * executable is on PATH. Parallel tests are disabled for the assembly because tests change
 * process-wide environment variables and log the CLI in and out.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

using System.Text.Json;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Substantive.Extensions.Configuration.Bitwarden.Tests
{
    public class ConfigurationTests
    {
        /// <summary>
        /// Defaults to the correct credentials; the provider loads the vault inside Build, so any
        /// failure surfaces from this call.
        /// </summary>
        private static IConfigurationRoot Build(string clientSecret = Vault.ClientSecret, string password = Vault.Password)
        {
            var options = new BitwardenOptions { Uri = Vault.Url, ClientId = Vault.ClientId, ClientSecret = clientSecret, Password = password };

            return new ConfigurationBuilder().AddBitwarden(options, NullLoggerFactory.Instance).Build();
        }

        [Fact]
        public void Build_LoadsEveryNamedItem()
        {
            var configuration = Vault.LogInWithApiKey(() => Build());

            // The vault holds "Deploy notes" twice: it is one key.
            var keys = configuration.AsEnumerable().Select(pair => pair.Key).Where(key => key.Contains(':')).Order();
            Assert.Equal(["Bitwarden:Acme API", "Bitwarden:Database", "Bitwarden:Deploy notes", "Bitwarden:GitHub", "Bitwarden:Mail"], keys);

            // Configuration keys are case-insensitive, so this lowercase key finds
            // "Bitwarden:GitHub".
            var github = JsonSerializer.Deserialize<Item>(configuration["bitwarden:github"]!)!;
            Assert.Equal((ItemType.Login, "octocat", "hunter2"), (github.Type, github.Login!.Username, github.Login.Password));

            var database = JsonSerializer.Deserialize<Item>(configuration["Bitwarden:Database"]!)!;
            Assert.Equal(("Port", "5432", FieldType.Hidden), (database.Fields![1].Name, database.Fields[1].Value, database.Fields[1].Type));
            Assert.Equal("Deploy on Fridays only.", JsonSerializer.Deserialize<Item>(configuration["Bitwarden:Deploy notes"]!)!.Notes);
        }

        [Theory]
        [InlineData("wrong secret", Vault.Password)]
        [InlineData(Vault.ClientSecret, "wrong password")]
        public void Build_Throws_OnWrongCredentials(string clientSecret, string password)
        {
            // Either a wrong client secret or a wrong master password must surface as
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Build(clientSecret, password));
        }

        [Fact]
        public void Build_Throws_WhenBwIsNotOnPath()
        {
            string? path = Environment.GetEnvironmentVariable("PATH");
            // Drops every PATH directory that holds a file named bw.
            string withoutBw = string.Join(Path.PathSeparator, path!.Split(Path.PathSeparator)
                                                .Where(dir => !File.Exists(Path.Combine(dir, "bw"))));
            Environment.SetEnvironmentVariable("PATH", withoutBw);
            try
            {
                var error = Assert.Throws<InvalidOperationException>(() => Build());
                Assert.Equal("Bitwarden CLI (BW) is not installed.", error.Message);
            }
            finally
            {
                // Restores PATH even when the assertion fails, because later tests in the process
                // need bw.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
