/*
 * Data holder for the single branch row that SqlServerConfigRepository.GetBranchInfo reads from
 * its stored procedure.
 */
namespace vallanor.collect.plugins.domain.Common
{
    public class BranchInfo
    {
        public string BranchNo { get; set; }

        public string BranchName { get; set; }

        public string DogId { get; set; }

        public string SerialNo { get; set; }

        public int BranchType { get; set; }
    }
}
