using System.Collections.Generic;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 已认领的数据库
    /// </summary>
    public class DbInfo
    {
        public string DatabaseKey { get; set; }

        public string ConnectionString { get; set; }

        public string DbProvider { get; set; }

        public string ProductCode { get; set; }

        public string BranchNo { get; set; }

        public string BranchName { get; set; }

        public string ErpDogNo { get; set; }

        public string ErpSerialNo { get; set; }

        public int BranchType { get; set; }

        public IList<CustInfo> CustList { get; set; }
    }

    /// <summary>
    /// 客户端绑定的数据库（databaseBind）
    /// </summary>
    public class DbInfoCollection
    {
        public string ClientSerialNo { get; set; }

        public IEnumerable<DbInfo> Databases { get; set; }
    }
}
