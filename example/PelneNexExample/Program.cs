/*
 * Optionally turns on serial spying, checks that the meter with the given serial number is
 * available, then initializes it, sends each remaining argument with a trailing newline and prints
 * each reply. It returns 2 on too few arguments, 1 if the meter is unavailable, and 0 otherwise.
 */
using System;
using ZalriNor;

namespace PelneNexExample
{
    //Does a COM client's part: usage: PelneNexExample.exe [--spy] SerialNumber Command...
    class Program
    {
        static int Main(string[] args)
        {
            int first = 0;
            if (args.Length > 0 && args[0] == "--spy")
            {
                CommBase.UseSerialSpy = true;
                first = 1;
            }
            // The serial number and at least one command must follow the optional flag.
            if (args.Length < first + 2)
            {
                Console.WriteLine("usage: PelneNexExample.exe [--spy] SerialNumber Command...");
                return 2;
            }

            PMInterface meter = new PelneNex();
            Console.WriteLine("Meters: " + meter.FindUninitializedDevices());

            int serialNumber = int.Parse(args[first]);
            int status = meter.IsDeviceAvailable(serialNumber);
            Console.WriteLine("IsDeviceAvailable(" + serialNumber + "): " + status);
            // Any status other than 1 stops the program before anything is sent.
            if (status != 1)
                return 1;

            meter.SerialNumber = serialNumber;
            meter.Initialize();
            for (int i = first + 1; i < args.Length; i++)
                Console.WriteLine(args[i] + " -> " + meter.SendString(args[i] + "\n"));
            meter.Close();
            return 0;
        }
    }
}
