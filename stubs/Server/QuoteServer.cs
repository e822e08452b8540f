// Stand-in for the PMM quote server (the binary protocol ObberaMsg speaks): start reply and key exchange
// (FSCrypt stand-in), function list, echo, heartbeats, request/reply, subscribe/unsubscribe, and real-time
// pushes for the subscribed stocks, computed from the stocks and prices in data.json ("QuoteStocks").
// Listens on 127.0.0.1:Server:QuotePort (0 = any free port); Server:QuoteHeartbeatSeconds (default 5, 0 = none),
// Server:QuotePushMilliseconds (default 1000).
#pragma warning disable SYSLIB0022 // FSCrypt hands out Rijndael keys
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using FSCrypt;
using Microsoft.Extensions.Configuration;

namespace StandIn;

/// <summary>A stock of the data file and the prices it trades at, one after another.</summary>
public sealed class QuoteStock
{
    public byte Market { get; set; }
    public string Code { get; set; }
    public double Reference { get; set; }
    public double Tick { get; set; }
    public double[] Prices { get; set; }
    public int[] Volumes { get; set; }
    public int[] Depth { get; set; }
    public string TrialTime { get; set; }

    internal int N, Seq;
    internal long TotalVol;
    internal double High, Low;
    internal double Price => Prices[N % Prices.Length];
    internal int Vol => Volumes[N % Volumes.Length];

    internal void Advance()
    {
        if (Seq > 0) N++;
        Seq++;
        TotalVol += Vol;
        High = Seq == 1 ? Price : Math.Max(High, Price);
        Low = Seq == 1 ? Price : Math.Min(Low, Price);
    }
}

/// <summary>An entry of the function list sent at the handshake: which directions are encrypted/compressed.</summary>
public sealed class QuoteFunction
{
    public string Id { get; set; }
    public byte PutCrypt { get; set; }
    public byte GetCrypt { get; set; }
    public byte PutZip { get; set; }
    public byte GetZip { get; set; }
    internal uint Fid => Id.Split('.').Aggregate(0u, (a, b) => (a << 8) | byte.Parse(b));
}

public sealed class QuoteServer : IAsyncDisposable
{
    public const uint StockTick = 0xD20A280A, FiveTickA = 0xD20A3C0A, WatchList = 0xD20A460B, WatchListAll = 0x620A460A,
        MarketInfo = 0xD20A460F, StockInfo = 0xD20A4610;
    static readonly Encoding Ascii = Encoding.ASCII;

    readonly TcpListener listener;
    readonly CancellationTokenSource cts = new();
    readonly List<QuoteStock> stocks;
    readonly Dictionary<uint, QuoteFunction> functions;
    readonly int heartbeatSeconds, pushMs;
    readonly ConcurrentDictionary<Connection, byte> connections = new();
    readonly Task acceptLoop, pushLoop;

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    QuoteServer(IConfiguration settings, StandInData data)
    {
        stocks = data.QuoteStocks ?? new();
        functions = (data.QuoteFunctions ?? new()).ToDictionary(f => f.Fid);
        heartbeatSeconds = int.Parse(settings["Server:QuoteHeartbeatSeconds"] ?? "5");
        pushMs = int.Parse(settings["Server:QuotePushMilliseconds"] ?? "1000");
        stocks.ForEach(s => s.Advance());
        listener = new TcpListener(IPAddress.Parse(settings["Server:Host"] ?? "127.0.0.1"), int.Parse(settings["Server:QuotePort"] ?? "0"));
        listener.Start();
        acceptLoop = AcceptLoop();
        pushLoop = PushLoop();
    }

    public static QuoteServer Start(IConfiguration settings, StandInData data) => new(settings, data);

    /// <summary>Pushes a real-time packet (data starts with the 22-byte key) to every connection subscribed to it.</summary>
    public void Push(uint functionId, byte[] data)
    {
        foreach (var c in connections.Keys)
            if (c.Subscribed(functionId, data[..22]))
                c.SendReal(functionId, data);
    }

    async Task AcceptLoop()
    {
        try
        {
            while (true)
            {
                var c = new Connection(this, await listener.AcceptSocketAsync(cts.Token));
                connections[c] = 0;
                _ = c.Run();
            }
        }
        catch (Exception) { }
    }

    async Task PushLoop()
    {
        try
        {
            while (true)
            {
                await Task.Delay(pushMs, cts.Token);
                lock (stocks) stocks.ForEach(s => s.Advance());
                foreach (var c in connections.Keys)
                    c.PushAll();
            }
        }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        cts.Cancel();
        listener.Stop();
        foreach (var c in connections.Keys)
            c.Close();
        await Task.WhenAll(acceptLoop, pushLoop);
    }

