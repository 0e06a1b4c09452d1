/*
 * Runs the server loop. While the gateway is unconnected, each pass tries to connect; otherwise it
 * polls, keeps the latest reply and prints it as hex. It then prints and drains the queued
 * messages.
 */
using System;
using System.Threading;
using WSA_Database;

namespace SAPI_Server
{
    class Program
    {
        /// <summary>
        /// Connects to the gateway and polls it once a second until stopped.
        /// </summary>
        static void Main(string[] args)
        {
            int counter = 0;
            while (true)
            {
                if (!UsbCommunication.usbProConnected)
                    UsbCommunication.USBConnect();
                else
                {
                    // The counter rises by one per poll and is never reset while the process runs.
                    byte[] reply = UsbCommunication.PollUSB(counter++);
                    if (reply != null)
                    {
                        UsbCommunication.LatestUSBPollResult = reply;
                        Console.WriteLine("{0} Poll: {1}", DateTime.Now, BitConverter.ToString(reply).Replace("-", ""));
                    }
                }
                while (GlobalParameters.MessageHistory.Count > 0)
                    Console.WriteLine(GlobalParameters.MessageHistory.Dequeue());
                Thread.Sleep(1000);
            }
        }
    }
}
