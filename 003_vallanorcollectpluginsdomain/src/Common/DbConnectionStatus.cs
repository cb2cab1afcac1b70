/*
 * Fixed Chinese status labels for a server database connection: fail, success, and occupied.
 */
namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 服务器数据库连接状态
    /// </summary>
    public static class DbConnectionStatus
    {
        public static readonly string Fail = "失败";
        public static readonly string Success = "成功";
        public static readonly string Occupied = "被占用";
    }
}
