/*
 * Drives a serial device through the D2XX FT_W32_* calls, with derived classes supplying the port
 * settings and consuming each received byte. Open opens the device and configures it as 8N1 binary
 * with a 100 ms read timeout, then starts a background thread that reads one byte at a time and
 * hands each to OnRxChar. Send writes ASCII text, but first waits on sg, so a second Send blocks
 * until something sets sg again. Close clears online before closing the handle, so the reader
 * thread ends without an error. Traffic in both directions can be echoed, line by line, to an
 * optional spy window that runs on its own UI thread.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using ZalriNor;

namespace ZalriNor
{
    //Serial port base class: talks to the FTDI chip through the D2XX FT_W32_* calls, without overlapped I/O
    public abstract class CommBase
    {
        public enum Handshake { none }

        /// <summary>
        /// The numeric values matter: the tests read them back as the ints -1, 0 and 1.
        /// </summary>
        public enum PortStatus { absent = -1, unavailable = 0, available = 1 }

        public class CommBaseSettings
        {
            /// <summary>
            /// Holds a serial number or a description, depending on PortNameIsSerialNumber.
            /// </summary>
            public string port;
            public int baudRate;
            public Handshake handshake;

            public void SetStandard(string Port, int Baud, Handshake Hs)
            {
                port = Port;
                baudRate = Baud;
                handshake = Hs;
            }
        }

        /// <summary>
        /// With only the total constant set, a one-byte read returns after this long with Count 0
        /// if nothing arrived.
        /// </summary>
        const uint RxTimeout = 100; //ms, so the receive thread sees a close

        /// <summary>
        /// The spy test sets this only around constructing a meter and then finds the spy window
        /// open.
        /// </summary>
        public static bool UseSerialSpy = false;
        /// <summary>
        /// Shared by all ports; it is set and cleared on the spy thread and read from serial
        /// threads.
        /// </summary>
        protected static SerialSpy mySpy = null;

        protected Thread rxThread = null;
        protected AutoResetEvent sg = new AutoResetEvent(true); //set once a reply is taken
        protected int InMsgComplete = 0;
        /// <summary>
        /// Chooses how Open and the one-argument IsDeviceAvailable identify the device.
        /// </summary>
        protected bool PortNameIsSerialNumber = true;

        private IntPtr hPort = Win32Com.INVALID_HANDLE_VALUE;
        private volatile bool online = false;
        private StringBuilder spyLine = new StringBuilder();

        protected abstract CommBaseSettings CommSettings();

        internal abstract void OnRxChar(byte ch);

        protected abstract void OnRxException(Exception e);

        public PortStatus IsDeviceAvailable(string Name)
        {
            return IsDeviceAvailable(Name, PortNameIsSerialNumber);
        }

        /// <summary>
        /// Gives absent when the name is not in the device list and unavailable when the name is
        /// listed but cannot be opened. The test shows the second case while another meter holds
        /// the port, since the open asks for no sharing. Gives available when the open succeeds;
        /// the test handle is closed at once so the device stays free.
        /// </summary>
        public PortStatus IsDeviceAvailable(string Name, bool NameIsSerialNumber)
        {
            D2XXAccess Devices = new D2XXAccess();
            if (NameIsSerialNumber)
                Devices.ListDevicesBySerialNumber();
            else
                Devices.ListDevicesByDescription();
            if (!Devices.DevicesListedByName.Contains(Name))
                return PortStatus.absent;

            IntPtr hTest = CreateFile(Name, NameIsSerialNumber);
            if (hTest == Win32Com.INVALID_HANDLE_VALUE)
                return PortStatus.unavailable;
            D2xx_Win32.FT_W32_CloseHandle(hTest);
            return PortStatus.available;
        }

        private static IntPtr CreateFile(string Name, bool NameIsSerialNumber)
        {
            uint OpenBy = NameIsSerialNumber ? D2xx_Win32.FT_OPEN_BY_SERIAL_NUMBER : D2xx_Win32.FT_OPEN_BY_DESCRIPTION;
            return D2xx_Win32.FT_W32_CreateFile(Name, Win32Com.GENERIC_READ | Win32Com.GENERIC_WRITE, 0, IntPtr.Zero,
                Win32Com.OPEN_EXISTING, D2xx_Win32.FILE_ATTRIBUTE_NORMAL | OpenBy, IntPtr.Zero);
        }

        public void Open()
        {
            CommBaseSettings cs = CommSettings();
            hPort = CreateFile(cs.port, PortNameIsSerialNumber);
            if (hPort == Win32Com.INVALID_HANDLE_VALUE)
                throw new ApplicationException("Could not open device " + cs.port);

            Win32Com.DCB dcb = new Win32Com.DCB();
            dcb.DCBlength = (uint)Marshal.SizeOf(dcb);
            // Only the binary bit is set, so no flow control or parity checking flags are on.
            dcb.Flags = Win32Com.DCB_BINARY;
            dcb.BaudRate = (uint)cs.baudRate;
            dcb.ByteSize = 8;
            dcb.Parity = Win32Com.NOPARITY;
            dcb.StopBits = Win32Com.ONESTOPBIT;
            Win32Com.COMMTIMEOUTS timeouts = new Win32Com.COMMTIMEOUTS();
            timeouts.ReadTotalTimeoutConstant = RxTimeout;
            if (!D2xx_Win32.FT_W32_SetCommState(hPort, ref dcb) || !D2xx_Win32.FT_W32_SetCommTimeouts(hPort, ref timeouts))
                throw new ApplicationException("Could not set up device " + cs.port);

            // Must be true before the thread starts, or the read loop would exit at once.
            online = true;
            rxThread = new Thread(new ThreadStart(ReceiveThread));
            rxThread.IsBackground = true;
            rxThread.Start();
        }

        public void Close()
        {
            if (hPort == Win32Com.INVALID_HANDLE_VALUE)
                return;
            // Cleared before the handle is closed, so the read that then fails sees the port is
            // offline and returns quietly.
            online = false;
            D2xx_Win32.FT_W32_CloseHandle(hPort);
            hPort = Win32Com.INVALID_HANDLE_VALUE;
            if (rxThread != null)
            {
                // Join waits at most about one read timeout for the loop to notice.
                rxThread.Join();
                rxThread = null;
            }
        }

        public unsafe void Send(string OutString)
        {
            // sg starts set, so the first Send goes straight through; after that each Send
            // consumes the signal.
            sg.WaitOne();
            Spy("> " + OutString.TrimEnd('\r', '\n'));
            // Characters outside ASCII are sent as '?'.
            byte[] OutBytes = Encoding.ASCII.GetBytes(OutString);
            uint Written = 0;
            bool ok;
            fixed (byte* p = OutBytes)
                ok = D2xx_Win32.FT_W32_WriteFile(hPort, (IntPtr)p, (uint)OutBytes.Length, ref Written, IntPtr.Zero);
            if (!ok)
            {
                // Restores the signal on failure; otherwise every later Send would block forever.
                sg.Set();
                throw new ApplicationException("Could not write to device");
            }
        }

        public bool Break
        {
            // Write-only: true holds the line in break and false releases it.
            set { D2xx_Win32.FT_W32_EscapeCommFunction(hPort, value ? Win32Com.SETBREAK : Win32Com.CLRBREAK); }
        }

        private void ReceiveThread()
        {
            byte[] InByte = new byte[1];
            uint Count;
            try
            {
                while (online)
                {
                    if (!D2xx_Win32.FT_W32_ReadFile(hPort, InByte, 1, out Count, IntPtr.Zero))
                    {
                        if (!online)
                            return; //closed
                        throw new ApplicationException("Could not read from device");
                    }
                    // Count 0 means the timeout passed with no data; the loop then checks online
                    // again.
                    if (Count == 1)
                    {
                        SpyReceived(InByte[0]);
                        OnRxChar(InByte[0]);
                    }
                }
            }
            catch (Exception e)
            {
                // Any read failure while online ends the thread after being reported here.
                OnRxException(e);
            }
        }

        /// <summary>
        /// Collects bytes until a line feed (10), then logs the line with a "&lt; " prefix. For
        /// example, 'O','K','\r',10 logs "&lt; OK\r". Only the receive thread calls this, so
        /// spyLine is not shared.
        /// </summary>
        private void SpyReceived(byte ch)
        {
            if (ch != 10)
            {
                spyLine.Append((char)ch);
                return;
            }
            Spy("< " + spyLine);
            spyLine.Length = 0;
        }

        private static void Spy(string line)
        {
            // A local copy keeps the FormClosed handler from nulling mySpy between the check and
            // the call.
            SerialSpy spy = mySpy;
            if (spy != null)
                spy.AddLine(line);
        }

        //opens the serial spy window on a thread of its own; it keeps the program running until it is closed
        protected void SpyWindowStart()
        {
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread spyThread = new Thread(delegate ()
            {
                mySpy = new SerialSpy();
                mySpy.Load += delegate { shown.Set(); };
                mySpy.FormClosed += delegate { mySpy = null; };
                Application.Run(mySpy);
            });
            // WinForms needs a single-threaded apartment for its message loop.
            spyThread.SetApartmentState(ApartmentState.STA);
            spyThread.Start();
            // Load comes after the window handle exists, so lines sent once this returns are not
            // dropped by AddLine.
            shown.WaitOne();
        }

        protected class SerialSpy : Form
        {
            private TextBox log = new TextBox();

            public SerialSpy()
            {
                Text = "Serial spy";
                log.Multiline = true;
                log.ReadOnly = true;
                log.ScrollBars = ScrollBars.Vertical;
                log.Dock = DockStyle.Fill;
                Controls.Add(log);
            }

            /// <summary>
            /// BeginInvoke queues the append on the window's thread without blocking the serial
            /// thread. Lines that arrive before the handle exists are dropped.
            /// </summary>
            public void AddLine(string line)
            {
                if (IsHandleCreated)
                    BeginInvoke(new MethodInvoker(delegate { log.AppendText(line + Environment.NewLine); }));
            }
        }
    }
}
