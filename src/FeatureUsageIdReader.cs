using System.IO.Abstractions;
using ZalriLio.Flyway.ComparisonCommandLine;

namespace ZalriLio.Flyway.Dev.Telemetry
{
    public sealed class FeatureUsageIdReader
    {
        private readonly IFileSystem _fileSystem;
        private readonly ILogger _logger;

        public FeatureUsageIdReader(IFileSystem fileSystem, ILogger logger)
        {
            _fileSystem = fileSystem;
            _logger = logger;
        }

        /// <summary>
        /// Returns a GUID string; prefers the shared location, then migrates from the older folder,
        /// otherwise creates one. Never throws.
        /// </summary>
        internal string ReadOrGenerateSavedUserId()
        {
            var oldWorkDeskAppDataFolder = _fileSystem.Path.Join(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "Zalrilio", "Flyway Desktop");

            // v3.2.0 uses a new folder for the telemetry ID so that editor and workdesk are both using the same location
            var commonAppDataFolder = _fileSystem.Path.Join(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "Zalrilio");

            var idPath = _fileSystem.Path.Join(commonAppDataFolder, "feature_usage_user");
            var oldIdPath = _fileSystem.Path.Join(oldWorkDeskAppDataFolder, "feature_usage_user");

            try
            {
                if (_fileSystem.File.Exists(idPath))
                {
                    var idContents = _fileSystem.File.ReadAllText(idPath, System.Text.Encoding.UTF8).Trim();
                    // A file holding anything other than a GUID is ignored and overwritten below.
                    if (Guid.TryParse(idContents, out _))
                    {
                        // already up to date
                        return idContents;
                    }
                }

                // check old location
                if (_fileSystem.File.Exists(oldIdPath))
                {
                    var oldIdContents = _fileSystem.File.ReadAllText(oldIdPath, System.Text.Encoding.UTF8).Trim();
                    if (Guid.TryParse(oldIdContents, out _))
                    {
                        // migrate the id to the new location
                        _fileSystem.File.Move(oldIdPath, idPath, true);

                        // if this works, we're done - we can use the migrated id
                        return oldIdContents;
                    }
                }

                _logger.LogVerbose("Generating new feature usage id");
                var newId = Guid.NewGuid().ToString();

                // do this last so the read doesn't find an id file and break our recovery from a name/id change
                _fileSystem.Directory.CreateDirectory(commonAppDataFolder);
                _fileSystem.File.WriteAllText(idPath, newId, System.Text.Encoding.UTF8);

                return newId;
            }
            catch (Exception e)
            {
                _logger.LogError($"Error ensuring feature usage id: {e.Message}");
                return Guid.NewGuid().ToString();
            }
        }
    }
}
