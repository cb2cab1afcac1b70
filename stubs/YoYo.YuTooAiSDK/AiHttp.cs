// Stand-in for the YoYo (由图) AI SDK YoYo.YuTooAiSDK.dll, which starts yutooaisdk.exe from the SDK folder and talks to it.
// Here everything runs in-process: Run needs <sdk folder>/yutooaisdk.exe to exist (the SDK package brings it) and keeps its
// state in <sdk folder>/yoyo-standin.json: the PLU list it was synced and the imported study samples.
// Activate refuses every code, as the vendor's licence server does for a key nobody bought; so matching and marking, which
// need an activation, answer NotActivated. The SDK has no trial.
// Study data = the samples as JSON with its MD5; PluMatch draws a picture per PLU into <sdk folder>/icons and answers file:// URLs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using YoYo.YuTooAiSDK.Model;

namespace YoYo.YuTooAiSDK
{
    public class AiLogger
    {
        public enum Level { Debug, Info, Warn, Error }

        public delegate void Print(Level level, string msg);

        public static char LevelToChar(Level level)
        {
            return level.ToString()[0];
        }
    }

    public class AiHttp
    {
        public delegate PluSyncRequest GetPluDataFunc();

        private readonly AiLogger.Print print;

        public AiHttp(AiLogger.Print print)
        {
            this.print = print;
        }

        public AiClient AiClient { get; private set; }

        public PublicReply Run(string vendorCode, string vendorKey, GetPluDataFunc getPluData, string sdkPath)
        {
            if (string.IsNullOrEmpty(vendorCode) || string.IsNullOrEmpty(vendorKey))
            {
                return new PublicReply { Code = ReplyCodeType.Error, Msg = "厂商编码或密钥为空" };
            }
            if (!File.Exists(Path.Combine(sdkPath, "yutooaisdk.exe")))
            {
                return new PublicReply { Code = ReplyCodeType.Error, Msg = "找不到 yutooaisdk.exe" };
            }
            AiClient = new AiClient(Path.GetFullPath(sdkPath), getPluData, print);
            print?.Invoke(AiLogger.Level.Info, "SDK 已启动 " + sdkPath);
            return AiClient.Ok();
        }
    }

    public class AiClient
    {
        private class Sample
        {
            public int Weight { get; set; }
            public string Code { get; set; }
            public DateTime Time { get; set; }
        }

        private class State
        {
            public List<PluStatusInfo> Plus { get; set; } = new List<PluStatusInfo>();
            public List<Sample> Samples { get; set; } = new List<Sample>();
        }

        private readonly string dir;
        private readonly AiHttp.GetPluDataFunc getPluData;
        private readonly AiLogger.Print print;
        private State state;
        private bool inited;

        internal AiClient(string dir, AiHttp.GetPluDataFunc getPluData, AiLogger.Print print)
        {
            this.dir = dir;
            this.getPluData = getPluData;
            this.print = print;
            string file = Path.Combine(dir, "yoyo-standin.json");
            state = File.Exists(file) ? JsonConvert.DeserializeObject<State>(File.ReadAllText(file)) : new State();
        }

        internal PublicReply Ok() { return new PublicReply { Code = ReplyCodeType.Ok, Msg = "成功" }; }

        private static PublicReply Fail(ReplyCodeType code, string msg) { return new PublicReply { Code = code, Msg = msg }; }

        private void Save()
        {
            File.WriteAllText(Path.Combine(dir, "yoyo-standin.json"), JsonConvert.SerializeObject(state));
        }

        private PublicReply Check(bool needActivation)
        {
            if (!inited) return Fail(ReplyCodeType.NotInit, "SDK未初始化");
            if (needActivation) return Fail(ReplyCodeType.NotActivated, "设备未激活");
            return null;
        }

        public PublicReply Init()
        {
            PluSyncRequest plus = getPluData?.Invoke();
            if (plus?.PluList != null && plus.PluList.Count > 0)
            {
                state.Plus = plus.PluList;
                Save();
            }
            inited = true;
            print?.Invoke(AiLogger.Level.Info, "初始化完成，商品 " + state.Plus.Count + " 个，学习样本 " + state.Samples.Count + " 个");
            return Ok();
        }

