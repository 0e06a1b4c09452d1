/*
 * Finds the serial port a gateway answers on, exchanges framed request/reply messages with it, and
 * keeps the connection state in static fields that all callers share. USBConnect calls Connect,
 * which tries each port name in turn and keeps the first port that answers an idle frame. It then
 * calls GoIdle, which stores the reported gateway ID in GlobalParameters, and GoActive, whose
 * reply must pass shape and status checks before usbProConnected is set. Most commands pass
 * through three steps: a builder method makes the command bytes, FrameFormat wraps them in
 * delimiter, length, options and checksum, and SendMessageToUSB writes them and reads back one
 * frame. Failures are logged to MessageHistory according to ErrorDisplayLevel, and most public
 * methods turn them into a null return.
 */
using System;
using System.Net.Sockets;
using WSA_Database;
using System.Threading;
using System.IO.Ports;

namespace SAPI_Server
{
    public class UsbCommunication
    {
        /// <summary>
        /// Shared by every method here. It is null whenever ClosePort has run, and TryOpenPort
        /// replaces it with a new instance for each port it tries.
        /// </summary>
        public static SerialPort port = null;
        public static DateTime CommandTime = DateTime.MinValue;
        public static bool CommandAcked = true;
        /// <summary>
        /// Set to true only at the end of USBConnect, after the active reply passes its checks.
        /// ClosePort clears it on every path.
        /// </summary>
        public static Boolean usbProConnected = false;
        public static bool TestingNetworkConnectivity = false;
        public static int _AsyncReceivedLength = 0;
        public static byte[] LatestUSBPollResult = new byte[4096];
        public static byte[] _AsyncBuffer = new byte[4096];
        public static DateTime _AsyncBufferTimeOut;

        public static void USBConnect()
        {
            try
            {
                if(Connect())
                {
                    // GoIdle copies the gateway ID from the idle reply into
                    // GlobalParameters.GatewayID. If that ID is still zero, the attempt ends with
                    // the port closed.
                    GoIdle();
                    if (GlobalParameters.GatewayID == 0)
                    {
                        ClosePort();
                        return;
                    }

                    byte[] ActiveResponse = GoActive();
                    // The reply must be long enough and have the expected type byte at index 3.
                    // Any other shape, or no reply, closes the port without setting
                    // usbProConnected.
                    if (ActiveResponse!=null && ActiveResponse.Length>12 && ActiveResponse[3]==0x23)
                    {
                        // Byte 12 of the active reply must equal 1. Any other value closes the
                        // port, and usbProConnected stays false.
                        if (ActiveResponse[12] != 1)
                        {
                            ClosePort();
                            return;
                        }

                        // Two bytes at offsets 8 and 9, read as an unsigned count in machine byte
                        // order.
                        GlobalParameters.DeviceCount = BitConverter.ToUInt16(ActiveResponse, 8);
                    }
                    else
                    {
                        ClosePort();
                        return;
                    }
                    usbProConnected = true;
                    if(GlobalParameters.ErrorDisplayLevel >=1)
                        GlobalParameters.MessageHistory.Enqueue(String.Format("{0} USB Connected!, GatewayID: {1}", DateTime.Now, GlobalParameters.GatewayID));
                }
            }
            catch (Exception ex)
            {
                // Exception text is cut to at most 100 characters before it is logged. The same
                // pattern appears in every catch block below.
                if (GlobalParameters.ErrorDisplayLevel>=2)
                {
                    String tmpErrorStr = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} USBConnect Failed, Error Message: {1}", DateTime.Now, tmpErrorStr));
                }
                // Any exception in the sequence leaves the port closed and the connection flag
                // cleared, so the next call starts again from a port scan.
                ClosePort();
            }
        }

        private static bool Connect()
        {
            if (port == null || !port.IsOpen)
            {
                String[] Comports = SerialPort.GetPortNames();
                // Names are tried from the last entry to the first, and the first port that
                // answers the idle probe is kept. If no name is listed, or none answers, the
                // method returns false.
                for (int i = Comports.Length - 1; i >= 0; i--)
                {
                    if (TryOpenPort(Comports[i]))
                        return true;
                }
            }
            else
            {
                // When a port is already open, this branch waits five seconds, closes the port and
                // returns false. A repeated USBConnect on a live connection therefore tears it
                // down, and the call after that rescans.
                Thread.Sleep(5000);
                if (port != null && port.IsOpen)
                   ClosePort();
            }
            return false;
        }

