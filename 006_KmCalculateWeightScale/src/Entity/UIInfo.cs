/*
 * Flags that IAiJob.GetUIInfo returns and Km_WmAceSetting reads to decide which buttons and rows
 * to build. Every flag starts false.
 */
namespace Km_CalculateWeightScale.Entity
{
    /// <summary>
    /// 设置界面按钮的显示
    /// </summary>
    public class UIInfo
    {
        public bool ExportVisible { get; set; }
        public bool ImportVisible { get; set; }
        /// <summary>
        /// Controls both the picture button and the detection-area button.
        /// </summary>
        public bool ImageVisible { get; set; }
        public bool ProbationVisible { get; set; }
        public bool ClearVisible { get; set; }
        public bool UnBindVisible { get; set; }
        public bool PreMatchVisible { get; set; }
        /// <summary>
        /// When false, the candidate-count row is left off the form.
        /// </summary>
        public bool MatchCntVisible { get; set; }
    }
}
