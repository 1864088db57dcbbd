using System.Text.Json.Serialization;

namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Represents a collection of an organization.
    /// </summary>
    public record Collection
    {
        /// <summary>
        /// Gets the unique identifier of the collection.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; }

        /// <summary>
        /// Gets the identifier of the organization that owns the collection.
        /// </summary>
        [JsonPropertyName("organizationId")] public string OrganizationId { get; set; }

        /// <summary>
        /// Gets the name of the collection.
        /// </summary>
        [JsonPropertyName("name")] public string Name { get; set; }
    }
}