    /// <summary>The payload of a push for a subscription key, or null when the data has nothing for it.</summary>
    byte[] Payload(uint fid, byte[] key)
    {
        bool watch = fid == WatchList;
        var code = Ascii.GetString(key, watch ? 2 : 1, watch ? 20 : 21).TrimEnd('\0');
        var s = stocks.FirstOrDefault(x => x.Market == key[watch ? 1 : 0] && x.Code == code);
        if (s == null) return null;
        var o = new MemoryStream();
        lock (stocks)
        {
            o.Write(key);
            o.WriteByte(s.Market);
            o.Write(Fixed(s.Code, 12));
            var values = new Dictionary<byte, int> { [0] = P(s.Prices[0]), [1] = P(s.High), [2] = P(s.Low), [7] = P(s.Price), [9] = s.Vol, [10] = (int)s.TotalVol, [201] = P(s.Reference) };
            switch (fid)
            {
                case StockTick:
                    o.Write(Time(DateTime.Now.TimeOfDay));
                    Int(o, P(s.Price)); Int(o, s.Vol); Int(o, s.Seq);
                    break;
                case WatchList:
                    if (!values.TryGetValue(key[0], out var v)) return null;
                    o.WriteByte(key[0]); Int(o, v);
                    break;
                case MarketInfo:
                    o.WriteByte(7); Int(o, P(s.Price));
                    break;
                case WatchListAll:
                    foreach (var (flag, value) in values) { o.WriteByte(flag); Int(o, value); }
                    break;
                case FiveTickA:
                    for (int k = 0; k < 5; k++)
                    {
                        o.WriteByte((byte)k); Int(o, s.Depth[k]);                                  // 第k買量
                        o.WriteByte((byte)(5 + k)); Int(o, P(s.Price - k * s.Tick));               // 第k買價
                        o.WriteByte((byte)(10 + k)); Int(o, s.Depth[k]);                           // 第k賣量
                        o.WriteByte((byte)(15 + k)); Int(o, P(s.Price + (k + 1) * s.Tick));        // 第k賣價
                    }
                    break;
                case StockInfo:
                    if (s.TrialTime == null) return null;
                    o.WriteByte(53); o.Write(Time(TimeSpan.Parse(s.TrialTime, CultureInfo.InvariantCulture)));
                    break;
                default:
                    return null;
            }
        }
        return o.ToArray();
    }

