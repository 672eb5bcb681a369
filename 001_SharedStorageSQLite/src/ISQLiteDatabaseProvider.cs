/*
 * Declares the SQLite operations: reading and rewriting a connection string's file path, creating
 * databases, opening connections, classifying exceptions.
 */
using System;
using System.Data.Common;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
    public interface ISQLiteDatabaseProvider
    {
        string GetDatabasePath(string connectionString);
        string GetConnectionStringWithNewPath(string connectionString, string newPath);

        void CreateDatabase(string databasePath);
        DbConnection CreateConnection(string connectionString);

        /// <summary>
        /// The nullable result allows an exception to map to no type.
        /// </summary>
        SqlDatabaseExceptionType? GetExceptionType(Exception ex);
    }
}
