using System;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Common;
using Shared.Storage.DatabaseInitialization;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
    /// <summary>
    /// Applies the schema scripts in order; the database's user_version counts those already
    /// applied. A missing database is made in a temporary file first, so a failed creation leaves
    /// nothing at the real path.
    /// </summary>
    public class SQLiteDatabaseUpdateProvider : IDatabaseUpdaterProvider
    {
        private static readonly string[] Scripts =
        {
            @"CREATE TABLE Documents (
                DocumentType TEXT NOT NULL,
                Id TEXT NOT NULL,
                Timestamp TEXT,
                Sequence INTEGER,
                Data TEXT NOT NULL,
                PRIMARY KEY (DocumentType, Id))"
        };

        private readonly TempFileHandler _tempFileHandler;
        private readonly ISQLiteDatabaseProvider _provider;
        private readonly SQLiteDatabaseProvider _databaseProvider;
        private readonly string _connectionString;

        public SQLiteDatabaseUpdateProvider(SQLiteDatabaseUpdateProviderFactory factory, TempFileHandler tempFileHandler,
            ISQLiteDatabaseProvider provider, SQLiteDatabaseProvider databaseProvider, string connectionString)
        {
            _tempFileHandler = tempFileHandler;
            _provider = provider;
            _databaseProvider = databaseProvider;
            _connectionString = connectionString;
        }

        public async Task UpdateDatabaseAsync(CancellationToken cancellationToken)
        {
            var databasePath = Path.GetFullPath(_provider.GetDatabasePath(_connectionString));
            if (File.Exists(databasePath))
            {
                await ApplyScriptsAsync(_connectionString, cancellationToken).ConfigureAwait(false);
                return;
            }

            var tempPath = _tempFileHandler.CreateTempFile();
            try
            {
                _databaseProvider.CreateDatabase(tempPath);
                await ApplyScriptsAsync(_provider.GetConnectionStringWithNewPath(_connectionString, tempPath), cancellationToken)
                    .ConfigureAwait(false);
                SqliteConnection.ClearAllPools();
                Directory.CreateDirectory(Path.GetDirectoryName(databasePath));
                File.Move(tempPath, databasePath);
            }
            finally
            {
                _tempFileHandler.DeleteTempFile(tempPath);
            }
        }

        private async Task ApplyScriptsAsync(string connectionString, CancellationToken cancellationToken)
        {
            using (var connection = _provider.CreateConnection(connectionString))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                var version = Convert.ToInt32(await ExecuteAsync(connection, null, "PRAGMA user_version", cancellationToken).ConfigureAwait(false));
                for (var i = version; i < Scripts.Length; i++)
                {
                    using (var transaction = connection.BeginTransaction())
                    {
                        await ExecuteAsync(connection, transaction, Scripts[i], cancellationToken).ConfigureAwait(false);
                        await ExecuteAsync(connection, transaction, $"PRAGMA user_version = {i + 1}", cancellationToken).ConfigureAwait(false);
                        transaction.Commit();
                    }
                }
            }
        }

        private static async Task<object> ExecuteAsync(DbConnection connection, DbTransaction transaction, string sql, CancellationToken cancellationToken)
        {
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
