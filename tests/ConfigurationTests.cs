using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Substantive.Extensions.Configuration.Bitwarden.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void Build_Throws_WhenBwIsNotOnPath()
        {
            string? path = Environment.GetEnvironmentVariable("PATH");
            string withoutBw = string.Join(Path.PathSeparator, path!.Split(Path.PathSeparator)
                                                .Where(dir => !File.Exists(Path.Combine(dir, "bw"))));
            Environment.SetEnvironmentVariable("PATH", withoutBw);
            try
            {
                var builder = new ConfigurationBuilder().AddBitwarden(new BitwardenOptions(), NullLoggerFactory.Instance);

                var error = Assert.Throws<InvalidOperationException>(() => builder.Build());
                Assert.Equal("Bitwarden CLI (BW) is not installed.", error.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
