using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using ZalriLio.Flyway.ComparisonCommandLine;

namespace ZalriLio.Flyway.Dev.Telemetry
{
    /// <summary>
    /// Sends exception telemetry and exposes the client's user and operation ids; disposal flushes
    /// queued events before shutdown.
    /// </summary>
    public sealed class AppInsightsReporter : IExceptionReporter, IFeatureUsageReporter, IAsyncDisposable, IDisposable
    {
        private readonly TelemetryClient _client;
        private readonly ILogger _logger;

        public AppInsightsReporter(TelemetryClient telemetryClient, ILogger logger)
        {
            _client = telemetryClient;
            _logger = logger;
        }

        public string UserId => _client.Context.User.Id;
        public string OperationId => _client.Context.Operation.Id;

        public void ReportUnhandledError(Exception exception)
        {
            try
            {
                // WARNING: Do not remove this check.
                // Some exceptions can contain PII and we should check the data scrubbing rules in app insights keep up to date.
                // Until we have proper error classification in our request pipelines that we can use to discern mineable error contents
                // we should only be sending exception messages for internal errors. Any exceptions that are our responsibility to handle
                // should be sanitised before putting them in the output channel, and thus not be mined by app insights.
                // A good example is the very common IOException in our codebase. These kinds of exceptions exist for the purpose of informing
                // the user and so we should sanitise those long before scrubbing would have to deal with them.
                var exceptionTelemetry = new ExceptionTelemetry(exception) { Message = "[omitted]" };
                // The top-level Message is only one entry; each inner exception has its own
                // details entry that would otherwise still carry its original message.
                for (var index = 0; index < exceptionTelemetry.ExceptionDetailsInfoList.Count; index++)
                {
                    var details = exceptionTelemetry.ExceptionDetailsInfoList[index];
                    details.Message = "[omitted]";
                }

                _client.TrackException(exceptionTelemetry);
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error reporting unhandled error: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
        }

        public async ValueTask DisposeAsync()
        {
            try
            {
                // Caps the flush at one second so shutdown cannot hang on a slow or unreachable
                // endpoint.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1));
                // The delay task only ends by cancellation, so the outer await picks whichever
                // finishes first and the inner await rethrows its exception; a timeout surfaces as
                // TaskCanceledException.
                await await Task.WhenAny(_client.FlushAsync(cts.Token), Task.Delay(Timeout.Infinite, cts.Token));
            }
            catch (TaskCanceledException)
            {
                _logger.LogImportantInfo("Flushing events timed out");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error flushing events: {ex.Message}{Environment.NewLine}{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Synchronous disposal does nothing; flushing only happens through DisposeAsync.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class NullExceptionReporter : IExceptionReporter
    {
        public void ReportUnhandledError(Exception exception) {}
    }

    /// <summary>
    /// Returns empty ids when telemetry is disabled, so callers still get strings rather than null.
    /// </summary>
    public sealed class NullFeatureUsageReporter : IFeatureUsageReporter
    {
        public string UserId => string.Empty;
        public string OperationId => string.Empty;
    }

    public interface IExceptionReporter
    {
        void ReportUnhandledError(Exception exception);
    }

    internal interface IFeatureUsageReporter
    {
        string UserId { get; }
        string OperationId { get; }
    }
}
