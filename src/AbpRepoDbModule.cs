using Volo.Abp;
using Volo.Abp.Modularity;
namespace IxvoLio.Abp.RepoDb;

public class AbpRepoDbModule : AbpModule
{
    /// <summary>
    /// Does the RepoDb global setup at initialization, before a provider module attaches to it.
    /// </summary>
    public override void OnApplicationInitialization(ApplicationInitializationContext context)
    {
        global::RepoDb.GlobalConfiguration.Setup();
    }
}
