// Stand-in for the RepoDb and RepoDb.MySqlConnector packages, which no registry here serves.
// It holds only the members IxvoLio.Abp.RepoDb calls and hands the SQL work on to Dapper.
using System.Collections.Concurrent;
using System.Data;
using Dapper;
using MySqlConnector;
using RepoDb.Interfaces;

namespace RepoDb.Interfaces
{
    public interface IDbHelper
    {
        Task<IEnumerable<DbField>> GetFieldsAsync(IDbConnection connection, string tableName,
            IDbTransaction? transaction = null, CancellationToken cancellationToken = default);
    }
}

namespace RepoDb
{
    /// <summary>A column of a database table.</summary>
    public record DbField(string Name);

    public class GlobalConfiguration
    {
        public static GlobalConfiguration Setup() => new();
    }

    public static class MySqlConnectorConfiguration
    {
        /// <summary>Attaches the MySQL helper for MySqlConnector's connections.</summary>
        public static GlobalConfiguration UseMySqlConnector(GlobalConfiguration configuration)
        {
            // Only the helper is attached in this stub, unlike RepoDb's own MySqlConnector setup,
            // which also maps a database setting and a statement builder for MySqlConnection.
            DbHelperMapper.Add<MySqlConnection>(new MySqlDbHelper());
            return configuration;
        }
    }

    public static class DbHelperMapper
    {
        private static readonly ConcurrentDictionary<Type, IDbHelper> Helpers = new();

        public static void Add<TDbConnection>(IDbHelper helper) where TDbConnection : IDbConnection =>
            Helpers[typeof(TDbConnection)] = helper;

        public static IDbHelper Get(IDbConnection connection) =>
            Helpers.TryGetValue(connection.GetType(), out var helper)
                ? helper
                : throw new InvalidOperationException($"No database helper is attached for {connection.GetType().FullName}.");
    }

    public class MySqlDbHelper : IDbHelper
    {
        public async Task<IEnumerable<DbField>> GetFieldsAsync(IDbConnection connection, string tableName,
            IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
        {
            var names = await connection.QueryAsync<string>(new CommandDefinition(
                "SELECT COLUMN_NAME FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @tableName ORDER BY ORDINAL_POSITION",
                new { tableName }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
            // Each field carries only its column name in this stub, whereas RepoDb's helper also
            // fills in type, size, nullability, primary and identity details.
            return names.Select(name => new DbField(name)).ToList();
        }
    }

    public static class DbConnectionExtension
    {
        public static Task<int> ExecuteNonQueryAsync(this IDbConnection connection, string commandText, object? param = null,
            IDbTransaction? transaction = null, CancellationToken cancellationToken = default) =>
            connection.ExecuteAsync(new CommandDefinition(commandText, param, transaction, cancellationToken: cancellationToken));

        public static Task<TResult?> ExecuteScalarAsync<TResult>(this IDbConnection connection, string commandText, object? param = null,
            IDbTransaction? transaction = null, CancellationToken cancellationToken = default) =>
            connection.ExecuteScalarAsync<TResult>(new CommandDefinition(commandText, param, transaction, cancellationToken: cancellationToken));
    }
}