        private static bool TryOpenPort(String portName)
        {
            bool isReady = false;
            if (port != null)
                ClosePort();
            // 115200 baud with no parity. All other settings keep the SerialPort defaults, such as
            // 8 data bits and one stop bit.
            port = new SerialPort(portName, 115200, Parity.None);
            try
            {
                port.Open();

                // The probe uses a 500 ms timeout and suppresses logging. Any reply counts as
                // ready because its content is not checked, while a timeout throws and ends in the
                // catch below.
                if (SendMessageToUSB(FrameFormat(SetUSBIdleCommand(), 0), 500, true) != null)
                {
                    isReady = true;
                }
                else
                {
                    ClosePort();
                    isReady = false;
                }

            }
            catch
            {
                ClosePort();
                isReady = false;
            }

            return isReady;
        }


        /// <summary>
        /// Close and the 500 ms pause run only if the port is open, but Dispose always runs in the
        /// finally block. Exceptions are swallowed, so the two fields are reset on every path.
        /// </summary>
        public static void ClosePort()
        {
                try
                {
                    if (port != null)
                        try
                        {
                            if (port.IsOpen)
                            {
                                port.Close();
                                Thread.Sleep(500);
                            }
                        }
                        finally
                        {
                            port.Dispose();
                        }
                }
                catch { }

            port = null;
            usbProConnected = false;
        }
        public static byte[] SendMessageToUSB(byte[] message)
        {
            return SendMessageToUSB(message, 500, false);
        }
        /// <summary>
        /// The caller must have set port first: if it is null, reading IsOpen throws. That
        /// exception is logged here and rethrown like any other. A closed port returns null without
        /// writing.
        /// </summary>
        public static byte[] SendMessageToUSB(byte[] message, int timeoutMilliseconds, bool ignoreErrors)
        {
            {
                try
                {
                    // Both timeouts are set on each call, because overloads and callers pass
                    // different waits (500 ms, 5 s, 30 s).
                    if (port.IsOpen)
                    {
                        port.ReadTimeout = timeoutMilliseconds;
                        port.WriteTimeout = timeoutMilliseconds;

                        // With a null message nothing is written, and the method only waits to
                        // read one incoming frame.
                        if(message!=null)
                            port.Write(message, 0, message.Length);

                        bool checked_length = false; 
                        int ExpectedByteCount = 4;
                        Byte[] buffer = new byte[62];   

                        int currentIndex = 0;
                        // The first read asks for 4 bytes, but once at least 3 bytes are in, the
                        // length byte at index 1 resets the count. A frame is delimiter, length,
                        // then buffer[1] bytes of options and data, then the checksum: buffer[1]
                        // + 3 bytes in all. If buffer[1] is 9, the frame is 12 bytes; with 4
                        // already read, 8 more are expected.
                        while (ExpectedByteCount > 0)
                        {
                            // Read can return fewer bytes than requested, which is why the loop
                            // accumulates. It throws TimeoutException if nothing arrives within
                            // ReadTimeout.
                            int bytesReceived = port.Read(buffer, currentIndex, ExpectedByteCount);
                            currentIndex += bytesReceived;

                            ExpectedByteCount -= bytesReceived;

                            if (currentIndex > 2 && !checked_length)
                            {
                                Byte ReceivedByteCount = buffer[1];

                                checked_length = true;
                                ExpectedByteCount = ReceivedByteCount + 4 - currentIndex - 1;
                            }
                        }
                        // The result is trimmed to the bytes actually received, delimiter and
                        // checksum included.
                        byte[] bytes = new byte[currentIndex];
                        Array.Copy(buffer, 0, bytes, 0, currentIndex);

                        return bytes;
                    }
                    else
                    {
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    if (!ignoreErrors && GlobalParameters.ErrorDisplayLevel >= 4)
                    {
                        String tmpErrorStr = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                        GlobalParameters.MessageHistory.Enqueue(String.Format("{0} SendMessageToUSB Failed, Error Message: {1}", DateTime.Now, tmpErrorStr));
                    }
                    throw ex;
                }
            }
        }        

        /// <summary>
        /// The counter is cast to byte, so it wraps: 256 is sent as 0 and 257 as 1. The command
        /// uses the current GlobalParameters.GatewayID, and any exception becomes null.
        /// </summary>
        public static byte[] PollUSB(int counter)
        {
            try
            {
                return SendMessageToUSB(FrameFormat(RetrieveMessageUSB(GlobalParameters.GatewayID, (byte)counter), 0));
            }
            catch (Exception ex)
            {
                if (GlobalParameters.ErrorDisplayLevel >= 3)
                {
                    String tmpErrorStr = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} PollUSB Failed, Error Message: {1}", DateTime.Now, tmpErrorStr));
                }
                return null;
            }
        }
        /// <summary>
        /// With format true the bytes are wrapped in a frame with options 0. With false they go out
        /// unchanged and must already be a complete frame. Errors are logged at level 2 and give
        /// null.
        /// </summary>
        public static byte[] SendDownMessageToGateway(byte[] message, bool format)
        {
                try
                {
                    if (format)
                        return SendMessageToUSB(FrameFormat(message, 0));
                    else
                        return SendMessageToUSB(message);
                }
                catch (Exception ex)
                {
                    if (GlobalParameters.ErrorDisplayLevel >= 2)
                    {
                        String tmpErrorStr = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                        GlobalParameters.MessageHistory.Enqueue(String.Format("{0} SendDownMessageToGateway Failed, Error Message: {1}", DateTime.Now, tmpErrorStr));
                    }
                }
                return null;
        }
        public static byte[] SendDownMessageToGateway(byte[] message)
        {
            return SendDownMessageToGateway(message, true);
        }

