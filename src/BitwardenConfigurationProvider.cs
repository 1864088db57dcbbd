using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Substantive.Extensions.Configuration.Bitwarden;

using System.Text.Json;

namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Turns every named vault item into a key "Bitwarden:&lt;name&gt;" whose value is the item
    /// serialized as JSON. Of items whose names are equal, letter case aside, the first is
    /// kept.
    /// </summary>
    internal class BitwardenConfigurationProvider : ConfigurationProvider
    {
        private readonly BitwardenOptions options;
        private readonly ILogger logger;

        public BitwardenConfigurationProvider(BitwardenOptions options, ILoggerFactory loggerFactory)
        {
            this.options = options;

            // The category is the bare class name, without the namespace.
            logger = loggerFactory.CreateLogger(nameof(BitwardenConfigurationProvider));
        }

        /// <summary>
        /// Task.Run moves the async CLI calls off the caller's synchronization context. Blocking on
        /// GetResult therefore cannot deadlock waiting for that context. The session key is held by
        /// bitwardenCli, not passed along.
        /// </summary>
        public override void Load()
        {
            using var bitwardenCli = new BitwardenCli();

            // Check if BitWarden CLI is installed
            bool isInstalled = Task.Run(async () => await bitwardenCli.IsBitwardenCliInstalled()
                            .ConfigureAwait(false))
                            .GetAwaiter()
                            .GetResult();

            // Throws instead of leaving the configuration empty.
            if (!isInstalled)
            {
                throw new InvalidOperationException("Bitwarden CLI (BW) is not installed.");
            }

            // Login to Bitwarden using provided credentials

            _ = Task.Run(async () => await bitwardenCli.LogInUsingApiAsync(options.Uri, options.ClientId, options.ClientSecret, options.Password)
                            .ConfigureAwait(false))
                            .GetAwaiter()
                            .GetResult();

            logger.LogTrace("Successfully logging into Bitwarden");

            // Fetch secrets from Bitwarden
            var itemsList = Task.Run(async () => await bitwardenCli.ListItemsAsync()
                                .ConfigureAwait(false))
                                .GetAwaiter()
                                .GetResult();

            // Load the keys into the configuration provider

            Data = itemsList!.Where(item => !string.IsNullOrWhiteSpace(item.Name))
                            .DistinctBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(
                                item => $"Bitwarden:{item.Name}",
                                item => JsonSerializer.Serialize(item),
                                StringComparer.OrdinalIgnoreCase);

            // The count includes items skipped for blank or repeated names.
            logger.LogTrace($"Successfully loaded {itemsList!.Count} item from {nameof(BitwardenConfigurationProvider)}");
        }
    }
}
