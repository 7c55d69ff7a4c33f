/*
 * Wraps the FTD2XX driver library for two jobs: Win32-style serial calls on a device handle, and
 * reading or programming the device's EEPROM configuration block. E2Safe holds the configuration
 * as a managed copy with string fields, and the Set and Get methods edit and read it. E2Data is
 * the native-layout struct handed to the driver. LoadStructureFromDevice fills E2Data through four
 * pinned 64-byte buffers and converts it into E2Safe. StoreStructureToDevice encodes E2Safe's
 * strings into fresh buffers, rebuilds E2Data and programs the device, so the usual order is load,
 * edit, store. The static methods work only on a handle and touch neither field.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using ZalriNor;


namespace ZalriNor
{
    public partial class D2xx_Win32
    {

        #region ================ D2XX Constants ================

        /// <summary>
        /// Open-selection flags, one distinct bit each (0x01, 0x02, 0x04), so each can be tested on
        /// its own in a combined value.
        /// </summary>
        internal const uint FT_OPEN_BY_SERIAL_NUMBER = 0x01;
        internal const uint FT_OPEN_BY_DESCRIPTION = 0x02;
        internal const uint FT_OPEN_BY_LOCATION = 0x04;

        internal const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// Purge flags combine by bitwise OR for FT_W32_PurgeComm; for example PURGE_TXCLEAR |
        /// PURGE_RXCLEAR gives 0x0C, which clears both queues without aborting pending operations.
        /// </summary>
        internal const uint PURGE_TXABORT = 0x00000001;
        internal const uint PURGE_RXABORT = 0x00000002;
        internal const uint PURGE_TXCLEAR = 0x00000004;
        internal const uint PURGE_RXCLEAR = 0x00000008;

        #endregion

        #region ================ DLL IMPORT FUNCTIONS ================

        /// <summary>
        /// Returns the device handle that every other FT_W32 and FT_ call in this class takes as
        /// ftHandle. With no CharSet given, the DllImport default marshals lpFileName as an ANSI
        /// string.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern IntPtr FT_W32_CreateFile(string lpFileName,
                                                        uint dwDesiredAccess,
                                                        uint dwShareMode,
                                                        IntPtr lpSecurityAttributes,
                                                        uint dwCreationDisposition,
                                                        uint dwFlagsAndAttributes,
                                                        IntPtr hTemplateFile);

        /// <summary>
        /// Releases a handle from FT_W32_CreateFile; the IntPtr must not be passed to any other
        /// call afterwards.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_CloseHandle(IntPtr ftHandle);

        /// <summary>
        /// The DCB goes in and comes back by reference, so the driver overwrites the caller's
        /// struct with the current port settings.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_GetCommState(IntPtr ftHandle, 
                                                            ref Win32Com.DCB lpDCB);

        /// <summary>
        /// Declared out, so the driver writes the whole COMMTIMEOUTS struct and the caller need not
        /// initialise it.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_GetCommTimeOuts(IntPtr ftHandle, 
                                                               out Win32Com.COMMTIMEOUTS lpCommTimeouts);

        /// <summary>
        /// [In] ref marshals the DCB to the driver only; changes the driver makes are not copied
        /// back.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_SetCommState(IntPtr ftHandle, 
                                                            [In] ref Win32Com.DCB lpDCB);

        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_SetCommTimeouts(IntPtr ftHandle, 
                                                               [In] ref Win32Com.COMMTIMEOUTS lpCommTimeouts);

        /// <summary>
        /// Asks the driver for receive and transmit queue sizes in bytes, dwInQueue and dwOutQueue
        /// respectively.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_SetupComm(IntPtr ftHandle, uint dwInQueue, uint dwOutQueue);

        /// <summary>
        /// The buffer is a raw IntPtr, so the caller must supply unmanaged or pinned memory holding
        /// at least nNumberOfBytesToWrite bytes; the count actually sent comes back through
        /// lpNumberOfBytesWritten.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_WriteFile(IntPtr ftHandle,
                                                         IntPtr lpBuffer,
                                                         uint nNumberOfBytesToWrite,
                                                         ref uint lpNumberOfBytesWritten,
                                                         IntPtr lpOverlapped);

        /// <summary>
        /// dwEvtMask selects which port events FT_W32_WaitCommEvent reports.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
        internal static extern bool FT_W32_SetCommMask(IntPtr ftHandle, uint dwEvtMask);

        /// <summary>
        /// Both the event mask and the overlapped block are raw pointers, so the caller provides
        /// memory that must stay valid until the wait completes.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_WaitCommEvent(IntPtr ftHandle,
                                                             IntPtr lpEvtMask,
                                                             IntPtr lpOverlapped);

        /// <summary>
        /// [Out] copies the filled array back after the call; nNumberOfBytesToRead must not exceed
        /// lpBuffer.Length, and nNumberOfBytesRead gives how many bytes are valid.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_ReadFile(IntPtr ftHandle,
                                                        [Out] byte[] lpBuffer,
                                                        uint nNumberOfBytesToRead,
                                                        out uint nNumberOfBytesRead,
                                                        IntPtr lpOverlapped);

        /// <summary>
        /// dwFunc picks a single line-control action to apply to the port.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_EscapeCommFunction(IntPtr ftHandle,
                                                                  uint dwFunc);

        /// <summary>
        /// lpModemStat receives the modem status line bits as a single uint.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_GetCommModemStatus(IntPtr ftHandle,
                                                                  out uint lpModemStat);

        /// <summary>
        /// This overload returns bool and writes the transferred byte count to an out uint; bWait
        /// chooses blocking until completion.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_GetOverlappedResult(IntPtr ftHandle,
                                                                   IntPtr lpOverlapped,
                                                                   out uint nNumberOfBytesTransferred,
                                                                   bool bWait);

        /// <summary>
        /// Two overloads exist for this entry point: this one takes the status block as a raw
        /// pointer, so IntPtr.Zero skips it, while the next fills a managed COMSTAT.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_ClearCommError(IntPtr ftHandle,
                                                              out uint lpErrors,
                                                              IntPtr lpStat);

        /// <summary>
        /// Same native function as the overload above, with COMSTAT marshalled out as a struct
        /// instead of a pointer.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_ClearCommError(IntPtr ftHandle,
                                                              out uint lpErrors,
                                                              out Win32Com.COMSTAT cs);

        /// <summary>
        /// Takes the handle, unlike Marshal.GetLastWin32Error, and returns the error the driver
        /// recorded for that device.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern int FT_W32_GetLastError(IntPtr ftHandle);

        /// <summary>
        /// Second signature for the same entry point: int result and a raw pointer for the byte
        /// count, for callers that hold the count in unmanaged memory.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
        internal static extern int FT_W32_GetOverlappedResult(IntPtr ftHandle,
                                                              IntPtr lpOverlapped,
                                                              IntPtr pBytesTransferred,
                                                              bool Wait);
        /// <summary>
        /// Returns FT_STATUS rather than bool like the FT_W32 calls; on FT_OK lpdwAmountInRxQueue
        /// holds the number of bytes waiting to be read.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
        internal static extern FT_STATUS FT_GetQueueStatus(IntPtr ftHandle,
                                                           ref uint lpdwAmountInRxQueue);

        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern FT_STATUS FT_ResetDevice(IntPtr ftHandle);

        /// <summary>
        /// dwFlags takes the PURGE_ constants above, OR'd together.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern bool FT_W32_PurgeComm(IntPtr ftHandle,
                                                         uint dwFlags);

        /// <summary>
        /// The timer value is a single byte, read by reference into pucTimer and written by value
        /// in FT_SetLatencyTimer.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern FT_STATUS FT_GetLatencyTimer(IntPtr ftHandle,
                                                                ref byte pucTimer);

        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern FT_STATUS FT_SetLatencyTimer(IntPtr ftHandle,
                                                                byte ucTimer);

        /// <summary>
        /// The driver writes the four strings into the memory the struct's byte pointers address,
        /// so those pointers must reference writable buffers before the call, as
        /// LoadStructureFromDevice arranges.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern FT_STATUS FT_EE_Read(IntPtr ftHandle,
                                                   ref FT_PROGRAM_DATA lpData);

        /// <summary>
        /// The driver reads the four strings through the struct's pointers, which must point at
        /// zero-terminated bytes for the whole call.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern FT_STATUS FT_EE_Program(IntPtr ftHandle,
                                                      ref FT_PROGRAM_DATA lpData);

        /// <summary>
        /// Reads one EEPROM word at dwWordOffset into lpwValue; DumpE2Contents calls it once per
        /// offset.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal static extern FT_STATUS FT_ReadEE(IntPtr ftHandle,
                                                  uint dwWordOffset,
                                                  out uint lpwValue);

        /// <summary>
        /// The four strings travel as separate pointer arguments here rather than only through the
        /// struct's fields.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal unsafe static extern FT_STATUS FT_EE_ReadEx(IntPtr ftHandle,
                                                                ref FT_PROGRAM_DATA lpData,
                                                                byte* Manufacturer,
                                                                byte* ManufacturerId,
                                                                byte* Description,
                                                                byte* SerialNumber);

        /// <summary>
        /// Like FT_EE_ReadEx, the strings are passed as separate pointer arguments beside the
        /// struct.
        /// </summary>
        [DllImport("FTD2XX.dll", SetLastError = true)]
            internal unsafe static extern FT_STATUS FT_EE_ProgramEx(IntPtr ftHandle,
                                                                    ref FT_PROGRAM_DATA pData,
                                                                    byte* Manufacturer,
                                                                    byte* ManufacturerId,
                                                                    byte* Description,
                                                                    byte* SerialNumber);


        #endregion

        #region ================ DATA TYPES ================

        /// <summary>
        /// Sequential layout makes the field order and widths the native layout, so reordering or
        /// resizing a field changes what the driver reads and writes. The byte pointers address
        /// zero-terminated strings held outside the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
            public struct FT_PROGRAM_DATA
            {
                internal UInt16 VendorId;
                internal UInt16 ProductId;
                internal unsafe byte* Manufacturer;
                internal unsafe byte* ManufacturerId;
                internal unsafe byte* Description;
                internal unsafe byte* SerialNumber;
                internal UInt16 MaxPower;
                internal UInt16 PnP;
                internal UInt16 SelfPowered;
                internal UInt16 RemoteWakeup;
                internal byte Rev4;
                internal byte IsoIn;
                internal byte IsoOut;
                internal byte PullDownEnable;
                internal byte SerNumEnable;
                internal byte USBVersionEnable;
                internal UInt16 USBVersion;
            }

       
        /// <summary>
        /// Managed mirror of FT_PROGRAM_DATA with strings in place of pointers; it is never passed
        /// to native code, only converted to and from by ConvertProgramStructToSafe and
        /// ConvertProgramStructToUnsafe.
        /// </summary>
        public struct FT_PROGRAM_DATA_SAFE
        {
            public UInt16 VendorId;
            public UInt16 ProductId;
            public string Manufacturer;
            public string ManufacturerId;
            public string Description;
            public string SerialNumber;
            public UInt16 MaxPower;
            public UInt16 PnP;
            public UInt16 SelfPowered;
            public UInt16 RemoteWakeup;
            public byte Rev4;
            public byte IsoIn;
            public byte IsoOut;
            public byte PullDownEnable;
            public byte SerNumEnable;
            public byte USBVersionEnable;
            public UInt16 USBVersion;
        }

        /// <summary>
        /// Members after FT_OK take implicit consecutive values, 1 for FT_INVALID_HANDLE through 17
        /// for FT_OTHER_ERROR. Status codes returned by the driver are read through this order, so
        /// inserting or removing a member shifts every later value.
        /// </summary>
        internal enum FT_STATUS : int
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
        }
        #endregion

        /// <summary>
        /// Native-layout struct passed to the driver; Load and Store reassign it, and its string
        /// pointers are set only inside their fixed blocks.
        /// </summary>
        public FT_PROGRAM_DATA E2Data = new FT_PROGRAM_DATA();
        /// <summary>
        /// Working configuration that every Set and Get method reads or writes; its strings start
        /// as null until a load or a setter fills them.
        /// </summary>
        public FT_PROGRAM_DATA_SAFE E2Safe = new FT_PROGRAM_DATA_SAFE() ;
      

        #region ================ PUBLIC FUNCTIONS ================

        public void SetVendorId(int VID)
        {
            // The cast keeps only the low 16 bits in an unchecked context, so 0x12345 becomes
            // 0x2345; the same holds for the other UInt16 setters.
            E2Safe.VendorId = (UInt16)VID;
        }

        public void SetProductId(int PID)
        {
            E2Safe.ProductId = (UInt16)PID;
        }

        public void SetManufacturer(string Mfg)
        {
            E2Safe.Manufacturer = Mfg;
        }

        public void SetManufacturerId(string MfgId)
        {
            E2Safe.ManufacturerId = MfgId;
        }

        public void SetDescription(string Desc)
        {
            E2Safe.Description = Desc;
        }

        public void SetSerialNumber(int SN)
        {
            // The "0000000" format pads to at least seven digits without truncating: 42 gives
            // "0000042" and 12345678 stays "12345678".
            string SerialString = SN.ToString("0000000");
            E2Safe.SerialNumber = SerialString;
        }

        public void SetMaxPower(int MaxPwr)
        {
            E2Safe.MaxPower = (UInt16)MaxPwr;
        }

        public void SetPnp(bool PnP)
        {
            // Flags are stored as 1 or 0; the matching getter treats any nonzero value as true, so
            // a device value of 2 reads true and is written back as 1 after a set.
            if (PnP)
                E2Safe.PnP = 1;
            else
                E2Safe.PnP = 0;
        }

        public void SetSelfPowered(bool SP)
        {
            if (SP)
                E2Safe.SelfPowered = 1;
            else
                E2Safe.SelfPowered = 0;
        }

        public void SetRemoteWakeup(bool RW)
        {
            if (RW)
                E2Safe.RemoteWakeup = 1;
            else
                E2Safe.RemoteWakeup = 0;
        }

        public void SetRev4(bool Rev4)
        {
            if (Rev4)
                E2Safe.Rev4 = 1;
            else
                E2Safe.Rev4 = 0;
        }

        public void SetIsoIn(bool IsoIn)
        {
            if (IsoIn)
                E2Safe.IsoIn = 1;
            else
                E2Safe.IsoIn = 0;
        }

        public void SetIsoOut(bool IsoOut)
        {
            if (IsoOut)
                E2Safe.IsoOut = 1;
            else
                E2Safe.IsoOut = 0;
        }

        public void SetPullDownEnable(bool PDE)
        {
            if (PDE)
                E2Safe.PullDownEnable = 1;
            else
                E2Safe.PullDownEnable = 0;
        }

        public void SetSerNumEnable(bool SNE)
        {
            if (SNE)
                E2Safe.SerNumEnable = 1;
            else
                E2Safe.SerNumEnable = 0;
        }

        public void SetUsbVersionEnable(bool UVE)
        {
            if (UVE)
                E2Safe.USBVersionEnable = 1;
            else
                E2Safe.USBVersionEnable = 0;
        }

        public void SetUsbVersion2(bool USB2)
        {
            // Stores 0x0200 when true and 0x0100 otherwise; no other value can be set through this
            // method.
            if (USB2)
                E2Safe.USBVersion = 0x0200;
            else
                E2Safe.USBVersion = 0x0100;
        }

        #region Get Configuration Values for table

        public int GetVendorId()
        {
            return E2Safe.VendorId;
        }
        public int GetProductId()
        {
            return E2Safe.ProductId;
        }
        public string GetManufacturer()
        {
            return E2Safe.Manufacturer;
        }
        public string GetManufacturerId()
        {
            return E2Safe.ManufacturerId;
        }
        public string GetDescription()
        {
            return E2Safe.Description;
        }
        public string GetSerialNumber()
        {
            return E2Safe.SerialNumber;
        }
        public int GetMaxPower()
        {
            return E2Safe.MaxPower;
        }
        public bool GetPnp()
        {
            if (E2Safe.PnP == 0)
                return false;
            else return true;
        }
        public bool GetSelfPowered()
        {
            if (E2Safe.SelfPowered == 0)
                return false;
            else return true;
        }
        public bool GetRemoteWakeup()
        {
            if (E2Safe.RemoteWakeup == 0)
                return false;
            else return true;
        }
        public bool GetRev4()
        {
            if (E2Safe.Rev4 == 0)
                return false;
            else return true;
        }
        public bool GetIsoIn()
        {
            if (E2Safe.IsoIn == 0)
                return false;
            else return true;
        }
        public bool GetIsoOut()
        {
            if (E2Safe.IsoOut == 0)
                return false;
            else return true;
        }

        public bool GetPullDownEnable()
        {
            if (E2Safe.PullDownEnable == 0)
                return false;
            else return true;
        }
        public bool GetSerNumEnable()
        {
            if (E2Safe.SerNumEnable == 0)
                return false;
            else return true;
        }
        public bool GetUsbVersionEnable()
        {
            if (E2Safe.USBVersionEnable == 0)
                return false;
            else return true;
        }
        public int GetUsbVersion()
        {
            // Returns the raw stored number, for example 0x0200 as 512, not a boolean like
            // SetUsbVersion2 takes.
            return E2Safe.USBVersion;
        }

        #endregion

        /// <summary>
        /// Returns "OK", "Eeprom not programmed", or "Error " plus the status name, such as "Error
        /// FT_DEVICE_NOT_OPENED". E2Safe is replaced whichever status comes back.
        /// </summary>
        internal unsafe string LoadStructureFromDevice(IntPtr hPort)
        {
            FT_STATUS FT_returnVal;
            
            // Each string gets 64 zeroed bytes, so a string the driver leaves untouched still ends
            // at the first byte and converts to an empty string.
            byte[] manBuffer = new byte[64];
            byte[] manIdBuffer = new byte[64];
            byte[] descBuffer = new byte[64];
            byte[] serialNumBuffer = new byte[64];

            // Pinning keeps the arrays from moving while the driver and BytePtrToString hold raw
            // pointers into them; the pointers are valid only inside this block.
            fixed (byte* mptr = &manBuffer[0])
            fixed (byte* iptr = &manIdBuffer[0])
            fixed (byte* dptr = &descBuffer[0])
            fixed (byte* sptr = &serialNumBuffer[0])
            {
                E2Data.Manufacturer = mptr;
                E2Data.ManufacturerId = iptr;
                E2Data.Description = dptr;
                E2Data.SerialNumber = sptr;
                FT_returnVal = FT_EE_Read(hPort, ref E2Data);

                // The conversion has to happen inside the fixed block, because it dereferences the
                // four pointers and the buffers may move once the block ends.
                E2Safe = ConvertProgramStructToSafe(E2Data);
            }

            if (FT_returnVal == FT_STATUS.FT_OK)
                return "OK";
            else if (FT_returnVal == FT_STATUS.FT_EEPROM_NOT_PROGRAMMED)
            {
                return ("Eeprom not programmed");
            }
            else
                return "Error " + FT_returnVal.ToString();
        }

        /// <summary>
        /// Requires all four string fields of E2Safe to be non-null, since ASCIIEncoding.GetBytes
        /// throws ArgumentNullException on a null string. Returns "OK", a write-failed message, or
        /// "Error " plus the status name.
        /// </summary>
        internal unsafe string StoreStructureToDevice(IntPtr hPort)
        {
            FT_STATUS status;
            byte[] manBuffer = new byte[64];
            byte[] manIdBuffer = new byte[64];
            byte[] descBuffer = new byte[64];
            byte[] serialNumBuffer = new byte[64];
           
            // Strings longer than 63 characters are cut so the 64th byte can hold the terminator;
            // characters outside ASCII are encoded as '?'.
            StringToByteArray(E2Safe.Manufacturer, ref manBuffer);
            StringToByteArray(E2Safe.ManufacturerId, ref manIdBuffer);
            StringToByteArray(E2Safe.Description, ref descBuffer);
       
            StringToByteArray(E2Safe.SerialNumber, ref serialNumBuffer);

            // Conversion is done before pinning because ConvertProgramStructToUnsafe builds a new
            // struct with null string pointers, which the fixed block then fills in.
            E2Data = ConvertProgramStructToUnsafe(E2Safe);

            fixed (byte* mptr = &manBuffer[0])
            fixed (byte* iptr = &manIdBuffer[0])
            fixed (byte* dptr = &descBuffer[0])
            fixed (byte* sptr = &serialNumBuffer[0])
            {
                E2Data.Manufacturer = mptr;
                E2Data.ManufacturerId = iptr;
             
                E2Data.Description = dptr;
                E2Data.SerialNumber = sptr;
                // The driver reads the strings while the buffers are still pinned; this call must
                // stay inside the fixed block.
                status = FT_EE_Program(hPort, ref E2Data);
            }

            if (status == FT_STATUS.FT_OK)
                return "OK";
            else if (status == FT_STATUS.FT_EEPROM_WRITE_FAILED)
            {
                // A write failure returns a message without a dialog; every other non-OK status
                // also shows a message box before returning.
                return ("FT_STATUS: Eeprom Write Failed");
            }
            else
            {
                System.Windows.Forms.MessageBox.Show("Burn USB Eeprom failed in StoreStructureToDevice");
                return "Error " + status.ToString();
            }
        }
        #endregion
        #region ================ PRIVATE FUNCTIONS ================
        /// <summary>
        /// Copies the numeric fields and reads each string up to its first zero byte, so all four
        /// pointers must be non-null and point at zero-terminated memory.
        /// </summary>
        private unsafe FT_PROGRAM_DATA_SAFE ConvertProgramStructToSafe(FT_PROGRAM_DATA UnsafeData)
        {
            return new FT_PROGRAM_DATA_SAFE()
            {
                VendorId = UnsafeData.VendorId,
                ProductId = UnsafeData.ProductId,
                MaxPower = UnsafeData.MaxPower,
                PnP = UnsafeData.PnP,
                SelfPowered = UnsafeData.SelfPowered,
                RemoteWakeup = UnsafeData.RemoteWakeup,
                Rev4 = UnsafeData.Rev4,
                IsoIn = UnsafeData.IsoIn,
                IsoOut = UnsafeData.IsoOut,
                PullDownEnable = UnsafeData.PullDownEnable,
                SerNumEnable = UnsafeData.SerNumEnable,
                USBVersionEnable = UnsafeData.USBVersionEnable,
                USBVersion = UnsafeData.USBVersion,

                Manufacturer = BytePtrToString(UnsafeData.Manufacturer),

                ManufacturerId = BytePtrToString(UnsafeData.ManufacturerId),

                Description = BytePtrToString(UnsafeData.Description),

                SerialNumber = BytePtrToString(UnsafeData.SerialNumber)
            };
        }


       /// <summary>
       /// Turns every byte into one char, zeros included, so {65, 0, 66} becomes "A\0B" rather than
       /// stopping at the zero.
       /// </summary>
       private string ByteArrayToString(byte[] InString)
       {

           System.Text.StringBuilder InputStr = new System.Text.StringBuilder("");

           int arraySize = InString.Length;

           for (int i = 0; i < arraySize; i++)
           {
               InputStr.Append((char)InString[i]);
           }
           return InputStr.ToString();
        }
        /// <summary>
        /// Walks forward until a zero byte and casts each byte straight to a char; for bytes {72,
        /// 105, 0} the result is "Hi". With no zero byte in range it keeps reading past the buffer.
        /// </summary>
        private unsafe string BytePtrToString(byte* InString)
       {
           System.Text.StringBuilder InputStr = new System.Text.StringBuilder("");

           byte* cptr = InString;
          
           while (*cptr != 0)
           {
             InputStr.Append((char)(*cptr));
              cptr++;
           }
           return InputStr.ToString();
       }
       /// <summary>
       /// Each string field gets its own block from Marshal.AllocHGlobal via StringToBytePtr;
       /// whoever holds the returned struct owns those four blocks, which only Marshal.FreeHGlobal
       /// releases.
       /// </summary>
       private unsafe FT_PROGRAM_DATA ConvertProgramStructToUnsafe_Old(FT_PROGRAM_DATA_SAFE SafeData)
       {
           return new FT_PROGRAM_DATA()
           {
               VendorId = SafeData.VendorId,
               ProductId = SafeData.ProductId,

               MaxPower = SafeData.MaxPower,
               PnP = SafeData.PnP,
               SelfPowered = SafeData.SelfPowered,
               RemoteWakeup = SafeData.RemoteWakeup,
               Rev4 = SafeData.Rev4,
               IsoIn = SafeData.IsoIn,
               IsoOut = SafeData.IsoOut,
               PullDownEnable = SafeData.PullDownEnable,
               SerNumEnable = SafeData.SerNumEnable,
               USBVersionEnable = SafeData.USBVersionEnable,
               USBVersion = SafeData.USBVersion,

               Manufacturer = StringToBytePtr(SafeData.Manufacturer),
               ManufacturerId = StringToBytePtr(SafeData.ManufacturerId),
               Description = StringToBytePtr(SafeData.Description),
               SerialNumber = StringToBytePtr(SafeData.SerialNumber)
           };
       }
        /// <summary>
        /// Copies only the numeric fields; the four string pointers stay null, and
        /// StoreStructureToDevice sets them to pinned buffers afterwards.
        /// </summary>
        private FT_PROGRAM_DATA ConvertProgramStructToUnsafe(FT_PROGRAM_DATA_SAFE SafeData)
        {
            return new FT_PROGRAM_DATA()
            {
                VendorId = SafeData.VendorId,
                ProductId = SafeData.ProductId,

                MaxPower = SafeData.MaxPower,
                PnP = SafeData.PnP,
                SelfPowered = SafeData.SelfPowered,
                RemoteWakeup = SafeData.RemoteWakeup,
                Rev4 = SafeData.Rev4,
                IsoIn = SafeData.IsoIn,
                IsoOut = SafeData.IsoOut,
                PullDownEnable = SafeData.PullDownEnable,
                SerNumEnable = SafeData.SerNumEnable,
                USBVersionEnable = SafeData.USBVersionEnable,
                USBVersion = SafeData.USBVersion
            };
        }

            /// <summary>
            /// Returns the ASCII bytes plus one trailing zero, so "ABC" gives {65, 66, 67, 0} and
            /// an empty string gives {0}.
            /// </summary>
            private byte[] StringToByteArray(string InString)
            {
                byte[] buff;
                System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
                buff = enc.GetBytes(InString);

                byte[] outbyte = new byte[buff.Length + 1];

                for (int i = 0; i < buff.Length; i++)
                    outbyte[i] = buff[i];

                outbyte[buff.Length] = 0;

                return outbyte;
            }
        //the bytes stay in unmanaged memory, for the FT_PROGRAM_DATA that points at them
        private unsafe byte* StringToBytePtr(string InString)
        {
            // The copy includes the trailing zero added by StringToByteArray, so the unmanaged
            // block is always zero-terminated.
            byte[] InBytes = StringToByteArray(InString);
            IntPtr Ptr = Marshal.AllocHGlobal(InBytes.Length);
            Marshal.Copy(InBytes, 0, Ptr, InBytes.Length);
            return (byte*)Ptr;
        }
        /// <summary>
        /// Fills OutBytes in place and writes a zero after the copied bytes. For a 64-byte array, a
        /// 70-character string copies 63 bytes and sets index 63 to zero, and an empty string just
        /// sets index 0. OutBytes must have at least one element.
        /// </summary>
        private void StringToByteArray(string InString, ref byte[] OutBytes)
        {
            byte[] buff;
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            buff = enc.GetBytes(InString);

            // Reserving one slot keeps the terminator inside the array: the copy never exceeds
            // OutBytes.Length - 1 bytes.
            int buffSize = Math.Min(buff.Length, OutBytes.Length - 1);

            int i = 0;

            for (; i < buffSize; i++)
                OutBytes[i] = buff[i];

            OutBytes[i] = 0;
        }
        #endregion

        #region =================== STATIC FUNCTIONS ======================

        /// <summary>
        /// Reads the EEPROM one word per driver call and returns the 64 values, indexed by word
        /// offset.
        /// </summary>
        internal static uint[] DumpE2Contents(IntPtr hPort)
        {
            // 0x100 / 4 evaluates to 64, the number of word offsets read, from 0 to 63.
            uint EEPROM_SIZE = 0x100 / 4;

            uint[] EepromVals = new uint[EEPROM_SIZE];

            uint readVal;

            FT_STATUS ftStatus;

            for (uint i = 0; i < EEPROM_SIZE; i++)
            {
                ftStatus = FT_ReadEE(hPort, i, out readVal);

                if (ftStatus == FT_STATUS.FT_OK)
                    EepromVals[i] = readVal;
                else
                {
                    // A failed read leaves that entry at 0 from the array's initial value and
                    // shows one dialog per failing offset, so 64 failures produce 64 dialogs.
                    System.Windows.Forms.MessageBox.Show("FT_ReadEE Unsuccessful");
                }
            }
            return EepromVals;

        }
             



        /// <summary>
        /// Returns only the driver status from FT_EE_ReadEx. The struct and the four buffers are
        /// locals, so nothing read is stored in E2Data or E2Safe.
        /// </summary>
        internal unsafe static FT_STATUS LoadExStructureFromDevice(IntPtr hPort)
        {
            byte[] manBuffer = new byte[64];
            byte[] manIdBuffer = new byte[64];
            byte[] descBuffer = new byte[64];
            byte[] serialNumBuffer = new byte[64];


            FT_STATUS FT_returnVal = FT_STATUS.FT_OK;

            FT_PROGRAM_DATA DataEx = new FT_PROGRAM_DATA();

            fixed (byte* mptr = &manBuffer[0])
            fixed (byte* iptr = &manIdBuffer[0])
            fixed (byte* dptr = &descBuffer[0])
            fixed (byte* sptr = &serialNumBuffer[0])
            {
                // The four pinned buffers go in as separate arguments for the driver to write the
                // strings into, while DataEx receives the other fields.
                FT_returnVal = FT_EE_ReadEx(hPort, ref DataEx, mptr, iptr, dptr, sptr);

                DataEx.Manufacturer = mptr;
                DataEx.ManufacturerId = iptr;
                DataEx.Description = dptr;
                DataEx.SerialNumber = sptr;
            
            }
            return FT_returnVal;
        }
        
        #endregion
    }
}
