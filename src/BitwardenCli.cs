using CliWrap;
using CliWrap.Buffered;
using CliWrap.Builders;

using Substantive.Extensions.Configuration.Bitwarden;

using System.Diagnostics.CodeAnalysis;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Represents the status of a connection, including server URL, last sync time, user email, user ID, and
    /// status text.
    /// </summary>
    /// <remarks>The Status class encapsulates information about the current state of a client-server
    /// connection. This type is serialized using JSON, with property names matching their respective fields.</remarks>
    public record Status
    {
        /// <summary>
        /// Gets the URL of the server used by the application.
        /// </summary>
        /// <remarks>The ServerUrl property returns the configured endpoint for server communication.</remarks>
        [JsonPropertyName("serverUrl")] public object ServerUrl { get; set; }

        /// <summary>
        /// Gets the date and time of the last synchronization operation.
        /// </summary>
        /// <remarks>The value reflects the most recent successful sync activity, and is null before any
        /// sync. Use this property to determine how recently the data was updated.</remarks>
        [JsonPropertyName("lastSync")] public DateTime? LastSync { get; set; }

        /// <summary>
        /// Gets the email address associated with the current user.
        /// </summary>
        /// <remarks>The returned email address is typically used for user identification and communication
        /// purposes within the application.</remarks>
        [JsonPropertyName("userEmail")] public string UserEmail { get; set; }

        /// <summary>
        /// Gets the unique identifier for the user.
        /// </summary>
        /// <remarks>The UserId property returns a string that uniquely identifies the user within the
        /// application. This identifier is typically used for authentication and user management
        /// operations.</remarks>
        [JsonPropertyName("userId")] public string UserId { get; set; }

        /// <summary>
        /// Gets the current status text associated with the instance.
        /// </summary>
        [JsonPropertyName("status")] public string StatusText { get; set; }
    }

    /// <summary>
    /// Provides methods for interacting with the Bitwarden CLI to manage user authentication, retrieve vault items, and
    /// access organization and collection data from Bitwarden.
    /// </summary>
    /// <remarks>The BitwardenCli class encapsulates command-line operations for logging in and out of a
    /// Bitwarden server, retrieving status information, and listing vault items, organizations, and collections. All
    /// methods are asynchronous and suitable for integration into modern .NET applications. Disposing of a BitwardenCli
    /// instance is not required, as it does not maintain unmanaged resources. The class requires Bitwarden to be
    /// installed on the local machine and the CLI tool to be accessible in the environment's PATH.</remarks>
    internal class BitwardenCli : IDisposable
    {
        /// <summary>
        /// Guards Dispose(bool) so its body runs at most once. No other member checks it, so
        /// methods still run the CLI after disposal.
        /// </summary>
        private bool disposed = false;
        
        /// <summary>
        /// Session key from an unlock or `login --raw`, passed as --session to every vault query.
        /// It stays empty until a login returns a key. A reply starting "You are already" leaves it
        /// unchanged.
        /// </summary>
        private string m_session = string.Empty;

        /// <summary>
        /// Determines whether the Bitwarden command-line interface (CLI) is installed and available.
        /// </summary>
        /// <returns>true if the Bitwarden CLI installed; otherwise, false.</returns>
        public async ValueTask<bool> IsBitwardenCliInstalled()
        {
            // Any failure is reported as not installed instead of being thrown. This includes
            // being unable to start the lookup and CliWrap's exception on a nonzero exit when
            // nothing matches.
            try
            {
                // Check whether the Bitwarden CLI can be found on the PATH
                var command = Cli.Wrap("where").WithArguments("bw");
                // `where` is the Windows lookup command. If it cannot be started, the catch below
                // returns false.
                var result = await command.ExecuteBufferedAsync();

                // Any non-blank output, meaning one or more matching paths, counts as installed.
                return !string.IsNullOrWhiteSpace(result.StandardOutput);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Asynchronously logs into Bitwarden using the specified server URL, username, and password.
        /// </summary>
        /// <remarks>This method first attempts to log out of any existing session before proceeding with
        /// the login process. It configures the Bitwarden client to use the specified server URL and attempts to log in
        /// with the provided credentials. If the login is successful, the method caches the returned session identifier
        /// for future use. If the login fails, an exception is thrown indicating the inability to log in.</remarks>
        /// <param name="url">The URL of the Bitwarden server to connect to. Must be a valid URL.</param>
        /// <param name="userName">The username for the Bitwarden account.</param>
        /// <param name="password">The password for the Bitwarden account.</param>
        /// <param name="otp">An optional one-time password for two-factor authentication. The default value of -1 indicates that no OTP is
        /// provided.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the login result, which includes
        /// the session key on successful login. Returns "You are already logged into Bitwarden." if the user is already
        /// logged in.</returns>
        /// <exception cref="AuthenticationException">Thrown if the login attempt fails due to invalid credentials or server issues.</exception>
        public async Task<string> LogInAsync(string url, string userName, string password, int otp = -1, CancellationToken cancellationToken = default)
        {
            // Ends any earlier session first. A failed logout, for example when nobody is logged
            // in, is ignored so the login still proceeds.
            _ = await TryLogOutAsync(cancellationToken)
                            .ConfigureAwait(false);

            // The server must be configured before login, because the CLI sends the login to
            // whatever server is currently configured.
            string cmd = $"config server {EscapeArgument(url)}";

            // The output is discarded. Only a failure matters here, and that throws.
            _ = await ExecuteBitWardenCommandLineAsync(cmd, cancellationToken)
                            .ConfigureAwait(false);

            // An otp of -1 or below sends no two-factor options. Zero or more is sent as a code of
            // at least six digits, e.g. 12345 gives "--method 0 --code 012345".
            string otpMethod = otp > -1 ? $"--method 0 --code {otp:D6}" : string.Empty;

            // `--raw` makes the CLI print only the session key, so the output can be cached as is.
            string result = await ExecuteBitWardenCommandLineAsync($"login {EscapeArgument(userName)} {EscapeArgument(password)} --raw {otpMethod}", cancellationToken)
                                        .ConfigureAwait(false);

            // Removes the CRLF after the key so the line break is not kept in the cached session.
            result = result.Replace("\r\n", string.Empty); // Clean up any newlines in the output

            // A zero exit with empty output means no key was issued.
            if (string.IsNullOrEmpty(result))
            {
                throw new AuthenticationException("Cannot login to Bitwarden. Check the url, userName, and password and try again.");
            }
            // An "already logged in" reply is returned to the caller but not cached, so m_session
            // keeps its previous value.
            if (!result.StartsWith("You are already"))
            {
                // Cache the session id for future use
                m_session = result;
            }

            return result;
        }

        /// <summary>
        /// Asynchronously logs into Bitwarden using the specified server URL, API credentials, and password.
        /// </summary>
        /// <remarks>This method first attempts to log out of any existing session before proceeding with
        /// the login process. It configures the Bitwarden client to use the specified server URL and attempts to log in
        /// with the provided credentials. If the login is successful, the method caches the returned session identifier
        /// for future use. If the login fails, an exception is thrown indicating the inability to log in.</remarks>
        /// <param name="url">The URL of the Bitwarden server to connect to. Must be a valid URL.</param>
        /// <param name="clientId">The client ID for the Bitwarden API.</param>
        /// <param name="clientSecret">The client secret for the Bitwarden API.</param>
        /// <param name="password">The password for the Bitwarden account.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the session ID from Bitwarden if
        /// the login is successful. The session ID is a string that is used for authenticating subsequent requests to
        /// the Bitwarden server. </returns>
        /// <exception cref="AuthenticationException">Thrown if the login attempt fails due to invalid credentials or server issues.</exception>
        public async Task<string> LogInUsingApiAsync(string url, string clientId, string clientSecret, string password, CancellationToken cancellationToken = default)
        {
            // Ends any earlier session first. A failed logout is ignored.
            _ = await TryLogOutAsync(cancellationToken)
                            .ConfigureAwait(false);

            // API key login method
            Environment.SetEnvironmentVariable("BW_CLIENTID", clientId);
            // `login --apikey` reads the client id and secret from these process variables rather
            // than from arguments. Child processes started later inherit them.
            Environment.SetEnvironmentVariable("BW_CLIENTSECRET", clientSecret);

            // Order matters: server, then login, then unlock. A failing step throws and the later
            // steps never run.
            var commands = new List<string>(3)
                            {
                                $"config server {EscapeArgument(url)}",
                                "login --apikey",
                                $"unlock {EscapeArgument(password)} --raw"
                            };
            // Only the output of the last command, the raw unlock, is kept after the loop.
            string result = string.Empty;

            foreach (var cmd in commands)
            {
                result = await ExecuteBitWardenCommandLineAsync(cmd, cancellationToken)
                                            .ConfigureAwait(false);
            }

            // Removes the CRLF after the raw session key so it is not cached with the key.
            result = result.Replace("\r\n", string.Empty); // Clean up any newlines in the output

            if (string.IsNullOrEmpty(result))
            {
                throw new AuthenticationException("Cannot login to Bitwarden. Check the clientId, clientSecret, and password and try again.");
            }
            // An "already logged in" reply is returned but not cached.
            if (!result.StartsWith("You are already"))
            {
                // Cache the session id for future use
                m_session = result;
            }

            return result;
        }

        /// <summary>
        /// Asynchronously logs out the current Bitwarden session.
        /// </summary>
        /// <returns>A string containing the result of the logout operation.</returns>
        public async Task<string> LogOutAsync(CancellationToken cancellationToken = default)
        {
            // Logout needs no session argument. A nonzero exit, for example when nobody is logged
            // in, throws through ExecuteBitWardenCommandLineAsync.
            string cmd = "logout";

            return await ExecuteBitWardenCommandLineAsync(cmd, cancellationToken)
                            .ConfigureAwait(false);
        }

        /// <summary>
        /// Asynchronously attempts to log out the current Bitwarden session, without throwing an exception if the operation fails.
        /// </summary>
        /// <returns>A task representing the asynchronous operation. The task result is true if the logout was successful; otherwise, false.</returns>
        public async Task<bool> TryLogOutAsync(CancellationToken cancellationToken = default)
        {
            // Every exception is swallowed, including one caused by cancellation, so a cancelled
            // token does not stop the caller here.
            try
            {
                _ = await LogOutAsync(cancellationToken)
                                .ConfigureAwait(false);
                return true;
            }
            catch (Exception )
            {
                return false;
            }
        }

        /// <summary>
        /// Sends a status request to the Bitwarden CLI and returns the deserialized status response.
        /// </summary>
        /// <remarks>This method is typically used to retrieve information such as server version,
        /// user details, and token validity. The returned object may be null if the server response is empty or invalid.
        /// Callers should handle possible null results appropriately.</remarks>
        /// <returns>A task that represents the asynchronous operation. The task result contains a Status object with the
        /// current status information, or null if the response cannot be deserialized.</returns>
        public async Task<Status?> StatusAsync(CancellationToken cancellationToken = default)
        {
            // `status` needs no session argument.
            string cmd = "status";

            var json = await ExecuteBitWardenCommandLineAsync(cmd, cancellationToken)
                                        .ConfigureAwait(false);

            // Output that is not JSON throws JsonException. The literal "null" yields null.
            return JsonSerializer.Deserialize<Status>(json);
        }

        /// <summary>
        /// Asynchronously retrieves a list of items from the Bitwarden vault using the current session.
        /// </summary>
        /// <remarks>The returned list may be empty if there are no items in the vault. This method
        /// performs a network request to retrieve the data. Ensure that the session is valid before
        /// calling this method to avoid authentication errors.</remarks>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of items, or null if the
        /// response cannot be deserialized.</returns>
        public async Task<List<Item>?> ListItemsAsync(CancellationToken cancellationToken = default)
        {
            // Needs a prior successful login. While m_session is empty, the CLI receives an empty
            // session value.
            string cmd = $"list items --session \"{m_session}\"";

            var json = await ExecuteBitWardenCommandLineAsync(cmd, cancellationToken)
                                        .ConfigureAwait(false);

            return JsonSerializer.Deserialize<List<Item>>(json);
        }

        /// <summary>
        /// Asynchronously retrieves a list of items, optionally filtered by folder or collection.
        /// </summary>
        /// <remarks>When both folderId and collectionId are provided, both filters are passed to the CLI.
        /// This method is useful for retrieving items within a specific context in a Bitwarden
        /// organization.</remarks>
        /// <param name="searchPattern"></param>
        /// <param name="folderId">The identifier of the folder to filter items by. If empty, items are not filtered by folder.</param>
        /// <param name="collectionId">The identifier of the collection to filter items by. If empty, items are not filtered by collection.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of items, or null if the
        /// response cannot be deserialized.</returns>
        public async Task<List<Item>?> ListItemsAsync(string searchPattern, string folderId, string collectionId = "", CancellationToken cancellationToken = default)
        {
            // Each filter is added only when it is non-empty. With all three empty, the command
            // matches the parameterless overload.
            StringBuilder cmd = new StringBuilder("list items");

            if (!string.IsNullOrEmpty(searchPattern))
            {
                cmd.Append($" --search {EscapeArgument(searchPattern)}");
            }
            if (!string.IsNullOrEmpty(folderId))
            {
                cmd.Append($" --folderid {EscapeArgument(folderId)}");
            }
            if (!string.IsNullOrEmpty(collectionId))
            {
                cmd.Append($" --collectionid {EscapeArgument(collectionId)}");
            }

            // The session always goes last, after any filters.
            cmd.Append($" --session \"{m_session}\"");

            var json = await ExecuteBitWardenCommandLineAsync(cmd.ToString(), cancellationToken)
                                        .ConfigureAwait(false);

            return JsonSerializer.Deserialize<List<Item>?>(json);
        }
        /// <summary>
        /// Asynchronously retrieves a list of items from a search pattern.
        /// </summary>
        /// <param name="searchPattern"></param>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of items, or null if the
        /// response cannot be deserialized.</returns>
        public async Task<List<Item>?> ListItemsAsync(string searchPattern, CancellationToken cancellationToken = default)
        {
            // A null or empty pattern falls back to listing every item.
            string cmd = $"list items --session \"{m_session}\"";

            if (!string.IsNullOrEmpty(searchPattern))
                cmd = $"list items --search {EscapeArgument(searchPattern)} --session \"{m_session}\"";

            var json = await ExecuteBitWardenCommandLineAsync(cmd, cancellationToken)
                                        .ConfigureAwait(false);

            return JsonSerializer.Deserialize<List<Item>?>(json);
        }

        /// <summary>
        /// Asynchronously retrieves a list of organisations associated with the current session.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of organisations, or null if the
        /// response cannot be deserialized.</returns>
        public async Task<List<Organization>?> ListOrganisationsAsync(CancellationToken cancellationToken = default)
        {
            string cmd = $"list organizations --session \"{m_session}\"";

            var json = await ExecuteBitWardenCommandLineAsync(cmd, cancellationToken)
                                        .ConfigureAwait(false);

            return JsonSerializer.Deserialize<List<Organization>>(json);
        }

        /// <summary>
        /// Asynchronously retrieves a list of collections associated with the current session.
        /// </summary>
        /// <returns>A task that represents the asynchronous operation. The task result contains a list of collections, or null if the
        /// response cannot be deserialized.</returns>
        public async Task<List<Collection>?> ListCollectionsAsync(CancellationToken cancellationToken = default)
        {
            string cmd = $"list collections --session \"{m_session}\"";

            var json = await ExecuteBitWardenCommandLineAsync(cmd, cancellationToken)
                                        .ConfigureAwait(false);

            return JsonSerializer.Deserialize<List<Collection>>(json);
        }

        /// <summary>
        /// Asynchronously retrieves an item from Bitwarden by its ID or name.
        /// </summary>
        /// <param name="id_or_name">The ID or name of the item to retrieve.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains the retrieved item, or null if the item could not be retrieved.</returns>
        public async Task<(bool success, string message, Item? item)> GetItemAsync(string id_or_name, CancellationToken cancellationToken = default)
        {
            // The id or name is escaped into a single argument, so a name with spaces is not
            // split.
            string cmd = $"get item {EscapeArgument(id_or_name)} --session \"{m_session}\"";

            string json;
            try
            {
                json = await ExecuteBitWardenCommandLineAsync(cmd, cancellationToken)
                                        .ConfigureAwait(false);
            }
            catch (InvalidOperationException ex) when (ex.InnerException is not OperationCanceledException)
            {
                // A nonzero exit, such as "Not found.", is the failure message with no item.
                return (false, ex.Message, null);
            }

            // Output that parses as JSON is deserialized. Anything else comes back as the failure
            // message with no item. The JSON "null" gives success with a null item.
            return IsValidJsonString(json)
                    ? (true, "Success", JsonSerializer.Deserialize<Item>(json))
                    : (false, json, null);
        }

        /// <summary>
        /// Runs `bw` with the argument string as a single command line, capturing stdout and
        /// stderr. Callers must therefore escape each value they insert. Every failure surfaces as
        /// InvalidOperationException, whose message leaves out the arguments, as they may hold a
        /// password.
        /// </summary>
        private async Task<string> ExecuteBitWardenCommandLineAsync(string arguments, CancellationToken cancellationToken = default)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();

            try
            {
                var result = await Cli.Wrap("bw")
                                        .WithArguments(arguments)
                                        .WithStandardOutputPipe(PipeTarget.ToStringBuilder(output))
                                        .WithStandardErrorPipe(PipeTarget.ToStringBuilder(error))
                                        .WithValidation(CommandResultValidation.None)
                                        .ExecuteAsync(cancellationToken);

                // Check for success
                if (result.ExitCode != 0)
                {
                    // This exception is caught by the catch below and wrapped again, so callers
                    // always see the outer message.
                    throw new InvalidOperationException($"Error executing command: {error}");
                }

                return output.ToString();
            }
            catch (Exception ex)
            {
                // Cancellation and failure to start also arrive here. They surface as
                // InvalidOperationException carrying stderr so far and the original exception as
                // inner.
                throw new InvalidOperationException($"Failed to execute Bitwarden CLI command: {error}", ex);
            }
        }

        /// <summary>
        /// Runs through `cmd /c`, so it needs the Windows shell. Failures keep only the inner
        /// exception's message, not the exception itself.
        /// </summary>
        private async Task<string> ExecuteCmdCommandLineAsync(string arguments, CancellationToken cancellationToken = default)
        {
            StringBuilder output = new StringBuilder();
            StringBuilder error = new StringBuilder();

            try
            {
                // Create and configure the process

                var result = await Cli.Wrap("cmd")
                                        .WithArguments("/c " + arguments)
                                        .WithStandardOutputPipe(PipeTarget.ToStringBuilder(output))
                                        .WithStandardErrorPipe(PipeTarget.ToStringBuilder(error))
                                        .ExecuteAsync(cancellationToken);

                // Check for error
                if (result.ExitCode != 0)
                {
                    throw new InvalidOperationException($"Error executing command {arguments}: {error}");
                }

                // Return the result
                return output.ToString();
            }


            catch (Exception ex)
            {
                // Wrap any failure in an InvalidOperationException
                throw new InvalidOperationException($"Failed to execute command: {arguments}. Error: {ex.Message}");
            }
        }

        /// <summary>
        /// Null or empty becomes an empty string rather than quotes, so the argument drops out of
        /// the command line. Otherwise CliWrap quotes and escapes it, e.g. my item becomes "my
        /// item".
        /// </summary>
        private static string EscapeArgument(string value)
        {
            return string.IsNullOrEmpty(value)
                    ? string.Empty
                    : new ArgumentsBuilder().Add(value).Build();
        }

        /// <summary>
        /// Any single JSON value counts as valid, including "null" or a bare number. Only
        /// JsonException means invalid.
        /// </summary>
        private static bool IsValidJsonString(string jsonString)
        {
            try
            {
                JsonDocument.Parse(jsonString).Dispose();
                return true;
            }
            catch (JsonException)
            {
            }
            return false;
        }

        /// <summary>
        /// Nothing is released. Disposal only sets the flag and removes the finalizer from the
        /// queue.
        /// </summary>
        public void Dispose()
        {
            // The Dispose method is called by the user to release resources.
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SuppressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // If you need thread safety, use a lock around these
            // operations, as well as in your methods that use the resource.
            if (!disposed)
            {
                if (disposing)
                {
                }

                // Indicate that the instance has been disposed.
                disposed = true;
            }
        }

        // This destructor will run only if the Dispose method
        // does not get called.
        // It gives your base class the opportunity to finalize.
        // Do not provide destructors in types derived from this class.
        ~BitwardenCli()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(disposing: false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }
    }
}
