/*
 * Implements PMInterface for COM by forwarding each call to one PM3500_InternalDriver, which the
 * constructor creates without connecting; FindUninitializedDevices instead uses a fresh D2XXAccess
 * listing.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace ZalriNor
{
    [GuidAttribute("07A40934-A7DB-4b07-B9B4-2F324065337C")]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    public class PelneNex : PMInterface
    {
        private PM3500_InternalDriver PM = null;
        private TextWriterTraceListener myWriter = null;

        public int SerialNumber
        {
            get { return Convert.ToInt32(PM.ComPortName); }
            set { PM.ComPortName = value.ToString("0000000"); }
        }

        public PelneNex()
        {
            // Each instance adds its own listener to the global Trace.Listeners, so trace output
            // reaches the console once for every object created.
            myWriter = new TextWriterTraceListener(System.Console.Out);
            Trace.Listeners.Add(myWriter);

            PM = new PM3500_InternalDriver();
        }

        public void Initialize()
        {
            PM.Initialize();
        }
        
        /// <summary>
        /// Pads the serial to seven digits, so 42 becomes "0000042", and returns the PortStatus
        /// result as its integer value.
        /// </summary>
        public int IsDeviceAvailable(int SerialNumber)
        {
            return (int) PM.IsDeviceAvailable(SerialNumber.ToString("0000000"));
        }

        public string SendString(string Command)
        {
            return PM.SendString(Command);
        }

        public void Close()
        {
            PM.Close();
        }

        /// <summary>
        /// Joins the serials from MasterDeviceList with commas and no trailing comma, so three
        /// serials give A,B,C; with no matches it returns an empty string.
        /// </summary>
        public string FindUninitializedDevices()
        {
            D2XXAccess DPower = new D2XXAccess();
            DPower.ListProgrammedAndUnprogrammedDevices();
            int NMasterDev = DPower.MasterDeviceList.Count;
            string returnString = "";
            for (int i = 0; i < NMasterDev; i++)
            {
                if (i != 0)
                    returnString += ",";
                returnString += (DPower.MasterDeviceList[i]).ToString();
            }
            return returnString;
        }
    }
}
