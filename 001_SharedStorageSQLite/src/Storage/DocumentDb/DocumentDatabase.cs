using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Shared.Storage.SQLite;

namespace Shared.Storage.DocumentDb
{
    /// <summary>
    /// Stores documents as JSON in the Documents table that the database updater makes. Updates are
    /// optimistic: one whose expected timestamp is no longer stored fails with DBConcurrencyException.
    /// </summary>
    public class DocumentDatabase
    {
        private readonly ISQLiteDatabaseProvider _provider;
        private readonly string _connectionString;
        private readonly ConcurrentDictionary<Type, object> _configurations = new ConcurrentDictionary<Type, object>();

        public DocumentDatabase(ISQLiteDatabaseProvider provider, string connectionString)
        {
            _provider = provider;
            _connectionString = connectionString;
        }

        public void Configure<T>(DocumentConfiguration<T> configuration)
        {
            _configurations[typeof(T)] = configuration;
        }

        public Task<T[]> GetAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            return ExecuteAsync(async command =>
            {
                command.CommandText = "SELECT Id, Timestamp, Data FROM Documents" + Where(command, configuration, query);
                var documents = new List<T>();
                using (var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var document = JsonConvert.DeserializeObject<T>(reader.GetString(2), Settings(configuration));
                        documents.Add(configuration.UpdateMetadata(document,
                            new DocumentMetadata(reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1))));
                    }
                }

                return documents.ToArray();
            }, cancellationToken);
        }

        public Task<T> CreateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            return WriteAsync(configuration, document, configuration.GetId(document),
                "INSERT INTO Documents (DocumentType, Id, Timestamp, Sequence, Data) VALUES (@type, @id, @timestamp, " +
                Sequence(configuration) + ", @data)",
                cancellationToken);
        }

        public Task<T> UpdateAsync<T>(T document, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            return WriteAsync(configuration, document, configuration.GetId(document),
                "UPDATE Documents SET Timestamp = @timestamp, Sequence = " + Sequence(configuration) + ", Data = @data " +
                "WHERE DocumentType = @type AND Id = @id AND Timestamp IS @previous",
                cancellationToken);
        }

        public Task<int> DeleteAsync<T>(DocumentQuery query, CancellationToken cancellationToken)
        {
            var configuration = GetConfiguration<T>();
            return ExecuteAsync(command =>
            {
                command.CommandText = "DELETE FROM Documents" + Where(command, configuration, query);
                return command.ExecuteNonQueryAsync(cancellationToken);
            }, cancellationToken);
        }

        private Task<T> WriteAsync<T>(DocumentConfiguration<T> configuration, T document, string id, string sql, CancellationToken cancellationToken)
        {
            var previous = configuration.GetTimestamp?.Invoke(document);
            var timestamp = configuration.NextTimestamp?.Invoke(previous);
            return ExecuteAsync(async command =>
            {
                command.CommandText = sql;
                AddParameter(command, "@type", configuration.DocumentType);
                AddParameter(command, "@id", id);
                AddParameter(command, "@timestamp", timestamp);
                AddParameter(command, "@previous", previous);
                AddParameter(command, "@data", JsonConvert.SerializeObject(document, Settings(configuration)));
                if (await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false) == 0)
                {
                    throw new DBConcurrencyException(
                        $"Document '{configuration.DocumentType}/{id}' is missing or no longer has timestamp '{previous}'.");
                }

                return configuration.UpdateMetadata(document, new DocumentMetadata(id, timestamp));
            }, cancellationToken);
        }

        private async Task<TResult> ExecuteAsync<TResult>(Func<DbCommand, Task<TResult>> execute, CancellationToken cancellationToken)
        {
            using (var connection = _provider.CreateConnection(_connectionString))
            {
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                using (var command = connection.CreateCommand())
                {
                    return await execute(command).ConfigureAwait(false);
                }
            }
        }

        private static string Where<T>(DbCommand command, DocumentConfiguration<T> configuration, DocumentQuery query)
        {
            var where = " WHERE DocumentType = @type";
            AddParameter(command, "@type", configuration.DocumentType);
            if (query.Ids != null)
            {
                where += " AND Id IN (" + string.Join(", ", query.Ids.Select((id, i) => "@id" + i)) + ")";
                for (var i = 0; i < query.Ids.Length; i++)
                {
                    AddParameter(command, "@id" + i, query.Ids[i]);
                }
            }

            if (query.Timestamp != null)
            {
                where += " AND Timestamp = @timestamp";
                AddParameter(command, "@timestamp", query.Timestamp);
            }

            return where;
        }

        private static string Sequence<T>(DocumentConfiguration<T> configuration)
        {
            return configuration.UseSequence
                ? "(SELECT IFNULL(MAX(Sequence), 0) + 1 FROM Documents WHERE DocumentType = @type)"
                : "NULL";
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        private static JsonSerializerSettings Settings<T>(DocumentConfiguration<T> configuration)
        {
            return new JsonSerializerSettings { ContractResolver = configuration, ObjectCreationHandling = ObjectCreationHandling.Replace };
        }

        private DocumentConfiguration<T> GetConfiguration<T>()
        {
            return (DocumentConfiguration<T>)_configurations[typeof(T)];
        }
    }
}
