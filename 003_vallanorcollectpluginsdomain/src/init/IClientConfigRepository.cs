/*
 * Reads the client machine's network, operating system and CPU information.
 */
namespace vallanor.collect.plugins.domain.init
{
    public interface IClientConfigRepository
    {
        NetworkInfo GetNetworkInfo();

        OperatingSystemInfo GetOperatingSystemInfo();

        CpuInfo GetCpuInfo();
    }
}
