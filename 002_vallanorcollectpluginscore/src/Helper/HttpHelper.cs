using System;
using System.Net.Http;
using System.Text;

namespace vallanor.collect.plugins.core.Helper
{
    public static class HttpHelper
    {
        public static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(100) };

        /// <summary>
        /// POST json，返回应答正文
        /// </summary>
        public static string HttpPost(Uri uri, string json)
        {
            using (var content = new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json"))
            using (var response = Client.PostAsync(uri, content).GetAwaiter().GetResult())
            {
                return response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
        }
    }
}
