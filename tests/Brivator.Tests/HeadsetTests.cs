/*
 * Drives the host with headsets that are files in the HEADSETS folder. A file's first line is its
 * product name, and lines appended later are input reports in hex; the host's output reports land
 * in the matching .out file. Tests plug a headset in before or after start, append button reports,
 * send browser commands or click the form's test buttons through X11 tools. They then compare the
 * frames the host sends, and the output reports it records in order, with the expected ones.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brivator.Tests
{
    public class HeadsetTests
    {
        /// <summary>
        /// The reply to this request lists an opened headset as index,name after the event text.
        /// </summary>
        private const string GetDevices = "{\"message\":\"getdevices\",\"requestId\":\"1\",\"apiClientId\":\"t\"}";

        private static string Plug(string folder, string path, string product)
        {
            string device = Path.Combine(folder, path);
            // The newline closes the name line; the reader starts at the file's length when it
            // opens the headset, so the name is never parsed as a report.
            File.WriteAllText(device, product + "\n");
            return device;
        }

        private static HostProcess Start(string headsets)
        {
            HostProcess host = new HostProcess(headsets);
            host.Sync();            // Form1_Load has started the listener,
            Thread.Sleep(1000);     // and opens the headset just after
            return host;
        }

        private static string[] Leds(string device)
        {
            // When no .out file exists nothing was written, and returning an empty array lets
            // assertions compare it instead of throwing.
            return File.Exists(device + ".out") ? File.ReadAllLines(device + ".out") : new string[0];
        }

        /// <summary>
        /// The getdevices reply shows whether a headset was opened: it reads 0,BT-220 when one was,
        /// and only the bare event text when two headsets are present or the only product name is
        /// one the host does not take.
        /// </summary>
        [Fact]
        public void HeadsetAtStart_IsOpenedOnlyWhenExactlyOneIsKnown()
        {
            string one = HostProcess.NewFolder();
            Plug(one, "hid#vid_2ea1&pid_0001", "BT-220");
            using (HostProcess host = Start(one))
            {
                host.Send(GetDevices);
                JObject reply = host.Receive();
                Assert.Equal("Event: devices 0,BT-220", (string)reply["message"]);
                Assert.Equal("BT-220", (string)reply["data"][0]["deviceName"]);
            }

            string two = HostProcess.NewFolder();
            Plug(two, "hid#vid_2ea1&pid_0001", "BT-220");
            Plug(two, "hid#vid_3015&pid_0002", "BL-054");
            string unknown = HostProcess.NewFolder();
            Plug(unknown, "hid#vid_2ea1&pid_0003", "Other Headset");
            foreach (string folder in new[] { two, unknown })
            {
                using (HostProcess host = Start(folder))
                {
                    host.Send(GetDevices);
                    Assert.Equal("Event: devices ", (string)host.Receive()["message"]);
                }
            }
        }

        [Fact]
        public void BrowserCommands_SetLedsUnderTheCallRules()
        {
            string folder = HostProcess.NewFolder();
            string device = Plug(folder, "hid#vid_2ea1&pid_0001", "BT-220");
            using (HostProcess host = Start(folder))
            {
                host.Send("{\"message\":\"ring\"}");
                host.Send("{\"message\":\"offhook\"}");
                host.Send("{\"message\":\"mute\"}");
                host.Send("{\"message\":\"unmute\"}");
                host.Send("{\"message\":\"onhook\"}");
                host.Send("{\"message\":\"mute\"}");     // on hook: no mute
                host.Send("{\"message\":\"currentState\",\"args\":{\"isRing\":false,\"isOffHook\":true,\"isMute\":true}}");
                host.Send("{\"message\":\"currentState\",\"args\":{\"isRing\":true,\"isOffHook\":true,\"isMute\":true}}");   // off hook: no ring
                // Sync proves that every command before it was handled, so the .out file is
                // complete when it is read.
                host.Sync();
                // Each row holds the reports of one command, in order: ring, offhook, mute,
                // unmute, onhook, then the first currentState. The on-hook mute and the second
                // currentState add no report.
                Assert.Equal(new[] {
                    "04 01 00",
                    "02 01 00", "03 00 00",
                    "03 01 00",
                    "03 00 00",
                    "03 00 00", "02 00 00",
                    "02 01 00", "03 00 00", "03 01 00" }, Leds(device));
            }
        }

        [Fact]
        public void HeadsetButton_AcceptsMutesAndEndsCall()
        {
            string folder = HostProcess.NewFolder();
            string device = Plug(folder, "hid#vid_2ea1&pid_0001", "BT-220");
            using (HostProcess host = Start(folder))
            {
                host.Send("{\"message\":\"ring\"}");
                // Sync makes sure the ring was handled, and its report written, before the press
                // is appended.
                host.Sync();
                File.AppendAllText(device, "01 00 01\n");
                Assert.Equal("Event: acceptcall", (string)host.Receive()["message"]);
                // Accepting clears the ring with 04 00 00 and then writes the hook report 02 01
                // 00.
                Assert.Equal(new[] { "04 01 00", "04 00 00", "02 01 00" }, Leds(device));

                // While the call is off hook, two pressed reports in a row toggle mute, and the
                // next two toggle it back.
                File.AppendAllText(device, "01 00 01\n01 00 01\n");
                Assert.Equal("Event: mute", (string)host.Receive()["message"]);
                File.AppendAllText(device, "01 00 01\n01 00 01\n");
                Assert.Equal("Event: unmute", (string)host.Receive()["message"]);
                File.AppendAllText(device, "01 00 01\n");
                // Reports are picked up from the file by polling, which Sync does not wait for, so
                // the sleep gives the lone press time to be read first.
                Thread.Sleep(1000);
                host.Sync();    // one press whose third byte is not 0 does not end the call
                File.AppendAllText(device, "01 00 00\n");
                Assert.Equal("Event: endcall", (string)host.Receive()["message"]);
                Assert.Equal("02 00 00", Leds(device).Last());
            }

            string other = HostProcess.NewFolder();
            // The product name is the same, but the path carries another vendor id.
            string unheard = Plug(other, "hid#vid_1234&pid_0001", "BT-220");
            using (HostProcess host = Start(other))
            {
                host.Send("{\"message\":\"ring\"}");
                host.Sync();
                File.AppendAllText(unheard, "01 00 01\n");
                Thread.Sleep(1000);
                host.Sync();    // no acceptcall came before it
                // The ring report still reaches this headset, but its press adds no report and
                // sends no acceptcall.
                Assert.Equal(new[] { "04 01 00" }, Leds(unheard));
            }
        }

        [Fact]
        public void HeadsetPluggedAndUnplugged_IsAttachedAndDetached()
        {
            string folder = HostProcess.NewFolder();
            using (HostProcess host = Start(folder))
            {
                // No request is sent here: the attach frame arrives on its own, with the new
                // headset listed in data.
                string device = Plug(folder, "hid#vid_2ea1&pid_0001", "BT-220");
                JObject attached = host.Receive();
                Assert.Equal("Event: device attached", (string)attached["message"]);
                Assert.Equal("BT-220", (string)attached["data"][0]["deviceName"]);

                // Removing any device raises the device-change message, so deleting this one
                // checks that the form looks at which device went before it detaches.
                string keyboard = Plug(folder, "hid#vid_046d&pid_c31c", "USB Keyboard");
                Thread.Sleep(500);
                File.Delete(keyboard);      // not the headset: no detach
                Thread.Sleep(500);
                host.Send(GetDevices);
                Assert.Equal("Event: devices 0,BT-220", (string)host.Receive()["message"]);

                File.Delete(device);
                Assert.Equal("Event: device detached", (string)host.Receive()["message"]);
                Thread.Sleep(500);          // the form drops the headset just after sending the detach
                host.Send(GetDevices);
                Assert.Empty((JArray)host.Receive()["data"]);

                Plug(folder, "hid#vid_2ea1&pid_0001", "BT-220");
                Assert.Equal("Event: device attached", (string)host.Receive()["message"]);
            }
        }
    
        // a click on the form's button, though the form is minimized (only one program runs at a time)
        private static void Click(string button)
        {
            // A window id is the first field of the line two below the line that names the button
            // in the root window tree.
            string[] tree = Run("xwininfo", "-root -tree").Split('\n');
            int at = System.Array.FindIndex(tree, l => l.Contains("\"" + button + "\""));
            string client = tree[at + 2].Trim().Split(' ')[0];
            Run("xdotool", "mousemove --window " + client + " 10 10 click --window " + client + " 1");
        }

        private static string Run(string program, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                // The output is read to the end before waiting, so a full pipe cannot block the
                // child while this waits for it to exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void TestButtons_SetLedsAndSendEvents()
        {
            string folder = HostProcess.NewFolder();
            string device = Plug(folder, "hid#vid_2ea1&pid_0001", "BT-220");
            using (HostProcess host = Start(folder))
            {
                // The clicks write 04 01 00, 04 00 00 and 04 01 00; HookOff accepts with 02 01 00
                // and 03 00 00. MuteOn writes 03 01 00 and MuteOff writes 03 00 00; HookOn ends
                // the call with 03 00 00 and 02 00 00, and the event frames arrive in the same
                // order.
                Click("RingOn");
                Click("RingOff");
                Click("RingOn");
                Click("HookOff");
                Assert.Equal("Event: acceptcall", (string)host.Receive()["message"]);
                Click("MuteOn");
                Assert.Equal("Event: mute", (string)host.Receive()["message"]);
                Click("MuteOff");
                Assert.Equal("Event: unmute", (string)host.Receive()["message"]);
                Click("HookOn");
                Assert.Equal("Event: endcall", (string)host.Receive()["message"]);
                Assert.Equal(new[] {
                    "04 01 00", "04 00 00", "04 01 00",
                    "02 01 00", "03 00 00",
                    "03 01 00", "03 00 00",
                    "03 00 00", "02 00 00" }, Leds(device));
            }
        }
    }
}
