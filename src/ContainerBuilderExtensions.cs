/*
 * Registers telemetry services in the Autofac container, choosing real Application Insights
 * reporting or no-op reporters from one environment variable.
 */
using Autofac;
using Microsoft.ApplicationInsights;

namespace ZalriLio.Flyway.Dev.Telemetry
{
    public static class ContainerBuilderExtensions
    {
        public static void RegisterAppInsights(this ContainerBuilder builder, string roleName)
        {
            // Any non-empty value, even "false" or "0", disables telemetry; only an unset or empty
            // variable enables it.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ZALRILIO_DISABLE_TELEMETRY")))
            {

                builder.RegisterType<FeatureUsageIdReader>();

                // One client per container, so the user id file is read once and all scopes share
                // one context.
                builder.Register(ctx => TelemetryClientFactory.CreateClient(ctx.Resolve<FeatureUsageIdReader>(), roleName))
                    .SingleInstance();
                // One registration serves both interfaces, so each lifetime scope resolves them to
                // the same reporter instance.
                builder.RegisterType<AppInsightsReporter>()
                    .As<IFeatureUsageReporter>()
                    .As<IExceptionReporter>()
                    .InstancePerLifetimeScope();
            }
            else
            {
                builder.RegisterType<NullExceptionReporter>()
                    .As<IExceptionReporter>()
                    .InstancePerLifetimeScope();
                builder.RegisterType<NullFeatureUsageReporter>()
                    .As<IFeatureUsageReporter>()
                    .InstancePerLifetimeScope();
            }
        }
    }
}
