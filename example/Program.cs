/*
 * Builds an Autofac container from the caller's file system and console logger plus the telemetry
 * registrations. It resolves the exception reporter and prints its type, adding the user and
 * operation ids when it is the Application Insights reporter. It then reports one error and
 * disposes the container asynchronously.
 */
using System.IO.Abstractions;
using Autofac;
using ZalriLio.Flyway.ComparisonCommandLine;
using ZalriLio.Flyway.Dev.Telemetry;

// What a calling program does: register its file system and logger, then the telemetry.
var builder = new ContainerBuilder();
builder.RegisterType<FileSystem>().As<IFileSystem>();
builder.RegisterType<ConsoleLogger>().As<ILogger>();
builder.RegisterAppInsights("example");

var container = builder.Build();
var reporter = container.Resolve<IExceptionReporter>();
Console.WriteLine($"Reporter: {reporter.GetType().Name}");
// The pattern test is needed because the resolved reporter can also be a null reporter when
// telemetry is disabled.
if (reporter is AppInsightsReporter appInsights)
{
    Console.WriteLine($"User id: {appInsights.UserId}");
    Console.WriteLine($"Operation id: {appInsights.OperationId}");
}

// The arguments joined by spaces form the message, so ["a", "b"] gives "a b"; with no arguments
// the message is "example error".
reporter.ReportUnhandledError(new InvalidOperationException(args.Length > 0 ? string.Join(" ", args) : "example error"));
await container.DisposeAsync();

/// <summary>The caller's own logger, writing to the console.</summary>
internal sealed class ConsoleLogger : ILogger
{
    public void LogVerbose(string message) => Console.WriteLine($"[verbose] {message}");
    public void LogImportantInfo(string message) => Console.WriteLine($"[info] {message}");
    public void LogError(string message) => Console.Error.WriteLine($"[error] {message}");
}
