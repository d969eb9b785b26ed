/*
 * A small SNMP v1/v2c client over UDP: Get sends one GetRequest with all the OIDs (BER encoded),
 * waits timeoutMs for the matching response, sends again up to retries more times, and returns a
 * value for every requested OID. OIDs that the agent lacks come back flagged isMissing: v2c marks
 * them in place, v1 answers noSuchName for one at a time, which is dropped before asking again for
 * the rest. Any other failure returns null and leaves the reason in lastError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// encodeGet writes (long)version as the message's first INTEGER, so these values are the ones
    /// sent on the wire.
    /// </summary>
    public enum SOLNOTECSnmpVersion
    {
        V1 = 0,
        V2c = 1,
    }

    public class SOLNOTECSnmp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        /// <summary>
        /// The wait of each try; Get sends up to retries + 1 times, so the defaults give two sends
        /// and about 4 s before a silent agent yields null.
        /// </summary>
        public int timeoutMs = 2000;
        public int retries = 1;
        /// <summary>
        /// Cleared at the start of each Get and set by fail, so it describes only the latest call.
        /// </summary>
        public string lastError;

        /// <summary>
        /// The SNMP error-status for noSuchName, which v1 agents return with the 1-based index of
        /// the OID they lack.
        /// </summary>
        private const int cNoSuchName = 2;
        private static int dRequestId = Environment.TickCount & 0xFFFF;
        private readonly object dSocketLock = new object();
        private Socket dSocket;
        private volatile bool dIsDisposed;

        public Dictionary<string, SOLNOTECSnmpValue> Get(string host, string community, string[] oids, SOLNOTECSnmpVersion version, int port)
        {
            try
            {
                lastError = null;
                IPEndPoint kEndPoint = new IPEndPoint(resolve(host), port);
                Dictionary<string, SOLNOTECSnmpValue> kResult = new Dictionary<string, SOLNOTECSnmpValue>();
                // Duplicate OIDs are asked for once; the result is keyed by OID, so each still
                // finds its value.
                List<string> kPending = oids.Distinct().ToList();
                // Requests of one instance are serialized because they share the socket, and a
                // reply received by one exchange could otherwise belong to another.
                lock (dSocketLock)
                {
                    while (kPending.Count > 0)
                    {
                        int kId = System.Threading.Interlocked.Increment(ref dRequestId) & 0x7FFFFFFF;
                        // Each pass uses a fresh request id; when exchange gets no answer it has
                        // already set lastError, so Get simply returns null.
                        List<SOLNOTECBer.Node> kPdu = exchange(kEndPoint, encodeGet(version, community, kId, kPending), kId);
                        if (kPdu == null) return null;

                        // PDU fields are request-id, error-status, error-index (1-based) and the
                        // varbind list; exchange ensures there are at least four.
                        long kStatus = kPdu[1].asLong(), kIndex = kPdu[2].asLong();
                        List<SOLNOTECBer.Node> kBindings = SOLNOTECBer.Read(kPdu[3].Data);
                        // Example: pending a, b, c with noSuchName at index 2 marks b Missing and
                        // asks again for a and c. An index out of range falls to the error-status
                        // check below.
                        if (kStatus == cNoSuchName && kIndex >= 1 && kIndex <= kPending.Count)
                        {
                            // v1 names one OID it lacks; the rest are asked for again.
                            kResult[kPending[(int)kIndex - 1]] = SOLNOTECSnmpValue.Missing;
                            kPending.RemoveAt((int)kIndex - 1);
                            continue;
                        }
                        if (kStatus != 0)
                            return fail($"{host}:{port} answered error status {kStatus} at index {kIndex}");
                        // Values are matched to OIDs by position, not by the names in the
                        // bindings, so the counts must agree.
                        if (kBindings.Count != kPending.Count)
                            return fail($"{host}:{port} answered {kBindings.Count} values for {kPending.Count} OIDs");

                        for (int i = 0; i < kBindings.Count; i++)
                        {
                            // Each binding is a SEQUENCE of name and value; v2c exception tags
                            // 0x80 to 0x82 are stored as they are and read back as isMissing.
                            SOLNOTECBer.Node kValue = SOLNOTECBer.Read(kBindings[i].Data)[1];
                            kResult[kPending[i]] = new SOLNOTECSnmpValue(kValue.Tag, kValue.Data);
                        }
                        kPending.Clear();
                    }
                }
                return kResult;
            }
            catch (Exception ex) when (ex is SocketException || ex is FormatException || ex is ObjectDisposedException || ex is ArgumentOutOfRangeException)
            {
                // Network and format faults only set lastError; a binding with fewer than two
                // elements lands here as ArgumentOutOfRangeException. Any other exception is also
                // passed to onException.
                return fail($"{host}:{port}: {ex.Message}");
            }
            catch (Exception ex)
            {
                onException?.Invoke(nameof(Get), ex);
                return fail(ex.Message);
            }
        }

        public void Dispose()
        {
            // Later calls see the flag in exchange, which throws ObjectDisposedException, and Get
            // turns that into null.
            dIsDisposed = true;
            // Closing the socket ends a receive in progress at once.
            dSocket?.Close();
        }

        private Dictionary<string, SOLNOTECSnmpValue> fail(string reason)
        {
            lastError = reason;
            onConsole?.Invoke($"{nameof(SOLNOTECSnmp)}: {reason}");
            return null;
        }

        private static IPAddress resolve(string host)
        {
            if (IPAddress.TryParse(host, out IPAddress kAddress))
                return kAddress;
            // IPv4 addresses sort first, so an IPv6 address is used only when the name has no IPv4
            // one.
            return Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).First();
        }

        private static byte[] encodeGet(SOLNOTECSnmpVersion version, string community, int requestId, List<string> oids)
        {
            // Each varbind pairs the OID with an empty NULL; the message is SEQUENCE of version,
            // community octet string and a GetRequest (0xA0) holding id, two zeros for
            // error-status and error-index, and the varbinds.
            byte[][] kBindings = oids.Select(o => SOLNOTECBer.Tlv(0x30, SOLNOTECBer.Oid(o), SOLNOTECBer.Tlv(0x05))).ToArray();
            return SOLNOTECBer.Tlv(0x30, SOLNOTECBer.Integer((long)version), SOLNOTECBer.Tlv(0x04, Encoding.UTF8.GetBytes(community ?? string.Empty)),
                SOLNOTECBer.Tlv(0xA0, SOLNOTECBer.Integer(requestId), SOLNOTECBer.Integer(0), SOLNOTECBer.Integer(0), SOLNOTECBer.Tlv(0x30, kBindings)));
        }

        /// <summary>
        /// Sends the request and returns the fields of the response PDU that carries its request id,
        /// or null when no such response came within retries + 1 waits.
        /// </summary>
        private List<SOLNOTECBer.Node> exchange(IPEndPoint endPoint, byte[] request, int requestId)
        {
            if (dIsDisposed)
                throw new ObjectDisposedException(nameof(SOLNOTECSnmp));
            // The socket is kept between calls and replaced only when the target's address family
            // differs from it.
            if (dSocket == null || dSocket.AddressFamily != endPoint.AddressFamily)
            {
                dSocket?.Close();
                dSocket = new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            }

            // Large enough for any UDP datagram.
            byte[] kBuffer = new byte[65536];
            for (int kTry = 0; kTry <= retries; kTry++)
            {
                onConsole?.Invoke($"{nameof(SOLNOTECSnmp)}: request {requestId} to {endPoint}, try {kTry + 1}");
                dSocket.SendTo(request, endPoint);
                // The deadline is fixed per try and the receive timeout is reset to what remains,
                // so stray datagrams do not lengthen the wait; after one at 500 ms of 2000, the
                // next receive waits 1500 ms.
                DateTime kDeadline = DateTime.UtcNow.AddMilliseconds(Math.Max(1, timeoutMs));
                int kRemaining;
                while ((kRemaining = (int)Math.Ceiling((kDeadline - DateTime.UtcNow).TotalMilliseconds)) > 0)
                {
                    EndPoint kFrom = new IPEndPoint(endPoint.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, 0);
                    dSocket.ReceiveTimeout = kRemaining;
                    int kLength;
                    try
                    {
                        kLength = dSocket.ReceiveFrom(kBuffer, ref kFrom);
                    }
                    catch (SocketException ex) when (ex.SocketErrorCode == SocketError.TimedOut || ex.SocketErrorCode == SocketError.WouldBlock)
                    {
                        // A timeout ends only this try; the outer loop sends again until retries
                        // are used up.
                        break;
                    }

                    // The outer Read takes the message SEQUENCE and the inner one splits it into
                    // version, community and PDU. A datagram that is not a well-formed response
                    // throws FormatException, ending the whole Get with null.
                    List<SOLNOTECBer.Node> kMessage = SOLNOTECBer.Read(SOLNOTECBer.Read(kBuffer.Take(kLength).ToArray())[0].Data);
                    if (kMessage.Count < 3 || kMessage[2].Tag != 0xA2)
                        throw new FormatException("the answer is not a response");
                    List<SOLNOTECBer.Node> kPdu = SOLNOTECBer.Read(kMessage[2].Data);
                    if (kPdu.Count < 4)
                        throw new FormatException("the response is incomplete");
                    // An answer to an earlier try of another request is passed over.
                    if (kPdu[0].asLong() == requestId)
                        return kPdu;
                }
            }

            fail($"no answer from {endPoint} after {retries + 1} tries of {timeoutMs} ms");
            return null;
        }
    }

    /// <summary>
    /// One value of a Get answer.
    /// </summary>
    public class SOLNOTECSnmpValue
    {
        /// <summary>
        /// Tag 0x80 makes isMissing true, asLong null and asString empty.
        /// </summary>
        internal static readonly SOLNOTECSnmpValue Missing = new SOLNOTECSnmpValue(0x80, new byte[0]);

        private readonly byte dTag;
        private readonly byte[] dData;

        internal SOLNOTECSnmpValue(byte tag, byte[] data)
        {
            dTag = tag;
            dData = data;
        }

        /// <summary>
        /// noSuchObject, noSuchInstance, endOfMibView, or a v1 noSuchName.
        /// </summary>
        public bool isMissing => dTag >= 0x80 && dTag <= 0x82;

        /// <summary>
        /// Integer, Counter32, Gauge32, TimeTicks and Counter64; null for any other type.
        /// </summary>
        public long? asLong
        {
            get
            {
                switch (dTag)
                {
                    case 0x02: return new SOLNOTECBer.Node(dTag, dData).asLong();
                    // Counter32, Gauge32, TimeTicks and Counter64 carry no sign, so they are read
                    // unsigned; TimeTicks bytes 01 00 give 256.
                    case 0x41: case 0x42: case 0x43: case 0x46: return (long)new SOLNOTECBer.Node(dTag, dData).asUnsigned();
                    default: return null;
                }
            }
        }

        /// <summary>
        /// Octet strings as text, numbers in decimal, OIDs and IP addresses dotted; empty otherwise.
        /// </summary>
        public string asString
        {
            get
            {
                switch (dTag)
                {
                    case 0x04: return Encoding.UTF8.GetString(dData);
                    case 0x06: return new SOLNOTECBer.Node(dTag, dData).asOid();
                    // The IpAddress type: each of its bytes in decimal, joined by dots.
                    case 0x40: return string.Join(".", dData);
                    default: return asLong?.ToString() ?? string.Empty;
                }
            }
        }

        public override string ToString() => asString;
    }

    /// <summary>
    /// The BER encoding that SNMP messages use: definite lengths, integers, octet strings and OIDs.
    /// </summary>
    internal static class SOLNOTECBer
    {
        internal struct Node
        {
            public readonly byte Tag;
            public readonly byte[] Data;

            public Node(byte tag, byte[] data)
            {
                Tag = tag;
                Data = data;
            }

            /// <summary>
            /// The seed is -1 when the top bit is set, which sign-extends: FF 38 gives (-1 &lt;&lt;
            /// 8 | 0xFF) = -1, then (-1 &lt;&lt; 8 | 0x38) = -200. No bytes give 0.
            /// </summary>
            public long asLong() => Data.Aggregate(Data.Length > 0 && Data[0] >= 0x80 ? -1L : 0L, (a, b) => (a << 8) | b);

            public ulong asUnsigned() => Data.Aggregate(0UL, (a, b) => (a << 8) | b);

            public string asOid()
            {
                List<ulong> kArcs = new List<ulong>();
                ulong kArc = 0;
                foreach (byte b in Data)
                {
                    // Base-128 groups; a set high bit means more groups of the same arc follow.
                    kArc = (kArc << 7) | (uint)(b & 0x7F);
                    if ((b & 0x80) != 0)
                        continue;
                    if (kArcs.Count == 0)
                    {
                        // The first subidentifier packs the first two arcs as X*40+Y, with X at
                        // most 2: byte 0x2B (43) gives 1.3.
                        ulong kFirst = Math.Min(kArc / 40, 2);
                        kArcs.Add(kFirst);
                        kArc -= kFirst * 40;
                    }
                    kArcs.Add(kArc);
                    kArc = 0;
                }
                return string.Join(".", kArcs);
            }
        }

        /// <summary>
        /// The consecutive TLVs that fill data.
        /// </summary>
        internal static List<Node> Read(byte[] data)
        {
            List<Node> kNodes = new List<Node>();
            int i = 0;
            while (i < data.Length)
            {
                if (i + 2 > data.Length)
                    throw new FormatException("truncated BER header");
                byte kTag = data[i++];
                int kLength = data[i++];
                // Long form: the low seven bits count the length bytes that follow; zero
                // (indefinite length) and more than three are rejected.
                if (kLength > 0x7F)
                {
                    int kBytes = kLength & 0x7F;
                    if (kBytes == 0 || kBytes > 3 || i + kBytes > data.Length)
                        throw new FormatException("bad BER length");
                    kLength = 0;
                    for (int k = 0; k < kBytes; k++)
                        kLength = (kLength << 8) | data[i++];
                }
                if (i + kLength > data.Length)
                    throw new FormatException("truncated BER value");
                byte[] kData = new byte[kLength];
                Array.Copy(data, i, kData, 0, kLength);
                kNodes.Add(new Node(kTag, kData));
                i += kLength;
            }
            return kNodes;
        }

        internal static byte[] Tlv(byte tag, params byte[][] parts)
        {
            byte[] kData = parts.SelectMany(p => p).ToArray();
            List<byte> kOut = new List<byte> { tag };
            if (kData.Length < 0x80)
                kOut.Add((byte)kData.Length);
            else
            {
                // Big-endian length with leading zeros dropped: 300 bytes of content give 82 01
                // 2C.
                byte[] kLength = BitConverter.GetBytes(kData.Length).Reverse().SkipWhile(b => b == 0).ToArray();
                kOut.Add((byte)(0x80 | kLength.Length));
                kOut.AddRange(kLength);
            }
            kOut.AddRange(kData);
            return kOut.ToArray();
        }

        internal static byte[] Integer(long value)
        {
            List<byte> kBytes = BitConverter.GetBytes(value).Reverse().ToList();
            // Drops leading bytes that only repeat the sign of the next one.
            while (kBytes.Count > 1 && (kBytes[0] == 0 && kBytes[1] < 0x80 || kBytes[0] == 0xFF && kBytes[1] >= 0x80))
                kBytes.RemoveAt(0);
            return Tlv(0x02, kBytes.ToArray());
        }

        internal static byte[] Oid(string oid)
        {
            // Leading and trailing dots are ignored; a non-numeric arc throws FormatException,
            // which Get catches.
            ulong[] kArcs = oid.Trim('.').Split('.').Select(ulong.Parse).ToArray();
            if (kArcs.Length < 2)
                throw new FormatException($"OID {oid} has fewer than two arcs");
            List<byte> kOut = new List<byte>();
            foreach (ulong kArc in new[] { kArcs[0] * 40 + kArcs[1] }.Concat(kArcs.Skip(2)))
            {
                List<byte> kGroup = new List<byte> { (byte)(kArc & 0x7F) };
                for (ulong v = kArc >> 7; v > 0; v >>= 7)
                    kGroup.Insert(0, (byte)(0x80 | (v & 0x7F)));
                kOut.AddRange(kGroup);
            }
            return Tlv(0x06, kOut.ToArray());
        }
    }
}
