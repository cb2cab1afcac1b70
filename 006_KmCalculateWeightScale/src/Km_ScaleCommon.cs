namespace Km_CalculateWeightScale
{
    /// <summary>
    /// 公共类
    /// </summary>
    public class Km_ScaleCommon
    {
        /// <summary>
        /// 公共对象
        /// </summary>
        public static Km_ScaleFun km_scalefun { get; set; }
    }
}
