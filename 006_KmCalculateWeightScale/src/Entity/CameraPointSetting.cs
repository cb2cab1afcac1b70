using System.Drawing;

namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// 摄像头取景关键点配置项
    /// </summary>
    public class CameraPointSetting
    {
        /// <summary>
        /// 宽度
        /// </summary>
        public int Width { get; set; }
        /// <summary>
        /// 高度
        /// </summary>
        public int Height { get; set; }
        /// <summary>
        /// 取景关键点-左上角
        /// </summary>
        public Point LeftTop { get; set; }
        /// <summary>
        /// 取景关键点-右上角
        /// </summary>
        public Point RightTop { get; set; }
        /// <summary>
        /// 取景关键点-左下角
        /// </summary>
        public Point LeftBottom { get; set; }
        /// <summary>
        /// 取景关键点-右下角
        /// </summary>
        public Point RightBottom { get; set; }
    }
}
