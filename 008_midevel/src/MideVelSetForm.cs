using System.Windows.Forms;

namespace midevel
{
    /// <summary>
    /// 接口设置窗体
    /// </summary>
    public class MideVelSetForm : Form
    {
    }
}
