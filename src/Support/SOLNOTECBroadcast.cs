/*
 * Sends ASCII text as UDP datagrams to a fixed port, by default to the limited broadcast address,
 * through one UdpClient with broadcasting enabled. Send reports every failure, including use after
 * Dispose, through onException instead of throwing.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support
{
    public class SOLNOTECBroadcast : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onMessage;

        private int dPort;
        private UdpClient dUdpClient;

        public SOLNOTECBroadcast(int port)
        {
            dPort = port;

            // The client is IPv4 only.
            dUdpClient = new UdpClient(AddressFamily.InterNetwork)
            {
                EnableBroadcast = true,
            };
        }

        public void Dispose()
        {
            onConsole?.Invoke($"{nameof(SOLNOTECBroadcast)}:{nameof(Dispose)}");

            // The field is cleared before closing, so later Send calls see null; calling Dispose
            // again does nothing more.
            var client = dUdpClient;
            dUdpClient = null;
            try
            {
                client?.Close();
            }
            catch { }
        }

        /// <summary>
        /// Send Broadcast Message
        /// </summary>
        /// <param name="message"></param>
        public void Send(string message)
        {
            Send(message, IPAddress.Broadcast);
        }

        /// <summary>
        /// Send Broadcast Message
        /// </summary>
        /// <param name="message"></param>
        /// <param name="broadcastAddress"></param>
        public void Send(string message, IPAddress broadcastAddress)
        {
            try
            {
                UdpClient client = dUdpClient;
                if (client == null)
                    throw new ObjectDisposedException(nameof(SOLNOTECBroadcast));

                if (broadcastAddress == null)
                    throw new ArgumentNullException(nameof(broadcastAddress));

                onConsole?.Invoke($"{nameof(Send)}({broadcastAddress}:{dPort})[{message}]");

                // ASCII encoding replaces characters outside 0–127 with '?', and a null message
                // sends an empty datagram.
                byte[] data = Encoding.ASCII.GetBytes(message ?? string.Empty);
                client.Send(data, data.Length, new IPEndPoint(broadcastAddress, dPort));

                onConsole?.Invoke($"{nameof(Send)}({broadcastAddress}:{dPort})[sent]");
            }
            catch (Exception ex)
            {
                onException?.Invoke(nameof(Send), ex);
            }
        }
    }
}
