/*
 * Launches the host as a child process with no headset attached, and checks its answers to browser
 * requests and how it starts and ends. Each test creates fresh empty folders, sends
 * length-prefixed JSON through HostProcess and reads the reply frame. The requestId and
 * apiClientId of each request must come back unchanged in the reply.
 */
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brivator.Tests
{
    public class BrowserTests
    {
        [Fact]
        public void Start_LogsFormLoadAndStaysRunning()
        {
            string temp = HostProcess.NewFolder();
            // The first folder is an empty HEADSETS folder, and temp becomes the host's TMPDIR,
            // which is where its log is expected.
            using (HostProcess host = new HostProcess(HostProcess.NewFolder(), temp))
            {
                // Sync returns once the host has answered, so the wait below starts after the
                // listener is running.
                host.Sync();
                Thread.Sleep(2500);     // timer1 has ticked twice: the form is minimized
                Assert.False(host.process.HasExited);
                // The log is expected in an AthenaLog folder under temp; because temp is fresh,
                // the first file there can only be this run's log.
                string log = File.ReadAllText(Directory.GetFiles(Path.Combine(temp, "AthenaLog"))[0]);
                Assert.Contains("=== Form1_Load ===", log);
            }
        }

        [Fact]
        public void GetVersion_AnswersVersionAndEchoesIds()
        {
            using (HostProcess host = new HostProcess(HostProcess.NewFolder()))
            {
                host.Send("{\"message\":\"getversion\",\"requestId\":\"7\",\"apiClientId\":\"webphone\"}");
                JObject reply = host.Receive();
                Assert.Equal("Event: Version 0.5", (string)reply["message"]);
                Assert.Equal("7", (string)reply["requestId"]);
                Assert.Equal("webphone", (string)reply["apiClientId"]);
                Assert.Equal("1.0", (string)reply["data"]["version"]);
            }
        }

        [Fact]
        public void GetInstallInfo_AnswersInstallInfoAndEchoesIds()
        {
            using (HostProcess host = new HostProcess(HostProcess.NewFolder()))
            {
                host.Send("{\"message\":\"getinstallinfo\",\"requestId\":\"8\",\"apiClientId\":\"webphone\"}");
                JObject reply = host.Receive();
                Assert.Equal("Event: getinstallinfo", (string)reply["message"]);
                Assert.Equal("8", (string)reply["requestId"]);
                Assert.Equal("webphone", (string)reply["apiClientId"]);
                Assert.Equal("1.0", (string)reply["data"]["version_chromehost"]);
            }
        }

        [Fact]
        public void GetDevices_WithoutHeadset_AnswersEmptyList()
        {
            using (HostProcess host = new HostProcess(HostProcess.NewFolder()))
            {
                host.Send("{\"message\":\"getdevices\",\"requestId\":\"9\",\"apiClientId\":\"webphone\"}");
                JObject reply = host.Receive();
                // The trailing space is where the device list would follow; with no headset
                // nothing follows it, and data is an empty array.
                Assert.Equal("Event: devices ", (string)reply["message"]);
                Assert.Equal("9", (string)reply["requestId"]);
                Assert.Empty((JArray)reply["data"]);
            }
        }

        [Fact]
        public void ClosingStandardInput_EndsProgram()
        {
            using (HostProcess host = new HostProcess(HostProcess.NewFolder()))
            {
                host.Sync();
                // Closing standard input ends the host's read loop, and the test expects the
                // program to exit with code 0 within 10 s.
                host.process.StandardInput.Close();
                Assert.True(host.process.WaitForExit(10000));
                Assert.Equal(0, host.process.ExitCode);
            }
        }
    }
}
