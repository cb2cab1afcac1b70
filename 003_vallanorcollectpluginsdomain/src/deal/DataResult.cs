namespace vallanor.collect.plugins.domain.deal
{
    /// <summary>
    /// 数据结果
    /// </summary>
    public class DataResult
    {
        /// <summary>
        /// 作为断点用
        /// </summary>
        public object BreakPointForMaster { get; set; }

        /// <summary>
        /// 删除用
        /// </summary>
        public object BreakPointForDelete { get; set; }
    }
}
