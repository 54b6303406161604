/*
 * Wraps four calls to a bearer-authenticated JSON web API: read the version, read the user, list
 * the user's chats for a bot, and post a message to a chat. Each call builds its own HttpClient,
 * waits synchronously for the response and returns the body text, so there is no shared instance
 * state and the calls can run in any order. The version and user calls return only the body. The
 * chat and send calls return a two-element array holding the status name and the body. Caught
 * exceptions are appended, with message and stack trace, to a log file in the assembly's folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelegramBot
{
    public class ConfigHolder
    {
        // Base address of the web API; each call appends its own path to it.
        public static string BaseAddress = "https://service.example/api/";
    }

    public class Telegram
    {
        /// <summary>
        /// Returns the folder that holds the loaded library assembly, which is where every catch
        /// block writes its log file.
        /// </summary>
        public string AppPath()
        {
            string text = Path.GetDirectoryName(
                Assembly.GetExecutingAssembly().Location);
            return text;
        }

        public string Telegram_Version(string Bearer)
        {
            var tlResponse = "";
            // These ServicePointManager settings are process-wide, so they also apply to any later
            // HTTP connections the host application opens.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                string endpoint = ConfigHolder.BaseAddress + "VersionInfo/System/Version";

                using var http = new HttpClient();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Bearer);
                var response = http.GetAsync(endpoint).Result;

                // Any status other than 200, including other 2xx codes, leaves the empty string in
                // place. An empty return therefore covers non-OK statuses as well as caught
                // exceptions.
                if (response.StatusCode.Equals(HttpStatusCode.OK))
                {
                    tlResponse = response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                // File.AppendAllText creates the file on the first failure and then keeps adding
                // to it. The exception is written with its type, message and stack trace.
                File.AppendAllText(AppPath() + "\\Log_Telegram.txt", ex.ToString());
            }
            return tlResponse;
        }

        public string Telegram_GEtUser(string Bearer)
        {
            var tlResponse = "";
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                var endpoint = ConfigHolder.BaseAddress + "Telegram/User";

                using var http = new HttpClient();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Bearer);
                var response = http.GetAsync(endpoint).Result;

                if (response.StatusCode.Equals(HttpStatusCode.OK))
                {
                    tlResponse = response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(AppPath() + "\\Log_Telegram.txt", ex.ToString());
            }
            return tlResponse;
        }

        public string[] Telegram_UserChat(string Bearer, string BotId)
        {
            // Index 0 receives the status code name, such as "OK" or "NotFound", and index 1 the
            // body. Both stay empty if the request throws before a response arrives.
            var tlResponse = new[] { "", "" };
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
                // BotId is appended to the query string exactly as given, without URL encoding.
                var endpoint = ConfigHolder.BaseAddress + "UserTelegramChat?BotId=" + BotId;

                using var http = new HttpClient();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Bearer);
                var response = http.GetAsync(endpoint).Result;
                // The status is recorded before the OK check, so callers see it even when no body
                // is read.
                tlResponse[0] = response.StatusCode.ToString();


                if (response.StatusCode.Equals(HttpStatusCode.OK))
                {
                    tlResponse[1] = response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(AppPath() + "\\Log_Telegram.txt", ex.ToString());
            }
            return tlResponse;
        }

        public string[] Telegram_SendMessage(string Bearer, string BotId, string ChatId, string Message)
        {
            var tlResponse = new[] { "", "" };
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The payload is built outside the try block and is serialized with its properties in
            // insertion order, e.g.
            // {"BotId":"7","ChatId":"42","Message":"hi","SentBy":"nullable"}.
            var payload = new JObject();
            payload.Add("BotId", BotId);
            payload.Add("ChatId", ChatId);
            payload.Add("Message", Message);
            // SentBy is always the literal text nullable, not a JSON null.
            payload.Add("SentBy", "nullable");

            try
            {
                var endpoint = ConfigHolder.BaseAddress + "Telegram/SendMessage";

                using var http = new HttpClient();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Bearer);
                // StringContent sets the request's Content-Type to application/json with a UTF-8
                // charset.
                var httpcontent = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                // .Result blocks until the POST completes, and a network failure arrives as an
                // AggregateException that the catch below logs.
                var response = http.PostAsync(endpoint, httpcontent).Result;
                tlResponse[0] = response.StatusCode.ToString();


                if (response.StatusCode.Equals(HttpStatusCode.OK))
                {
                    tlResponse[1] = response.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception ex)
            {
                File.AppendAllText(AppPath() + "\\Log_Telegram.txt", ex.ToString());
            }
            return tlResponse;
        }
    }
}
