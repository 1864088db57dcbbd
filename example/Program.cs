/*
 * Reads the server URL, client ID, client secret and master password from four command-line
 * arguments and loads the vault into configuration with trace-level console logging.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

using Substantive.Extensions.Configuration.Bitwarden;

using System.Text.Json;

// Usage: dotnet run --project example -- SERVER_URL CLIENT_ID CLIENT_SECRET MASTER_PASSWORD
var options = new BitwardenOptions { Uri = args[0], ClientId = args[1], ClientSecret = args[2], Password = args[3] };

using (var loggerFactory = LoggerFactory.Create(logging => logging.AddSimpleConsole().SetMinimumLevel(LogLevel.Trace)))
{
    var configuration = new ConfigurationBuilder().AddBitwarden(options, loggerFactory).Build();

    foreach (var item in configuration.GetSection("Bitwarden").GetChildren())
    {
        // Each value is the item's JSON; Login is null for items that are not logins, so ?. prints
        // an empty user name for them.
        Console.WriteLine($"{item.Path}: {JsonSerializer.Deserialize<Item>(item.Value!)!.Login?.Username}");
    }
}
