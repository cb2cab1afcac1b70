namespace km_down
{
    /// <summary>
    /// 下载参数
    /// </summary>
    public static class Km_DownParm
    {
        /// <summary>解压目录（安装目录）</summary>
        public static string DecomFileDir = "";
        /// <summary>下载目录</summary>
        public static string FilePath = "";
        /// <summary>kmjxc.ini 路径</summary>
        public static string IniPath = "";
        /// <summary>下载文件名</summary>
        public static string FileName = "";
        /// <summary>下载地址</summary>
        public static string DownUrl = "";
        /// <summary>补丁版本号</summary>
        public static string UpdateVersion = "";
        /// <summary>补丁说明</summary>
        public static string file_desc = "";
    }
}
