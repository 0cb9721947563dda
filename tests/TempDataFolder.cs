using System;
using System.IO;
using Xunit;

// The services read the data folder from the environment, so tests must not run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelreNex.Tests
{
    /// <summary>
    /// Points the local application data folder (XDG_DATA_HOME on Linux) at a new temp folder for
    /// each test, so the user's own data is never touched.
    /// </summary>
    public abstract class TempDataFolder : IDisposable
    {
        private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        private readonly string _folder = Directory.CreateTempSubdirectory("selrenex-tests-").FullName;

        protected TempDataFolder()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _folder);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Directory.Delete(_folder, recursive: true);
        }
    }
}
