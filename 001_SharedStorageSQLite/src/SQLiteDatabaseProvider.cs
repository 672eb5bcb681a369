using System;
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;
using Shared.Storage.Databases.Sql;

namespace Shared.Storage.SQLite
{
    public class SQLiteDatabaseProvider : ISQLiteDatabaseProvider
    {
        public string GetDatabasePath(string connectionString)
        {
            return new SqliteConnectionStringBuilder(connectionString).DataSource;
        }

        public string GetConnectionStringWithNewPath(string connectionString, string newPath)
        {
            return new SqliteConnectionStringBuilder(connectionString) { DataSource = newPath }.ToString();
        }

        public void CreateDatabase(string databasePath)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
            Directory.CreateDirectory(directory);
            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = databasePath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Pooling = false
            }.ToString();
            using (var connection = new SqliteConnection(connectionString))
            {
                connection.Open();
            }
        }

        public DbConnection CreateConnection(string connectionString)
        {
            return new SqliteConnection(connectionString);
        }

        public SqlDatabaseExceptionType? GetExceptionType(Exception ex)
        {
            if (!(ex is SqliteException sqliteException))
            {
                return null;
            }

            // The primary result code is the low byte of the extended code.
            switch (sqliteException.SqliteErrorCode & 0xFF)
            {
                case 5:
                case 6:
                    return SqlDatabaseExceptionType.Busy;
                case 19:
                    return SqlDatabaseExceptionType.ConstraintViolation;
                case 11:
                case 26:
                    return SqlDatabaseExceptionType.Corrupt;
                case 13:
                    return SqlDatabaseExceptionType.DiskFull;
                case 8:
                    return SqlDatabaseExceptionType.ReadOnly;
                case 14:
                    return SqlDatabaseExceptionType.CannotOpen;
                default:
                    return SqlDatabaseExceptionType.Other;
            }
        }
    }
}
