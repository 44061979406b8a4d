/*
 * Passes each JSON message that the base host decodes from the browser to every handler subscribed
 * to processReceivedMessage.
 */
using Newtonsoft.Json.Linq;

namespace Brivator
{
    public class MyHost : NativeMessaging.Host
    {
        public delegate void processReceivedMessageEvent(JObject data);
        public event processReceivedMessageEvent processReceivedMessage;

        // 브라우저에서 받은 메시지를 Form1에 전달
        protected override void ProcessReceivedMessage(JObject data)
        {
            processReceivedMessage?.Invoke(data);
        }
    }
}
