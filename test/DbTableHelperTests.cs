/*
 * Checks the table helper and the field resolver against a live MySQL-compatible database, taking
 * both from the container of a real ABP application that ApplicationFixture starts once per test
 * class. Table tests drop their table, call BuildAsync or ExistAsync, then read information_schema
 * for the resulting columns and indexes. Resolver tests compare one field's SQL fragment with
 * expected text and touch no table.
 */
using System.Data;
using Dapper;
using IxvoLio.Abp.RepoDb.Resolvers;
using Microsoft.Extensions.DependencyInjection;
using MySqlConnector;
using Volo.Abp;
using Xunit;

namespace IxvoLio.Abp.RepoDb.Tests;

/// <summary>Starts the ABP application on the module, as a host does, once for all tests.</summary>
public class ApplicationFixture : IAsyncLifetime
{
    /// <summary>
    /// Assigned in InitializeAsync; null! only silences the nullable warning until xUnit calls it.
    /// </summary>
    public IAbpApplicationWithInternalServiceProvider Application { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        // Set before CreateAsync so that the configuration read at startup sees telemetry switched
        // off.
        Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
        Application = await AbpApplicationFactory.CreateAsync<AbpRepoDbMySqlConnectorModule>();
        await Application.InitializeAsync();
    }

    public async Task DisposeAsync()
    {
        await Application.ShutdownAsync();
        Application.Dispose();
    }
}

/// <summary>
/// xUnit builds a new instance for each test, so each test has its own connection while sharing the
/// fixture's application.
/// </summary>
public class DbTableHelperTests : IClassFixture<ApplicationFixture>, IDisposable
{
    // The database and user that .ci/run makes on the local MariaDB server.
    private readonly MySqlConnection _connection = new("Server=localhost;Database=repodb_test;User ID=repodb;Password=repodb");
    private readonly IDbTableHelper _helper;
    private readonly IDbFieldToBuildFieldResolver _resolver;

    public DbTableHelperTests(ApplicationFixture fixture)
    {
        _helper = fixture.Application.ServiceProvider.GetRequiredService<IDbTableHelper>();
        _resolver = fixture.Application.ServiceProvider.GetRequiredService<IDbFieldToBuildFieldResolver>();
    }

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// Drops the table if present and returns its name, so each test starts without it whatever an
    /// earlier run left; Dapper opens the closed connection for the call.
    /// </summary>
    private async Task<string> DropAsync(string table)
    {
        await _connection.ExecuteAsync($"DROP TABLE IF EXISTS {table}");
        return table;
    }

    private Task<IEnumerable<string>> QueryAsync(string sql, string table) => _connection.QueryAsync<string>(sql, new { table });

    /// <summary>
    /// Gives one "NAME type" string per column in column order, for example "CODE varchar(32)".
    /// </summary>
    private Task<IEnumerable<string>> ColumnsAsync(string table) => QueryAsync(
        "SELECT CONCAT(COLUMN_NAME, ' ', COLUMN_TYPE) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table ORDER BY ORDINAL_POSITION", table);

    [Fact]
    public async Task ExistAsync_is_true_only_once_the_table_is_built()
    {
        var table = await DropAsync("exist_table");
        Assert.False(await _helper.ExistAsync(_connection, table));
        await _helper.BuildAsync(_connection, table, [new DbField { Name = "Id", SqlDbType = SqlDbType.Int }]);
        Assert.True(await _helper.ExistAsync(_connection, table));
    }

    [Fact]
    public async Task BuildAsync_creates_a_missing_table_with_a_composite_key_and_an_index_per_indexed_field()
    {
        var table = await DropAsync("create_table");
        await _helper.BuildAsync(_connection, table,
        [
            new DbField { Name = "TenantId", SqlDbType = SqlDbType.Int, IsPrimary = true },
            new DbField { Name = "Id", SqlDbType = SqlDbType.BigInt, IsPrimary = true },
            new DbField { Name = "Code", SqlDbType = SqlDbType.VarChar, Size = 32, IsIndex = true },
            new DbField { Name = "Remark", SqlDbType = SqlDbType.NVarChar, IsNullable = true, IsIndex = true },
            new DbField { Name = "Rate", SqlDbType = SqlDbType.Real },
            new DbField { Name = "Total", SqlDbType = SqlDbType.Float },
        ]);

        // Expects the names upper-cased, an unsized NVarChar as varchar(255), Real as float and
        // Float as double.
        Assert.Equal(["TENANTID int(11)", "ID bigint(20)", "CODE varchar(32)", "REMARK varchar(255)", "RATE float", "TOTAL double"], await ColumnsAsync(table));
        // Rows are sorted by index name and then by position, so each IsIndex field gets its own
        // single-column index named INDEX_ plus the field as written. The primary key keeps
        // TenantId before Id, as the fields were listed.
        Assert.Equal(["INDEX_Code:CODE", "INDEX_Remark:REMARK", "PRIMARY:TENANTID", "PRIMARY:ID"], await QueryAsync(
            "SELECT CONCAT(INDEX_NAME, ':', COLUMN_NAME) FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @table ORDER BY INDEX_NAME, SEQ_IN_INDEX", table));
    }

