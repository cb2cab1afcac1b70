/*
 * Same three query shapes as IStoredQueryRepository, returning DataResult instead of DataPackage.
 */
namespace vallanor.collect.plugins.domain.deal
{
    public interface IDealRepository
    {
        DataResult Query(string storedName);

        DataResult Query(string storedName, int size, object startBreakPoint);

        DataResult Query(string storedName, int size, object startBreakPoint, object startBreakPointDel);
    }
}
