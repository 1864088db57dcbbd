using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Extension methods for adding the Bitwarden vault to an <see cref="IConfigurationBuilder"/>.
    /// </summary>
    public static class BitwardenConfigurationExtensions
    {
        /// <summary>
        /// Adds a configuration source that loads every named item of the Bitwarden vault as the
        /// key "Bitwarden:&lt;name&gt;".
        /// </summary>
        /// <param name="builder">The configuration builder to add to.</param>
        /// <param name="options">The server and credentials used to log in.</param>
        /// <param name="loggerFactory">The factory for the provider's logger.</param>
        /// <returns>The same builder, for chaining.</returns>
        public static IConfigurationBuilder AddBitwarden(this IConfigurationBuilder builder, BitwardenOptions options, ILoggerFactory loggerFactory)
        {
            return builder.Add(new BitwardenConfigurationSource(options, loggerFactory));
        }
    }
}
