// Tests of the four calls of Telegram against the web API stand-in in stubs/, and of the failure log.
// They sit in one class because ConfigHolder.BaseAddress is static: xunit runs them one at a time.
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using TelegramBot.Stub;
using Xunit;

namespace TelegramBot.Tests
{
    public class TelegramTests
    {
        /// <summary>
        /// A static initializer runs once for the class, so all tests share one stub, which listens
        /// at the root of a free loopback port; the returned address gets api/ appended to match
        /// the stub's /api/ paths.
        /// </summary>
        private static readonly string Stub = Start();
        private readonly Telegram telegram = new Telegram();

        /// <summary>
        /// Binding port 0 lets the operating system choose a free port, and stopping the probe
        /// releases that port for the next listener.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static string Start()
        {
            var address = "http://127.0.0.1:" + FreePort() + "/";
            new ApiStub(address);
            return address + "api/";
        }

        /// <summary>
        /// xunit creates a new instance for each test, so this resets the base address that
        /// FailureIsLogged changes.
        /// </summary>
        public TelegramTests()
        {
            ConfigHolder.BaseAddress = Stub;
        }

        [Fact]
        public void FailureIsLogged()
        {
            // Nothing listens on a port that was just freed, so every call here fails to connect.
            ConfigHolder.BaseAddress = "http://127.0.0.1:" + FreePort() + "/api/";
            var log = Path.Combine(telegram.AppPath(), "Log_Telegram.txt");
            // Measuring the log before the calls proves that new entries were written even when
            // the file already exists; a missing file counts as 0 bytes.
            var before = File.Exists(log) ? new FileInfo(log).Length : 0;
            Assert.Equal("", telegram.Telegram_Version("ann-token"));
            // A connection failure leaves both the status and the body empty, unlike HTTP errors,
            // which still give the status name.
            Assert.Equal(new[] { "", "" }, telegram.Telegram_UserChat("ann-token", "7"));
            Assert.True(new FileInfo(log).Length > before);
        }

        [Fact]
        public void VersionReturnsBody()
        {
            // The stub reports its own assembly version.
            Assert.Equal("1.0.0.0", (string)JObject.Parse(telegram.Telegram_Version("ann-token"))["Version"]);
        }

        [Fact]
        public void UserIsTheTokensUser()
        {
            Assert.Equal("Bob", (string)JObject.Parse(telegram.Telegram_GEtUser("bob-token"))["Name"]);
        }

        [Fact]
        public void UserChatListsChatsOfTheBot()
        {
            var result = telegram.Telegram_UserChat("ann-token", "8");
            Assert.Equal("OK", result[0]);
            Assert.Equal("44", (string)JArray.Parse(result[1]).Single()["ChatId"]);
        }

        [Fact]
        public void SentMessageIsListedUnderItsChat()
        {
            var sent = telegram.Telegram_SendMessage("bob-token", "8", "50", "hello");
            Assert.Equal("OK", sent[0]);
            Assert.Equal("hello", (string)JObject.Parse(sent[1])["Message"]);
            // The stub keeps messages in memory for the life of the test run, so Last picks the
            // newest message even if other tests posted earlier.
            var message = JArray.Parse(telegram.Telegram_UserChat("bob-token", "8")[1])[0]["Messages"].Last;
            Assert.Equal("hello", (string)message["Message"]);
            // The stub stores SentBy exactly as posted, so this checks the value the library puts
            // in the request.
            Assert.Equal("nullable", (string)message["SentBy"]);
        }

        [Fact]
        public void ErrorsGiveStatusAndNoBody()
        {
            Assert.Equal("", telegram.Telegram_Version("bad-token"));
            Assert.Equal(new[] { "Unauthorized", "" }, telegram.Telegram_UserChat("bad-token", "7"));
            // The stub answers 404 when the BotId and ChatId pair is not among the token user's
            // chats; Version gives an empty string on a 401, just as it does on a connection
            // failure.
            Assert.Equal(new[] { "NotFound", "" }, telegram.Telegram_SendMessage("ann-token", "7", "50", "hi"));
        }
    }
}
