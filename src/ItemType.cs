namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Specifies the supported types of items that can be represented within the system.
    /// </summary>
    public enum ItemType
    {
        /// <summary>
        /// Represents a standard login or authentication entry.
        /// </summary>
        Login = 1,
        /// <summary>
        /// Represents a secure note or encrypted text entry.
        /// </summary>
        SecureNote = 2,
        /// <summary>
        /// Represents a payment card entry.
        /// </summary>
        Card = 3,
        /// <summary>
        /// Represents a personal identity entry, such as name, address, or ID number.
        /// </summary>
        Identity = 4
    }
}
