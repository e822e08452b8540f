// Stands in for the trade back end's real-time order reports on the quote server: every order report the
// gateway records goes out as a 200.10.10.26 push (one line per order or deal) and a 200.10.10.27 push (the
// merged order) to the connections that subscribed them for the account (a login subscribes both).
using System.Buffers.Binary;
using System.Text;
using Nexus.TCBus.NXPositionPortfolio;

namespace StandIn;

static class RealReports
{
    const uint Report = 0xC80A0A1A, Merge = 0xC80A0A1B;

    public static void Attach(Gateway.GatewayState state, QuoteServer quote)
        => state.OnOrderReport += r => { quote.Push(Report, Pack(r, false)); quote.Push(Merge, Pack(r, true)); };

    /// <summary>The layouts RealReport / RealReportMerge read; fields the stand-in has no data for stay zero.</summary>
    static byte[] Pack(OrderReport r, bool merge)
    {
        var o = new MemoryStream();
        void S(string s, int n) { var b = new byte[n]; Encoding.ASCII.GetBytes(s ?? "", 0, Math.Min(n, (s ?? "").Length), b, 0); o.Write(b); }
        void I(int v) { var b = new byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, v); o.Write(b); }
        var t = r.Time?.ToDateTime().ToLocalTime() ?? DateTime.Now;
        byte change = (byte)(r.Status == "已刪單" ? 2 : r.Kind == "D" ? 1 : 0);
        S(r.Account, 22); o.WriteByte(change); S("", 20); o.WriteByte(0); S(r.Account, 20);
        if (!merge) S(r.OrderNo, 20);
        o.Write([(byte)(t.Year >> 8), (byte)t.Year, (byte)t.Month, (byte)t.Day]);
        o.Write([(byte)t.Hour, (byte)t.Minute, (byte)t.Second, (byte)(t.Millisecond >> 8), (byte)t.Millisecond]);
        S("API", 3); S("", 1); S("", 14); S(r.Account, 14);
        if (merge) { S(r.Account, 14); S("", 14); }
        I(0); I(0);
        if (merge) I(0);
        S("", 1); S("", 1); S(r.Market, 1); S(r.BuySell, 4);
        if (merge)
        {
            S("", 4); S(t.ToString("yyyy/MM/dd HH:mm:ss"), 20); S(t.ToString("yyyy/MM/dd HH:mm:ss"), 20); I(0); S("", 32);
            o.WriteByte(change); S("", 14 + 1);
        }
        else
        {
            S("", 2); S("", 32); o.WriteByte(change); S("", 15); I(0); S("", 1);
        }
        S(r.Kind, 5);
        return o.ToArray();
    }
}
