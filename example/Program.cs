// Starts the module in an ABP application and builds the table named by the second argument.
using System.Data;
using IxvoLio.Abp.RepoDb;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MySqlConnector;
using Volo.Abp;

// Set before the application is created so that ABP's configuration reads telemetry as switched
// off.
Environment.SetEnvironmentVariable("Abp__Telemetry__IsEnabled", "false");
using var application = await AbpApplicationFactory.CreateAsync<AbpRepoDbMySqlConnectorModule>(
    options => options.Services.AddLogging(logging => logging.AddConsole()));
await application.InitializeAsync();
// The helper is taken from the container only after InitializeAsync, which runs the modules'
// initialization.
var helper = application.ServiceProvider.GetRequiredService<IDbTableHelper>();

// The first argument is the MySQL connection string and the second is the table name.
await using var connection = new MySqlConnection(args[0]);
await connection.OpenAsync();
var table = args[1];
Console.WriteLine($"exists: {await helper.ExistAsync(connection, table)}");
var result = await helper.BuildAsync(connection, table,
[
    new DbField { Name = "Id", SqlDbType = SqlDbType.Int, IsPrimary = true },
    new DbField { Name = "Code", SqlDbType = SqlDbType.VarChar, Size = 32, IsIndex = true },
    new DbField { Name = "Remark", SqlDbType = SqlDbType.NVarChar, IsNullable = true, Description = "free text" },
]);
// Prints the count that BuildAsync returns; the tests expect 0 when there is nothing left to add.
Console.WriteLine($"BuildAsync returned {result}");
Console.WriteLine($"exists: {await helper.ExistAsync(connection, table)}");
await application.ShutdownAsync();
