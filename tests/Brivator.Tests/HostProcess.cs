/*
 * Runs the built Brivator.exe under mono with redirected pipes, its own HEADSETS folder and an
 * optional TMPDIR, and exchanges native-messaging frames with it. A background thread decodes each
 * frame from standard output into a blocking queue, and Receive takes frames from that queue with
 * a timeout. Test parallelization is turned off for the assembly, so only one host runs at a time.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivator.Tests
{
    // Starts the built Brivator.exe as Chrome does and speaks native messaging with it.
    class HostProcess : IDisposable
    {
        public readonly Process process;
        /// <summary>
        /// Frames decoded by readFrames wait here in arrival order until Receive takes them.
        /// </summary>
        private readonly BlockingCollection<JObject> received = new BlockingCollection<JObject>();

        public HostProcess(string headsets, string tempDir = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Brivator.exe"))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            info.EnvironmentVariables["HEADSETS"] = headsets;
            if (tempDir != null)
            {
                // When no TMPDIR is given, the host inherits the test process's own temp setting.
                info.EnvironmentVariables["TMPDIR"] = tempDir;
            }
            process = Process.Start(info);
            new Thread(readFrames) { IsBackground = true }.Start();
        }

        public void Send(string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            Stream stdin = process.StandardInput.BaseStream;
            // Each frame is a 4-byte length in the machine's byte order, followed by the UTF-8
            // JSON; Flush pushes it through the pipe at once.
            stdin.Write(BitConverter.GetBytes(body.Length), 0, 4);
            stdin.Write(body, 0, body.Length);
            stdin.Flush();
        }

        public JObject Receive()
        {
            JObject frame;
            // Fails the test if no frame arrives within 10 s, so a silent host cannot hang the
            // run.
            Assert.True(received.TryTake(out frame, 10000), "no frame from the host within 10 s");
            return frame;
        }

        // a frame that answers getversion shows that every message sent before it was handled
        public void Sync()
        {
            Send("{\"message\":\"getversion\",\"requestId\":\"sync\",\"apiClientId\":\"t\"}");
            Assert.Equal("Event: Version 0.5", (string)Receive()["message"]);
        }

        private void readFrames()
        {
            Stream stdout = process.StandardOutput.BaseStream;
            byte[] header = new byte[4];
            // The loop stops when a header read returns fewer than four bytes, as happens when the
            // host exits and its output closes.
            while (stdout.Read(header, 0, 4) == 4)
            {
                byte[] body = new byte[BitConverter.ToInt32(header, 0)];
                int read = 0;
                while (read < body.Length)
                {
                    read += stdout.Read(body, read, body.Length - read);
                }
                received.Add(JObject.Parse(Encoding.UTF8.GetString(body)));
            }
        }

        public void Dispose()
        {
            // Kill is skipped when the host has already exited, for example after its standard
            // input was closed.
            if (!process.HasExited)
            {
                process.Kill();
            }
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
