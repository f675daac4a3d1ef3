/*
 * Drives the telemetry registrations through a real Autofac container built over a mock file
 * system, a recording logger and a capturing channel. The channel is swapped into the resolved
 * TelemetryClient, so sends and flushes stay inside the test. The constructor clears every
 * variable the code reads and Dispose puts the old values back, so each test sets only what it
 * needs.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using System.IO.Abstractions.TestingHelpers;
using Autofac;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Xunit;
using ZalriLio.Flyway.ComparisonCommandLine;

// The code reads process-wide environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalriLio.Flyway.Dev.Telemetry.Tests
{
    public sealed class TelemetryTests : IDisposable
    {
        /// <summary>
        /// These are the variables that every test starts without and that are restored after it.
        /// </summary>
        private static readonly string[] Variables =
        {
            "ZALRILIO_DISABLE_TELEMETRY", "RGDOMAIN", "RG_TELEMETRY_ANONYMOUS_USER_ID", "RG_TELEMETRY_SESSION_ID",
            "RG_TELEMETRY_OPERATION_ID", "RG_TELEMETRY_PARENT_ID",
        };

        private static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        /// <summary>
        /// The id files sit under the roaming application-data folder: the shared file here, and an
        /// older per-product file that the tests expect to be migrated into it.
        /// </summary>
        private static readonly string IdPath = Path.Join(AppData, "Zalrilio", "feature_usage_user");
        private static readonly string OldIdPath = Path.Join(AppData, "Zalrilio", "Flyway Desktop", "feature_usage_user");

        private readonly RecordingLogger _logger = new();
        private readonly CapturingChannel _channel = new();
        /// <summary>
        /// Field initializers run before the constructor body clears the variables, so these are
        /// the values the process had, ready for Dispose to restore.
        /// </summary>
        private readonly Dictionary<string, string?> _savedVariables = Variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);

        // Each test starts with none of the variables the code reads, and they are restored after it.
        public TelemetryTests() => SetVariables(Variables.ToDictionary(name => name, _ => (string?)null));

        public void Dispose() => SetVariables(_savedVariables);

        [Fact]
        public void RegistersAppInsightsReporterUnlessTelemetryIsDisabled()
        {
            // Within one lifetime scope a single reporter serves both interfaces, and the root
            // container gets a different one. The TelemetryClient is shared across scopes.
            using (var container = Build(new MockFileSystem()))
            using (var scope = container.BeginLifetimeScope())
            {
                var reporter = scope.Resolve<IExceptionReporter>();
                Assert.IsType<AppInsightsReporter>(reporter);
                Assert.Same(reporter, scope.Resolve<IFeatureUsageReporter>());
                Assert.NotSame(reporter, container.Resolve<IExceptionReporter>());
                Assert.Same(container.Resolve<TelemetryClient>(), scope.Resolve<TelemetryClient>());
            }

            // Setting the disable variable, even to the text "false", makes both interfaces
            // resolve to the null reporters.
            Environment.SetEnvironmentVariable("ZALRILIO_DISABLE_TELEMETRY", "false");
            using (var container = Build(new MockFileSystem()))
            {
                Assert.IsType<NullExceptionReporter>(container.Resolve<IExceptionReporter>());
                Assert.IsType<NullFeatureUsageReporter>(container.Resolve<IFeatureUsageReporter>());
            }
        }

        [Fact]
        public void ReportsExceptionsWithMessagesOmittedAndLogsSendFailures()
        {
            using var container = Build(new MockFileSystem());
            var reporter = container.Resolve<IExceptionReporter>();

            // The messages carry text that must not be sent. Both the outer message and each inner
            // detail come out as "[omitted]", while the type names stay in outer-then-inner order.
            reporter.ReportUnhandledError(new InvalidOperationException("outer secret", new IOException("inner secret")));

            var sent = Assert.IsType<ExceptionTelemetry>(Assert.Single(_channel.Sent));
            Assert.Equal("[omitted]", sent.Message);
            Assert.All(sent.ExceptionDetailsInfoList, details => Assert.Equal("[omitted]", details.Message));
            Assert.Equal(new[] { typeof(InvalidOperationException).FullName, typeof(IOException).FullName },
                sent.ExceptionDetailsInfoList.Select(details => details.TypeName));

            // The channel now throws "channel down" on send. The reporter must not throw, and it
            // must log an error made of its prefix followed by that message.
            _channel.FailSend = true;
            reporter.ReportUnhandledError(new Exception("boom"));
            Assert.Contains(_logger.Errors, message => message.StartsWith("Error reporting unhandled error: channel down"));
        }

        [Fact]
        public void UserIdIsReadMigratedOrGenerated()
        {
            // Two distinct ids let the test tell which file supplied the value.
            const string saved = "11111111-1111-1111-1111-111111111111";
            const string old = "22222222-2222-2222-2222-222222222222";

            // When both files exist, the id in the shared location wins.
            var fileSystem = new MockFileSystem(new Dictionary<string, MockFileData> { [IdPath] = new(saved), [OldIdPath] = new(old) });
            Assert.Equal(saved, UserId(fileSystem));

            // This runs twice: with no shared file, then with a shared file holding "junk" that is
            // not a GUID. Each time the old id is moved: the old file is deleted, the id is
            // written to the shared path, and a fresh container reads it back.
            foreach (var shared in new[] { null, "junk" })
            {
                fileSystem = new MockFileSystem(new Dictionary<string, MockFileData> { [OldIdPath] = new(old) });
                if (shared != null)
                {
                    fileSystem.AddFile(IdPath, new MockFileData(shared));
                }

                Assert.Equal(old, UserId(fileSystem));
                Assert.False(fileSystem.File.Exists(OldIdPath));
                // Trim is used so that a trailing newline in the written file does not fail the
                // comparison.
                Assert.Equal(old, fileSystem.File.ReadAllText(IdPath).Trim());
                Assert.Equal(old, UserId(fileSystem));
            }

            // With no files at all, a new GUID is generated and saved. No error may be logged at
            // any point in this test.
            fileSystem = new MockFileSystem();
            var generated = UserId(fileSystem);
            Assert.True(Guid.TryParse(generated, out _));
            Assert.Equal(generated, fileSystem.File.ReadAllText(IdPath).Trim());
            Assert.Empty(_logger.Errors);
        }

        [Fact]
        public void ConfiguresClientFromRoleNameAndEnvironment()
        {
            using (var container = Build(new MockFileSystem()))
            {
                var client = container.Resolve<TelemetryClient>();
                // Without variables, the client uses the default key, takes its role name from the
                // RegisterAppInsights argument and has no parent operation.
                Assert.Equal("YOUR_INSTRUMENTATION_KEY", client.TelemetryConfiguration.InstrumentationKey);
                Assert.Equal("role", client.Context.Cloud.RoleName);
                Assert.True(string.IsNullOrEmpty(client.Context.Operation.ParentId));
            }

            // RGDOMAIN set to "dev" selects the dev key. The four other variables are expected in
            // the context's user, session, operation and parent ids, in that order.
            SetVariables(new Dictionary<string, string?>
            {
                ["RGDOMAIN"] = "dev", ["RG_TELEMETRY_ANONYMOUS_USER_ID"] = "user", ["RG_TELEMETRY_SESSION_ID"] = "session",
                ["RG_TELEMETRY_OPERATION_ID"] = "operation", ["RG_TELEMETRY_PARENT_ID"] = "parent",
            });
            using (var container = Build(new MockFileSystem()))
            {
                var client = container.Resolve<TelemetryClient>();
                Assert.Equal("YOUR_DEV_INSTRUMENTATION_KEY", client.TelemetryConfiguration.InstrumentationKey);
                Assert.Equal(
                    new[] { "user", "session", "operation", "parent" },
                    new[] { client.Context.User.Id, client.Context.Session.Id, client.Context.Operation.Id, client.Context.Operation.ParentId });
            }
        }

        [Fact]
        public async Task DisposingContainerCapsFlushAtOneSecond()
        {
            var container = Build(new MockFileSystem());
            container.Resolve<IExceptionReporter>();
            // With HangFlush set, FlushAsync returns a task that never completes. The time window
            // checks that disposal waits about one second, gives up and logs the timeout as
            // important info.
            _channel.HangFlush = true;

            var stopwatch = Stopwatch.StartNew();
            await container.DisposeAsync();

            Assert.InRange(stopwatch.Elapsed, TimeSpan.FromSeconds(0.9), TimeSpan.FromSeconds(2));
            Assert.Contains("Flushing events timed out", _logger.Infos);
        }

        /// <summary>
        /// Registers the given file system and the shared recording logger, then the telemetry with
        /// role "role". When a TelemetryClient is registered, its channel is replaced by the
        /// capturing one. The check skips the swap in the disabled case, where none is registered.
        /// </summary>
        private IContainer Build(IFileSystem fileSystem)
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(fileSystem).As<IFileSystem>();
            builder.RegisterInstance(_logger).As<ILogger>();
            builder.RegisterAppInsights("role");
            var container = builder.Build();
            if (container.IsRegistered<TelemetryClient>())
            {
                // The client is shared across scopes, so swapping its channel once here covers
                // every reporter resolved later.
                container.Resolve<TelemetryClient>().TelemetryConfiguration.TelemetryChannel = _channel;
            }

            return container;
        }

        /// <summary>
        /// Each call builds and disposes its own container, so repeated calls show what the id
        /// files hold rather than any cached state.
        /// </summary>
        private string UserId(IFileSystem fileSystem)
        {
            using var container = Build(fileSystem);
            return container.Resolve<IFeatureUsageReporter>().UserId;
        }

        /// <summary>
        /// A null value removes the variable from the process.
        /// </summary>
        private static void SetVariables(Dictionary<string, string?> values)
        {
            foreach (var (name, value) in values)
            {
                Environment.SetEnvironmentVariable(name, value);
            }
        }

        /// <summary>
        /// Verbose messages are dropped; info and error messages are kept for the assertions.
        /// </summary>
        private sealed class RecordingLogger : ILogger
        {
            public List<string> Infos { get; } = new();
            public List<string> Errors { get; } = new();
            public void LogVerbose(string message) { }
            public void LogImportantInfo(string message) => Infos.Add(message);
            public void LogError(string message) => Errors.Add(message);
        }

        /// <summary>
        /// Implements IAsyncFlushable as well as the channel interface, so the disposal test can
        /// stall flushing through FlushAsync.
        /// </summary>
        private sealed class CapturingChannel : ITelemetryChannel, IAsyncFlushable
        {
            public List<ITelemetry> Sent { get; } = new();
            public bool FailSend { get; set; }
            public bool HangFlush { get; set; }
            public bool? DeveloperMode { get; set; }
            public string EndpointAddress { get; set; } = string.Empty;

            public void Send(ITelemetry item)
            {
                if (FailSend)
                {
                    throw new InvalidOperationException("channel down");
                }

                Sent.Add(item);
            }

            /// <summary>
            /// The TaskCompletionSource is never completed, so its task stays pending for as long
            /// as HangFlush is set.
            /// </summary>
            public Task<bool> FlushAsync(CancellationToken cancellationToken) =>
                HangFlush ? new TaskCompletionSource<bool>().Task : Task.FromResult(true);

            public void Flush() { }
            public void Dispose() { }
        }
    }
}
