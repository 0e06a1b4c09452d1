// Stand-in for the sensor-network gateway, a device that these machines lack. It is the far side
// of the serial port: frames come in on standard input and replies go out on standard output, and
// socat turns the pair into a pseudo-terminal that the server finds as /dev/ttyUSB0.
// Frames both ways: 0xC5, length (options + data), options, data, CRC-8 (poly 0x97) of options
// and data. Usage: mono GatewayStub.exe <gateway id>
using System;
using System.Collections.Generic;
using System.IO;

class GatewayStub
{
    const byte Ack = 0x06, Nak = 0x15, DataFrame = 0x25;

    static byte Crc(byte[] bytes, int start, int count)
    {
        byte crc = 0;
        for (int i = start; i < start + count; i++)
        {
            crc ^= bytes[i];
            for (int bit = 0; bit < 8; bit++)
                crc = (byte)((crc & 0x80) != 0 ? (crc << 1) ^ 0x97 : crc << 1);
        }
        return crc;
    }

    static void Reply(Stream output, params byte[] data)
    {
        byte[] frame = new byte[data.Length + 4];
        frame[0] = 0xC5;
        frame[1] = (byte)(data.Length + 1);
        Array.Copy(data, 0, frame, 3, data.Length);
        frame[frame.Length - 1] = Crc(frame, 2, data.Length + 1);
        output.Write(frame, 0, frame.Length);
        output.Flush();
    }

    static byte[] Acknowledge(byte[] received)
    {
        byte[] ack = new byte[received.Length + 1];
        ack[0] = Ack;
        Array.Copy(received, 0, ack, 1, received.Length);
        return ack;
    }

    static void Main(string[] args)
    {
        byte[] gatewayID = BitConverter.GetBytes(UInt32.Parse(args[0]));
        List<uint> sensors = new List<uint>();
        Stream input = Console.OpenStandardInput(), output = Console.OpenStandardOutput();
        int first;
        while ((first = input.ReadByte()) >= 0)
        {
            if (first != 0xC5)
                continue;
            int length = input.ReadByte();
            if (length < 1)
                continue;
            byte[] frame = new byte[length + 1];
            int read = 0, n;
            while (read < frame.Length && (n = input.Read(frame, read, frame.Length - read)) > 0)
                read += n;
            if (read < frame.Length)
                return;
            // frame: options, data (length - 1 bytes), CRC
            if (Crc(frame, 0, length) != frame[length] || length < 2)
            {
                Reply(output, Nak);
                continue;
            }
            byte[] data = new byte[length - 1];
            Array.Copy(frame, 1, data, 0, data.Length);
            switch (data[0])
            {
                case 0x21:
                    if (data.Length > 1 && data[1] == 1)
                    {
                        byte[] count = BitConverter.GetBytes((ushort)sensors.Count);
                        Reply(output, 0x23, gatewayID[0], gatewayID[1], gatewayID[2], gatewayID[3], count[0], count[1], 0, 0, 1);
                    }
                    else
                        Reply(output, 0x21, gatewayID[0], gatewayID[1], gatewayID[2], gatewayID[3]);
                    break;
                case 0x22:
                    if (data.Length >= 5)
                        sensors.Add(BitConverter.ToUInt32(data, 1));
                    Reply(output, Acknowledge(data));
                    break;
                case 0x24:
                    // One registered sensor a poll, taken in turn by the counter, sends the counter.
                    if (sensors.Count > 0 && data.Length >= 6)
                    {
                        byte[] sensor = BitConverter.GetBytes(sensors[data[5] % sensors.Count]);
                        Reply(output, DataFrame, sensor[0], sensor[1], sensor[2], sensor[3], data[5]);
                    }
                    else
                        Reply(output, DataFrame);
                    break;
                case 0x74:
                    if (data.Length >= 6 && data[5] == 22)
                        sensors.Clear();
                    Reply(output, Acknowledge(data));
                    break;
                default:
                    Reply(output, Acknowledge(data));
                    break;
            }
        }
    }
}
