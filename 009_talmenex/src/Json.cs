/*
 * Serializes any object to compact JSON with no indentation or line breaks.
 */
namespace talmenex
{
    /// <summary>
    /// JSON 序列化：紧凑格式，字段按加入顺序（签名按此计算）
    /// </summary>
    public static class Json
    {
        public static string ToJson(object obj)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.None);
        }
    }
}
