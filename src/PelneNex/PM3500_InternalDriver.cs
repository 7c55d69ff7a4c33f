/*
 * Talks to the power meter through a USB serial chip driven by the FTD2XX native library.
 * D2XXAccess wraps that library's listing calls to enumerate attached chips by index, description,
 * serial number or location, and fills public lists that callers read after each listing call.
 * PM3500_InternalDriver builds on CommBase. Its Initialize checks the port, configures 9600 baud
 * with no handshake and opens it. Bytes arrive through OnRxChar, which assembles LF-terminated
 * lines and hands them through DataEvent to GotString. SendString sends a command, blocks on
 * WaitARE until GotString signals, then returns and clears the stored reply.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;

using ZalriNor;

namespace ZalriNor
{
    /// <summary>
    /// Holds library constants and P/Invoke declarations; each listing call refills public
    /// ArrayLists on the instance, so results must be read from those fields before the next
    /// listing call clears them.
    /// </summary>
    class D2XXAccess
    {
        //Desciptors are a read-only 16 chr strings, null padded
        public const string UsbDescriptor = "3500 Power Meter";
        public const string UnprogrammedDeviceDescriptor = "USB <-> Serial";
        /// <summary>
        /// Baud rates are passed to FT_SetBaudRate as plain integers, so each constant equals its
        /// rate.
        /// </summary>
        public const uint FT_BAUD_300 = 300;
        public const uint FT_BAUD_600 = 600;
        public const uint FT_BAUD_1200 = 1200;
        public const uint FT_BAUD_2400 = 2400;
        public const uint FT_BAUD_4800 = 4800;
        public const uint FT_BAUD_9600 = 9600;
        public const uint FT_BAUD_14400 = 14400;
        public const uint FT_BAUD_19200 = 19200;
        public const uint FT_BAUD_38400 = 38400;
        public const uint FT_BAUD_57600 = 57600;
        public const uint FT_BAUD_115200 = 115200;
        public const uint FT_BAUD_230400 = 230400;
        public const uint FT_BAUD_460800 = 460800;
        public const uint FT_BAUD_921600 = 921600;

        /// <summary>
        /// The FT_LIST_* flags sit in the top bits and are ORed with one FT_OPEN_* value to pick
        /// what a by-index listing returns; for example FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION
        /// is 0x40000002.
        /// </summary>
        public const uint FT_LIST_NUMBER_ONLY = 0x80000000;
        public const uint FT_LIST_BY_INDEX = 0x40000000;
        public const uint FT_LIST_ALL = 0x20000000;

        public const uint FT_OPEN_BY_SERIAL_NUMBER = 1;
        public const uint FT_OPEN_BY_DESCRIPTION = 2;
        public const uint FT_OPEN_BY_LOCATION = 4;

        public const byte FT_BITS_8 = 8;
        public const byte FT_BITS_7 = 7;
        public const byte FT_BITS_6 = 6;
        public const byte FT_BITS_5 = 5;

        /// <summary>
        /// Stop-bit and parity values are codes, not counts: FT_STOP_BITS_2 is 2 but FT_STOP_BITS_1
        /// is 0.
        /// </summary>
        public const byte FT_STOP_BITS_1 = 0;
        public const byte FT_STOP_BITS_1_5 = 1;
        public const byte FT_STOP_BITS_2 = 2;

        public const byte FT_PARITY_NONE = 0;
        public const byte FT_PARITY_ODD = 1;
        public const byte FT_PARITY_EVEN = 2;
        public const byte FT_PARITY_MARK = 3;
        public const byte FT_PARITY_SPACE = 4;

        /// <summary>
        /// Each flow-control mode is a distinct bit in the high byte.
        /// </summary>
        public const ushort FT_FLOW_NONE = 0x0000;
        public const ushort FT_FLOW_RTS_CTS = 0x0100;
        public const ushort FT_FLOW_DTR_DSR = 0x0200;
        public const ushort FT_FLOW_XON_XOFF = 0x0400;

        public const byte FT_PURGE_RX = 1;
        public const byte FT_PURGE_TX = 2;

        public const uint FT_EVENT_RXCHAR = 1;
        public const uint FT_EVENT_MODEM_STATUS = 2;

        /// <summary>
        /// Mirrors the library's status codes; members after FT_OK = 0 rely on implicit sequential
        /// numbering, so inserting or reordering members would shift every later value and misread
        /// the returned status.
        /// </summary>
        private enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR,
            FT_INSUFFICIENT_RESOURCES,
            FT_INVALID_PARAMETER,
            FT_INVALID_BAUD_RATE,
            FT_DEVICE_NOT_OPENED_FOR_ERASE,
            FT_DEVICE_NOT_OPENED_FOR_WRITE,
            FT_FAILED_TO_WRITE_DEVICE,
            FT_EEPROM_READ_FAILED,
            FT_EEPROM_WRITE_FAILED,
            FT_EEPROM_ERASE_FAILED,
            FT_EEPROM_NOT_PRESENT,
            FT_EEPROM_NOT_PROGRAMMED,
            FT_INVALID_ARGS,
            FT_OTHER_ERROR
        };

        //wrapper around D2XX library functions
        [DllImport("FTD2XX.dll")]
        unsafe private static extern FT_STATUS FT_ListDevices(
            void * pvArg1,
            void * pvArg2,
            uint dwFlags);
        /// <summary>
        /// The FT_ListDevices overloads differ only in marshalling: two pointers for the count
        /// query, an index plus a buffer pointer for strings, and an index plus a ref uint for a
        /// location.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        unsafe private static extern FT_STATUS FT_ListDevices(
            uint Arg1,
            void * pvArg2,
            uint dwFlags);
        [DllImport("FTD2XX.dll")]
        unsafe private static extern FT_STATUS FT_ListDevices(
            uint Arg1,
            ref uint Arg2,
            uint dwFlags);

        /// <summary>
        /// Device handles are carried as uint in every declaration that takes one.
        /// </summary>
        [DllImport("FTD2XX.dll")]
        unsafe private static extern FT_STATUS FT_Open(
            uint uiPort,
            ref uint ftHandle);

        [DllImport("FTD2XX.dll")]
        unsafe private static extern FT_STATUS FT_OpenEx(
            void * pvArg1,
            uint dwFlags,
            ref uint ftHandle);
        [DllImport("FTD2XX.dll")]
        unsafe private static extern FT_STATUS FT_Close(
            uint ftHandle);
        [DllImport("FTD2XX.dll")]
        unsafe private static extern FT_STATUS FT_Read(
            uint ftHandle,
            void * lpBuffer,
            uint dwBytesToRead,
            ref uint lpdwBytesReturned);
        [DllImport("FTD2XX.dll")]
        unsafe private static extern FT_STATUS FT_Write(
            uint ftHandle,
            void * lpBuffer,
            uint dwBytesToWrite,
            ref uint lpdwBytesWritten);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBaudRate(
            uint ftHandle,
            uint dwBaudRate);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDataCharacteristics(
            uint ftHandle,
            byte uWordLength,
            byte uStopBits,
            byte uParity);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetFlowControl(
            uint ftHandle,
            char usFlowControl,
            byte uXon,
            byte uXoff);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDtr(uint ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ClrDtr(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetRts(uint ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ClrRts(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetModemStatus(
            uint ftHandle,
            ref uint lpdwModemStatus);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetChars(
            uint ftHandle,
            byte uEventCh,
            byte uEventChEn,
            byte uErrorCh,
            byte uErrorChEn);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_Purge(
            uint ftHandle,
            uint dwMask);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetTimeouts(
            uint ftHandle,
            uint dwReadTimeout,
            uint dwWriteTimeout);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetQueueStatus(
            uint ftHandle,
            ref uint lpdwAmountInRxQueue);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBreakOn(uint ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBreakOff(uint ftHandle);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetStatus(
            uint ftHandle,
            ref uint lpdwAmountInRxQueue,
            ref uint lpdwAmountInTxQueue,
            ref uint lpdwEventStatus);
        [DllImport("FTD2XX.dll")]
        unsafe private static extern FT_STATUS FT_SetEventNotification(
            uint ftHandle,
            uint dwEventMask,
            void * pvArg);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_ResetDevice(uint ftHandle);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetDivisor(uint ftHandle, char usDivisor);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetLatencyTimer(uint ftHandle, ref byte pucTimer);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetLatencyTimer(uint ftHandle, byte ucTimer);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_GetBitMode(uint ftHandle, ref byte pucMode);

        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetBitMode(uint ftHandle, byte ucMask, byte ucEnable);
        [DllImport("FTD2XX.dll")]
        private static extern FT_STATUS FT_SetUSBParameters(
            uint ftHandle,
            UInt32 dwInTransferSize,
            UInt32 dwOutTransferSize);

        /// <summary>
        /// DevicesListedByNumber, DevicesListedByName and DevicesListedByLocation are refilled by
        /// ListUnopenDevices; MasterDeviceList is refilled only by
        /// ListProgrammedAndUnprogrammedDevices.
        /// </summary>
        public ArrayList DevicesListedByNumber = new ArrayList();
        public ArrayList DevicesListedByName = new ArrayList();
        public ArrayList DevicesListedByLocation = new ArrayList();
        public ArrayList MasterDeviceList = new ArrayList();
        private ArrayList TempList = new ArrayList();

        /// <summary>
        /// Set by each public listing method just before it calls ListUnopenDevices, and compared
        /// there by exact value to choose which list to fill.
        /// </summary>
        protected uint dwListDescFlags;

        public const string UnprogammedDeviceListName = "Unprogrammed USB chip";
        public const string UnrecognizedDeviceListName = "Unrecognized USB device";

        internal D2XXAccess()
        {}

        /// <summary>
        /// Numbers devices without querying any strings: after this call DevicesListedByNumber
        /// holds 0 through count-1, so three chips give 0, 1, 2.
        /// </summary>
        public bool ListDevicesByNumber()
        {
            dwListDescFlags = FT_LIST_ALL;
            return ListUnopenDevices();
        }
        public bool ListDevicesBySerialNumber()
        {
            dwListDescFlags = FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER;
            return ListUnopenDevices();
        }
        public bool ListDevicesByDescription()
        {
            dwListDescFlags = FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION;
            return ListUnopenDevices();
        }
        /// <summary>
        /// Fills DevicesListedByLocation with one uint for each device whose location query
        /// succeeds.
        /// </summary>
        public bool ListDevicesByLocation()
        {
            dwListDescFlags = FT_LIST_BY_INDEX | FT_OPEN_BY_LOCATION;
            return ListUnopenDevices();
        }

        /// <summary>
        /// Queries the device count, then for each index records either the index, a location, or a
        /// NUL-trimmed description or serial string, depending on dwListDescFlags. Returns true on
        /// every path. If the count query fails, all three lists stay empty. A failing per-index
        /// query just skips that device, so list positions need not match device indexes.
        /// </summary>
        unsafe private bool ListUnopenDevices()
        {
            FT_STATUS ftStatus = FT_STATUS.FT_OTHER_ERROR;
            uint NumDevs, index;
            uint Location = 0;
            byte[] pvArg = new byte[64];
            void * buffer;

            // Cleared first so results from a previous listing never mix with this one;
            // MasterDeviceList is not touched here.
            DevicesListedByNumber.Clear();
            DevicesListedByName.Clear();
            DevicesListedByLocation.Clear();
            // NumDevs is a stack local, so its address can be taken without a fixed block.
            buffer = &NumDevs;
            // FT_LIST_NUMBER_ONLY writes the number of attached devices into NumDevs.
            ftStatus = FT_ListDevices(buffer, null, FT_LIST_NUMBER_ONLY);

            if (ftStatus == FT_STATUS.FT_OK)
            {
                if (dwListDescFlags == FT_LIST_ALL)
                {
                    for (index = 0; index < NumDevs; index++)
                        DevicesListedByNumber.Add(index);
                }
                else
                {
                    for (index = 0; index < NumDevs; index++)
                    {
                        // Zeroed for each device so a shorter string is NUL-terminated and no
                        // bytes of the previous device's string remain after it.
                        for (int j = 0; j < pvArg.Length; j++)
                            pvArg[j] = 0;
                        // fixed pins pvArg so the library can write into it while the garbage
                        // collector cannot move it.
                        fixed (byte * buffer2 = pvArg)
                        {
                            // Exact equality: only the flag value set by ListDevicesByLocation
                            // takes this branch.
                            if (dwListDescFlags == (FT_LIST_BY_INDEX | FT_OPEN_BY_LOCATION))
                            {
                                //required in order to retrieve device location information 
                                ftStatus = FT_ListDevices(index, ref Location, dwListDescFlags);
                                if (ftStatus == FT_STATUS.FT_OK)
                                    DevicesListedByLocation.Add(Location);
                            }
                            else
                            {
                                // Serves both serial-number and description listings; the library
                                // writes the chosen string into the pinned 64-byte buffer.
                                ftStatus = FT_ListDevices(index, buffer2, dwListDescFlags);
                                if (ftStatus == FT_STATUS.FT_OK)
                                    DevicesListedByName.Add(FormatDescriptor(pvArg));
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Builds MasterDeviceList from the serial numbers of devices whose description equals
        /// UsbDescriptor. For each index it reads the description and compares it after trimming
        /// NULs. On a match it queries the same index again for its serial number. Devices with any
        /// other description, or whose serial query fails, are left out. Overwrites dwListDescFlags
        /// as a side effect and returns true on every path.
        /// </summary>
        public unsafe bool ListProgrammedAndUnprogrammedDevices()
        {
            FT_STATUS ftStatus = FT_STATUS.FT_OTHER_ERROR;
            uint NumDevs, i;
            byte[] pvArg = new byte[64]; //Called this way to avoid exception
            MasterDeviceList.Clear();

            void * buffer;
            buffer = &NumDevs;
            //Need to do a basic list first get NumDevs
            ftStatus = FT_ListDevices(buffer, null, FT_LIST_NUMBER_ONLY);
            if (ftStatus == FT_STATUS.FT_OK)
            {
                for (i = 0; i < NumDevs; i++)
                {
                    for (int j = 0; j < pvArg.Length; j++)
                        pvArg[j] = 0;
                    fixed (byte * buffer2 = pvArg)
                    {
                        dwListDescFlags = FT_LIST_BY_INDEX | FT_OPEN_BY_DESCRIPTION;
                        ftStatus = FT_ListDevices(i, buffer2, dwListDescFlags);
                        if (ftStatus == FT_STATUS.FT_OK)
                        {
                            string desc = FormatDescriptor(pvArg);

                            // Case-sensitive ordinal comparison against the full descriptor text,
                            // after NUL padding has been trimmed.
                            if (desc.Equals(UsbDescriptor))
                            {
                                // Zeroed again because the description is still in the buffer, and
                                // a shorter serial would otherwise keep its tail.
                                for (int j = 0; j < pvArg.Length; j++)
                                    pvArg[j] = 0;
                                ftStatus = FT_ListDevices(i, buffer2, FT_LIST_BY_INDEX | FT_OPEN_BY_SERIAL_NUMBER);
                                if (ftStatus == FT_STATUS.FT_OK)
                                {
                                    string strOutput = FormatDescriptor(pvArg);
                                    MasterDeviceList.Add(strOutput);
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Decodes the whole buffer as ASCII and strips NUL characters from both ends only. A
        /// 64-byte buffer holding "3500 Power Meter" followed by 48 zero bytes returns "3500 Power
        /// Meter"; an all-zero buffer gives an empty string.
        /// </summary>
        private string FormatDescriptor(byte[] ByteArray)
        {
            string strCntrlChrs = "\0";
            string strVal;
            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            strVal = ascii.GetString(ByteArray, 0, ByteArray.Length);
            return strVal.Trim(strCntrlChrs.ToCharArray());
        }

        /// <summary>
        /// Same decoding as FormatDescriptor, but adds to DevicesListedByName only when the trimmed
        /// text is non-empty.
        /// </summary>
        private void AddToDeviceList(byte [] bArray)
        {
            string strValue, strTrimmedString;
            string strCntrlChrs = "\0";
            System.Text.ASCIIEncoding ascii = new System.Text.ASCIIEncoding();
            strValue = ascii.GetString(bArray, 0, bArray.Length);
            strTrimmedString = strValue.Trim(strCntrlChrs.ToCharArray());
            if (strTrimmedString != "") DevicesListedByName.Add(strTrimmedString);
        }
    }

    /// <summary>
    /// Meter driver on top of CommBase, where a reply is one LF-terminated line delivered through
    /// DataEvent; SendString pairs each command with that reply.
    /// </summary>
    public class PM3500_InternalDriver : CommBase
    {
        /// <summary>
        /// Static, so every instance reports the same value through GoodCalValue.
        /// </summary>
        static byte lclGoodCalValue = 255;

        public byte GoodCalValue
        {
            get { return lclGoodCalValue; }
        }

        /// <summary>
        /// The getter reads ComPortName as a decimal number, so "0001234" gives 1234; text that
        /// does not parse shows a message box and yields 0. The setter writes the number as seven
        /// zero-padded digits, so 42 becomes "0000042".
        /// </summary>
        public int SerialNumber
        {
            get 
            {
                try
                {
                    return Convert.ToInt32(ComPortName);
                }
                catch
                {
                    MessageBox.Show("Tried to convert SN string to int!");
                    return 0;
                }
            }
            set { ComPortName = value.ToString("0000000"); }
        }

        /// <summary>
        /// Built in Initialize and returned by CommSettings; it stays null if Initialize returns
        /// early.
        /// </summary>
        CommBase.CommBaseSettings m_comm_settings;
        int BaudRate = 9600;
        CommBase.Handshake ThisHandShake = Handshake.none;
        /// <summary>
        /// Holds the port name, or a seven-digit serial when set through SerialNumber.
        /// </summary>
        public string ComPortName = "";
        /// <summary>
        /// Set true only after Open in Initialize; nothing in this class sets it back to false.
        /// </summary>
        public bool PortOpen = false;
        /// <summary>
        /// Collects received characters until LF and is emptied after each completed line.
        /// </summary>
        StringBuilder m_data_builder;
        System.Text.ASCIIEncoding m_ascii;

        private delegate void DataHandler(string data);

        /// <summary>
        /// Reply handoff: GotString writes PpmMessage and MessageReceived, then sets WaitARE;
        /// SendString reads and resets both after WaitForReply returns.
        /// </summary>
        string PpmMessage = "";
        bool MessageReceived = false;
        Thread WaitThread;
        /// <summary>
        /// Auto-reset, so one Set releases one wait and the event then returns to unsignalled.
        /// </summary>
        AutoResetEvent WaitARE = new AutoResetEvent(false);

        /// <summary>
        /// Connects at once through Initialize.
        /// </summary>
        public PM3500_InternalDriver(string InComPortName)
        {
            ComPortName = InComPortName;
            Initialize();            
        }

        /// <summary>
        /// Does not open the port; a caller sets ComPortName or SerialNumber and then calls
        /// Initialize. The spy window starts only when UseSerialSpy is on and mySpy is still null.
        /// </summary>
        public PM3500_InternalDriver()
        {
            //popup spy window
            if (UseSerialSpy && mySpy == null)
                SpyWindowStart();
        }

        /// <summary>
        /// If IsDeviceAvailable reports anything but available, shows the status and returns with
        /// the port unopened and PortOpen still false.
        /// </summary>
        public void Initialize()
        {
            PortStatus myStatus = IsDeviceAvailable(ComPortName, PortNameIsSerialNumber);
            if (myStatus != PortStatus.available)
            {
                MessageBox.Show("Could not connect to device; PortStatus=" + myStatus);
                return;
            }
            
            m_comm_settings = new CommBase.CommBaseSettings();
            m_comm_settings.SetStandard(ComPortName, BaudRate, ThisHandShake);
            m_data_builder = new StringBuilder();
            m_ascii = new System.Text.ASCIIEncoding();
            // Attached before Open so that any line completed once the port is open reaches
            // GotString instead of being dropped by the null check in onData.
            DataEvent = new DataHandler(GotString);

            Open();

            PortOpen = true;
        }

        /// <summary>
        /// Blocks the caller until a reply line arrives or the user cancels the timeout dialog.
        /// After a cancel the port is closed and the returned text is whatever PpmMessage holds at
        /// that point. Both reply fields are reset before returning so the next call starts clean.
        /// </summary>
        public string SendString(string InputString)
        {
            Send(InputString);

            //waits for the message to be received, up to 60000 ms per attempt
            WaitForReply();

            string lclOutput = PpmMessage;
            PpmMessage = "";
            MessageReceived = false;

            sg.Set();
            return lclOutput;
        }

        /// <summary>
        /// Holds the line in break for 500 ms, then releases it.
        /// </summary>
        public void SendBreak()
        {
            Break = true;
            Thread.Sleep(500); //guaranteed to be less than 5 sec
            Break = false;
        }

        private event DataHandler DataEvent;
        /// <summary>
        /// Raises DataEvent only if a handler is attached; with none attached, the line is
        /// discarded.
        /// </summary>
        private void onData(string data)
        {
            if (DataEvent != null)
                DataEvent(data);
        }

        /// <summary>
        /// Stores the line and the flag before signalling WaitARE, so the waiting thread sees both
        /// once it wakes.
        /// </summary>
        void GotString(string data)
        {
            MessageReceived = true;
            PpmMessage = data;
            WaitARE.Set();
        }

        protected override CommBaseSettings CommSettings()
        {
            return m_comm_settings;
        }

        /// <summary>
        /// The LF itself is never stored, but a CR before it stays in the string; bytes 'O', 'K',
        /// CR, LF hand "OK\r" to onData.
        /// </summary>
        internal override void OnRxChar(byte ch)
        {
            //this method fires on every received char
            //the next line is activated when the LF is received
            //the string is re-constructed and the GotString method,
            //the data event, is fired
            if (ch == 10) //received LF signals end of comm
            {
                InMsgComplete++;
                onData(m_data_builder.ToString());
                // Setting Length to 0 empties the builder for the next line.
                m_data_builder.Length = 0;
            }
            else
                m_data_builder.Append((char)ch);         
        }

        /// <summary>
        /// Shows a message box, stops the receive thread while waiting at most 100 ms for it to
        /// end, and clears rxThread before rethrowing e.
        /// </summary>
        protected override void OnRxException(Exception e)
        {
            MessageBox.Show("Dalsatec3500.cs OnRxException called");

            if (rxThread != null)
            {
                rxThread.Abort();
                rxThread.Join( 100 );
                rxThread = null;
            }
            throw e;
        }

        /// <summary>
        /// Waits on WaitARE in 60-second attempts. A timeout, or a wake-up with MessageReceived
        /// still false, shows a Retry/Cancel box that defaults to Cancel. Retry waits another 60
        /// seconds; Cancel closes the port and returns. A wake-up with MessageReceived true returns
        /// at once.
        /// </summary>
        private void WaitForReply()
        {
            DialogResult myResult;
            int LclWaitTime = 60000; //3500 moves are slow!

            WaitThread = Thread.CurrentThread;
            while (true)
            {
                bool ret = WaitARE.WaitOne(LclWaitTime, false);
                if (ret == false)
                {
                    myResult = MessageBox.Show("Dalsatec 3500 WaitForReply timed out", "3500 Timeout",
                        MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                    if (myResult == DialogResult.Retry)
                    {
                        continue;
                    }
                    else
                        Close();
                }
                else if (MessageReceived == false)
                {
                    myResult = MessageBox.Show("Dalsatec 3500 WaitForReply timed out", "3500 Timeout",
                        MessageBoxButtons.RetryCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                    if (myResult == DialogResult.Retry)
                    {
                        continue;
                    }
                    else
                        Close();
                }
                break;
            }
        }

        /// <summary>
        /// Maps a requested range index 0 to 6 onto three values: 0 and 1 give 0, 2 and 3 give 1,
        /// and 4 to 6 give 2. Anything else gives -1; for example, Range 5 yields 2.
        /// </summary>
        public int GetDiodeRange(int Range)
        {
            int lclRange;

            switch (Range)
            {
                case 0: //autorange
                    lclRange = 0;
                    break;
                case 1: //1 V
                    lclRange = 0; //goes to 1.5 V
                    break;
                case 2: //100 mV
                    lclRange = 1;
                    break;
                case 3: //15 mV
                    lclRange = 1;
                    break;
                case 4: //10 mV, must be subGHz cal factor
                    lclRange = 2;
                    break;
                case 5: //1.5 mV, must be subGHz cal factor
                    lclRange = 2;
                    break;
                case 6: //-40 dBm, must be subGHz cal factor
                    lclRange = 2;
                    break;
                default:
                    lclRange = -1;
                    break;
            }

            return lclRange;
        }
    }
}
