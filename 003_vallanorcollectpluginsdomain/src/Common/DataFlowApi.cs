/*
 * Covers the data-flow side: server addresses for sign-key lookup and for resumable upload of
 * collected data and log files, plus DataPackage, which wraps a batch list, strips its end-marker
 * rows and counts the real rows, and Dataset, the metadata of a collected file.
 */
using System.Collections.Generic;
using System.Linq;

namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// Addresses are recomputed from the inherited Host on every access; the bigdata paths sit
    /// beside the older data/collect ones.
    /// </summary>
    public class DataFlowApi : ApiBase
    {
        /// <summary>
        /// Reads the "DataFlowPublicKey" app setting and falls back to the embedded Base64 key only
        /// when the setting is absent.
        /// </summary>
        public override string PublicKey => System.Configuration.ConfigurationManager.AppSettings["DataFlowPublicKey"] ?? "MIGfMA0GCSqGSIb3DQEBAQUAA4GNADCBiQKBgQCVM+EMijfJ3xBuTzfzZDmZm+ysrYsAidTbkwDzqFmCxK2i/yG+eLKrDqpkqbE5uo+A98uCT7+QLtoo2IFw4bn00Gb66tl6if948w3oq0N5nBUtGHCcpGasYMcANa5ecYztTuXJaQxlQYX6lRh4lUI7HsLKuKJGr9KCBqTkbP41pQIDAQAB";

        /// <summary>
        /// 查询签名Key
        /// </summary>
        public string QuerySignKey => Host + "/assistant/authorize";

        /// <summary>
        /// 采集系统文件断点信息
        /// </summary>
        public string QueryDataFileBreakPoint => Host + "/data/collect/getAppendInfo";

        /// <summary>
        /// 采集文件上传
        /// </summary>
        public string UploadDataFile => Host + "/data/collect/appendUploadStream";

        /// <summary>
        /// 采集文件上传（2.2版本新增）
        /// </summary>
        public string NewUploadDataFile => Host + "/bigdata/collect/appendUploadStream";

        /// <summary>
        /// 采集文件断点信息（2.2版本新增）
        /// </summary>
        public string NewQueryDataFileBreakPoint => Host + "/bigdata/collect/getAppendInfo";

        /// <summary>
        /// 日志文件断点信息
        /// </summary>
        public string QueryLogFileBreakPoint => Host + "/assistant/getAppendInfo";

        /// <summary>
        /// 日志文件上传（断点续传）
        /// </summary>
        public string UploadLogFile => Host + "/assistant/appendUploadStream";
    }

    /// <summary>
    /// Holds one batch of collected data and its counts, which are worked out once in the
    /// constructor.
    /// </summary>
    public class DataPackage
    {
        /// <summary>
        /// 如记录时间number
        /// </summary>
        private const string TotalNum = "total_num";

        /// <summary>
        /// The caller's own list, not a copy: the end-marker removal in InitMetaData changes the
        /// list the caller passed in.
        /// </summary>
        private readonly IList<object> _dataList;

        public DataPackage(IList<object> datas, CollectionModelType modelType)
        {
            _dataList = datas;
            ModelType = modelType;
            // Counts must run after _dataList is assigned, because InitMetaData reads and trims
            // it.
            InitMetaData();
        }

        /// <summary>
        /// 数据实际有效行数，去掉结束记录行
        /// </summary>
        public int Count { get; private set; }

        /// <summary>
        /// 数据总行数
        /// </summary>
        public int TotalCount { get; private set; }

        public CollectionModelType ModelType { get; }

        public bool IsFinished { get; set; }

        /// <summary>
        /// 发送数据时，服务器是否校验（SQL SERVER、ORACLE时有效）。0不需要校验，１需要校验。
        /// </summary>
        public object BreakPointForMaster { get; set; }

        /// <summary>
        /// 删除try采集主库数据的更新时间（ORACLE、SQL SERVER、MySQL时有效）
        /// </summary>
        public object BreakPointForDelete { get; set; }

        /// <summary>
        /// 数据源，有可能都取得的数据列表存在两个List中
        /// <para>如：两个List<IList<object>>，每个ModelType一条List</para>
        /// </summary>
        public IList<object> Datas => _dataList;

        /// <summary>
        /// Each element of _dataList is treated as a list of rows. A single-row element whose only
        /// key is total_num is an end marker: its value becomes TotalCount and the element is
        /// removed. Every other row adds to Count. Example: [3 rows, {total_num:"120"}] gives
        /// TotalCount 120 and Count 3, and leaves a single element in the list.
        /// </summary>
        private void InitMetaData()
        {
            // An empty or null list leaves both counts at zero.
            if (_dataList == null || !_dataList.Any())
            {
                TotalCount = 0;
                Count = 0;
                return;
            }

            //获取有效数据行数
            var count = 0;
            // Walks backwards so that removing element i leaves the indexes still to visit
            // unchanged.
            for (var i = _dataList.Count - 1; i >= 0; i--)
            {
                var data = _dataList[i] as IList<object>;

                // Any element with other than one row counts in full and is never checked for a
                // marker.
                if (data.Count != 1)
                {
                    count += data.Count;
                    continue;
                }

                // A lone row that is not a dictionary, or is empty, adds nothing to Count.
                var singleRow = data[0] as IDictionary<string, object>;
                //存在Key为total_num的即为记录时间（结束记录）行
                if (singleRow == null || !singleRow.Any()) continue;
                // Only a dictionary holding exactly the total_num key counts as a marker; a row
                // with total_num plus other keys is ordinary data.
                if (singleRow.Count == 1 && singleRow.ContainsKey(TotalNum))
                {
                    // If the value does not parse as an int, TotalCount keeps its previous value
                    // (0 if none), but the marker is still removed.
                    if (int.TryParse(singleRow[TotalNum].ToString(), out var total))
                    {
                        TotalCount = total;
                    }

                    //去掉结束记录行
                    _dataList.Remove(_dataList[i]);
                }
                else
                {
                    // Counts the lone ordinary row as one row.
                    count++;
                }
            }

            // Count covers only real rows; TotalCount is whatever the marker reported, or 0 with
            // no marker.
            Count = count;
        }
    }

    /// <summary>
    /// 采集文件元数据
    /// </summary>
    public class Dataset
    {
        /// <summary>
        /// 解密使用的key
        /// </summary>
        public string DatasetKey { get; set; }

        /// <summary>
        /// 采集类型
        /// 全量:0
        /// 增量（binlog）:1
        /// 增量(timestamp):2
        /// </summary>
        public int Type { get; set; }

        /// <summary>
        /// 数据集合对应cnf里的索引
        /// </summary>
        public int Index { get; set; }
    }
}
