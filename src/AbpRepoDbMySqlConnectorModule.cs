/*
 * Registers RepoDb's MySqlConnector provider on the global RepoDb setup after application
 * initialisation, on top of the base RepoDb module.
 */
using Volo.Abp;
using Volo.Abp.Modularity;
namespace IxvoLio.Abp.RepoDb;

[DependsOn(typeof(AbpRepoDbModule))]
public class AbpRepoDbMySqlConnectorModule : AbpModule
{
    public override void OnPostApplicationInitialization(ApplicationInitializationContext context)
    {
        global::RepoDb.MySqlConnectorConfiguration.UseMySqlConnector(global::RepoDb.GlobalConfiguration.Setup());
    }
}
