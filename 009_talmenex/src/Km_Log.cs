namespace talmenex
{
    /// <summary>
    /// 日志（同 Vallanor.Common.Km_Log）
    /// </summary>
    public class Km_Log : Vallanor.Common.Km_Log
    {
    }
}
