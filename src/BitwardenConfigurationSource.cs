/*
 * Holds the options and logger factory given at construction, and hands both to a new
 * BitwardenConfigurationProvider on every Build call; the builder argument is not used.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Substantive.Extensions.Configuration.Bitwarden;


namespace Substantive.Extensions.Configuration.Bitwarden
{
    internal class BitwardenConfigurationSource : IConfigurationSource
    {
        private readonly BitwardenOptions options;
        private readonly ILoggerFactory loggerFactory;

        public BitwardenConfigurationSource(BitwardenOptions options, ILoggerFactory loggerFactory)
        {
            this.options = options;
            this.loggerFactory = loggerFactory;
        }

        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            // The provider's constructor only stores options and creates a logger, so the
            // Bitwarden CLI runs later, when Load is called.
            return new BitwardenConfigurationProvider(options, loggerFactory);
        }
    }
}
