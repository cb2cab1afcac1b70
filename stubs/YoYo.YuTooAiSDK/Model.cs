// Stand-in for the YoYo (由图) AI SDK YoYo.YuTooAiSDK.dll: the request/reply model types AiJob_Yoyo uses (see AiHttp.cs).
using System.Collections.Generic;
using Newtonsoft.Json;

namespace YoYo.YuTooAiSDK.Model
{
    public enum ReplyCodeType { Ok, Error, NotActivated, NotInit }
    public enum SetStudyModeType { Cover, Append }
    public enum MatchingType { Normal, Forced }
    public enum WeightStatusType { Unstable, Stable }
    public enum MarkType { Feedback, Manual }
    public enum PriceUnitType { PerKg, PerPiece }

    public class PublicReply
    {
        public ReplyCodeType Code { get; set; }
        public string Msg { get; set; }
    }

    public class PluInfo
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }

    public class PluStatusInfo
    {
        public PluInfo Plu { get; set; }
        public bool IsLock { get; set; }
        public bool IsSale { get; set; }
    }

    public class PluSyncRequest
    {
        public bool IsDemo { get; set; }
        public List<PluStatusInfo> PluList { get; set; }
    }

    public class ShopBaseInfo
    {
        public string Name { get; set; }
        public string Contact { get; set; }
        public string Phone { get; set; }
    }

    public class ActivateInfo
    {
        public string CdKey { get; set; }
        public ShopBaseInfo ShopInfo { get; set; }
    }

    public class ActivateRequest
    {
        public ActivateInfo ActivateInfo { get; set; }
    }

    public class GetDeviceInfoReply
    {
        public PublicReply Status { get; set; }
        public ActivateInfo ActivateInfo { get; set; }
    }

    public class GetStudyDataReply
    {
        public PublicReply Status { get; set; }
        public string StudyData { get; set; }
        public string StudyDataMd5 { get; set; }
    }

    public class SetStudyDataRequest
    {
        public SetStudyModeType Mode { get; set; }
        public string StudyDataMd5 { get; set; }
        public string StudyData { get; set; }
    }

    public class AiMatchingRequest
    {
        public int MaxNum { get; set; }
        public MatchingType MatchType { get; set; }
        /// <summary>克</summary>
        public int Weight { get; set; }
        public WeightStatusType Stable { get; set; }
    }

    public class AiMatchingReply
    {
        public PublicReply Status { get; set; }
        public long IdentifyID { get; set; }
        public int MatchIndex { get; set; }
        public List<PluInfo> PluList { get; set; }
    }

    public class PluSaleInfo
    {
        public int Sales { get; set; }
        public PriceUnitType PriceUnit { get; set; }
        public int Price { get; set; }
        public int SalePrice { get; set; }
        public int Amount { get; set; }
        public string BarCode { get; set; }
    }

    public class AiMarkRequest
    {
        public long IdentifyID { get; set; }
        public MarkType MarkType { get; set; }
        public PluInfo Plu { get; set; }
        public PluSaleInfo PluSaleInfo { get; set; }
    }

    public class GetCameraStreamReply
    {
        public PublicReply Status { get; set; }
        public byte[] ImgData { get; set; }
    }

    public class PluMatchRequest
    {
        public List<PluInfo> PluList { get; set; }
    }

    public class PluMatchInfo
    {
        public PluStatusInfo PluStatusInfo { get; set; }
        public List<string> IconList { get; set; }
    }

    public class PluMatchReply
    {
        public PublicReply Status { get; set; }
        public List<PluMatchInfo> ResultList { get; set; }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
