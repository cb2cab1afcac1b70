/*
 * Base for a recognition algorithm. It declares the abstract members every algorithm must supply,
 * plus virtual members whose defaults mean a feature is unsupported. Most calls return an int code
 * that ConvertMsgByCode turns into text. Km_ScaleAI20 treats 0 as success for Init, MachingItem
 * and SysnItem.
 */
using System.Collections.Generic;
using Km_CalculateWeightScale.Entity;

namespace Km_CalculateWeightScale.AIScale20.AIFactory
{
    /// <summary>
    /// 识别算法（食方插件 AiJob_SF、由图 SDK AiJob_Yoyo）
    /// </summary>
    public abstract class IAiJob
    {
        /// <summary>
        /// Must return 0 before Km_ScaleAI20 keeps the instance and starts recognition.
        /// </summary>
        public abstract int Init();
        public abstract int BindPos(string str_snno = "");
        public abstract int UnBindPos(string str_snno);
        public abstract int Import(string path);
        public abstract int Export(out string path);
        public abstract int Clear();
        public abstract int DelItem(LocalItemInfo info);
        /// <summary>
        /// Fills rsp; Km_ScaleAI20 reads the product codes in its Data and its MatchingId.
        /// </summary>
        public abstract int MachingItem(ref Km_MatchRsp rsp);
        /// <summary>
        /// Used when the chosen item was among the candidates; otherwise FeedBack_Hand gets the
        /// match's MatchingId.
        /// </summary>
        public abstract int FeedBack(LocalItemInfo info, Km_MatchRsp rsp);
        public abstract int FeedBack_Hand(string sessionid, LocalItemInfo info);
        public abstract int GetBitmap(out byte[] pic);
        public abstract int UnInit();
        public abstract bool OpenCameraAreaOut();
        /// <summary>
        /// Rectangle form of the recognition area; the parameterless overload below returns a
        /// CameraPointSetting instead.
        /// </summary>
        public abstract int GetCameraPoint(ref int x, ref int y, ref int width, ref int height);
        public abstract int SaveCameraPoint(int x, int y, int width, int height);
        public abstract int SetCamera(int num = 0);
        public abstract int SysnItem(List<ItemImaPath> items);
        public abstract int DownImag(string code, string name, ref string ImagPath);
        public abstract int DownImag_new(string code, string name, ref string ImagPath);
        public abstract string ConvertMsgByCode(int code);
        public abstract UIInfo GetUIInfo();
        public abstract SDKDownParm GetDownParm();
        /// <summary>
        /// Km_ScaleAI20.SetAI_CS initializes the job only when this returns true.
        /// </summary>
        public abstract bool CheckFile();

        /// <summary>
        /// 绘制识别区域（食方）
        /// </summary>
        public virtual bool OpenDrawPolygon() { return false; }
        /// <summary>
        /// 识别区域四点（食方），不支持时为 null
        /// </summary>
        public virtual CameraPointSetting GetCameraPoint() { return null; }
        /// <summary>
        /// -1 by default, the same value Probation returns when unsupported.
        /// </summary>
        public virtual int SaveCameraPoint(CameraPointSetting pointSet) { return -1; }
        /// <summary>
        /// 是否优先用插件目录的配图（食方）
        /// </summary>
        public virtual void GetLocalPic(string code = "", string name = "") { }
        /// <summary>
        /// 试用（食方）：0 试用中，1 已激活，其他失败；不支持试用时 -1
        /// </summary>
        public virtual int Probation() { return -1; }
        public virtual int GetProbationNum() { return 0; }
        /// <summary>
        /// 算法文件版本提示，无提示为空
        /// </summary>
        public virtual string GetVerTip() { return ""; }
        /// <summary>
        /// 批量匹配配图地址到 Km_WmAceSetting.ERPItemsPath（由图）
        /// </summary>
        public virtual int GetBatchMatchImages() { return 0; }
        /// <summary>
        /// 下载配图（可多张，由图）；默认只取一张
        /// </summary>
        public virtual DownImageMultiResponse DownImageMulti(string code, string name)
        {
            // Default path: one DownImag call, with its message from ConvertMsgByCode; Path stays
            // empty if DownImag leaves it unset.
            string path = "";
            int ret = DownImag(code, name, ref path);
            return new DownImageMultiResponse { RetCode = ret, RetMsg = ConvertMsgByCode(ret), Path = path };
        }
    }
}
