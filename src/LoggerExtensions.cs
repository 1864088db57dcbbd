using Microsoft.Extensions.Logging;

using System;
using System.Diagnostics.CodeAnalysis;

namespace Substantive.Extensions.Configuration.Bitwarden
{
    /// <summary>
    /// Provides extension methods for standardized logging operations using the ILogger interface.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal static partial class LoggerExtensions
    {
        /// <summary>
        /// Each level has its own event id, from 10000 for trace to 60000 for critical. The whole
        /// message goes through the single {message} placeholder.
        /// </summary>
        [LoggerMessage(10000, LogLevel.Trace, "{message}", EventName = "GenericTraceLog")]
        public static partial void LogTrace(this ILogger logger, string message, Exception? exception = null);

        [LoggerMessage(20000, LogLevel.Debug, "{message}", EventName = "GenericDebugLog")]
        public static partial void LogDebug(this ILogger logger, string message, Exception? exception = null);

        [LoggerMessage(30000, LogLevel.Information, "{message}", EventName = "GenericInformationLog")]
        public static partial void LogInfo(this ILogger logger, string message, Exception? exception = null);

        [LoggerMessage(40000, LogLevel.Warning, "{message}", EventName = "GenericWarningLog")]
        public static partial void LogWarning(this ILogger logger, string message, Exception? exception = null);

        /// <summary>
        /// Error and critical take the exception first and default the message to empty.
        /// </summary>
        [LoggerMessage(50000, LogLevel.Error, "{message}", EventName = "GenericErrorLog")]
        public static partial void LogError(this ILogger logger, Exception exception, string message = "");

        /// <summary>
        /// SkipEnabledCheck makes the generated method call the logger without first testing
        /// IsEnabled.
        /// </summary>
        [LoggerMessage(60000, LogLevel.Critical, "{message}", EventName = "GenericCriticalLog", SkipEnabledCheck = true)]
        public static partial void LogCritical(this ILogger logger, Exception exception, string message = "");

        /// <summary>
        /// Represents the scope of an operation.
        /// </summary>
        private static readonly Func<ILogger, string, Guid, IDisposable> OperationLogScope = LoggerMessage.DefineScope<string, Guid>("OperationName: {OperationName}, OperationId: {OperationId}");

        /// <summary>
        /// Begin a new operation scope with the specified name and unique operation identifier.
        /// Use this method along with a <code>using</code> statement to wrap the scope of the operation being logged.
        /// </summary>
        public static IDisposable BeginOperationScope(this ILogger logger, string operationName, Guid operationId)
        {
            // Disposing the returned scope ends it. Entries logged inside it carry OperationName
            // and OperationId.
            return OperationLogScope(logger, operationName, operationId);
        }
    }
}