        public static byte[] GoActive()
        {
            try
            {
                // The active command carries the current timestamp. The raw reply is returned to
                // USBConnect, which checks its type byte and status there.
                byte[] ReceivedBytes=SendMessageToUSB(FrameFormat(SetUSBActiveCommand(), 0));
                if (GlobalParameters.ErrorDisplayLevel >= 3)
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} GoActive, Response: {1}", DateTime.Now, BitConverter.ToString(ReceivedBytes).Replace("-", "")));

                return ReceivedBytes;
            }
            catch (Exception ex)
            {
                if (GlobalParameters.ErrorDisplayLevel >= 2)
                {
                    String tmpErrorStr = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} GoActive Failed, Error Message: {1}", DateTime.Now, tmpErrorStr));
                }
            }

            return null;
        }
        public static void GoIdle()
        {
            try
            {
                byte[] ReceivedBytes=SendMessageToUSB(FrameFormat(SetUSBIdleCommand(), 0));
                if (GlobalParameters.ErrorDisplayLevel >= 3)
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} GoIdle, Response: {1}", DateTime.Now, BitConverter.ToString(ReceivedBytes).Replace("-", "")));

                // At least 8 bytes are needed to read the 4-byte ID at offset 4. A shorter reply,
                // or null, leaves GatewayID unchanged.
                if (ReceivedBytes != null && ReceivedBytes.Length >= 8)
                {
                    // Read as an unsigned 32-bit value, so it is never negative once widened to
                    // Int64.
                    Int64 gatewayID = BitConverter.ToUInt32(ReceivedBytes, 4);
                    if (GlobalParameters.GatewayID != gatewayID)
                    {
                        GlobalParameters.GatewayID = gatewayID;
                    }
                }
            }
            catch (Exception ex)
            {
                if (GlobalParameters.ErrorDisplayLevel >= 3)
                {
                    String tmpErrorStr = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} GoIdle Failed, Error Message: {1}", DateTime.Now, tmpErrorStr));
                }
            }

            return;
        }

        public static byte[] ReformNetwork()
        {
            try
            {
                // The mask and security byte are passed as written, and the reply is awaited for
                // up to 30 seconds instead of the default 500 ms.
                byte[] ReceivedBytes= SendMessageToUSB(FrameFormat(FormNetworkCommand(429496729, 0), 0), 30000, false);
                if (GlobalParameters.ErrorDisplayLevel >= 3)
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} ReformNetwork, Response: {1}", DateTime.Now, BitConverter.ToString(ReceivedBytes).Replace("-", "")));

                return ReceivedBytes;
            }
            catch (Exception ex)
            {
                if (GlobalParameters.ErrorDisplayLevel >= 2)
                {
                    String tmpErrorStr = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} ReformNetwork Failed, Error Message: {1}", DateTime.Now, tmpErrorStr));
                }
            }

            return null;
        }

        public static byte[] EraseMemory(long gatewayID)
        {
            try
            {
                // The frame carries the gatewayID argument rather than GlobalParameters.GatewayID,
                // and the reply is awaited for up to 5 seconds.
                byte[] ReceivedBytes = SendMessageToUSB(FrameFormat(ClearAllUSBMemory(gatewayID), 0),5000,false);
                if (GlobalParameters.ErrorDisplayLevel >= 3)
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} Erase Memory Response: {1}", DateTime.Now, BitConverter.ToString(ReceivedBytes).Replace("-", "")));

                return ReceivedBytes;
            }
            catch (Exception ex)
            {
                if (GlobalParameters.ErrorDisplayLevel >= 2)
                {
                    String tmpErrorStr = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} EraseMemory Failed, Error Message: {1}", DateTime.Now, tmpErrorStr));
                }
            }

            return null;
        }


        public static byte[] AddSensorToGateway(long sensorID)
        {
            try
            {
                // The reply is returned unchecked, and a send failure gives null.
                byte[] ReceivedBytes = SendMessageToUSB(FrameFormat(RegisterSensor(sensorID), 0));
                if (GlobalParameters.ErrorDisplayLevel >= 3)
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} AddSensorToGateway, Response: {1}", DateTime.Now, BitConverter.ToString(ReceivedBytes).Replace("-", "")));

                return ReceivedBytes;
            }
            catch (Exception ex)
            {
                if (GlobalParameters.ErrorDisplayLevel >= 2)
                {
                    String tmpErrorStr = ex.Message.Substring(0, Math.Min(ex.Message.Length, 100));
                    GlobalParameters.MessageHistory.Enqueue(String.Format("{0} AddSensorToGateway Failed, Error Message: {1}", DateTime.Now, tmpErrorStr));
                }
            }

            return null;
        }

        /// FrameFormation States Here
        private static byte[] FrameFormat(byte[] cmdNdata, byte options)
        {
            // A null or empty command throws a plain Exception. Each caller here catches it and
            // logs it or returns null.
            if (cmdNdata == null)
            {
                throw new Exception();
            }

            if (cmdNdata.Length == 0)
            {
                throw new Exception();
            }

            //Normal formating                                 // Output message=cmdNdata+HDC+options+Length+checksum
            if ((options & 1) == 0)
            {
                // A 6-byte command gives a 10-byte frame: C5, length 07, options, the six command
                // bytes, and then the checksum.
                byte[] BytestoSend = new byte[cmdNdata.Length + 4];
                BytestoSend[0] = 0xc5;                       // HDC (Host Delimiter Character) must always be 0xC5
                BytestoSend[1] = (byte)(cmdNdata.Length + 1);// Length byte: data bytes + options (1byte)
                BytestoSend[2] = options;                   // Options byte

                Array.Copy(cmdNdata, 0, BytestoSend, 3, cmdNdata.Length);

                Byte CRCByte = 0;
                // The loop runs from index 2 to the length byte plus 1, so the checksum covers the
                // options and command bytes but not the delimiter or the length. With length 7 it
                // covers indices 2 to 8.
                for (int loop = 2; loop < BytestoSend[1] + 2; loop++)
                {
                    CRCByte = AddStep2CRC(CRCByte, BytestoSend[loop]);
                }

                BytestoSend[BytestoSend.Length - 1] = CRCByte;      // Checksum

                return BytestoSend;
            }

            // Any options value with bit 0 set reaches this throw. Every caller in this class
            // passes 0.
            throw new Exception();
        }

        /// <summary>
        /// One step of an 8-bit CRC, processed most significant bit first with polynomial 0x97. The
        /// caller starts the CRC at 0 and feeds the bytes in order. For example, the byte 0x80 with
        /// crc 0 becomes 0x97 after the first shift, because the top bit was set.
        /// </summary>
        private static byte AddStep2CRC(byte crc, byte NextByte)
        {
            crc = (byte)(crc ^ NextByte);              // poly 0x97
            for (int i = 8; i > 0; --i)
            {
                if ((crc & 0x80) == 0x80)             /* this bit is set */
                    crc = (byte)((crc << 1) ^ (0x97));   //  Write in HEX
                else
                    crc <<= 1;
            }
            return crc;
        }

        /// Info: New Network Formation
        // command for forming network with the given channel mask
        public static byte[] FormNetworkCommand(uint ChanMask, byte SecurityID)
        {
            // The 4-byte mask is copied in machine byte order at offsets 1 to 4, and the security
            // ID goes at offset 5.
            byte[] DataPacket = new byte[6];

            DataPacket[0] = 0x20;
            Array.Copy(BitConverter.GetBytes(ChanMask), 0, DataPacket, 1, 4);
            DataPacket[5] = SecurityID;
            return DataPacket;
        }

        /// INFO:Active/Idle Configuration         
        // command to "active" gateway before change any setting or data retrieval
        public static byte[] SetUSBActiveCommand()
        {
            byte[] DataPacket = new byte[6];

            // Seconds elapsed since the fixed UTC epoch in the code, truncated to a 32-bit
            // unsigned value and placed at offsets 2 to 5.
            uint UTCTimestamp = (UInt32)(DateTime.UtcNow.Subtract(new DateTime(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc))).TotalSeconds;

            DataPacket[0] = 0x21;
            // The same 0x21 command as SetUSBIdleCommand. Only this byte differs: 1 here and 0
            // there.
            DataPacket[1] = 1;
            Array.Copy(BitConverter.GetBytes(UTCTimestamp), 0, DataPacket, 2, 4);
            return DataPacket;
        }

        // command to "Idle" gateway for security purpose
        public static byte[] SetUSBIdleCommand()
        {
            byte[] DataPacket = new byte[6];

            uint UTCTimestamp = (UInt32)(DateTime.UtcNow.Subtract(new DateTime(2010, 1, 1, 0, 0, 0, DateTimeKind.Utc))).TotalSeconds;

            DataPacket[0] = 0x21;
            DataPacket[1] = 0;
            Array.Copy(BitConverter.GetBytes(UTCTimestamp), 0, DataPacket, 2, 4);
            return DataPacket;
        }

        //call it once after activating gateway ; set up timer for a regular loop to retrieve data from gateway
        // command for retrieving ND meassage from USB ; counter for attempt
        public static byte[] RetrieveMessageUSB(long gatewayID, byte counter)
        {
            // Only the first four of the eight bytes from GetBytes(long) are copied, which are the
            // low-order bytes on a little-endian machine. The attempt counter goes at offset 5.
            byte[] DataPacket = new byte[6];
            DataPacket[0] = 0x24;
            Array.Copy(BitConverter.GetBytes(gatewayID), 0, DataPacket, 1, 4);
            DataPacket[5] = counter;
            return DataPacket;
        }

        // command for clearing all cache for messages to be downloaded
        public static byte[] ClearAllDownUSBMessages(long gatewayID)
        {
            byte[] DataPacket = new byte[6];
            // Shares command byte 0x74 with ClearAllUSBMemory. The byte at offset 5 (21 here, 22
            // there) selects what is cleared.
            DataPacket[0] = 0x74;
            Array.Copy(BitConverter.GetBytes(gatewayID), 0, DataPacket, 1, 4);
            DataPacket[5] = 21; //clear cached ND data
            return DataPacket;
        }

        // command for clearing all memory
        public static byte[] ClearAllUSBMemory(long gatewayID)
        {
            byte[] DataPacket = new byte[6];
            DataPacket[0] = 0x74;
            Array.Copy(BitConverter.GetBytes(gatewayID), 0, DataPacket, 1, 4);
            DataPacket[5] = 22; //clear all information
            return DataPacket;
        }

        /// INFO: Registration
        ///Step : sensor registration
        //register one sensor into gateway database - manually call it when command file is loaded or a sensor is registered.
        public static byte[] RegisterSensor(long sensorID)
        {
            // Five bytes: the command byte plus the four low-order bytes of the sensor ID, with no
            // trailing byte.
            byte[] DataPacket = new byte[5];
            DataPacket[0] = 0x22;
            Array.Copy(BitConverter.GetBytes(sensorID), 0, DataPacket, 1, 4);

            return DataPacket;
        }
    }
}
