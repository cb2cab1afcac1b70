namespace talmenex.XddReport
{
    /// <summary>
    /// 收银机控制组件日志（写入同一日志）
    /// </summary>
    public class KM_XddLog : Km_Log
    {
    }
}
