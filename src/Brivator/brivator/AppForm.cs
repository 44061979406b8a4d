/*
 * Runs as a hidden native-messaging host that links a browser page to one USB HID headset. A
 * background task starts MyHost and passes each browser JSON message to
 * Host_processReceivedMessage. That handler updates the shared Ring, HookOff and Mute flags and
 * writes matching indicator reports to the device. Reports from the headset arrive in
 * device_dataReceived and become acceptcall, endcall, mute or unmute events sent back through
 * Host. timer1 reopens the headset whenever none is open, WndProc drops it on USB removal, and
 * savelog appends diagnostic lines to a per-day text file.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Threading.Tasks;
using NativeMessaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections;
using System.Drawing;
using System.IO;
using quarator.Velbenex;

namespace Brivator
{
    /// <summary>
    /// Holds the file logger that Form1 uses for diagnostics.
    /// </summary>
    static class VelbenexUtil
    {
        /// <summary>
        /// Appends one timestamped line to a file in an AthenaLog folder under the temp path,
        /// creating the folder first if it is missing. The file name carries the current yyyyMMdd
        /// stamp, so each day gets its own file.
        /// </summary>
        public static void savelog(String msg)
        {
            String LogDir = System.IO.Path.GetTempPath() + @"\AthenaLog";
            if (!Directory.Exists(LogDir))
            {
                Directory.CreateDirectory(LogDir);
            }
            var filePath = string.Format(@"{0}\AthenaLog_{1}.txt", LogDir, DateTime.Now.ToString("yyyyMMdd"));
            // Only IOException is caught and echoed to the console, so a failed write does not
            // stop the caller; other exception types, such as access denial, still propagate.
            try
            {
                System.IO.File.AppendAllText(filePath, DateTime.Now.ToString("yyyyMMdd HHmmss") + ":" + msg + Environment.NewLine);
            }
            catch (IOException e)
            {
                System.Console.WriteLine(e.ToString());
            }
        }
    }

    /// <summary>
    /// The form hosts the message loop, the timers and the device notifications. It starts
    /// minimized, borderless and out of the taskbar, and its buttons act as manual test controls.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// Created on the listener task in Form1_Load and used by every handler that sends an event
        /// to the browser.
        /// </summary>
        static MyHost Host;

        int VendorId;
        int ProductId;
        String mDeviceName;
        /// <summary>
        /// Product-name fragments; a HID interface counts as a headset when its product string
        /// contains any of them as a substring.
        /// </summary>
        public String[] velbenexNames = new String[] {"BT-220","BL-054","BL-056","Obmelor HS-D2-PC", "bravoLia HS-D2-PC" };
        /// <summary>
        /// Snapshot from the latest enumeration in Form1_Load or timer1_Tick.
        /// </summary>
        private HIDDevice.interfaceDetails[] devices;
        /// <summary>
        /// First matching interface found. It is kept after removal so the detach event and
        /// getdevices can still report its product name and WndProc can compare its path.
        /// </summary>
        private HIDDevice.interfaceDetails curDeviceInterDetails;
        /// <summary>
        /// Open headset handle. Null means none is open, which makes the LED writers do nothing and
        /// lets timer1_Tick search again.
        /// </summary>
        private HIDDevice mCurrentDevice;

        /// <summary>
        /// Watches the device-change broadcasts registered in Form1_Load or timer1_Tick; every
        /// message, handled or not, still reaches base.WndProc at the end.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg != NativeMethods.WM_SHOWME && m.Msg == 0x0219)   // WM_DEVICECHANGE
            {
                int wParam = (int)m.WParam;
                switch (wParam)
                {
                    case 0x8000:    // DBT_DEVICEARRIVAL
                        {
                            // Only the first arrival in a burst gets through. Arrival does nothing
                            // else here, because reopening the headset is left to the timer1_Tick
                            // polling.
                            if (isAddedCalled == false)
                            {
                                isAddedCalled = true;

                                // This sleep blocks the UI thread, so timer ticks and other window
                                // messages wait the full 1.5 s.
                                Thread.Sleep(1500); // 일정시간 대기 후... 키보드나 마우스가 추가될수 있다.
                                // A separate background thread clears the flag after 500 ms, so a
                                // second arrival within that window is ignored.
                                Thread t1 = new Thread(delegate ()
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Thread.Sleep( 500); // 중복으로 보내지는 것을 방지하는 목적     
                                    isAddedCalled = false;
                                });
                                t1.Start();

                            }
                            
                        }
                        break;
                    case 0x8004:    // DBT_DEVICEREMOVECOMPLETE
                        {
                            // Acts only when a headset is open and its path no longer appears
                            // among connected devices, so removal of any other USB device is
                            // passed through untouched.
                            if (isRemovedCalled == false && mCurrentDevice != null
                                && !HIDDevice.getConnectedDevices().Any(d => d.devicePath == curDeviceInterDetails.devicePath))   // 헤드셋이 아닌 다른 장치가 제거된 경우는 무시
                            {
                                isRemovedCalled = true;

                                // Unsolicited events carry empty apiClientId and requestId,
                                // whereas replies to browser requests echo the request's values.
                                SendMessage sendmsg_dev_detach = new SendMessage()
                                {
                                    apiClientId = "",
                                    message = "Event: device detached",
                                    requestId = ""
                                };
                                DeviceInfo devdetachinfo =  new DeviceInfo();
                                devdetachinfo.deviceConnection = "USB";
                                devdetachinfo.deviceFeatures = "";
                                devdetachinfo.deviceID = 0;
                                devdetachinfo.deviceName = curDeviceInterDetails.product;

                                // The payload is a one-element list, the same shape getdevices
                                // returns.
                                ArrayList arrayList = new ArrayList();
                                arrayList.Add(devdetachinfo);

                                sendmsg_dev_detach.data = arrayList;
                                // The object is serialized to text and parsed back into a JObject
                                // because Host.SendMessage takes a JObject; every event in this
                                // class goes through the same round trip.
                                String jsonobj = JsonConvert.SerializeObject(sendmsg_dev_detach);
                                Host.SendMessage(JObject.Parse(jsonobj));

                                // Clearing the handle lets timer1_Tick find the headset again on a
                                // later tick once it is plugged back in.
                                mCurrentDevice = null;

                                // Same 500 ms debounce as on arrival, applied to the removal flag.
                                Thread t1 = new Thread(delegate ()
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Thread.Sleep(500); // 중복으로 보내지는 것을 방지하는 목적      
                                    isRemovedCalled = false;
                                });
                                t1.Start();

                            }
                        }
                        break;
                }
            }
            base.WndProc(ref m);    // pass unknown messages to base class
        }

        bool isRemoved;
        /// <summary>
        /// Debounce flags set in WndProc and cleared from background threads after 500 ms.
        /// </summary>
        bool isAddedCalled;
        bool isRemovedCalled;

        private String CallState = "";
        /// <summary>
        /// Local mirror of the call state. Ring is only set while HookOff is false, and each path
        /// that sets HookOff clears Ring, so the two are never both true.
        /// </summary>
        private bool Ring;
        private bool Mute;
        private bool HookOff;
        /// <summary>
        /// Counts headset reports received while off-hook within one 500 ms timerKeyPressCheck
        /// window; lastHookCheckByte keeps the third byte of the latest of them.
        /// </summary>
        private int keypressedcount;
        private byte lastHookCheckByte;

        public Form1()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so it replaces the Font scaling mode set there and
            // the layout is not rescaled.
            AutoScaleMode = AutoScaleMode.None;
        }

        /// <summary>
        /// Starts the browser listener in the background, then opens the headset if exactly one
        /// matching interface is connected. Unlike timer1_Tick, no attach event is sent here.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            VelbenexUtil.savelog("=== Form1_Load ===");

            // Task or Thread
            Task.Factory.StartNew(() =>
            {
                Host = new MyHost();
                Host.SupportedBrowsers.Add(ChromiumBrowser.GoogleChrome);
                Host.SupportedBrowsers.Add(ChromiumBrowser.MicrosoftEdge);
                Host.processReceivedMessage += Host_processReceivedMessage;
                Host.Listen();
                Application.Exit();     // 예기치않는 종료처리
            });

            devices = HIDDevice.getConnectedDevices();
            if (devices.Length > 0)
            {
                var count = 0;

                // Only the first match is kept, but all matches are counted. For example, two
                // matching headsets give a count of 2, nothing is opened, and timer1_Tick keeps
                // retrying until one is unplugged.
                foreach (HIDDevice.interfaceDetails d in devices)
                {
                    if (velbenexNames.Any(d.product.Contains))
                    {
                        if (count == 0)
                        {
                            curDeviceInterDetails = d;
                        }
                        count = count + 1;
                    }
                }

                // True only when count is exactly 1.
                if (count <= 1 && count != 0)
                {
                    HookOff = false;
                    mCurrentDevice = new HIDDevice(curDeviceInterDetails.devicePath, true);
                    // The headset's reports are routed to device_dataReceived.
                    mCurrentDevice.dataReceived += new HIDDevice.dataReceivedEvent(device_dataReceived);
                    isRemoved = false;
                    // Registers this window for device-change notifications using the headset's
                    // interface class GUID, which feeds the WM_DEVICECHANGE handling in WndProc.
                    UsbNotification.RegisterUsbDeviceNotification(this.Handle, curDeviceInterDetails.InterfaceClassGuid);
                }
            }
        }

        /// <summary>
        /// Fires every 1000 ms from startup. If the window has been restored or maximized, the app
        /// quits; otherwise, while no headset is open, it repeats the Form1_Load search.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            if (this.WindowState != FormWindowState.Minimized)
            {
                this.WindowState = FormWindowState.Minimized;
                timer1.Stop();
                Application.Exit();
            }

            if (mCurrentDevice == null)
            {
                devices = HIDDevice.getConnectedDevices();
                if (devices.Length > 0)
                {
                    var count = 0;

                    foreach (HIDDevice.interfaceDetails d in devices)
                    {
                        if (velbenexNames.Any(d.product.Contains))
                        {
                            if (count == 0)
                            {
                                curDeviceInterDetails = d;
                            }
                            count = count + 1;
                        }
                    }

                    // On success it also resets Ring and Mute and tells the browser a device was
                    // attached, using the same payload shape as the detach event.
                    if (count <= 1 && count != 0)
                    {
                        HookOff = false;
                        Ring = false;
                        Mute = false;
                        mCurrentDevice = new HIDDevice(curDeviceInterDetails.devicePath, true);
                        mCurrentDevice.dataReceived +=
                            new HIDDevice.dataReceivedEvent(device_dataReceived);
                        isRemoved = false;
                        UsbNotification.RegisterUsbDeviceNotification(Handle, curDeviceInterDetails.InterfaceClassGuid);


                        SendMessage sendmsg_dev_attach = new SendMessage()
                        {
                            apiClientId = "",
                            message = "Event: device attached",
                            requestId = ""
                        };
                        DeviceInfo devattachinfo = new DeviceInfo();
                        devattachinfo.deviceConnection = "USB";
                        devattachinfo.deviceFeatures = "";
                        devattachinfo.deviceID = 0;
                        devattachinfo.deviceName = curDeviceInterDetails.product;

                        ArrayList arrayList = new ArrayList();
                        arrayList.Add(devattachinfo);

                        sendmsg_dev_attach.data = arrayList;


                        String jsonobj = JsonConvert.SerializeObject(sendmsg_dev_attach);
                        Host.SendMessage(JObject.Parse(jsonobj));
                    }
                }
            }
        }
        
        // recive from Hid.Dll
        void device_dataReceived(Byte[] message)
        {
            // Reads message[0] through message[2] directly, so each report must be at least three
            // bytes long.
            VelbenexUtil.savelog(String.Format("Hook OFF Received Msg {0} {1} {2}", message[0], message[1], message[2]));
            // Reading the field once into a local means the null check and the path test below see
            // the same handle.
            HIDDevice device = mCurrentDevice;  // UI 쓰레드에서 장치 제거시 null이 될 수 있음
            // Reports are acted on only when the open handle's device path contains one of these
            // two vid_ substrings; reports from other matched devices are logged and dropped.
            if (device == null || !(device.productInfo.devicePath.Contains("vid_2ea1") || device.productInfo.devicePath.Contains("vid_3015"))) {
                return;
            }
            // While off-hook, reports are not decoded here. They are counted, and the first one
            // starts the 500 ms timerKeyPressCheck window, which decides between a mute toggle and
            // a hang-up.
            if (HookOff) {
                if(keypressedcount == 0)
                {
                    // Invoke runs the start on the form's thread, which the Windows Forms timer
                    // and its Tick belong to; the call waits until the UI thread has run it.
                    this.Invoke((MethodInvoker)delegate {
                        timerKeyPressCheck.Start();
                    });
                }               
                keypressedcount++;
                lastHookCheckByte = message[2];
                return;   // hook off일때 키패드로 들어온것은 허용함
            }



            // When idle and ringing, any report answers the call: the ring indicator goes off, the
            // hook indicator goes on, and an acceptcall event is sent. Reports arriving while
            // neither ringing nor off-hook are ignored.
            if (Ring)
            {
                Ring = false;
                LEDRingFunc(false);

                HookOff = true;
                LEDHookOffFunc(true);

                SendMessage sendmsg = new SendMessage()
                {
                    apiClientId = "",
                    message = "Event: acceptcall",
                    requestId = ""
                };
                DeviceStatus status = new DeviceStatus();
                status.activeDevice = true;
                status.buttonInData = true;
                status.deviceID = 1;
                status.isOffHook = false;
                status.ringing = true;
                status.translatedInData = 1;

                sendmsg.data = status;
                                
                String jsonobj = JsonConvert.SerializeObject(sendmsg);
                Host.SendMessage(JObject.Parse(jsonobj));
            }
        }

        /// <summary>
        /// Dispatches one browser command by exact, case-sensitive match on its message field;
        /// unknown commands are ignored. Query commands reply with the request's apiClientId and
        /// requestId echoed back, while state commands send nothing and only update the flags and
        /// LEDs.
        /// </summary>
        private void Host_processReceivedMessage(JObject data)
        {
            // Message received from Browser
            RecvMessage recMsg = JsonConvert.DeserializeObject<RecvMessage>
                (data.ToString());
            
            if (recMsg.message.Equals("getversion"))
            {
                SendMessage sendmsg = new SendMessage()
                {
                    apiClientId = recMsg.apiClientId,
                    message = "Event: Version 0.5",
                    requestId = recMsg.requestId
                };
                VelbenexVersion dasanversion = new VelbenexVersion();
                dasanversion.version = "1.0";
                dasanversion.version_chromehost = "1.0"; // 정확한 정보가 아님. 닷브릿지v2 부터 정보를 읽어가지 않기 때문에 제공하지 않아도 됨
                dasanversion.version_nativesdk = "0.0";// 정확한 정보가 아님. 닷브릿지v2 부터 정보를 읽어가지 않기 때문에 제공하지 않아도 됨

                sendmsg.data = dasanversion;
                
                String jsonobj = JsonConvert.SerializeObject(sendmsg);
                Host.SendMessage(JObject.Parse(jsonobj));
            }
            else if (recMsg.message.Equals("getinstallinfo"))
            {
                SendMessage sendmsg = new SendMessage()
                {
                    apiClientId = recMsg.apiClientId,
                    message = "Event: getinstallinfo",
                    requestId = recMsg.requestId
                };
                InstallInfo installinfo = new InstallInfo();
                installinfo.chromehost_logpath = "";
                installinfo.version_chromehost = "1.0"; // 정확한 정보가 아님. 닷브릿지v2 부터 정보를 읽어가지 않기 때문에 제공하지 않아도 됨
                installinfo.version_nativesdk = "0.0";// 정확한 정보가 아님. 닷브릿지v2 부터 정보를 읽어가지 않기 때문에 제공하지 않아도 됨

                sendmsg.data = installinfo;

                String jsonobj = JsonConvert.SerializeObject(sendmsg);
                Host.SendMessage(JObject.Parse(jsonobj));
            }
            else if (recMsg.message.Equals("getdevices"))
            {
                SendMessage sendmsg = new SendMessage();
                sendmsg.apiClientId = recMsg.apiClientId;
                
                // With a headset open, the list holds one entry and the message names it;
                // otherwise an empty list is sent, so the payload is still an array.
                if (mCurrentDevice != null)
                {
                    sendmsg.message = "Event: devices 0," + curDeviceInterDetails.product;
                    DeviceInfo attachinfo = new DeviceInfo();
                    attachinfo.deviceConnection = "USB";
                    attachinfo.deviceFeatures = "";
                    attachinfo.deviceID = 0;
                    attachinfo.deviceName = curDeviceInterDetails.product;

                    ArrayList arrayList = new ArrayList();
                    arrayList.Add(attachinfo);

                    sendmsg.data = arrayList;
                }
                else
                {
                    sendmsg.message = "Event: devices ";
                    ArrayList arrayList = new ArrayList();
                    sendmsg.data = arrayList;
                }                               

                sendmsg.requestId = recMsg.requestId;

                String jsonobj = JsonConvert.SerializeObject(sendmsg);
                Host.SendMessage(JObject.Parse(jsonobj));
            }
            else if (recMsg.message.Equals("currentState"))
            {
                // args arrives as an untyped object, so it is turned back into JSON text with
                // ToString and parsed into CurrentState.
                CurrentState current_state = JsonConvert.DeserializeObject<CurrentState>
                    (recMsg.args.ToString());
                
                // A ringing state takes precedence, and the hook and mute fields are ignored for
                // this message; ringing is only shown when idle.
                if (current_state.isRing)
                {
                    if(!Ring && !HookOff)
                    {
                        Ring = true;
                        LEDRingFunc(true);
                    }
                }
                else
                {               
                    // Hook is reconciled before mute, so that mute, which only applies off-hook,
                    // sees the new hook state. Example: an idle device receives isOffHook true and
                    // isMute true. The hook branch sets HookOff and clears Mute; then isMute
                    // differs from Mute and HookOff is now true, so mute turns on within the same
                    // message.
                    if (current_state.isOffHook != HookOff)
                    {
                        if(!HookOff)
                        {
                            Ring = false;
                            HookOff = true;
                            LEDHookOffFunc(HookOff);
                            Mute = false;               // off-hook이 되면 mute는 항상 0이 되어야 한다. 자바에서 이부분을 명확하게 처리 하지 않아서 추가함
                            LEDMuteFunc(Mute);
                        }
                        else if(HookOff)
                        {  
                            Mute = false;               // onhook일때는 mute는 기본적으로 꺼짐
                            LEDMuteFunc(false);
                            HookOff = false;
                            LEDHookOffFunc(HookOff);
                        }
                    }
                    // Mute changes are dropped while on-hook, so an on-hook state with isMute true
                    // leaves Mute false.
                    if (current_state.isMute != Mute)
                    {
                        if (current_state.isMute)
                        {
                            if (HookOff)
                            {
                                Mute = true;
                                LEDMuteFunc(true);
                            }
                        }
                        else
                        {
                            if (HookOff)
                            {
                                Mute = false;
                                LEDMuteFunc(false);
                            }
                        }
                    }
                }
            }
            else if (recMsg.message.Equals("ring"))   // StartRinging
            {
                // Ignored during a call, so a second incoming ring does not light the ring
                // indicator over an active call.
                if (!HookOff)
                {
                    Ring = true;
                    LEDRingFunc(true);
                }
            }
            else if (recMsg.message.Equals("offhook")) // Hook OFF
            {
                if (!HookOff)
                {
                    Ring = false;
                    HookOff = true;
                    LEDHookOffFunc(HookOff);
                    Mute = false;
                    LEDMuteFunc(Mute);
                }
            }
            else if (recMsg.message.Equals("onhook")) // Hook ON
            {
                // While ringing, onhook only stops the ring; otherwise an active call is hung up,
                // with mute cleared before the hook indicator.
                if (Ring)
                {
                    Ring = false;
                    LEDRingFunc(false);
                }
                else if (HookOff)
                {
                    Mute = false;               // onhook일때는 mute는 기본적으로 꺼짐
                    LEDMuteFunc(false);
                    HookOff = false;
                    LEDHookOffFunc(HookOff);
                }
            }
            else if (recMsg.message.Equals("mute")) // MuteOn
            {
                if (HookOff)
                {
                    Mute = true;
                    LEDMuteFunc(true);
                }
            }
            else if (recMsg.message.Equals("unmute"))   // MuteOff
            {
                if (HookOff)
                {
                    Mute = false;
                    LEDMuteFunc(false);
                }
            }         
        }

        /// <summary>
        /// Sends a three-byte output report. Byte 0 picks the indicator (3 here, 2 and 4 in the two
        /// methods below), byte 1 is 1 for on or 0 for off, and byte 2 stays 0. With no headset
        /// open it does nothing, so the flags can still change without a device.
        /// </summary>
        private void LEDMuteFunc(bool mute)
        {
            if (mCurrentDevice != null)
            {
                byte[] writeBuf = new byte[3];
                writeBuf[0] = 3;

                if (mute)
                {
                    writeBuf[1] = 1;
                }
                else
                {
                    writeBuf[1] = 0;
                }

                mCurrentDevice.write(writeBuf);
            }
        }

        /// <summary>
        /// Hook indicator, first byte 2; same layout and null guard as LEDMuteFunc.
        /// </summary>
        private void LEDHookOffFunc(bool hookoff)
        {
            if (mCurrentDevice != null)
            {
                byte[] writeBuf = new byte[3];                   
                writeBuf[0] = 2;

                if (hookoff)
                {
                    writeBuf[1] = 1;
                }
                else
                {
                    writeBuf[1] = 0;
                }

                mCurrentDevice.write(writeBuf);
            }
        }

        /// <summary>
        /// Ring indicator, first byte 4; same layout and null guard as LEDMuteFunc.
        /// </summary>
        private void LEDRingFunc(bool ring)
        {
            if (mCurrentDevice != null)
            {
                byte[] writeBuf = new byte[3];
                writeBuf[0] = 4;

                if (ring)
                {
                    writeBuf[1] = 1;
                }
                else
                {
                    writeBuf[1] = 0;
                }

                mCurrentDevice.write(writeBuf);
            }
        }

        /// <summary>
        /// The test buttons mirror the browser commands and also write to the event label and log
        /// box. Only HookOn, HookOff, MuteOn and MuteOff send events to the browser.
        /// </summary>
        private void btnRingOn_Click(object sender, EventArgs e)    // it's just test
        {
            if(!HookOff)
            {
                Ring = true;
                lbEvent.Text = "Ring on";
                LEDRingFunc(true);
                richTextBox1.AppendText("Ring on\n");
            }            
        }

        /// <summary>
        /// Clears both Ring and HookOff but writes only the ring indicator, and sends no event.
        /// </summary>
        private void btnRingOff_Click(object sender, EventArgs e)
        {
                Ring = false;
                HookOff = false;
                lbEvent.Text = "Ring off";
                LEDRingFunc(false);
                richTextBox1.AppendText("Ring off\n");
        }

        /// <summary>
        /// Acts only during a call. Mute is cleared before hanging up, and an endcall event is sent
        /// with the same payload as the key-press hang-up in timerKeyPressCheck_Tick.
        /// </summary>
        private void btnHookOn_Click(object sender, EventArgs e)
        {
            if (HookOff)
            {
                Mute = false;   // HookOn 일때 Mute 에러 수정
                LEDMuteFunc(Mute);

                lbEvent.Text = "Hook on";
                HookOff = false;
                LEDHookOffFunc(HookOff);
                richTextBox1.AppendText("Hook on\n");

                SendMessage sendmsg = new SendMessage()
                {
                    apiClientId = "",
                    message = "Event: endcall",
                    requestId = ""
                };
                DeviceStatus status = new DeviceStatus();
                status.activeDevice = true;
                status.buttonInData = true;
                status.deviceID = 1;
                status.isOffHook = true;
                status.ringing = false;
                status.translatedInData = 1;

                sendmsg.data = status;

                String jsonobj = JsonConvert.SerializeObject(sendmsg);
                richTextBox1.AppendText("Send Message : ");
                richTextBox1.AppendText(jsonobj + "\n");
                Host.SendMessage(JObject.Parse(jsonobj));
            }
        }

        /// <summary>
        /// Only answers a ringing call; when idle and not ringing, pressing it does nothing.
        /// </summary>
        private void btnHookOff_Click(object sender, EventArgs e)
        {
            if (!HookOff)
            {
                if (Ring)
                {
                    Ring = false;
                    lbEvent.Text = "Hook off";
                    HookOff = true;
                    LEDHookOffFunc(HookOff);
                    richTextBox1.AppendText("Hook off\n");

                    Mute = false;   // HookOff 일때 Mute 에러 수정
                    LEDMuteFunc(Mute);

                    SendMessage sendmsg = new SendMessage()
                    {
                        apiClientId = "",
                        message = "Event: acceptcall",
                        requestId = ""
                    };
                    DeviceStatus status = new DeviceStatus();
                    status.activeDevice = true;
                    status.buttonInData = true;
                    status.deviceID = 1;
                    status.isOffHook = false;
                    status.ringing = true;
                    status.translatedInData = 1;

                    sendmsg.data = status;

                    String jsonobj = JsonConvert.SerializeObject(sendmsg);
                    richTextBox1.AppendText("Send Message : ");
                    richTextBox1.AppendText(jsonobj + "\n");
                    Host.SendMessage(JObject.Parse(jsonobj));

                }
                          
                
            }
        }
       
        /// <summary>
        /// The mute buttons act only off-hook and send the same mute or unmute event that the
        /// double key press produces.
        /// </summary>
        private void btnMuteOn_Click(object sender, EventArgs e)
        {
            if (HookOff)
            {
                lbEvent.Text = "Mute on";
                Mute = true;
                LEDMuteFunc(true);
          

                SendMessage sendmsg = new SendMessage()
                {
                    apiClientId = "",
                    message = "Event: mute",
                    requestId = ""
                };
                DeviceStatus status = new DeviceStatus();
                status.activeDevice = true;
                status.buttonInData = true;
                status.deviceID = 1;
                status.isOffHook = false;
                status.ringing = false;
                status.translatedInData = 1;

                sendmsg.data = status;

                String jsonobj = JsonConvert.SerializeObject(sendmsg);
                if (this.richTextBox1.InvokeRequired)
                {

                    richTextBox1.AppendText("Send Message : ");
                    richTextBox1.AppendText(jsonobj + "\n");
                }
                else
                {
                    richTextBox1.AppendText("Send Message : ");
                    richTextBox1.AppendText(jsonobj + "\n");     
                }

                Host.SendMessage(JObject.Parse(jsonobj));
            }
        }

        private void btnMuteOff_Click(object sender, EventArgs e)
        {
            if (HookOff)
            {
                lbEvent.Text = "Mute off";
                Mute = false;
                LEDMuteFunc(false);

                SendMessage sendmsg = new SendMessage()
                {
                    apiClientId = "",
                    message = "Event: unmute",
                    requestId = ""
                };
                DeviceStatus status = new DeviceStatus();
                status.activeDevice = true;
                status.buttonInData = true;
                status.deviceID = 1;
                status.isOffHook = false;
                status.ringing = false;
                status.translatedInData = 1;

                sendmsg.data = status;

                String jsonobj = JsonConvert.SerializeObject(sendmsg);
                if (this.richTextBox1.InvokeRequired)
                {
                    
                    richTextBox1.AppendText("Send Message : ");
                    richTextBox1.AppendText(jsonobj + "\n");
                }
                else
                {
                    richTextBox1.AppendText("Send Message : ");
                    richTextBox1.AppendText(jsonobj + "\n");
                }

                Host.SendMessage(JObject.Parse(jsonobj));
            }
        }

        /// <summary>
        /// Runs once, 500 ms after the first off-hook key report, and classifies the burst by its
        /// count. Example: two reports toggle Mute and send mute or unmute; one report whose third
        /// byte is 0 hangs up and sends endcall; any other count or byte sends nothing. The counter
        /// is reset and the timer stopped in every case, so the next report opens a new window.
        /// </summary>
        private void timerKeyPressCheck_Tick(object sender, EventArgs e)
        {
            if (keypressedcount == 2)
            {
                // This path flips only the flag and sends the event; it writes no mute indicator
                // report.
                Mute = !Mute;
                SendMessage sendmsg = new SendMessage()
                {
                    apiClientId = "",
                    requestId = ""
                };
                if (Mute)
                {
                    sendmsg.message = "Event: mute";
                }
                else
                {
                    sendmsg.message = "Event: unmute";
                }

                DeviceStatus status = new DeviceStatus();
                status.activeDevice = true;
                status.buttonInData = true;
                status.deviceID = 1;
                status.isOffHook = false;
                status.ringing = false;
                status.translatedInData = 1;

                sendmsg.data = status;

                String jsonobj = JsonConvert.SerializeObject(sendmsg);
                Host.SendMessage(JObject.Parse(jsonobj));
            }
            else if (keypressedcount == 1 && lastHookCheckByte == 0)
            {
                HookOff = false;
                LEDHookOffFunc(HookOff);
                SendMessage sendmsg = new SendMessage()
                {
                    apiClientId = "",
                    message = "Event: endcall",
                    requestId = ""
                };
                DeviceStatus status = new DeviceStatus();
                status.activeDevice = true;
                status.buttonInData = true;
                status.deviceID = 1;
                status.isOffHook = true;
                status.ringing = false;
                status.translatedInData = 1;

                sendmsg.data = status;

                String jsonobj = JsonConvert.SerializeObject(sendmsg);
                Host.SendMessage(JObject.Parse(jsonobj));
            }
            keypressedcount = 0;
            timerKeyPressCheck.Stop();
        }

        /// <summary>
        /// Every 2000 ms while the timer runs, reports the current HookOff as a devlog event; the
        /// other status fields are fixed.
        /// </summary>
        private void timer2_Tick(object sender, EventArgs e)
        {
            SendMessage sendmsg = new SendMessage()
            {
                apiClientId = "",
                message = "Event: devlog",
                requestId = ""
            };
            DeviceStatus status = new DeviceStatus();
            status.activeDevice = true;
            status.buttonInData = true;
            status.deviceID = 1;
            status.isOffHook = HookOff;
            status.ringing = false;
            status.translatedInData = 1;

            sendmsg.data = status;

            String jsonobj = JsonConvert.SerializeObject(sendmsg);
            Host.SendMessage(JObject.Parse(jsonobj));
        }

        // System Function
        protected override void Dispose(bool disposing)
        {
            // The designer container owns the three timers, so disposing it stops them along with
            // the form.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Designer layout. timer1 starts enabled at 1000 ms, while timerKeyPressCheck (500 ms) and
        /// timer2 (2000 ms) stay disabled until started. The form begins minimized with no border
        /// or taskbar button.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.btnRingOn = new System.Windows.Forms.Button();
            this.btnRingOff = new System.Windows.Forms.Button();
            this.btnHookOn = new System.Windows.Forms.Button();
            this.btnHookOff = new System.Windows.Forms.Button();
            this.btnMuteOn = new System.Windows.Forms.Button();
            this.btnMuteOff = new System.Windows.Forms.Button();
            this.lbDeviceName = new System.Windows.Forms.Label();
            this.lbEvent = new System.Windows.Forms.Label();
            this.timerKeyPressCheck = new System.Windows.Forms.Timer(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.timer2 = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.richTextBox1.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.richTextBox1.Location = new System.Drawing.Point(10, 9);
            this.richTextBox1.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(491, 341);
            this.richTextBox1.TabIndex = 0;
            this.richTextBox1.Text = "";
            // 
            // btnRingOn
            // 
            this.btnRingOn.Location = new System.Drawing.Point(523, 74);
            this.btnRingOn.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnRingOn.Name = "btnRingOn";
            this.btnRingOn.Size = new System.Drawing.Size(135, 42);
            this.btnRingOn.TabIndex = 1;
            this.btnRingOn.Text = "RingOn";
            this.btnRingOn.UseVisualStyleBackColor = true;
            this.btnRingOn.Click += new System.EventHandler(this.btnRingOn_Click);
            // 
            // btnRingOff
            // 
            this.btnRingOff.Location = new System.Drawing.Point(672, 74);
            this.btnRingOff.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnRingOff.Name = "btnRingOff";
            this.btnRingOff.Size = new System.Drawing.Size(135, 42);
            this.btnRingOff.TabIndex = 2;
            this.btnRingOff.Text = "RingOff";
            this.btnRingOff.UseVisualStyleBackColor = true;
            this.btnRingOff.Click += new System.EventHandler(this.btnRingOff_Click);
            // 
            // btnHookOn
            // 
            this.btnHookOn.Location = new System.Drawing.Point(523, 130);
            this.btnHookOn.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnHookOn.Name = "btnHookOn";
            this.btnHookOn.Size = new System.Drawing.Size(135, 42);
            this.btnHookOn.TabIndex = 3;
            this.btnHookOn.Text = "HookOn";
            this.btnHookOn.UseVisualStyleBackColor = true;
            this.btnHookOn.Click += new System.EventHandler(this.btnHookOn_Click);
            // 
            // btnHookOff
            // 
            this.btnHookOff.Location = new System.Drawing.Point(672, 130);
            this.btnHookOff.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnHookOff.Name = "btnHookOff";
            this.btnHookOff.Size = new System.Drawing.Size(135, 42);
            this.btnHookOff.TabIndex = 4;
            this.btnHookOff.Text = "HookOff";
            this.btnHookOff.UseVisualStyleBackColor = true;
            this.btnHookOff.Click += new System.EventHandler(this.btnHookOff_Click);
            // 
            // btnMuteOn
            // 
            this.btnMuteOn.Location = new System.Drawing.Point(523, 187);
            this.btnMuteOn.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnMuteOn.Name = "btnMuteOn";
            this.btnMuteOn.Size = new System.Drawing.Size(135, 42);
            this.btnMuteOn.TabIndex = 5;
            this.btnMuteOn.Text = "MuteOn";
            this.btnMuteOn.UseVisualStyleBackColor = true;
            this.btnMuteOn.Click += new System.EventHandler(this.btnMuteOn_Click);
            // 
            // btnMuteOff
            // 
            this.btnMuteOff.Location = new System.Drawing.Point(672, 187);
            this.btnMuteOff.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.btnMuteOff.Name = "btnMuteOff";
            this.btnMuteOff.Size = new System.Drawing.Size(135, 42);
            this.btnMuteOff.TabIndex = 6;
            this.btnMuteOff.Text = "MuteOff";
            this.btnMuteOff.UseVisualStyleBackColor = true;
            this.btnMuteOff.Click += new System.EventHandler(this.btnMuteOff_Click);
            // 
            // lbDeviceName
            // 
            this.lbDeviceName.AutoSize = true;
            this.lbDeviceName.Font = new System.Drawing.Font("Gulim", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(129)));
            this.lbDeviceName.Location = new System.Drawing.Point(520, 9);
            this.lbDeviceName.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbDeviceName.Name = "lbDeviceName";
            this.lbDeviceName.Size = new System.Drawing.Size(98, 16);
            this.lbDeviceName.TabIndex = 7;
            this.lbDeviceName.Text = "DeviceName";
            // 
            // lbEvent
            // 
            this.lbEvent.AutoSize = true;
            this.lbEvent.Location = new System.Drawing.Point(520, 258);
            this.lbEvent.Margin = new System.Windows.Forms.Padding(2, 0, 2, 0);
            this.lbEvent.Name = "lbEvent";
            this.lbEvent.Size = new System.Drawing.Size(38, 12);
            this.lbEvent.TabIndex = 8;
            this.lbEvent.Text = "label1";
            // 
            // timerKeyPressCheck
            // 
            this.timerKeyPressCheck.Interval = 500;
            this.timerKeyPressCheck.Tick += new System.EventHandler(this.timerKeyPressCheck_Tick);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // timer2
            // 
            this.timer2.Interval = 2000;
            this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(835, 360);
            this.Controls.Add(this.lbEvent);
            this.Controls.Add(this.lbDeviceName);
            this.Controls.Add(this.btnMuteOff);
            this.Controls.Add(this.btnMuteOn);
            this.Controls.Add(this.btnHookOff);
            this.Controls.Add(this.btnHookOn);
            this.Controls.Add(this.btnRingOff);
            this.Controls.Add(this.btnRingOn);
            this.Controls.Add(this.richTextBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(2, 3, 2, 3);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form1";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Obnotia Chrome Extension App  Version 1.1.1";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }       
        #endregion

        /// <summary>
        /// Owns the timers created in InitializeComponent; released in Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Button btnRingOn;
        private System.Windows.Forms.Button btnRingOff;
        private System.Windows.Forms.Button btnHookOn;
        private System.Windows.Forms.Button btnHookOff;
        private System.Windows.Forms.Button btnMuteOn;
        private System.Windows.Forms.Button btnMuteOff;
        private System.Windows.Forms.Label lbDeviceName;
        private System.Windows.Forms.Label lbEvent;
        private System.Windows.Forms.Timer timerKeyPressCheck;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Timer timer2;
    }
}
