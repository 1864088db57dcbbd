using System;

namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Specifies the supported types of fields that can be associated with an entity or configuration item.
    /// </summary>
    public enum FieldType
    {
        /// <summary>
        /// Represents a standard text field type. Use this value to identify fields that contain plain text input.
        /// </summary>
        Text = 0,
        /// <summary>
        /// Represents a field that is present but not visible to the user.
        /// </summary>
        Hidden = 1,
        /// <summary>
        /// Represents a field that contains a Boolean (true or false) value.
        /// </summary>
        Boolean = 2
    }
}
