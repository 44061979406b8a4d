// Stand-in for the USB headset and its HID driver (hid.dll and setupapi on Windows).
// A connected headset is a file in the folder named by HEADSETS; its full path is the device path
// (e.g. hid#vid_2ea1&pid_0001) and its first line the product name. Each line appended to it later
// is one input report in hex bytes ("01 00 01"); output reports are appended to the path plus ".out".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Brivator
{
    public class HIDDevice
    {
        public struct interfaceDetails
        {
            public string product;
            public string devicePath;
            public Guid InterfaceClassGuid;
        }

        public delegate void dataReceivedEvent(byte[] message);
        public event dataReceivedEvent dataReceived;

        public interfaceDetails productInfo;
        private long readPosition;

        public HIDDevice(string devicePath, bool useAsyncReads)
        {
            productInfo = getConnectedDevices().First(d => d.devicePath == devicePath);
            readPosition = new FileInfo(devicePath).Length;
            if (useAsyncReads)
            {
                new Thread(readReports) { IsBackground = true }.Start();
            }
        }

        public static interfaceDetails[] getConnectedDevices()
        {
            string folder = Environment.GetEnvironmentVariable("HEADSETS");
            if (folder == null || !Directory.Exists(folder))
            {
                return new interfaceDetails[0];
            }
            List<interfaceDetails> devices = new List<interfaceDetails>();
            foreach (string path in Directory.GetFiles(folder).Where(p => !p.EndsWith(".out")))
            {
                interfaceDetails d = new interfaceDetails();
                try
                {
                    d.product = File.ReadLines(path).FirstOrDefault() ?? "";
                }
                catch (FileNotFoundException)
                {
                    continue;   // unplugged meanwhile
                }
                d.devicePath = Path.GetFullPath(path);
                d.InterfaceClassGuid = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");   // GUID_DEVINTERFACE_HID
                devices.Add(d);
            }
            return devices.ToArray();
        }

        public void write(byte[] data)
        {
            File.AppendAllText(productInfo.devicePath + ".out", string.Join(" ", data.Select(b => b.ToString("x2"))) + "\n");
        }

        private void readReports()
        {
            while (true)
            {
                string text;
                try
                {
                    using (FileStream file = new FileStream(productInfo.devicePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        file.Seek(readPosition, SeekOrigin.Begin);
                        text = new StreamReader(file, Encoding.ASCII).ReadToEnd();
                    }
                }
                catch (FileNotFoundException)
                {
                    break;  // the headset was unplugged
                }
                int end = text.LastIndexOf('\n') + 1;   // complete lines only
                readPosition += end;
                foreach (string line in text.Substring(0, end).Split('\n').Where(l => l.Trim() != ""))
                {
                    byte[] report = line.Trim().Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
                    dataReceived?.Invoke(report);
                }
                Thread.Sleep(20);
            }
        }
    }
}
