namespace vallanor.collect.plugins.domain.Common
{
    /// <summary>
    /// 采集模式
    /// </summary>
    public enum CollectionModelType
    {
        Full,
        IncrementForOneBreakpoint,
        IncrementForTwoBreakpoint
    }
}
