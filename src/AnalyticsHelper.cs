using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Finch
{
    /// <summary>
    /// Usage analytics: each call is sent in the background to the server's analytics sink,
    /// tagged with the identified user (or this session's anonymous id). Never throws and never
    /// waits for the server. Free of WPF.
    /// </summary>
    public static class AnalyticsHelper
    {
        private static readonly HttpClient httpClient = new HttpClient();
        private static readonly string anonymousId = Guid.NewGuid().ToString();
        private static volatile string userId;

        public static void Track(string eventName)
        {
            Track(eventName, null);
        }

        public static void Track(string eventName, Dictionary<string, object> properties)
        {
            Send("track", new Dictionary<string, object>
            {
                { "event", eventName },
                { "properties", properties ?? new Dictionary<string, object>() },
            });
        }

        /// <summary>
        /// Later events carry this user's id.
        /// </summary>
        public static void Identify(User user)
        {
            if (user == null)
            {
                return;
            }
            userId = user.Id;
            Send("identify", new Dictionary<string, object>
            {
                { "traits", new Dictionary<string, object> { { "email", user.Email } } },
            });
        }

        private static void Send(string kind, Dictionary<string, object> message)
        {
            try
            {
                message["userId"] = userId;
                message["anonymousId"] = anonymousId;
                message["timestamp"] = DateTime.UtcNow.ToString("o");
                message["writeKey"] = ConfigHelper.GetSetting("SegmentWriteKey");
                message["context"] = new Dictionary<string, object> { { "pluginVersion", ConfigHelper.GetPluginVersion() } };
                var url = $"https://{ConfigHelper.GetSetting("ApiBaseUrl")}/v1/analytics/{kind}";
                // Serialized now, so later changes to the caller's properties do not leak in.
                var body = JsonConvert.SerializeObject(message);
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                        using (await httpClient.PostAsync(url, content))
                        {
                        }
                    }
                    catch (Exception)
                    {
                        // Analytics must never disturb the add-in.
                    }
                });
            }
            catch (Exception)
            {
                // Analytics must never disturb the add-in.
            }
        }
    }
}
