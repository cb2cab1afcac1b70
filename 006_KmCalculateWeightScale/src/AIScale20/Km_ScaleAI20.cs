/*
 * Connects the scale to one recognition algorithm, with Km_WmAceSetting holding the shared
 * settings and item lists. A Windows Forms timer polls the scale's weight. Each new, stable,
 * nonzero weight runs one match, and the candidate item numbers are written to the ini. The last
 * successful match is kept so that POS feedback can be sent against it once. PutItemInfo loads the
 * item list that the barcode mapping looks up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Km_CalculateWeightScale.AIScale20.AIFactory;
using Km_CalculateWeightScale.Common;
using Km_CalculateWeightScale.Entity;
using Km_CalculateWeightScale.IOT;
using Newtonsoft.Json;

namespace Km_CalculateWeightScale.AIScale20
{
    /// <summary>
    /// AI 识别模块：按 [AIScale] AIType 选算法（SF 食方插件 / YoYo 由图 SDK）。开启后看周期取重的结果，
    /// 秤上稳定且重量变了就识别一次，候选商品写到 [AIScale] MatchItems；取重/计件标记时把 POS 选的商品回给算法学习。
    /// </summary>
    public class Km_ScaleAI20
    {
        private IAiJob aiJob;
        /// <summary>
        /// The AIType in effect when the running job started; SetAI_CS compares against it to
        /// detect a switch.
        /// </summary>
        private string jobType;
        private readonly Timer tmMatch;
        private bool paused;
        /// <summary>
        /// Weight text of the last match attempt; the same text is not matched twice in a row.
        /// </summary>
        private string lastWeight;
        private Km_MatchRsp lastRsp;

        public Km_ScaleAI20()
        {
            Km_WmAceSetting.ReadIni();
            // The interval is never below 100 ms, so a WeightTimer of 50 gives 100. As a Forms
            // timer it raises Tick on the creating thread's message loop, so a match blocks that
            // thread.
            tmMatch = new Timer { Interval = Math.Max(100, Km_WmAceSetting.WeightTimer) };
            tmMatch.Tick += TmMatch_Tick;
        }

        private static IAiJob CreateJob(string type)
        {
            // Only the exact text "YoYo" picks AiJob_Yoyo; anything else, including null, gives
            // AiJob_SF.
            return type == "YoYo" ? (IAiJob)new AiJob_Yoyo() : new AiJob_SF();
        }

        /// <summary>
        /// 建好并初始化所选算法
        /// </summary>
        private bool StartJob(IAiJob job = null)
        {
            // Once a job runs, later calls return true without checking AIType, so a switched type
            // takes effect only after a restart.
            if (aiJob != null)
            {
                return true;
            }
            job = job ?? CreateJob(Km_WmAceSetting.AIType);
            int ret = job.Init();
            if (ret != 0)
            {
                LoggerAI.LogError("识别算法初始化失败:" + ret + " " + job.ConvertMsgByCode(ret));
                return false;
            }
            // Kept only after a successful Init; after a failure the next call builds a fresh
            // instance.
            aiJob = job;
            jobType = Km_WmAceSetting.AIType;
            return true;
        }

        /// <summary>
        /// 识别设置：读 [AIScale]，算法文件在时初始化所选算法，在 handleSet 窗口上打开设置窗口（激活、试用、下载算法SDK 等由窗口的按钮做）。
        /// 返回 1 表示运行中的算法已换、需要重启
        /// </summary>
        public int SetAI_CS(string handleSet)
        {
            LoggerAI.LogInfo("识别设置 " + handleSet);
            Km_WmAceSetting.ReadIni();
            // Reuses the running job; otherwise a new one is built, and it is initialized only if
            // its algorithm files are present.
            IAiJob job = aiJob ?? CreateJob(Km_WmAceSetting.AIType);
            if (job.CheckFile())
            {
                StartJob(job);
            }
            // The window receives StartJob so it can initialize the job itself later.
            using (Km_WmAceSetting frm = new Km_WmAceSetting(job, StartJob))
            {
                // handleSet must be integer text; int.Parse throws FormatException otherwise.
                frm.ShowDialog(new FormHandleT(int.Parse(handleSet)));
            }
            // Example: a job started as "SF" with AIType now "YoYo" returns 1. With no running job
            // the result is 0.
            return aiJob != null && jobType != Km_WmAceSetting.AIType ? 1 : 0;
        }

        /// <summary>
        /// 开启/关闭识别
        /// </summary>
        public void SetAIStatus(ScaleOF of, int type)
        {
            LoggerAI.LogInfo("识别状态 " + of);
            if (of == ScaleOF.OFF)
            {
                // Stopping leaves the job initialized, so turning on again reuses it.
                tmMatch.Stop();
                return;
            }
            IOT_Job.UploadVersionInfo();
            if (StartJob())
            {
                // Cleared so the first stable weight after turning on is matched even if it is
                // unchanged.
                lastWeight = null;
                tmMatch.Start();
            }
        }

        /// <summary>
        /// 暂停识别（取重完成后）；秤盘清空时自动恢复
        /// </summary>
        public void SetAIPause(ScaleOF of)
        {
            LoggerAI.LogDetail("识别暂停 " + of);
            paused = of == ScaleOF.ON;
        }

        private void TmMatch_Tick(object sender, EventArgs e)
        {
            Km_ScaleParm parm = Km_ScaleCommon.km_scalefun?.ScaleParm;
            if (parm == null || aiJob == null)
            {
                return;
            }
            // Weight text that cannot be parsed counts as 0, the same as an empty pan.
            double.TryParse(parm.Weight, out double weight);
            if (weight <= 0)
            {
                // An empty pan ends a pause and forgets the last weight, so the same weight placed
                // again is matched anew.
                paused = false;
                lastWeight = null;
                return;
            }
            // Weights are compared as text, so "0.25" followed by "0.250" starts a new match;
            // Stable must be "True" in any casing.
            if (paused || parm.Weight == lastWeight || !string.Equals(parm.Stable, "True", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Set before matching, so a failed match is not retried until the weight changes.
            lastWeight = parm.Weight;
            Km_MatchRsp rsp = new Km_MatchRsp();
            int ret = aiJob.MachingItem(ref rsp);
            if (ret != 0)
            {
                LoggerAI.LogError("识别失败:" + ret + " " + rsp.RetMsg);
                return;
            }
            lastRsp = rsp;
            // With MATCHBAR 1, candidate codes are barcodes mapped to ERPItems item numbers. For
            // example, code 6901 with an item whose BAR is 6901 and ItemNo is A01 gives A01. Codes
            // with no matching item are dropped; otherwise codes are written as given.
            List<string> items = rsp.Data.Select(d => Km_WmAceSetting.MATCHBAR == 1 ? Km_WmAceSetting.ERPItems.Find(x => x.BAR.ToString() == d.ProductCode)?.ItemNo : d.ProductCode).Where(x => x != null).ToList();
            LoggerAI.LogInfo("识别 " + parm.Weight + " -> " + string.Join(",", items));
            Km_WmAceSetting.WriteIni("MatchItems", string.Join(",", items));
        }

        /// <summary>
        /// POS 选定的商品回给最近一次识别：在候选中为确认，否则为人工标记
        /// </summary>
        public void SetMatchFeedBack_Hand(string itemNo)
        {
            LoggerAI.LogDetail("计件标记 " + itemNo);
            if (aiJob == null || lastRsp == null || string.IsNullOrEmpty(itemNo))
            {
                return;
            }
            // An item missing from ERPItems gets a minimal record built from itemNo and the
            // scale's current item name.
            LocalItemInfo info = Km_WmAceSetting.ERPItems.Find(x => x.ItemNo == itemNo) ?? new LocalItemInfo { ItemNo = itemNo, ItemName = Km_ScaleCommon.km_scalefun?.ScaleParm.ItemName };
            // Uses the same code form the match returned: the barcode when MATCHBAR is 1, the item
            // number otherwise.
            string code = Km_WmAceSetting.MATCHBAR == 1 ? info.BAR.ToString() : info.ItemNo;
            bool inList = lastRsp.Data.Exists(d => d.ProductCode == code);
            int ret = inList ? aiJob.FeedBack(info, lastRsp) : aiJob.FeedBack_Hand(lastRsp.MatchingId, info);
            LoggerAI.LogInfo((inList ? "确认 " : "人工标记 ") + itemNo + " -> " + ret + " " + aiJob.ConvertMsgByCode(ret));
            // Cleared so each match gets at most one feedback; later calls return early.
            lastRsp = null;
        }

        /// <summary>
        /// 上传商品：读 ScaleAIFile\ScaleIteminfo.txt，同步给算法，为没有配图的商品取配图，存 ItemAndImagePath.xml
        /// </summary>
        public void PutItemInfo()
        {
            LoggerAI.LogInfo("上传商品");
            string file = Path.Combine(Application.StartupPath, COMMONCONST.SCALEAIDIR, COMMONCONST.ITEMINFOFILE);
            if (!File.Exists(file))
            {
                LoggerAI.LogError("商品信息文件不存在:" + file);
                return;
            }
            if (!StartJob())
            {
                return;
            }
            Km_WmAceSetting.ERPItems = JsonConvert.DeserializeObject<List<LocalItemInfo>>(File.ReadAllText(file, Encoding.UTF8)) ?? new List<LocalItemInfo>();
            XmlSerializer xml = new XmlSerializer(typeof(List<ItemImaPath>));
            List<ItemImaPath> saved = new List<ItemImaPath>();
            if (File.Exists(COMMONCONST.Path_ImageXML))
            {
                using (FileStream fs = File.OpenRead(COMMONCONST.Path_ImageXML))
                {
                    saved = (List<ItemImaPath>)xml.Deserialize(fs);
                }
            }
            // A saved image path is kept only when both item number and name still match, so a
            // renamed item starts without an image.
            Km_WmAceSetting.ERPItemsPath = Km_WmAceSetting.ERPItems.Select(x => saved.Find(p => p.Itemno == x.ItemNo && p.ItemName == x.ItemName) ?? new ItemImaPath { Itemno = x.ItemNo, ItemName = x.ItemName }).ToList();
            int ret = aiJob.SysnItem(Km_WmAceSetting.ERPItemsPath);
            if (ret != 0)
            {
                LoggerAI.LogError("同步商品失败:" + ret + " " + aiJob.ConvertMsgByCode(ret));
                // On failure the image XML is not written and SyncItemFlag keeps its previous
                // value.
                return;
            }
            Km_WmAceSetting.SyncItemFlag = true;
            FileHelper.GetDir(Path.Combine(Application.StartupPath, COMMONCONST.SCALEAIDIR, COMMONCONST.DEFAULTIMAGEDIR));
            aiJob.GetLocalPic();
            aiJob.GetBatchMatchImages();
            // Only items with MatchMode 0 and no path yet are downloaded, one image each. The
            // returned code is ignored, and whatever path comes back is stored.
            foreach (ItemImaPath item in Km_WmAceSetting.ERPItemsPath.Where(p => p.MatchMode == 0 && string.IsNullOrEmpty(p.ImaPath)))
            {
                string path = "";
                aiJob.DownImag_new(item.Itemno, item.ItemName, ref path);
                item.ImaPath = path;
            }
            // Rewrites the file with the current list only, so entries for items no longer in the
            // item file are dropped.
            using (FileStream fs = File.Create(COMMONCONST.Path_ImageXML))
            {
                xml.Serialize(fs, Km_WmAceSetting.ERPItemsPath);
            }
            LoggerAI.LogInfo("已同步商品 " + Km_WmAceSetting.ERPItems.Count + " 个");
        }

        /// <summary>
        /// 释放
        /// </summary>
        public void UnInit()
        {
            LoggerAI.LogDetail("识别释放");
            tmMatch.Stop();
            tmMatch.Dispose();
            if (aiJob != null)
            {
                aiJob.UnInit();
                aiJob = null;
            }
        }
    }
}
