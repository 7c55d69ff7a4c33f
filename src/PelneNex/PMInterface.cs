/*
 * COM-visible interface with a fixed GUID, listing the meter operations PelneNex exposes: serial
 * number, connection, command exchange, availability check, close and device discovery.
 */
using System.IO.Ports;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using ZalriNor;

namespace ZalriNor
{
    [GuidAttribute("D1321946-C34D-4d1c-BC9A-F9170C58DB14")]
    
    public interface PMInterface
    {
        int SerialNumber
        {
            get;
            set;
        }

        void Initialize();

        string SendString(string Command);

        int IsDeviceAvailable(int SerialNumber);

        void Close();

        string FindUninitializedDevices();
    }
}
