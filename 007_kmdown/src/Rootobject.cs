/*
 * Plain property bags for two JSON replies. Rootobject, with its Product array, is a patch query
 * result. Rootobjects, with a numeric code, msg and a Datum array, is a resource list. Property
 * names match the reply keys as written, and properties not filled stay null or 0.
 */
namespace km_down
{
    /// <summary>
    /// 补丁查询应答
    /// </summary>
    public class Rootobject
    {
        public string ResultCode { get; set; }
        public Product[] product { get; set; }
    }

    public class Product
    {
        public string file_url { get; set; }
        public string version_no { get; set; }
        public string file_desc { get; set; }
    }

    /// <summary>
    /// 资源列表应答
    /// </summary>
    public class Rootobjects
    {
        public int code { get; set; }
        public string msg { get; set; }
        public Datum[] data { get; set; }
    }

    public class Datum
    {
        public string name { get; set; }
        public int type { get; set; }
        public string url { get; set; }
        public string version { get; set; }
    }
}