    static int P(double price) => (int)Math.Round(price * 10000);
    static void Int(Stream o, int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); o.Write(b); }
    static byte[] Fixed(string s, int n) { var b = new byte[n]; Ascii.GetBytes(s ?? "", 0, Math.Min(n, (s ?? "").Length), b, 0); return b; }
    static byte[] Time(TimeSpan t) => [(byte)t.Hours, (byte)t.Minutes, (byte)t.Seconds, (byte)(t.Milliseconds >> 8), (byte)t.Milliseconds];

    /// <summary>A 40-byte-header (RQRP) packet: header fields as on the wire, the checksum filled in.</summary>
    public static byte[] Packet(uint fid, uint screen, string resultNo, byte[] reserve, byte[] data)
    {
        var p = new byte[40 + data.Length];
        var now = DateTime.Now;
        p[0] = 6;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(3), (ushort)now.Year);
        p[5] = (byte)now.Month; p[6] = (byte)now.Day; p[7] = (byte)now.Hour; p[8] = (byte)now.Minute; p[9] = (byte)now.Second;
        BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(10), (ushort)now.Millisecond);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(12), fid);
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(16), screen);
        Ascii.GetBytes(resultNo, 0, 4, p, 20);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(24), data.Length);
        reserve?.CopyTo(p, 30);
        data.CopyTo(p, 40);
        p[28] = CheckSum(p);
        return p;
    }

    /// <summary>A 12-byte-header real-time packet.</summary>
    public static byte[] RealPacket(uint fid, byte[] data)
    {
        var p = new byte[12 + data.Length];
        p[0] = 6; p[1] = 1;
        BinaryPrimitives.WriteUInt32BigEndian(p.AsSpan(3), fid);
        BinaryPrimitives.WriteInt32BigEndian(p.AsSpan(7), data.Length);
        data.CopyTo(p, 12);
        p[11] = CheckSum(p);
        return p;
    }

    static byte CheckSum(byte[] p) => p.Aggregate((byte)0, (a, b) => (byte)(a ^ b));

    /// <summary>One client connection.</summary>
    sealed class Connection(QuoteServer server, Socket socket)
    {
        readonly FSCryptFunction crypt = new();
        readonly ObberaZlib.Zlib zlib = new();
        readonly byte[] blob = RandomNumberGenerator.GetBytes(16);
        readonly Dictionary<(uint, string), byte[]> subscriptions = new();
        Rijndael key;

        public async Task Run()
        {
            var buffer = new MemoryStream();
            var read = new byte[8192];
            try
            {
                int n;
                while ((n = await socket.ReceiveAsync(read, server.cts.Token)) > 0)
                {
                    buffer.Write(read, 0, n);
                    var b = buffer.ToArray();
                    int pos = 0;
                    while (b.Length - pos >= 40)
                    {
                        if (b[pos] != 6) { pos++; continue; }
                        int len = BinaryPrimitives.ReadInt32BigEndian(b.AsSpan(pos + 24));
                        if (b.Length - pos < 40 + len) break;
                        var p = b[pos..(pos + 40 + len)];
                        pos += 40 + len;
                        var cs = p[28];
                        p[28] = 0;
                        if (CheckSum(p) == cs && !Handle(p)) return;
                    }
                    buffer = new MemoryStream();
                    buffer.Write(b, pos, b.Length - pos);
                }
            }
            catch (Exception) { }
            finally { Close(); }
        }

        public void Close()
        {
            server.connections.TryRemove(this, out _);
            socket.Dispose();
        }

        /// <summary>Handles one client packet; false ends the connection.</summary>
        bool Handle(byte[] p)
        {
            uint fid = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(12));
            uint screen = BinaryPrimitives.ReadUInt32BigEndian(p.AsSpan(16));
            var reserve = p[30..40];
            var data = p[40..];
            switch (fid)
            {
                case 0:
                    Send(Packet(0, 0, "0001", null, [.. new byte[42], .. blob]));
                    return true;
                case 30:
                    key = crypt.AcceptKey(7, blob, data[42..50], 32);
                    var list = new MemoryStream();
                    list.Write(new byte[42]);
                    Int(list, server.functions.Count);
                    foreach (var f in server.functions.Values)
                    {
                        Int(list, (int)f.Fid);
                        list.Write([f.PutCrypt, f.GetCrypt, f.PutZip, f.GetZip]);
                    }
                    Send(Packet(30, 0, "0001", null, list.ToArray()));
                    if (server.heartbeatSeconds > 0) _ = Heartbeat();
                    return true;
                case 10:
                    return false;
            }
            var (putCrypt, putZip, getCrypt, getZip) = server.functions.TryGetValue(fid, out var fn)
                ? (fn.PutCrypt == 1, fn.PutZip == 1, fn.GetCrypt == 1, fn.GetZip == 1) : (true, true, true, true);
            if (putZip) data = zlib.decompressByteArray(data);
            if (putCrypt) data = (byte[])crypt.CryptDecrypt(key, data, (uint)data.Length);
            if (p[1] == 1)
            {
                Subscribe(fid, data);
                return true;
            }
            if (fid != 21)
            {
                Send(Packet(fid, screen, "0112", reserve, data[..42]));
                return true;
            }
            byte[] reply = [.. data[..42], .. Fixed("QUOTE", 18), .. Fixed("stand-in quote", 20)];
            if (getCrypt) reply = (byte[])crypt.CryptEncrypt(key, reply, (uint)reply.Length);
            if (getZip) reply = zlib.compressByteArray(reply);
            Send(Packet(fid, screen, "0001", reserve, reply));
            return true;
        }

        /// <summary>Body: account 42 ‖ u32 n ‖ n × (update u8 ‖ key 22); update 0 adds and pushes the current values, 1 removes.</summary>
        void Subscribe(uint fid, byte[] data)
        {
            int n = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(42));
            for (int i = 0; i < n; i++)
            {
                var k = data[(47 + i * 23)..(69 + i * 23)];
                lock (subscriptions)
                {
                    if (data[46 + i * 23] == 1) { subscriptions.Remove((fid, Convert.ToHexString(k))); continue; }
                    subscriptions[(fid, Convert.ToHexString(k))] = k;
                }
                var payload = server.Payload(fid, k);
                if (payload != null) SendReal(fid, payload);
            }
        }

        public bool Subscribed(uint fid, byte[] k)
        {
            lock (subscriptions) return subscriptions.ContainsKey((fid, Convert.ToHexString(k)));
        }

        public void PushAll()
        {
            List<(uint, byte[])> subs;
            lock (subscriptions) subs = subscriptions.Select(x => (x.Key.Item1, x.Value)).ToList();
            foreach (var (fid, k) in subs)
            {
                var payload = server.Payload(fid, k);
                if (payload != null) SendReal(fid, payload);
            }
        }

        public void SendReal(uint fid, byte[] data)
        {
            if (server.functions.TryGetValue(fid, out var f))
            {
                if (f.GetCrypt == 1) data = (byte[])crypt.CryptEncrypt(key, data, (uint)data.Length);
                if (f.GetZip == 1) data = zlib.compressByteArray(data);
            }
            Send(RealPacket(fid, data));
        }

        async Task Heartbeat()
        {
            try
            {
                while (true)
                {
                    await Task.Delay(server.heartbeatSeconds * 1000, server.cts.Token);
                    Send(RealPacket(20, [0]));
                }
            }
            catch (Exception) { }
        }

        void Send(byte[] p)
        {
            try
            {
                lock (this) socket.Send(p);
            }
            catch (Exception) { Close(); }
        }
    }
}
