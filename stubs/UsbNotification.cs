// Stand-in for Windows' RegisterDeviceNotification (user32): when any device of the class (any file in
// HEADSETS, see HIDDevice.cs) is removed, delivers WM_DEVICECHANGE with DBT_DEVICEREMOVECOMPLETE to the
// registered window's WndProc, on the window's own thread, as Windows would.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Brivator
{
    public static class UsbNotification
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private static IntPtr window;

        public static void RegisterUsbDeviceNotification(IntPtr windowHandle, Guid interfaceClassGuid)
        {
            if (window == IntPtr.Zero)
            {
                new Thread(watchDevices) { IsBackground = true }.Start();
            }
            window = windowHandle;
        }

        private static void watchDevices()
        {
            string[] before = HIDDevice.getConnectedDevices().Select(d => d.devicePath).ToArray();
            while (true)
            {
                Thread.Sleep(20);
                string[] now = HIDDevice.getConnectedDevices().Select(d => d.devicePath).ToArray();
                if (before.Except(now).Any())
                {
                    deviceRemoved();
                }
                before = now;
            }
        }

        private static void deviceRemoved()
        {
            Control control = Control.FromHandle(window);
            if (control == null)
            {
                return;
            }
            MethodInfo wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
            control.BeginInvoke((MethodInvoker)delegate
            {
                wndProc.Invoke(control, new object[] { Message.Create(window, WM_DEVICECHANGE, (IntPtr)DBT_DEVICEREMOVECOMPLETE, IntPtr.Zero) });
            });
        }
    }
}