    [Fact]
    public async Task BuildAsync_adds_only_the_missing_columns_to_an_existing_table()
    {
        var table = await DropAsync("alter_table");
        await _connection.ExecuteAsync($"CREATE TABLE {table} (ID int NOT NULL PRIMARY KEY)");
        // "id" differs from the existing "ID" only in case, and the expected columns show that it
        // is matched rather than added again. Amount has a scale but no size, and it comes out as
        // decimal(18,2).
        DbField[] fields =
        [
            new DbField { Name = "id", SqlDbType = SqlDbType.Int, IsPrimary = true },
            new DbField { Name = "Amount", SqlDbType = SqlDbType.Decimal, Scale = 2 },
            new DbField { Name = "Note", SqlDbType = SqlDbType.NVarChar, Size = 50, IsNullable = true },
        ];

        await _helper.BuildAsync(_connection, table, fields);
        string[] columns = ["ID int(11)", "AMOUNT decimal(18,2)", "NOTE varchar(50)"];
        Assert.Equal(columns, await ColumnsAsync(table));

        // A second build with the same fields must return 0 and leave the columns unchanged.
        Assert.Equal(0, await _helper.BuildAsync(_connection, table, fields));
        Assert.Equal(columns, await ColumnsAsync(table));
    }

    [Fact]
    public async Task BuildAsync_refuses_no_fields_and_a_null_table_name()
    {
        // xUnit's ThrowsAsync requires the exact type, so an empty field list must throw a plain
        // Exception, not a subclass.
        await Assert.ThrowsAsync<Exception>(() => _helper.BuildAsync(_connection, "no_fields_table", []));
        await Assert.ThrowsAsync<ArgumentNullException>(() => _helper.BuildAsync(_connection, null!, [new DbField { Name = "Id" }]));
    }

    [Theory]
    [InlineData(SqlDbType.Int, null, false, "int(11)")]
    [InlineData(SqlDbType.TinyInt, 0, false, "tinyint(4) UNSIGNED")]
    [InlineData(SqlDbType.BigInt, null, false, "bigint")]
    [InlineData(SqlDbType.Float, null, false, "double")]
    [InlineData(SqlDbType.Date, null, false, "date")]
    [InlineData(SqlDbType.DateTime2, null, false, "datetime(6)")]
    [InlineData(SqlDbType.Bit, null, false, "bit(1)")]
    [InlineData(SqlDbType.Money, 10, false, "decimal(18,4)")]
    [InlineData(SqlDbType.Binary, 16, false, "binary(255)")]
    [InlineData(SqlDbType.VarBinary, 100, false, "binary(100)")]
    [InlineData(SqlDbType.Image, -1, false, "longblob")]
    [InlineData(SqlDbType.Binary, 0, false, "tinyblob")]
    [InlineData(SqlDbType.Binary, 65535, false, "blob")]
    [InlineData(SqlDbType.Binary, 65536, false, "mediumblob")]
    [InlineData(SqlDbType.NText, null, true, "varchar(255)")]
    [InlineData(SqlDbType.NVarChar, 16777216, false, "longtext")]
    [InlineData(SqlDbType.Text, null, false, "tinytext")]
    [InlineData(SqlDbType.VarChar, 21001, false, "text")]
    [InlineData(SqlDbType.NText, 65536, false, "mediumtext")]
    [InlineData(SqlDbType.NChar, 10, false, "char(10)")]
    [InlineData(SqlDbType.UniqueIdentifier, null, false, "char(36)")]
    [InlineData(SqlDbType.Xml, null, false, "mediumtext")]
    [InlineData(SqlDbType.Structured, null, false, "varchar(255)")]
    public void Resolve_gives_the_column_type_of_each_kind_of_field(SqlDbType type, int? size, bool isPrimary, string expected)
    {
        // Every case uses Scale 4, which is why Money resolves to decimal(18,4). Size and
        // IsPrimary vary by row; for example, an NText primary key with no size expects
        // varchar(255).
        var sql = _resolver.Resolve(new DbField { Name = "f", SqlDbType = type, Size = size, Scale = 4, IsPrimary = isPrimary });
        // Only the start is compared: a leading space, the upper-cased name, the type and NOT
        // NULL, since no case is nullable.
        Assert.StartsWith($" F {expected} NOT NULL", sql);
    }

    [Fact]
    public void Resolve_keeps_a_primary_field_not_null_defaults_numbers_to_0_and_quotes_the_description()
    {
        // IsNullable is ignored for a primary field, which gets NOT NULL and default 0. The
        // description's apostrophe is doubled inside quotes, and the spacing must match exactly.
        Assert.Equal(" ID int(11) NOT NULL default 0  COMMENT 'it''s' ",
            _resolver.Resolve(new DbField { Name = "Id", SqlDbType = SqlDbType.Int, IsPrimary = true, IsNullable = true, Description = "it's" }));
        // A nullable, non-primary text field gets NULL and no default or comment.
        Assert.Equal(" NOTE varchar(255) NULL", _resolver.Resolve(new DbField { Name = "Note", SqlDbType = SqlDbType.VarChar, IsNullable = true }));
    }
}
