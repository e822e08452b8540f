/*
 * Drives the quote client classes, APIInfo.ServerInfo and ObberaMsg, against an in-process
 * StandInHost quote server and against a scripted TcpListener peer, and checks the binary, string
 * and log helpers they use. Events queues every MessageReceivedEventArgs raised to a handler, and
 * tests block on it for the next event of a given type, so each assertion rests on the order of
 * connect, data, heartbeat and disconnect events. Subscription keys are 22-byte records built by
 * Key and wrapped by Keys with a leading count. The framing test reads raw client packets itself
 * with ReadPacket, which takes a 40-byte header and skips the body whose length sits at offset 24.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using SolviMex;
using StandIn;

namespace SolviMex.Tests;

/// <summary>The quote side: APIInfo.ServerInfo / ObberaMsg against the stand-in quote server.</summary>
public class QuoteTests
{
    static readonly Encoding Big5;
    static readonly byte[] Account, Pass;

    static QuoteTests()
    {
        // Big5 is not among the encodings available by default on .NET Core; without registering
        // the code-pages provider GetEncoding("Big5") throws.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Big5 = Encoding.GetEncoding("Big5");
        // Account and Pass are passed as Big5 bytes to every DibRqSb call below.
        Account = Big5.GetBytes("S9A95-1234567");
        Pass = Big5.GetBytes("pw");
    }

    /// <summary>
    /// Port 0 lets the operating system pick a free port, read back through host.Quote.Port; quotes
    /// are pushed every 200 ms.
    /// </summary>
    static Task<StandInHost> StartServer() => StandInHost.StartAsync(new ConfigurationBuilder().AddInMemoryCollection(
        new Dictionary<string, string> { ["Server:QuotePort"] = "0", ["Server:QuotePushMilliseconds"] = "200" }).Build());

    /// <summary>Collects what ObberaMsg raises to its handler.</summary>
    sealed class Events
    {
        /// <summary>
        /// Handler may be called from the client's threads, so events go into a BlockingCollection
        /// that the test thread takes from.
        /// </summary>
        readonly BlockingCollection<MessageReceivedEventArgs> queue = new();
        public void Handler(object sender, MessageReceivedEventArgs e) => queue.Add(e);

        /// <summary>The next event of this type (and condition); earlier other events are passed over.</summary>
        public MessageReceivedEventArgs Next(uint type, Func<MessageReceivedEventArgs, bool> where = null, int ms = 15000)
        {
            var end = DateTime.Now.AddMilliseconds(ms);
            // The wait shrinks as time passes and never goes below 0. Events of other types taken
            // on the way are dropped, so a later Next cannot find them.
            while (queue.TryTake(out var e, Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds)))
                if (e.GetEventType == type && (where == null || where(e)))
                    return e;
            throw new TimeoutException($"no event {type}");
        }

        /// <summary>Everything raised within ms.</summary>
        public List<MessageReceivedEventArgs> During(int ms)
        {
            // Sleeps first and then drains what arrived, so the list holds everything queued up to
            // now, including events from before the call.
            Thread.Sleep(ms);
            var list = new List<MessageReceivedEventArgs>();
            while (queue.TryTake(out var e)) list.Add(e);
            return list;
        }
    }

    static APIInfo.ServerInfo Connect(int port, Events ev)
    {
        // The handle, description, server key and language are set before PMMServerOpen, and the
        // handler is bound to the server key.
        var s = new APIInfo.ServerInfo { ServerKey = "TW", Description = "台股報價", Host = "127.0.0.1", Port = port, LstMarket = { 1, 2 } };
        s.PMMServerSetHandle(s.ServerKey, ev.Handler);
        s.PMMServerSetDescription(s.Description);
        s.PMMServerSetServerKey(s.ServerKey);
        s.PMMServerSetLanguage(0);
        Assert.True(s.PMMServerOpen());
        // The connect event's data is the description in Big5.
        Assert.Equal("台股報價", Big5.GetString(ev.Next((uint)enumGsEvent.CONNECT_PMMQuote).GetData));
        return s;
    }

    static byte[] Keys(params byte[][] keys)
    {
        using var dh = new ObberaDataHelper();
        // A uint count first, then each key in turn.
        dh.SetUInt((uint)keys.Length);
        foreach (var k in keys) dh.SetByteArray(k);
        return dh.GetInputData();
    }

    static byte[] Key(byte market, string code, byte? indexFlag = null)
    {
        // Without an index flag the market byte is at 0 and the ASCII code starts at 1; with one,
        // the flag is at 0, the market at 1 and the code at 2. Key(1, "2330") gives 1, '2', '3',
        // '3', '0' and then zeros up to 22 bytes.
        var k = new byte[22];
        int at = indexFlag == null ? 1 : 2;
        if (indexFlag != null) k[0] = indexFlag.Value;
        k[at - 1] = market;
        Encoding.ASCII.GetBytes(code).CopyTo(k, at);
        return k;
    }

    [Fact]
    public async Task ServerInfo_Connects_Echoes_ReopensAfterDispose_AndDisconnects()
    {
        await using var host = await StartServer();
        var ev = new Events();
        var s = Connect(host.Quote.Port, ev);

        // The echo HandleControl sends on connect: an unlisted function, so encrypted and compressed both ways.
        s.ObberaPMMServer.SendEcho("TW".PadRight(8) + "ServerInfo");
        // The echo reply comes as function 21 with return code 1.
        var echo = ev.Next((uint)enumGsEvent.SOCKET_DATA, e => e.GetFunctionID == 21);
        Assert.Equal(1, echo.GetReturnCode);
        using (var dh = new ObberaDataHelper())
        {
            dh.GetMsgLoad(echo);
            // The reply's body is read in sequence, an 18-length and then a 20-length string.
            Assert.Equal("QUOTE", dh.GetStr(18).Trim());
            Assert.Equal("stand-in quote", dh.GetStr(20));
        }

        s.PMMServerDispose();
        // the old socket's pending receive ends first: coming after the reopen, it would close the new connection
        Thread.Sleep(1000);
        Assert.True(s.PMMServerOpen());
        ev.Next((uint)enumGsEvent.CONNECT_PMMQuote);
        Assert.True(s.ObberaPMMServer.IsReady());

        s.PMMServerDisconnect();
        // A disconnect raises WM_OBBERA_QUOTEDISCONNECT with the description as data, and the
        // connection is no longer ready.
        Assert.Equal("台股報價", Big5.GetString(ev.Next(ObberaConst.WM_OBBERA_QUOTEDISCONNECT).GetData));
        Assert.False(s.ObberaPMMServer.IsReady());
    }

    [Fact]
    public async Task Subscribe_PushesExactlyTheSubscribedStocks_UntilUnsubscribed()
    {
        await using var host = await StartServer();
        var ev = new Events();
        var s = Connect(host.Quote.Port, ev);
        var msg = s.ObberaPMMServer;
        var tsmc = host.Data.QuoteStocks.Single(x => x.Code == "2330");
        var foxconn = host.Data.QuoteStocks.Single(x => x.Code == "2317");
        var tick = Keys(Key(1, "2330"));
        // The WatchList key carries the 成交價 index flag, so its layout is shifted by one byte.
        var watch = Keys(Key(1, "2317", (byte)enumQuoteIndexType.成交價));
        var five = Keys(Key(1, "2317"));

        // Action 0 subscribes; the same calls with action 1 further down unsubscribe.
        Assert.True(msg.DibRqSb(2024, 0, QuoteServer.StockTick, 1000, Account, Pass, tick));
        Assert.True(msg.DibRqSb(2024, 0, QuoteServer.WatchList, 1000, Account, Pass, watch));
        Assert.True(msg.DibRqSb(2024, 0, QuoteServer.FiveTickA, 1000, Account, Pass, five));

        // StockTick comes encrypted and compressed (function list), the others plain.
        var t = new StockTickResult(ev.Next((uint)enumGsEvent.SOCKET_DATA_SUB, e => e.GetFunctionID == QuoteServer.StockTick).GetData);
        Assert.Equal((enumMarketType)1, t.MarketType);
        Assert.Equal("2330", t.StkCode);
        Assert.Contains(t.DealPrice, tsmc.Prices);
        Assert.Contains(t.DealVol, tsmc.Volumes);
        var w = new WatchListResult(ev.Next((uint)enumGsEvent.SOCKET_DATA_SUB, e => e.GetFunctionID == QuoteServer.WatchList).GetData);
        Assert.Equal(("2317", enumQuoteIndexType.成交價), (w.StkCode, w.IndexFlag));
        // Watch list values are scaled by 10000, so the value is divided back before comparing
        // with the price list.
        Assert.Contains(w.Value / 10000d, foxconn.Prices);
        var f = new FiveTickAResult(ev.Next((uint)enumGsEvent.SOCKET_DATA_SUB, e => e.GetFunctionID == QuoteServer.FiveTickA).GetData);
        Assert.Equal(20, f.Values.Count);
        Assert.Equal(foxconn.Depth[0], f.Values[enumQuoteFiveTickIndexType.第一買量]);
        // On the scaled values the first ask lies one tick above the first bid; a tick of 0.5 adds
        // 5000.
        Assert.Equal(f.Values[enumQuoteFiveTickIndexType.第一買價] + (int)(foxconn.Tick * 10000), f.Values[enumQuoteFiveTickIndexType.第一賣價]);

        var keys = new HashSet<(uint, string)>();
        // Each pushed event is keyed by function and its first 22 data bytes; three distinct keys
        // mean only the three subscriptions are pushed.
        foreach (var e in ev.During(500).Where(e => e.GetEventType == (uint)enumGsEvent.SOCKET_DATA_SUB))
            keys.Add((e.GetFunctionID, Encoding.ASCII.GetString(e.GetData, 0, 22)));
        Assert.Equal(3, keys.Count);

        Assert.True(msg.DibRqSb(2024, 1, QuoteServer.StockTick, 1000, Account, Pass, tick));
        Assert.True(msg.DibRqSb(2024, 1, QuoteServer.WatchList, 1000, Account, Pass, watch));
        // Four zero bytes are what Keys() with no keys writes (a uint count of 0), and the
        // FiveTickA push must stop with it as well.
        Assert.True(msg.DibRqSb(2024, 1, QuoteServer.FiveTickA, 1000, Account, Pass, new byte[4]));
        // Drains pushes already on their way, so the next 700 ms must bring none.
        ev.During(300);
        Assert.DoesNotContain(ev.During(700), e => e.GetEventType == (uint)enumGsEvent.SOCKET_DATA_SUB);
        s.PMMServerDispose();
    }

    [Fact]
    public async Task RqReply_ErrorResultCode_ReachesTheHandler()
    {
        await using var host = await StartServer();
        var ev = new Events();
        var s = Connect(host.Quote.Port, ev);
        // An unknown function with an arbitrary body gets a reply carrying return code 112 and no
        // data.
        Assert.True(s.ObberaPMMServer.DibRqSb(2025, 0, 0x12345678, 0, Account, Pass, new byte[] { 1, 2, 3 }));
        var rp = ev.Next((uint)enumGsEvent.SOCKET_DATA, e => e.GetFunctionID == 0x12345678);
        Assert.Equal(112, rp.GetReturnCode);
        Assert.Empty(rp.GetData);
        s.PMMServerDispose();
    }

    /// <summary>A scripted peer: packets split across reads, joined in one read, a bad checksum; then silence.</summary>
    [Fact]
    public void Framing_Checksum_AndKeepAliveTimeout()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var ev = new Events();
        var msg = new ObberaMsg("TW");
        msg.OnReply += ev.Handler;
        msg.SetDescption("台股報價");
        msg.SetLanguage((byte)enumLangType.UTF8);
        // Open runs on a worker thread so the accept below can proceed while it connects.
        Task.Run(() => msg.Open("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
        using var peer = listener.AcceptSocketAsync().WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
        listener.Stop();
        try
        {
            // The client's first packet has function 0; the reply is split at 20 bytes with a 200
            // ms gap, so the client must join partial reads before it answers with function 30.
            Assert.Equal(0u, FunctionID(ReadPacket(peer)));
            var start = QuoteServer.Packet(0, 0, "0001", null, new byte[42 + 16]);
            peer.Send(start[..20]);
            Thread.Sleep(200);
            peer.Send(start[20..]);
            Assert.Equal(30u, FunctionID(ReadPacket(peer)));

            var list = QuoteServer.Packet(30, 0, "0001", null, new byte[42 + 4]);
            var heartbeat = QuoteServer.RealPacket(20, [0]);
            var bad = heartbeat.ToArray();
            // Flipping one bit at byte 11 breaks the heartbeat's checksum; sent in one write with
            // the reply and a valid heartbeat, exactly one heartbeat event must come out.
            bad[11] ^= 1;
            peer.Send([.. list, .. bad, .. heartbeat]);
            ev.Next((uint)enumGsEvent.CONNECT_PMMQuote);
            Assert.Single(ev.During(300), e => e.GetEventType == ObberaConst.WM_OBBERA_HEARTBIT);

            // Requests after the handshake carry the language set before Open (reserve byte 5).
            msg.SendEcho("TW".PadRight(8) + "ServerInfo");
            var echo = ReadPacket(peer);
            // Byte 35 of the header carries the language set before Open.
            Assert.Equal((21u, (byte)enumLangType.UTF8), (FunctionID(echo), echo[35]));

            // No packet for more than 30 s: the alive check (every 10 s) closes the connection.
            msg._LastEffectivePacketTime = DateTime.Now.AddSeconds(-31);
            ev.Next(ObberaConst.WM_OBBERA_QUOTEDISCONNECT, ms: 12000);
            Assert.False(msg.IsReady());
        }
        finally
        {
            msg.DisposeInstance();
        }
    }

    /// <summary>The binary helpers: a loaded input stream, Big5 byte widths, unsigned 16-bit fields, parse defaults.</summary>
    [Fact]
    public void Helpers_LoadedStream_Big5Widths_UnsignedFields_ParseDefaults()
    {
        using (var dh = new ObberaDataHelper())
        {
            // A fresh input stream is loaded, then SetUInt writes 7 as four big-endian bytes.
            dh.SetAllInputDataMemoryStream(new MemoryStream());
            dh.SetUInt(7);
            Assert.Equal(new byte[] { 0, 0, 0, 7 }, dh.GetInputData());
        }

        var share = new ObberaShareFunction();
        // Widths count Big5 bytes: 台積 is 4 bytes, so padding to 6 adds two spaces, or two NUL
        // characters with FillBreakChar.
        Assert.Equal("台積  ", share.FillSpace("台積", 6));
        Assert.Equal("台積\0\0", share.FillBreakChar("台積", 6));
        // The duplicate entry is dropped: a little-endian count of 2 followed by the two 4-byte
        // entries.
        byte[] rows = [2, 0, 0, 0, .. Big5.GetBytes("2330台積")];
        Assert.Equal(rows, share.RepeatFilter(["2330", "台積", "台積"], 4));

        var sh = new StructHelper("", Big5, 0);
        // 50000 is above short.MaxValue, so it only survives as an unsigned 16-bit value;
        // FormatUInt16 returns it byte-swapped and GetValue reverses that.
        Assert.Equal(BinaryPrimitives.ReverseEndianness((ushort)50000), sh.FormatUInt16("50000"));
        Assert.Equal("50000", sh.GetValue(BinaryPrimitives.ReverseEndianness((ushort)50000)));

        // Every parser returns the given default for non-numeric text; Number returns an empty
        // string.
        Assert.Equal(7m, Strings.GetDecimal("abc", 7));
        Assert.Equal("", Strings.Number("abc", 2, false, false, false));
        Assert.Equal(7d, Strings.GetDouble("abc", 7));
        Assert.Equal(7L, Strings.GetInt64("abc", 7));
        Assert.Equal(7, Strings.GetInt32("abc", 7));
        Assert.Equal((short)7, Strings.GetInt16("abc", 7));
        Assert.Equal((byte)7, Strings.GetByte("abc", 7));
    }

    [Fact]
    public void LogHandle_WritesJalsaZoFile_FilteredByLogType()
    {
        // A fresh directory per run, so the JalsaZo files found below can only come from this
        // test.
        var dir = Path.Combine(Path.GetTempPath(), "quote-log-" + Guid.NewGuid().ToString("N"));
        LogHandle.SetLogHandle(enumLogType.COMMON, dir);
        try
        {
            // The ALL-type line must be left out by the COMMON filter, while the System line must
            // appear.
            LogHandle.WriteTxtLog(enumLogType.ALL, "封包明細");
            LogHandle.WriteTxtLog(enumLogType.System, "台股報價 Is Connected", "S9A95-1234567", "Connect");
            string text = "";
            // Polls up to 5 s until the System line is in the files.
            for (var end = DateTime.Now.AddSeconds(5); !text.Contains("Is Connected") && DateTime.Now < end; Thread.Sleep(50))
                text = string.Concat(Directory.GetFiles(dir, "JalsaZo*").Select(ReadShared));
            Assert.Contains("台股報價 Is Connected", text);
            Assert.DoesNotContain("封包明細", text);
        }
        finally
        {
            // Sets logging to NONE so other tests write no more log files.
            LogHandle.SetLogType(enumLogType.NONE);
        }
    }

    /// <summary>Reads one client packet (40-byte header) and returns its header.</summary>
    static byte[] ReadPacket(Socket peer)
    {
        // Bytes 24 to 27 of the header hold the body length as a big-endian int32; the body is
        // read only to consume it.
        var header = ReadExactly(peer, 40);
        ReadExactly(peer, BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(24)));
        return header;
    }

    static string ReadShared(string file)
    {
        // FileShare.ReadWrite lets the file be read while the logger still holds it open for
        // writing.
        using var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    /// <summary>
    /// The function ID is the big-endian uint32 at offset 12 of the header.
    /// </summary>
    static uint FunctionID(byte[] header) => BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(12));

    static byte[] ReadExactly(Socket peer, int n)
    {
        var b = new byte[n];
        // Receive may return fewer bytes than asked, so it is repeated until n bytes have arrived;
        // a 5 s wait without data throws.
        peer.ReceiveTimeout = 5000;
        for (int got = 0; got < n;)
            got += peer.Receive(b, got, n - got, SocketFlags.None);
        return b;
    }
}
