/*
 * Runs BitwardenCli against the sample vault server. VaultQueryTests share one ApiKeyLogin, which
 * xUnit creates once for the class through IClassFixture and disposes after it, so every query
 * there runs on that single logged-in CLI. LoginTests each build their own BitwardenCli to log in,
 * fail to log in, or log out. Test parallelization is disabled for the assembly, so these logins
 * and logouts run one at a time.
 */
using Xunit;

namespace Substantive.Extensions.Configuration.Bitwarden.Tests
{
    /// <summary>
    /// Logs in with the API key once; the tests here only read the vault.
    /// </summary>
    public sealed class ApiKeyLogin : IDisposable
    {
        /// <summary>
        /// Owned by the fixture and disposed in Dispose, after every test of the class has run.
        /// </summary>
        internal BitwardenCli Cli { get; } = new BitwardenCli();
        public string Session { get; }

        public ApiKeyLogin()
        {
            // A constructor cannot await, so the login blocks; GetAwaiter().GetResult() rethrows
            // the task's own exception rather than an AggregateException, which lets
            // LogInWithApiKey catch AuthenticationException and try again.
            Session = Vault.LogInWithApiKey(() => Cli.LogInUsingApiAsync(Vault.Url, Vault.ClientId, Vault.ClientSecret, Vault.Password).GetAwaiter().GetResult());
        }

        public void Dispose() => Cli.Dispose();
    }

    /// <summary>
    /// xUnit passes the shared ApiKeyLogin to this primary constructor.
    /// </summary>
    public class VaultQueryTests(ApiKeyLogin login) : IClassFixture<ApiKeyLogin>
    {
        private readonly BitwardenCli cli = login.Cli;

        [Fact]
        public async Task LogInUsingApi_ThenStatusNamesTheAccount()
        {
            var status = await cli.StatusAsync();

            Assert.NotEmpty(login.Session);
            Assert.Equal((Vault.Url, Vault.Email), (status!.ServerUrl.ToString(), status.UserEmail));
            // EndsWith accepts both "locked" and "unlocked".
            Assert.EndsWith("locked", status.StatusText);
            // The expected user ID is the part of Vault.ClientId after "user.".
            Assert.Equal("6f1d2a4e-3b7c-4f0e-9a21-5c8d7e6f1a01", status.UserId);
            // LastSync is nullable; a null value makes this comparison false, so the test also
            // fails when no sync has happened.
            Assert.True(status.LastSync > DateTime.UtcNow.AddHours(-1));
        }

        [Fact]
        public async Task ListItems_AllBySearchByFolderAndByCollection()
        {
            // An empty search or folder argument leaves that filter unset, so the later calls
            // filter only by folder or only by collection.
            Assert.Equal(7, (await cli.ListItemsAsync())!.Count);
            Assert.Equal("GitHub", Assert.Single((await cli.ListItemsAsync("GitHub"))!).Name);
            Assert.Equal("Mail", Assert.Single((await cli.ListItemsAsync("", Vault.FolderId))!).Name);
            Assert.Equal("Acme API", Assert.Single((await cli.ListItemsAsync("", "", Vault.CollectionId))!).Name);
        }

        [Fact]
        public async Task ListOrganisationsAndCollections()
        {
            var organization = Assert.Single((await cli.ListOrganisationsAsync())!);
            var collection = Assert.Single((await cli.ListCollectionsAsync())!);

            Assert.Equal(("Acme", "Shared"), (organization.Name, collection.Name));
            // The single collection must belong to the single organization.
            Assert.Equal((Vault.CollectionId, organization.Id), (collection.Id, collection.OrganizationId));
        }

        [Fact]
        public async Task GetItem_ByNameAndById_UnknownFails()
        {
            // GetItemAsync accepts either a name or an ID and returns success, message and item
            // together.
            var (success, message, item) = await cli.GetItemAsync("Mail");
            Assert.Equal((true, "Success", "dev@example.test", Vault.FolderId), (success, message, item!.Login!.Username, item.FolderId));

            Assert.Equal("Mail", (await cli.GetItemAsync(item.Id)).item!.Name);
            var unknown = await cli.GetItemAsync("No such item");
            // For an unknown item, no exception is thrown: success is false and item is null.
            Assert.Equal((false, null), (unknown.success, unknown.item));
            Assert.EndsWith("Not found.", unknown.message);
        }

        [Fact]
        public async Task IsBitwardenCliInstalled_WithBwOnPath()
        {
            Assert.True(await cli.IsBitwardenCliInstalled());
        }
    }

    public class LoginTests
    {
        [Fact]
        public async Task LogIn_WithTwoStepCode_CachesTheSession()
        {
            using var cli = new BitwardenCli();

            // bw now and then skips its sync after a login, as after `login --apikey` (Vault.LogInWithApiKey),
            // and then lists no items: such a login is tried again, four times at most.
            int count = 0;
            // The loop stops at the first login that lists any items, or after four attempts; an
            // assertion below then fails if every attempt listed none.
            for (int attempt = 0; attempt < 4 && count == 0; attempt++)
            {
                Assert.NotEmpty(await cli.LogInAsync(Vault.Url, Vault.Email, Vault.Password, Vault.Code));
                // No session is passed here, so this passes only if the CLI kept the session
                // returned by the login.
                count = (await cli.ListItemsAsync())!.Count;
            }
            Assert.Equal(7, count);
        }

        [Fact]
        public async Task LogIn_Fails_OnWrongPasswordOrMissingCode()
        {
            using var cli = new BitwardenCli();

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => cli.LogInAsync(Vault.Url, Vault.Email, "wrong password", Vault.Code));
            // ToString includes the message, inner exceptions and stack trace, so none of them may
            // contain the password.
            Assert.DoesNotContain("wrong password", error.ToString());

            // Without a code, bw would wait at its prompt for one: BW_NOINTERACTION makes it fail at
            // once. It stays set for this call alone: with it, `login --apikey` skips its sync far more often.
            Environment.SetEnvironmentVariable("BW_NOINTERACTION", "true");
            try
            {
                await Assert.ThrowsAsync<InvalidOperationException>(() => cli.LogInAsync(Vault.Url, Vault.Email, Vault.Password));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BW_NOINTERACTION", null);
            }
        }

        [Fact]
        public async Task LogOut_ThenNothingAnswersUntilTheNextLogin()
        {
            using var cli = new BitwardenCli();
            Vault.LogInWithApiKey(() => cli.LogInUsingApiAsync(Vault.Url, Vault.ClientId, Vault.ClientSecret, Vault.Password).GetAwaiter().GetResult());

            Assert.True(await cli.TryLogOutAsync());
            Assert.False(await cli.TryLogOutAsync());
            // After logout, no sync time is reported.
            Assert.Null((await cli.StatusAsync())!.LastSync);
            // Where TryLogOutAsync returns false, LogOutAsync throws.
            await Assert.ThrowsAsync<InvalidOperationException>(() => cli.LogOutAsync());
            // A fresh BitwardenCli also fails, so the logout affects the bw CLI as a whole, not
            // just this instance.
            await Assert.ThrowsAsync<InvalidOperationException>(() => new BitwardenCli().ListItemsAsync());
        }
    }
}
