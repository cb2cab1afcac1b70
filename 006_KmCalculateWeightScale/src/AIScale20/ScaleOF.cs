namespace Km_CalculateWeightScale.AIScale20
{
    /// <summary>
    /// 开关状态
    /// </summary>
    public enum ScaleOF
    {
        ON,
        OFF
    }
}
