using System.Security.Authentication;

namespace Substantive.Extensions.Configuration.Bitwarden.Tests
{
    /// <summary>
    /// The account of the sample vault, stubs/vault.json, served by stubs/with-bitwarden.
    /// </summary>
    internal static class Vault
    {
        public static readonly string Url = Environment.GetEnvironmentVariable("BW_SERVER_URL") ?? "http://127.0.0.1:8087";
        public const string Email = "dev@example.test";
        public const string Password = "correct horse battery staple";
        public const string ClientId = "user.6f1d2a4e-3b7c-4f0e-9a21-5c8d7e6f1a01";
        public const string ClientSecret = "s3cr3tApiKeyForTests";
        public const int Code = 012345;
        public const string FolderId = "0c5e7f3a-1d2b-4c6e-8f90-a1b2c3d4e5f6";
        public const string CollectionId = "3e2d1c0b-9a8f-4e7d-8c6b-5a4f3e2d1c0b";

        /// <summary>
        /// bw 2025.10.0 now and then skips its sync after `login --apikey`; its unlock then ends
        /// with no output, and the library throws AuthenticationException. Such a login is tried
        /// again, four times at most.
        /// </summary>
        public static T LogInWithApiKey<T>(Func<T> login)
        {
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    return login();
                }
                catch (AuthenticationException) when (attempt < 4)
                {
                }
            }
        }
    }
}
