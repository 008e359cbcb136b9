using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using GUI.Controllers;
using RtmFitter.CalnoFen;

namespace RtmFitter.Tests
{
    /// <summary>
    /// Opens the protocol on a line as MainContext.LeerGlobalConfig does: the saved setup names
    /// the line, AppGlobal reads it into a new SerialCommunication, and the protocol takes
    /// AppGlobal's timeout and retries. test.sh starts the device stand-in on /dev/ttyUSB_RTM.
    /// </summary>
    sealed class Device : IDisposable
    {
        public const string Line = "/dev/ttyUSB_RTM";
        public SerialCommunication sc;
        public CalnoFenProtocol protocol;
        Process silentLine;

        public Device(string line = Line)
        {
            SerialCommunication saved = new SerialCommunication();
            saved.sp = new SerialPort(line);
            AppGlobal.Timeout = CalnoFenProtocol.DefaultTimeout;
            AppGlobal.ReintentosPorTimeout = CalnoFenProtocol.DefaultReintentosPorTimeout;
            AppGlobal.WriteAppSerialPortSetup(saved);
            Settings.Refresh();

            sc = new SerialCommunication();
            AppGlobal.ReadAppSerialPortSetup(sc);
            sc.open();
            protocol = new CalnoFenProtocol(sc, AppGlobal.Timeout, AppGlobal.ReintentosPorTimeout);
        }

        /// <summary>
        /// A line of its own with nothing answering on it; its far end is returned open, so a
        /// test can write what the device would.
        /// </summary>
        public static Device Silent(out SerialPort farEnd)
        {
            File.Delete("/tmp/rtm-silent");
            File.Delete("/tmp/rtm-silent-far");
            Process socat = Process.Start("socat", "pty,raw,echo=0,link=/tmp/rtm-silent pty,raw,echo=0,link=/tmp/rtm-silent-far");
            while (!File.Exists("/tmp/rtm-silent") || !File.Exists("/tmp/rtm-silent-far"))
                Thread.Sleep(50);
            farEnd = new SerialPort("/tmp/rtm-silent-far");
            farEnd.Open();
            Device d = new Device("/tmp/rtm-silent");
            d.silentLine = socat;
            return d;
        }

        /// <summary>
        /// Answers, on the far end of a silent line, each request with an empty success reply
        /// delayMs after it came. It stops when the line closes.
        /// </summary>
        public static void Respond(SerialPort farEnd, int delayMs)
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        byte[] req = new byte[5];
                        for (int n = 0; n < 5; ) n += farEnd.Read(req, n, 5 - n);
                        int len = (req[1] == 'S' || req[1] == 'A') ? 0 : req[4];
                        for (int n = 0; n < len; ) n += farEnd.Read(new byte[len], 0, len - n);
                        Thread.Sleep(delayMs);
                        byte[] r = { (byte)'*', req[1], 0, 0, 0 };
                        farEnd.Write(r, 0, r.Length);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            sc.close();
            if (silentLine != null)
            {
                silentLine.Kill();
                silentLine.WaitForExit();
            }
        }
    }
}
