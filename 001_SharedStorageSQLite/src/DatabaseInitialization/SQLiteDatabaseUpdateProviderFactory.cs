/*
 * Builds a new SQLiteDatabaseUpdateProvider for each connection string, passing it the factory
 * itself, the temp-file handler and both SQLite provider objects captured at construction.
 */
using Oblatix.ManicTime.Common;
using Shared.Storage.DatabaseInitialization;
using Shared.Storage.DatabaseInitialization.Sql;

namespace Shared.Storage.SQLite.DatabaseInitialization
{
    public class SQLiteDatabaseUpdateProviderFactory : ISqlDatabaseUpdaterProviderFactory
    {
        private readonly TempFileHandler _tempFileHandler;
        private readonly ISQLiteDatabaseProvider _provider;
        private readonly SQLiteDatabaseProvider _databaseProvider;

        public SQLiteDatabaseUpdateProviderFactory(TempFileHandler tempFileHandler, ISQLiteDatabaseProvider provider, SQLiteDatabaseProvider databaseProvider)
        {
            _tempFileHandler = tempFileHandler;
            _provider = provider;
            _databaseProvider = databaseProvider;
        }

        /// <summary>
        /// Virtual so a subclass can return a different provider; nothing is cached, so each call
        /// yields a new instance.
        /// </summary>
        public virtual IDatabaseUpdaterProvider Create(string connectionString)
        {
            return new SQLiteDatabaseUpdateProvider(
                this, _tempFileHandler, _provider, _databaseProvider, connectionString);
        }
    }
}
