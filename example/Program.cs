// Example caller of the library: Example.exe <API address> <bearer token> <BotId> <ChatId> <message>
using System;
using TelegramBot;

namespace Example
{
    public class Program
    {
        /// <summary>
        /// Each of the five arguments is required; a missing one throws IndexOutOfRangeException
        /// when it is first read, after the earlier lines have already printed.
        /// </summary>
        public static void Main(string[] args)
        {
            ConfigHolder.BaseAddress = args[0];
            var telegram = new Telegram();
            Console.WriteLine("Version: " + telegram.Telegram_Version(args[1]));
            Console.WriteLine("User: " + telegram.Telegram_GEtUser(args[1]));
            var chats = telegram.Telegram_UserChat(args[1], args[2]);
            // Index 0 holds the status name, such as OK or Unauthorized, and index 1 the response
            // body, which is empty on failure, as the tests show.
            Console.WriteLine("Chats: " + chats[0] + " " + chats[1]);
            var sent = telegram.Telegram_SendMessage(args[1], args[2], args[3], args[4]);
            Console.WriteLine("Send: " + sent[0] + " " + sent[1]);
        }
    }
}
