namespace ZalriLio.Flyway.ComparisonCommandLine
{
    /// <summary>
    /// The larger program's logger; its caller registers an implementation in the container.
    /// </summary>
    public interface ILogger
    {
        void LogVerbose(string message);
        void LogImportantInfo(string message);
        void LogError(string message);
    }
}
