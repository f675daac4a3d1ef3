/*
 * Builds the TelemetryClient that the reporters share, picking the development or production
 * connection by DeveloperMode and filling the client context from environment variables with
 * generated fallbacks. The user id comes from FeatureUsageIdReader so it persists across runs,
 * while the session and operation ids are new GUIDs per client unless the environment supplies
 * them.
 */
using System.Reflection;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using ZalriLio.Flyway.ComparisonCommandLine;

namespace ZalriLio.Flyway.Dev.Telemetry;

internal sealed class TelemetryClientFactory
{
    private const string DevTelemetryConnection = "InstrumentationKey=YOUR_DEV_INSTRUMENTATION_KEY;IngestionEndpoint=https://appinsights-test.telemetry.example/flyway-desktop/v1;";
    private const string TelemetryConnection = "InstrumentationKey=YOUR_INSTRUMENTATION_KEY;IngestionEndpoint=https://appinsights.telemetry.example/flyway-desktop/v1;";

    private static bool DeveloperMode => IsDebugBuild() || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("RGDOMAIN"));

    public static TelemetryClient CreateClient(FeatureUsageIdReader featureUsageIdReader, string roleName)
    {
        var configuration = TelemetryConfiguration.CreateDefault();
        configuration.ConnectionString = DeveloperMode ? DevTelemetryConnection : TelemetryConnection;
        configuration.TelemetryChannel.DeveloperMode = DeveloperMode;

        // RoleInstance and NodeName each get a separate fresh GUID, so every client created here
        // is distinct even under the same role name.
        var client = new TelemetryClient(configuration)
        {
            Context =
            {
                Cloud = { RoleName = roleName, RoleInstance = $"{Guid.NewGuid()}" }
            }
        };
        client.Context.GetInternalContext().NodeName = $"{Guid.NewGuid()}";
        client.Context.Component.Version = $"{Assembly.GetExecutingAssembly().GetName().Version}";
        // The reader is passed as a delegate, so the id file is read or written only when
        // RG_TELEMETRY_ANONYMOUS_USER_ID is unset or empty.
        client.Context.User.Id = GetId("RG_TELEMETRY_ANONYMOUS_USER_ID", featureUsageIdReader.ReadOrGenerateSavedUserId);
        client.Context.Session.Id = GetId("RG_TELEMETRY_SESSION_ID", () => Guid.NewGuid().ToString());
        client.Context.Operation.Id = GetId("RG_TELEMETRY_OPERATION_ID", () => Guid.NewGuid().ToString());
        // Unlike the other ids, ParentId falls back to an empty string rather than a new GUID.
        client.Context.Operation.ParentId = GetId("RG_TELEMETRY_PARENT_ID");
        return client;
    }

    private static bool IsDebugBuild()
    {
        return false;
    }

    private static string GetId(string idName)
    {
        return GetId(idName, () => string.Empty);
    }

    /// <summary>
    /// An empty variable counts as unset: RG_TELEMETRY_SESSION_ID set to "" still yields a new
    /// GUID, and the default function runs only in that case.
    /// </summary>
    private static string GetId(string idName, Func<string> defaultValueFunc)
    {
        var id = Environment.GetEnvironmentVariable(idName);

        return !string.IsNullOrEmpty(id)
            ? id
            : defaultValueFunc();
    }
}
