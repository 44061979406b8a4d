// Stand-in for the NativeMessaging library (not served by NuGet): Chrome's native-messaging
// frames on standard input and output, with only the members that Form1 and MyHost use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NativeMessaging
{
    public class ChromiumBrowser
    {
        public static readonly ChromiumBrowser GoogleChrome = new ChromiumBrowser();
        public static readonly ChromiumBrowser MicrosoftEdge = new ChromiumBrowser();
    }

    public abstract class Host
    {
        private readonly Stream stdout = Console.OpenStandardOutput();

        public List<ChromiumBrowser> SupportedBrowsers { get; } = new List<ChromiumBrowser>();

        protected abstract void ProcessReceivedMessage(JObject data);

        // 4-byte little-endian length, then that many bytes of UTF-8 JSON; returns when standard input ends
        public void Listen()
        {
            Stream stdin = Console.OpenStandardInput();
            byte[] header = new byte[4];
            while (ReadFully(stdin, header))
            {
                byte[] body = new byte[BitConverter.ToInt32(header, 0)];
                if (!ReadFully(stdin, body))
                {
                    return;
                }
                ProcessReceivedMessage(JObject.Parse(Encoding.UTF8.GetString(body)));
            }
        }

        public void SendMessage(JObject data)
        {
            byte[] body = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));
            lock (stdout)
            {
                stdout.Write(BitConverter.GetBytes(body.Length), 0, 4);
                stdout.Write(body, 0, body.Length);
                stdout.Flush();
            }
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }
    }
}
