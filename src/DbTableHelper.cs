/*
 * Creates a MySQL table from RepoDb field descriptions, or adds the columns an existing table
 * lacks. BuildAsync first asks ExistAsync, which queries information_schema. It then builds either
 * an ALTER TABLE with only the missing columns or a full CREATE TABLE. In both paths each column
 * definition comes from the injected resolver, and the same connection, transaction and token go
 * to every query.
 */
using System.Data;
using System.Text;
using Microsoft.Extensions.Logging;
using RepoDb;
using RepoDb.Interfaces;
using Volo.Abp;
using Volo.Abp.DependencyInjection;
using IxvoLio.Abp.RepoDb.Resolvers;

namespace IxvoLio.Abp.RepoDb;

public class DbTableHelper : IDbTableHelper, ITransientDependency
{
    private readonly ILogger<DbTableHelper> _logger;
    /// <summary>
    /// Turns one DbField into its column definition text; both the ALTER and CREATE paths depend on
    /// it.
    /// </summary>
    private readonly IDbFieldToBuildFieldResolver _resolver;

    public DbTableHelper(ILogger<DbTableHelper> logger,
        IDbFieldToBuildFieldResolver resolver)
    {
        _logger = logger;
        _resolver = resolver;
    }

    public  async Task<int> BuildAsync(IDbConnection connection,string tableName, IEnumerable<DbField> fields,IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        Check.NotNull(tableName, nameof(tableName));
        // Null and empty field lists both throw, so no empty CREATE or ALTER statement is ever
        // sent.
        if (fields == null || !fields.Any())
        {
            throw new Exception("fields is null");
        }
        StringBuilder sql = new StringBuilder();
        if (await ExistAsync(connection,tableName,transaction,cancellationToken).ConfigureAwait(false))
        {
            // The current columns come from RepoDb's helper for this connection type. Only the
            // column names are compared, so existing columns are never altered or dropped.
            var databaseFields = await DbHelperMapper.Get(connection).GetFieldsAsync(connection,tableName,transaction,cancellationToken).ConfigureAwait(false);
           // Names are uppercased on both sides so matching ignores case: a field "Name" matches a
           // column "NAME" and is not added again.
           var existDbFields = databaseFields.Select(p=>p.Name.ToUpper()).ToArray();
           var  list = new List<string>();
           foreach (var field in fields)
           {
               
               if(!existDbFields.Contains(field.Name.ToUpper()))
                   list.Add(" ADD COLUMN "+_resolver.Resolve(field));
           }

           // When every field already exists, nothing is executed and 0 is returned.
           if (list.IsNullOrEmpty())
           {
               return 0;
           }
          
           sql.AppendFormat("ALTER TABLE {0} \n", tableName);
           sql.Append(string.Join(",\n",list));
        }
        else
        {
           
            sql.AppendFormat("CREATE TABLE {0} \n", tableName);
            sql.AppendLine("(");
   
            var  list = new List<string>();
            foreach (var field in fields)
            {
                list.Add(_resolver.Resolve(field));
            }
            sql.AppendLine(string.Join(",\n",list));
        
            // Key and index clauses are added only on the CREATE path; fields added later by ALTER
            // get neither.
            var primaryKeys = fields.Where(p => p.IsPrimary).Select(p => p.Name).ToArray();
            if (primaryKeys.Length>0)
            {
                // A composite key keeps field order, e.g. Id and TenantId give ",primary
                // key(Id,TenantId)".
                sql.AppendFormat(",primary key({0})", string.Join(',', primaryKeys));
            }
            var indexKeys = fields.Where(p => p.IsIndex).Select(p => p.Name).ToArray();
            if (indexKeys.Length>0)
            {
               foreach (var key in indexKeys)
               {
                    
                   // Each indexed field gets its own single-column index named after it, e.g. Code
                   // gives ",index INDEX_Code(Code)".
                   sql.AppendFormat(",index INDEX_{0}({0})",key);
               }
            }
            sql.AppendLine(") engine=innoDB default charset=utf8mb4;");
        }
       
        _logger.LogInformation("【构建表】"+sql.ToString());
        // The result is whatever ExecuteNonQueryAsync reports for the DDL statement.
        return await connection.ExecuteNonQueryAsync(sql.ToString(), transaction: transaction, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task<bool> ExistAsync(IDbConnection connection,string tableName,IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
    {
        var databaseName = connection.Database;
       // The table schema is taken from connection.Database, so only tables in the connection's
       // current database count.
       var sql = "SELECT count(1) FROM information_schema.TABLES WHERE table_name = @tableName and TABLE_SCHEMA = @table_schema";
       var result = await connection.ExecuteScalarAsync<int>(sql, new { tableName,table_schema= databaseName},
            transaction: transaction,cancellationToken: cancellationToken).ConfigureAwait(false);
       return result > 0;
    }
}
