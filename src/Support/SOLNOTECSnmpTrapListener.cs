/*
 * Listens for SNMP v1 and v2c traps on a UDP port and hands each one to onTrap on its own
 * background thread. Start returns false when the port cannot be bound. Packets that are not a
 * trap are passed over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECSnmpTrap
    {
        /// <summary>
        /// The address the trap came from.
        /// </summary>
        public string Address { get; set; }
        /// <summary>
        /// The agent address of a v1 trap; empty for v2c.
        /// </summary>
        public string AgentAddress { get; set; }
        /// <summary>
        /// snmpTrapOID.0 of a v2c trap, the enterprise of a v1 trap.
        /// </summary>
        public string TrapOid { get; set; }
    }

    public class SOLNOTECSnmpTrapListener : IDisposable
    {
        public Action<SOLNOTECSnmpTrap> onTrap;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private const string cSnmpTrapOid = "1.3.6.1.6.3.1.1.4.1.0";
        private readonly int dPort;
        private volatile Socket dSocket;

        public SOLNOTECSnmpTrapListener(int port)
        {
            dPort = port;
        }

        public bool IsRunning => dSocket != null;

        public bool Start()
        {
            Socket kSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                kSocket.Bind(new IPEndPoint(IPAddress.Any, dPort));
            }
            catch (SocketException ex)
            {
                onConsole?.Invoke($"{nameof(SOLNOTECSnmpTrapListener)}: port {dPort}: {ex.Message}");
                kSocket.Close();
                return false;
            }

            dSocket = kSocket;
            new Thread(() => listen(kSocket)) { IsBackground = true, Name = $"{nameof(SOLNOTECSnmpTrapListener)}:{dPort}" }.Start();
            return true;
        }

        public void Dispose()
        {
            Socket kSocket = dSocket;
            dSocket = null;
            kSocket?.Close();
        }

        private void listen(Socket socket)
        {
            byte[] kBuffer = new byte[65536];
            while (dSocket == socket)
            {
                EndPoint kFrom = new IPEndPoint(IPAddress.Any, 0);
                int kLength;
                try
                {
                    kLength = socket.ReceiveFrom(kBuffer, ref kFrom);
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
                {
                    // Dispose closed the socket.
                    if (dSocket != socket)
                        return;
                    continue;
                }

                SOLNOTECSnmpTrap kTrap;
                try
                {
                    kTrap = parse(kBuffer.Take(kLength).ToArray(), ((IPEndPoint)kFrom).Address.ToString());
                }
                catch (Exception ex) when (ex is FormatException || ex is ArgumentOutOfRangeException)
                {
                    onConsole?.Invoke($"{nameof(SOLNOTECSnmpTrapListener)}: bad packet from {kFrom}: {ex.Message}");
                    continue;
                }

                if (kTrap == null || dSocket != socket)
                    continue;
                try
                {
                    onTrap?.Invoke(kTrap);
                }
                catch (Exception ex)
                {
                    onException?.Invoke(nameof(onTrap), ex);
                }
            }
        }

        private static SOLNOTECSnmpTrap parse(byte[] packet, string from)
        {
            List<SOLNOTECBer.Node> kMessage = SOLNOTECBer.Read(SOLNOTECBer.Read(packet)[0].Data);
            if (kMessage.Count < 3)
                return null;
            List<SOLNOTECBer.Node> kPdu = SOLNOTECBer.Read(kMessage[2].Data);
            // v1 Trap-PDU: enterprise, agent-addr, generic-trap, specific-trap, time-stamp, bindings.
            if (kMessage[2].Tag == 0xA4 && kPdu.Count >= 2)
                return new SOLNOTECSnmpTrap { Address = from, AgentAddress = string.Join(".", kPdu[1].Data), TrapOid = kPdu[0].asOid() };
            // v2c SNMPv2-Trap-PDU: request-id, error-status, error-index, bindings.
            if (kMessage[2].Tag == 0xA7 && kPdu.Count >= 4)
            {
                SOLNOTECBer.Node kTrapOid = SOLNOTECBer.Read(kPdu[3].Data).Select(b => SOLNOTECBer.Read(b.Data))
                    .Where(b => b.Count == 2 && b[0].asOid() == cSnmpTrapOid).Select(b => b[1]).FirstOrDefault();
                return new SOLNOTECSnmpTrap { Address = from, AgentAddress = string.Empty, TrapOid = kTrapOid.Data == null ? string.Empty : kTrapOid.asOid() };
            }
            return null;
        }
    }
}
