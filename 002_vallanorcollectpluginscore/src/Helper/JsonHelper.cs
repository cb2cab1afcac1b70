using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace vallanor.collect.plugins.core.Helper
{
    /// <summary>
    /// Json序列化
    /// </summary>
    public static class JsonHelper
    {
        public static string ToJsonString(this object obj)
        {
            return JsonConvert.SerializeObject(obj);
        }

        /// <param name="ignoreNull">忽略null值</param>
        /// <param name="useCamel">属性名首字母小写</param>
        public static string ToJsonString(this object obj, bool ignoreNull, bool useCamel)
        {
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = ignoreNull ? NullValueHandling.Ignore : NullValueHandling.Include
            };
            if (useCamel) settings.ContractResolver = new CamelCasePropertyNamesContractResolver();
            return JsonConvert.SerializeObject(obj, settings);
        }

        public static string ToJsonStringUseCamel(this object obj)
        {
            return ToJsonString(obj, false, true);
        }

        /// <summary>
        /// 空串返回默认值
        /// </summary>
        public static T FromJsonString<T>(this string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