        public GetDeviceInfoReply GetDeviceInfo()
        {
            return new GetDeviceInfoReply
            {
                Status = Check(true),
                ActivateInfo = new ActivateInfo { CdKey = "", ShopInfo = new ShopBaseInfo { Name = "", Contact = "", Phone = "" } }
            };
        }

        public PublicReply Activate(ActivateRequest request)
        {
            return Check(false) ?? Fail(ReplyCodeType.Error, "激活码无效");
        }

        public PublicReply PluSync(PluSyncRequest request)
        {
            PublicReply bad = Check(false);
            if (bad != null) return bad;
            state.Plus = request.PluList ?? new List<PluStatusInfo>();
            if (request.IsDemo)
            {
                // 示例数据同步即清空学习数据
                state.Samples.Clear();
            }
            Save();
            print?.Invoke(AiLogger.Level.Info, "同步商品 " + state.Plus.Count + " 个" + (request.IsDemo ? "（示例，学习数据已清空）" : ""));
            return Ok();
        }

        public GetStudyDataReply GetStudyData()
        {
            PublicReply bad = Check(false);
            if (bad != null) return new GetStudyDataReply { Status = bad };
            string data = state.Samples.Count == 0 ? "" : JsonConvert.SerializeObject(state.Samples);
            return new GetStudyDataReply { Status = Ok(), StudyData = data, StudyDataMd5 = data == "" ? "" : Md5(data) };
        }

        public PublicReply SetStudyData(SetStudyDataRequest request)
        {
            PublicReply bad = Check(false);
            if (bad != null) return bad;
            if (Md5(request.StudyData ?? "") != request.StudyDataMd5) return Fail(ReplyCodeType.Error, "学习数据校验失败");
            List<Sample> samples = JsonConvert.DeserializeObject<List<Sample>>(request.StudyData);
            if (request.Mode == SetStudyModeType.Cover) state.Samples.Clear();
            state.Samples.AddRange(samples);
            Save();
            return Ok();
        }

        public AiMatchingReply AiMatching(AiMatchingRequest request)
        {
            return new AiMatchingReply { Status = Check(true) };
        }

        public PublicReply AiMark(AiMarkRequest request)
        {
            return Check(true);
        }

        public PublicReply ShowCameraAreaView()
        {
            PublicReply bad = Check(false);
            if (bad != null) return bad;
            print?.Invoke(AiLogger.Level.Info, "识别区域窗口（替身不显示窗口）");
            return Ok();
        }

        public GetCameraStreamReply GetCameraImage()
        {
            PublicReply bad = Check(false);
            if (bad != null) return new GetCameraStreamReply { Status = bad };
            return new GetCameraStreamReply { Status = Ok(), ImgData = Draw(320, 240, "tray", ImageFormat.Png) };
        }

        public PublicReply UnInit()
        {
            inited = false;
            return Ok();
        }

        public PluMatchReply PluMatch(PluMatchRequest request)
        {
            PublicReply bad = Check(false);
            if (bad != null) return new PluMatchReply { Status = bad };
            Directory.CreateDirectory(Path.Combine(dir, "icons"));
            List<PluMatchInfo> list = new List<PluMatchInfo>();
            foreach (PluInfo plu in request.PluList.Where(p => !string.IsNullOrEmpty(p.Name) && !string.IsNullOrEmpty(p.Code)))
            {
                string file = Path.Combine(dir, "icons", plu.Code + ".png");
                File.WriteAllBytes(file, Draw(96, 96, plu.Name, ImageFormat.Png));
                list.Add(new PluMatchInfo { PluStatusInfo = new PluStatusInfo { Plu = plu, IsSale = true }, IconList = new List<string> { new Uri(file).AbsoluteUri } });
            }
            return new PluMatchReply { Status = Ok(), ResultList = list };
        }

        private static byte[] Draw(int width, int height, string text, ImageFormat format)
        {
            using (Bitmap bmp = new Bitmap(width, height))
            using (Graphics g = Graphics.FromImage(bmp))
            using (MemoryStream ms = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawString(text, SystemFonts.DefaultFont, Brushes.Black, 2, 2);
                bmp.Save(ms, format);
                return ms.ToArray();
            }
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }
    }
}
