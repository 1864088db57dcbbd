using System.Text.Json.Serialization;

namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Represents an item of the vault as printed by the Bitwarden CLI.
    /// </summary>
    public record Item
    {
        /// <summary>
        /// Gets the unique identifier of the item.
        /// </summary>
        [JsonPropertyName("id")] public string Id { get; set; }

        /// <summary>
        /// Gets the identifier of the organization that owns the item, or null for a personal item.
        /// </summary>
        [JsonPropertyName("organizationId")] public string? OrganizationId { get; set; }

        /// <summary>
        /// Gets the identifier of the folder that holds the item, or null when it is in no folder.
        /// </summary>
        [JsonPropertyName("folderId")] public string? FolderId { get; set; }

        /// <summary>
        /// Gets the type of the item.
        /// </summary>
        [JsonPropertyName("type")] public ItemType Type { get; set; }

        /// <summary>
        /// Gets the name of the item.
        /// </summary>
        [JsonPropertyName("name")] public string? Name { get; set; }

        /// <summary>
        /// Gets the notes of the item.
        /// </summary>
        [JsonPropertyName("notes")] public string? Notes { get; set; }

        /// <summary>
        /// Gets the login of the item, or null when the item is not a login.
        /// </summary>
        [JsonPropertyName("login")] public Login? Login { get; set; }

        /// <summary>
        /// Gets the custom fields of the item.
        /// </summary>
        [JsonPropertyName("fields")] public List<Field>? Fields { get; set; }
    }

    /// <summary>
    /// Represents the login part of a vault item.
    /// </summary>
    public record Login
    {
        /// <summary>
        /// Gets the user name.
        /// </summary>
        [JsonPropertyName("username")] public string? Username { get; set; }

        /// <summary>
        /// Gets the password.
        /// </summary>
        [JsonPropertyName("password")] public string? Password { get; set; }

        /// <summary>
        /// Gets the authenticator key (TOTP).
        /// </summary>
        [JsonPropertyName("totp")] public string? Totp { get; set; }
    }

    /// <summary>
    /// Represents a custom field of a vault item.
    /// </summary>
    public record Field
    {
        /// <summary>
        /// Gets the name of the field.
        /// </summary>
        [JsonPropertyName("name")] public string? Name { get; set; }

        /// <summary>
        /// Gets the value of the field.
        /// </summary>
        [JsonPropertyName("value")] public string? Value { get; set; }

        /// <summary>
        /// Gets the type of the field.
        /// </summary>
        [JsonPropertyName("type")] public FieldType Type { get; set; }
    }
}
