/*
 * Sets FTD2XX_DEVICES to four serial=description pairs, separated by semicolons, before any test
 * runs, so every device listing sees the same devices. The tests then cover listing, availability,
 * opening, command replies, break, diode range mapping and the serial spy. The attached devices
 * send back each command they receive, which is why each reply equals the command without its line
 * ending.
 */
using System;
using System.Windows.Forms;
using Xunit;
using ZalriNor;

namespace PelneNex.Tests
{
    //All tests share the FTDI stand-in and its loopback meters, so they stay in this one class and run one at a time
    public class PelneNexTests
    {
        static PelneNexTests()
        {
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES",
                "0001234=3500 Power Meter;0000042=USB <-> Serial;1000001=3500 Power Meter;1000002=3500 Power Meter");
        }

        [Fact]
        public void FindUninitializedDevicesListsOnlyMeters()
        {
            // Only the three devices described as "3500 Power Meter" appear, joined by commas, and
            // their serials keep leading zeros.
            Assert.Equal("0001234,1000001,1000002", new ZalriNor.PelneNex().FindUninitializedDevices());
        }

        [Fact]
        public void IsDeviceAvailableTellsAttachedHeldAndAbsentMeters()
        {
            PMInterface meter = new ZalriNor.PelneNex();
            PMInterface other = new ZalriNor.PelneNex();
            // 1234 matches the listed serial 0001234.
            Assert.Equal(1, meter.IsDeviceAvailable(1234));
            other.SerialNumber = 1234;
            other.Initialize();
            Assert.Equal(0, meter.IsDeviceAvailable(1234));
            other.Close();
            Assert.Equal(1, meter.IsDeviceAvailable(1234));
            Assert.Equal(-1, meter.IsDeviceAvailable(7654321));
            //listed after a longer description
            Assert.Equal(CommBase.PortStatus.available, new PM3500_InternalDriver().IsDeviceAvailable("USB <-> Serial", false));
        }

        [Fact]
        public void ListDevicesByLocationListsLocationsOnly()
        {
            D2XXAccess devices = new D2XXAccess();
            devices.ListDevicesByLocation();
            // One location per listed device, and the name list stays empty.
            Assert.Equal(new object[] { 1u, 2u, 3u, 4u }, devices.DevicesListedByLocation.ToArray());
            Assert.Empty(devices.DevicesListedByName);
        }

        [Fact]
        public void SendStringReturnsEachCommandsReply()
        {
            PMInterface meter = new ZalriNor.PelneNex();
            meter.SerialNumber = 1000001;
            meter.Initialize();
            Assert.Equal("*IDN?", meter.SendString("*IDN?\n"));
            Assert.Equal("MEAS?", meter.SendString("MEAS?\n"));
            meter.Close();
        }

        [Fact]
        public void DriverConstructedWithSerialNumberConnects()
        {
            PM3500_InternalDriver driver = new PM3500_InternalDriver("1000002");
            Assert.True(driver.PortOpen);
            Assert.Equal("RANGE 1", driver.SendString("RANGE 1\n"));
            Assert.Equal("ZERO", driver.SendString("ZERO\n"));
            driver.Close();
        }

        [Fact]
        public void SendBreakReachesTheDevice()
        {
            PM3500_InternalDriver driver = new PM3500_InternalDriver("1000002");
            driver.SendBreak();
            // The reply after a break starts with a received null byte.
            Assert.Equal("\0READY?", driver.SendString("READY?\n"));
            driver.Close();
        }

        [Fact]
        public void GetDiodeRangeMapsRanges()
        {
            PM3500_InternalDriver driver = new PM3500_InternalDriver();
            // Ranges 0–1 map to 0, 2–3 to 1 and 4–6 to 2, while 7 gives -1.
            int[] expected = { 0, 0, 1, 1, 2, 2, 2, -1 };
            for (int range = 0; range < expected.Length; range++)
                Assert.Equal(expected[range], driver.GetDiodeRange(range));
        }

        [Fact]
        public void SerialSpyShowsCommandAndReply()
        {
            CommBase.UseSerialSpy = true;
            PMInterface meter = new ZalriNor.PelneNex();
            CommBase.UseSerialSpy = false;
            meter.SerialNumber = 1000001;
            meter.Initialize();
            meter.SendString("POWER?\n");
            meter.Close();

            Form spy = Application.OpenForms[0];
            // The window belongs to the spy thread, so its text is read through Invoke.
            string shown = (string)spy.Invoke(new Func<string>(() => spy.Controls[0].Text));
            // Closing the window ends the spy thread's message loop.
            spy.Invoke(new MethodInvoker(spy.Close));
            Assert.Contains("> POWER?", shown);
            Assert.Contains("< POWER?", shown);
        }
    }
}
