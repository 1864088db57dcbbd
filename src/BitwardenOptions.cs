namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Holds the server and the API key credentials used to log in to Bitwarden and unlock the vault.
    /// </summary>
    public record BitwardenOptions
    {
        /// <summary>
        /// Gets or sets the URL of the Bitwarden server.
        /// </summary>
        public string Uri { get; set; }

        /// <summary>
        /// Gets or sets the client ID of the personal API key.
        /// </summary>
        public string ClientId { get; set; }

        /// <summary>
        /// Gets or sets the client secret of the personal API key.
        /// </summary>
        public string ClientSecret { get; set; }

        /// <summary>
        /// Gets or sets the master password that unlocks the vault.
        /// </summary>
        public string Password { get; set; }
    }
}
