/*
 * Builds fresh SQLite databases for tests, each in its own temporary directory, and checks how the
 * provider and the updater work on them. `CreateDatabaseAsync` runs the update factory against a
 * new connection string and returns that string. `StorageLayerTests` also uses it, so every
 * storage test starts from an updated, empty schema. The tests cover path handling, running the
 * updater twice, and how database errors are classified.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Common;
using Shared.Storage.Databases.Sql;
using Shared.Storage.SQLite;
using Shared.Storage.SQLite.DatabaseInitialization;
using Xunit;

namespace Tests.Storage
{
    public class SQLiteDatabaseTests
    {
        public static string NewConnectionString()
        {
            // A fresh GUID in "N" form (32 hex digits without dashes) names the directory, so no
            // two calls, and no two tests, ever share a database file.
            var path = Path.Combine(Path.GetTempPath(), "backend-tests", Guid.NewGuid().ToString("N"), "data.db");
            return new SqliteConnectionStringBuilder { DataSource = path }.ToString();
        }

        /// <summary>
        /// Public and static so that other test classes can get a database whose schema has already
        /// been created.
        /// </summary>
        public static async Task<string> CreateDatabaseAsync()
        {
            var connectionString = NewConnectionString();
            var provider = new SQLiteDatabaseProvider();
            // The same provider instance fills both provider parameters of the factory.
            await new SQLiteDatabaseUpdateProviderFactory(new TempFileHandler(), provider, provider)
                .Create(connectionString).UpdateDatabaseAsync(CancellationToken.None);
            return connectionString;
        }

        /// <summary>
        /// Opens and disposes a new connection on every call and returns the raw scalar; SQLite
        /// gives integers back as `long`, which is why callers compare against `0L` and `1L`.
        /// </summary>
        private static object Scalar(string connectionString, string sql)
        {
            using (var connection = new SQLiteDatabaseProvider().CreateConnection(connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                return command.ExecuteScalar();
            }
        }

        [Fact]
        public async Task UpdaterCreatesTheDatabaseThatTheProviderOpens()
        {
            var connectionString = await CreateDatabaseAsync();
            var provider = new SQLiteDatabaseProvider();

            var path = provider.GetDatabasePath(connectionString);
            Assert.True(File.Exists(path));
            // The copy goes in the test's own temporary directory, next to the original file.
            var copyPath = Path.Combine(Path.GetDirectoryName(path), "copy.db");
            provider.CreateDatabase(copyPath);
            Assert.True(File.Exists(copyPath));
            // Swapping the path in the connection string and reading it back must give the same
            // path.
            Assert.Equal(copyPath, provider.GetDatabasePath(provider.GetConnectionStringWithNewPath(connectionString, copyPath)));

            // The table exists after the update and holds no rows.
            Assert.Equal(0L, Scalar(connectionString, "SELECT COUNT(*) FROM Documents"));
        }

        [Fact]
        public async Task UpdaterRunTwiceAppliesEachScriptOnce()
        {
            var connectionString = await CreateDatabaseAsync();
            var provider = new SQLiteDatabaseProvider();

            // Runs the updater a second time on a database that is already up to date.
            await new SQLiteDatabaseUpdateProviderFactory(new TempFileHandler(), provider, provider)
                .Create(connectionString).UpdateDatabaseAsync(CancellationToken.None);

            // The version stays at 1 after two runs, which shows the second run applied nothing
            // again.
            Assert.Equal(1L, Scalar(connectionString, "PRAGMA user_version"));
        }

        [Fact]
        public async Task ExceptionTypeTellsDatabaseErrorsApart()
        {
            var connectionString = await CreateDatabaseAsync();
            var provider = new SQLiteDatabaseProvider();
            // An exception that does not come from the database is classified as null.
            Assert.Null(provider.GetExceptionType(new InvalidOperationException()));

            using (var connection = provider.CreateConnection(connectionString))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = "INSERT INTO Documents (DocumentType, Id, Data) VALUES ('a', '1', '{}')";
                command.ExecuteNonQuery();
                // Running the same command again repeats the same DocumentType and Id, so the test
                // expects the second insert to break a constraint and be classified as a
                // constraint violation.
                var error = Assert.Throws<SqliteException>(() => command.ExecuteNonQuery());
                Assert.Equal(SqlDatabaseExceptionType.ConstraintViolation, provider.GetExceptionType(error));
            }
        }
    }
}
