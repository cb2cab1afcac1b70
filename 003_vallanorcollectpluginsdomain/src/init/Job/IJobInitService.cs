/*
 * Contract for the job upgrade step, reporting success.
 */
namespace vallanor.collect.plugins.domain.init.Job
{
    public interface IJobInitService
    {
        bool JobUpgrade();
    }
}
