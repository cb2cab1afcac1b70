using System;

namespace Km_CalculateWeightScale
{
    /// <summary>
    /// 辅助窗体
    /// </summary>
    public class FormHandleT : System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// 构造辅助窗体
        /// </summary>
        /// <param name="handleNum"></param>
        public FormHandleT(int handleNum)
        {
            // Wraps a raw window handle number so it can be passed to ShowDialog as the owner
            // window; nothing is created.
            this.Handle = new IntPtr(handleNum);
        }
        /// <summary>
        /// 句柄
        /// </summary>
        public IntPtr Handle
        {
            get;
            set;
        }
    }
}
