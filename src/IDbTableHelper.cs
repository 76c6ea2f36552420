/*
 * Contract for creating or extending a table from field descriptions, and for checking whether a
 * table exists, on a caller's connection.
 */
using System.Data;

namespace IxvoLio.Abp.RepoDb;

public interface IDbTableHelper
{
    Task<int> BuildAsync(IDbConnection connection, string tableName, IEnumerable<DbField> fields, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);

    Task<bool> ExistAsync(IDbConnection connection, string tableName, IDbTransaction? transaction = null, CancellationToken cancellationToken = default);
}
