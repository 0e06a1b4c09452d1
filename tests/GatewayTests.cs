/*
 * Drives UsbCommunication against a device program served on a pseudo-terminal at /dev/ttyUSB0.
 * Each test starts socat, connects and checks the frames that come back in hex. Dispose closes the
 * port, ends socat and resets GlobalParameters so no state carries into the next test. Reply
 * frames read as C5, length, options 00, data, CRC, so a Substring from index 6 starts at the
 * data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using SAPI_Server;
using WSA_Database;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The gateway commands, against the gateway stand-in (stubs/) served on /dev/ttyUSB0 by socat.
    /// </summary>
    public class GatewayTests : IDisposable
    {
        /// <summary>
        /// Hex 12345678, so the stub sends its bytes little-endian as 78563412.
        /// </summary>
        const uint ID = 305419896;
        Process socat;

        static readonly string Stub = "mono " + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GatewayStub.exe");

        /// <summary>Serves the device program on /dev/ttyUSB0.</summary>
        void StartGateway(string device)
        {
            socat = Process.Start(new ProcessStartInfo("socat", string.Format("PTY,link=/dev/ttyUSB0,raw,echo=0 \"EXEC:{0}\"", device)) { UseShellExecute = false });
            // Waits up to 100 × 100 ms, ten seconds, for socat to create the link.
            for (int i = 0; i < 100 && !File.Exists("/dev/ttyUSB0"); i++)
                Thread.Sleep(100);
            Thread.Sleep(1500); // the stand-in's Mono start, so that it answers the first probe in time
        }

        void Connect()
        {
            StartGateway(Stub + " " + ID);
            UsbCommunication.USBConnect();
            Assert.True(UsbCommunication.usbProConnected);
        }

        public void Dispose()
        {
            UsbCommunication.ClosePort();
            if (socat != null)
            {
                // Waiting for both the kill and socat to exit frees /dev/ttyUSB0 before the next
                // test makes it again.
                Process.Start("kill", socat.Id.ToString()).WaitForExit();
                socat.WaitForExit();
            }
            GlobalParameters.GatewayID = 0;
            GlobalParameters.MessageHistory.Clear();
        }

        static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        [Fact]
        public void ConnectReadsTheGatewayIdentity()
        {
            Connect();
            Assert.Equal(ID, GlobalParameters.GatewayID);
            Assert.Equal(0, GlobalParameters.DeviceCount);
            Assert.Contains(GlobalParameters.MessageHistory, line => line.EndsWith("USB Connected!, GatewayID: 305419896"));
        }

        [Fact]
        public void RegisteredSensorsAnswerPollsAndAreCountedAfterReconnecting()
        {
            Connect();
            // Reply data: the 06 acknowledgement, then the echoed 22 command and sensor 77 as
            // 4D000000.
            Assert.Equal("C5070006224D000000", Hex(UsbCommunication.AddSensorToGateway(77)).Substring(0, 18));
            Assert.Equal("C507002", Hex(UsbCommunication.PollUSB(5)).Substring(0, 7));
            // The sensor is picked by counter mod sensor count, 5 % 1 = 0, so sensor 77, followed
            // by the counter byte 05.
            Assert.Equal("254D00000005", Hex(UsbCommunication.PollUSB(5)).Substring(6, 12));

            UsbCommunication.ClosePort();
            Assert.False(UsbCommunication.usbProConnected);
            Assert.Null(UsbCommunication.PollUSB(6));
            UsbCommunication.USBConnect();
            Assert.True(UsbCommunication.usbProConnected);
            // The stub kept the sensor across the reconnection, and its identity reply now counts
            // it.
            Assert.Equal(1, GlobalParameters.DeviceCount);
        }

        [Fact]
        public void DownMessagesAreSentFramedOrAsGiven()
        {
            Connect();
            UsbCommunication.AddSensorToGateway(77);
            byte[] ack = UsbCommunication.SendDownMessageToGateway(UsbCommunication.ClearAllDownUSBMessages(ID));
            Assert.Equal("C508000674" + "78563412" + "15", Hex(ack).Substring(0, 20));
            // Sent as given, the earlier acknowledgement frame is read whole by the stub. Its
            // reply acknowledges that frame's data: 06 followed by 06 74 78563412 15.
            Assert.Equal("06" + Hex(ack).Substring(6, 14), Hex(UsbCommunication.SendDownMessageToGateway(ack, false)).Substring(6, 16));
            Assert.Equal("254D00000001", Hex(UsbCommunication.PollUSB(1)).Substring(6, 12));
        }

        [Fact]
        public void ReformNetworkSendsTheChannelMask()
        {
            Connect();
            Assert.Equal("0620999999190", Hex(UsbCommunication.ReformNetwork()).Substring(6, 13));
        }

        [Fact]
        public void EraseMemoryForgetsTheSensors()
        {
            Connect();
            UsbCommunication.AddSensorToGateway(77);
            // The 74 command with 16, decimal 22, clears the stub's sensors, so the next poll
            // gives the empty data frame C5 02 00 25.
            Assert.Equal("0674" + "78563412" + "16", Hex(UsbCommunication.EraseMemory(ID)).Substring(6, 14));
            Assert.Equal("C5020025", Hex(UsbCommunication.PollUSB(2)).Substring(0, 8));
        }

        [Fact]
        public void NoGatewayLeavesTheServerUnconnected()
        {
            UsbCommunication.USBConnect();
            Assert.False(UsbCommunication.usbProConnected);
        }

        [Theory]
        [InlineData("{0} 0")] // the stand-in with no gateway ID
        [InlineData("cat")] // a device that echoes each command, so the active command gets no active reply
        public void AGatewayWithoutAnIDOrActiveReplyIsDropped(string device)
        {
            // With gateway ID 0, or with echoed replies, the connection is refused and the port
            // set back to null.
            StartGateway(string.Format(device, Stub));
            UsbCommunication.USBConnect();
            Assert.False(UsbCommunication.usbProConnected);
            Assert.Null(UsbCommunication.port);
        }
    }
}
