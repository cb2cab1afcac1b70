namespace Km_CalculateWeightScale.AIScale20
{
    /// <summary>
    /// AI 识别模块
    /// </summary>
    public class Km_ScaleAI20
    {
        /// <summary>
        /// 识别设置，返回 1 表示需要重启
        /// </summary>
        public int SetAI_CS(string handleSet)
        {
            LoggerAI.LogInfo("识别设置 " + handleSet);
            return 0;
        }

        public void SetMatchFeedBack_Hand(string itemNo)
        {
            LoggerAI.LogDetail("计件标记 " + itemNo);
        }

        public void SetAIPause(ScaleOF of)
        {
            LoggerAI.LogDetail("识别暂停 " + of);
        }

        public void SetAIStatus(ScaleOF of, int type)
        {
            LoggerAI.LogInfo("识别状态 " + of);
        }

        public void PutItemInfo()
        {
            LoggerAI.LogInfo("上传商品");
        }

        public void UnInit()
        {
            LoggerAI.LogDetail("识别释放");
        }
    }
}
