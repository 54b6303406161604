/*
 * Stand-in for the bearer-authenticated JSON web API that the TelegramBot library calls. It serves
 * the four calls on HttpListener from the users, tokens and chats in users.json, and keeps the
 * messages posted to each chat in memory.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelegramBot.Stub
{
    public class ApiStub
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly JArray users;
        private int lastId;

        public ApiStub(string prefix)
        {
            users = JArray.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json")));
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            new ApiStub(prefix);
            Console.WriteLine("Web API stand-in listening on " + prefix + "; Enter stops it.");
            Console.ReadLine();
        }

        private void Serve()
        {
            while (true)
            {
                var context = listener.GetContext();
                var response = context.Response;
                response.StatusCode = 200;
                var body = Answer(context.Request, response);
                if (response.StatusCode == 200)
                {
                    var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                    response.ContentType = "application/json; charset=utf-8";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                response.Close();
            }
        }

        private JToken Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var auth = request.Headers["Authorization"] ?? "";
            var user = users.FirstOrDefault(u => auth == "Bearer " + u["Token"]);
            if (user == null)
            {
                response.StatusCode = 401;
                return null;
            }
            var chats = user["Chats"].Children();
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "GET /api/VersionInfo/System/Version":
                    return new JObject { ["Version"] = typeof(ApiStub).Assembly.GetName().Version.ToString() };
                case "GET /api/Telegram/User":
                    return new JObject { ["Id"] = user["Id"], ["Name"] = user["Name"] };
                case "GET /api/UserTelegramChat":
                    var botId = request.QueryString["BotId"];
                    if (string.IsNullOrEmpty(botId))
                    {
                        response.StatusCode = 400;
                        return null;
                    }
                    return new JArray(chats.Where(c => (string)c["BotId"] == botId));
                case "POST /api/Telegram/SendMessage":
                    var sent = JObject.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
                    var chat = chats.FirstOrDefault(c => (string)c["BotId"] == (string)sent["BotId"] && (string)c["ChatId"] == (string)sent["ChatId"]);
                    if (chat == null)
                    {
                        response.StatusCode = 404;
                        return null;
                    }
                    if (string.IsNullOrEmpty((string)sent["Message"]))
                    {
                        response.StatusCode = 400;
                        return null;
                    }
                    var message = new JObject { ["Id"] = ++lastId, ["Message"] = sent["Message"], ["SentBy"] = sent["SentBy"] };
                    ((JArray)chat["Messages"]).Add(message);
                    return message;
            }
            response.StatusCode = 404;
            return null;
        }
    }
}
