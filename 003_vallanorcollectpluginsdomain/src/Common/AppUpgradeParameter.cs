/*
 * Client parameters for an app upgrade request, adding client type, MAC, OS, version and AdminId.
 */
namespace vallanor.collect.plugins.domain.Common
{
    public class AppUpgradeParameter : ClientParameter
    {
        public int ClientType { get; set; }

        public string Mac { get; set; }

        public string Os { get; set; }

        public string Ver { get; set; }
        public int AdminId { get; set; }
    }
}
