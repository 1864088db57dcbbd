using System.Text.Json.Serialization;

namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Represents an organization that the user belongs to.
    /// </summary>
    public record Organization
    {
        /// <summary>
        /// Gets the unique identifier of the organization.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; }

        /// <summary>
        /// Gets the name of the organization.
        /// </summary>
        [JsonPropertyName("name")] public string Name { get; set; }
    }
}
