/*
 * Plain data classes that Newtonsoft.Json maps to and from the JSON exchanged with the browser,
 * using the property names as JSON keys. RecvMessage is filled from each incoming message.
 * SendMessage wraps each reply or event, carrying one of the other classes, or a list of
 * DeviceInfo, as its data.
 */
using System;
using Newtonsoft.Json;


// developer.chrome.com/apps/messaging
namespace quarator.Velbenex
{
    public class Common
    {
        public String apiClientId { get; set; }
        public String message { get; set; }
        public String requestId { get; set; }

        // 추가로 dialout을 위해서 direction 추가
        public String direction { get; set; }
    }

    /// <summary>
    /// Parsed from RecvMessage.args for the currentState command; a field missing from the JSON
    /// stays false.
    /// </summary>
    public class CurrentState
    {
        public bool isOffHook { get; set; }
        public bool isMute { get; set; }
        public bool isRing { get; set; }
    }

    public class VelbenexVersion
    {
        public String version { get; set; }
        public String version_chromehost { get; set; }
        public String version_nativesdk { get; set; }
    }

    public class DeviceInfo
    {
        public String deviceConnection { get; set; }
        public String deviceFeatures { get; set; }
        public int deviceID { get; set; }
        public String deviceName { get; set; }
    }

    public class DeviceStatus
    {
        public bool activeDevice { get; set; }
        public bool buttonInData { get; set; }
        public int deviceID { get; set; }
        public bool isOffHook { get; set; }
        public bool ringing { get; set; }
        public int translatedInData { get; set; }
    }

    public class InstallInfo
    {
        public String chromehost_logpath { get; set; }
        public String version_chromehost { get; set; }
        public String version_nativesdk { get; set; }
    }

    public class RecvMessage
    {
        public String direction { get; set; }
        public String message { get; set; }
        /// <summary>
        /// Left untyped so any JSON shape is accepted; the form turns it back into text and parses
        /// it again when needed.
        /// </summary>
        public Object args { get; set; }
        public String requestId { get; set; }
        public String apiClientId { get; set; }
        public String version_jsapi { get; set; }
    }

    public class SendMessage
    {
        public String apiClientId { get; set; }
        public String message { get; set; }
        /// <summary>
        /// Holds whichever payload the message needs and is serialized using its runtime type.
        /// </summary>
        public Object data { get; set; }
        public String requestId { get; set; }
    }
}
