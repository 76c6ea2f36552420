/*
 * Turns one DbField into the column-definition SQL used when building tables.
 */
namespace IxvoLio.Abp.RepoDb.Resolvers
{
    public interface IDbFieldToBuildFieldResolver
    {
        string Resolve(DbField field);
    }
}
