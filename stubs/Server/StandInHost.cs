// The stand-in server that replaces the trading back end for tests, the example and local runs:
// it listens on 127.0.0.1 ports from its settings (0 = any free port) and answers from data.json
// and from what clients sent it.
using Microsoft.Extensions.Configuration;

namespace StandIn;

public sealed class StandInHost : IAsyncDisposable
{
    public IConfiguration Settings { get; }
    public string Host => Settings["Server:Host"] ?? "127.0.0.1";
    public StandInData Data { get; }
    public QuoteServer Quote { get; private set; }
    readonly List<IAsyncDisposable> parts = new();
    public Gateway.GatewayPart Gateway { get; private set; }

    StandInHost(IConfiguration settings)
    {
        Settings = settings;
        Data = StandInData.Load(settings["Server:DataFile"] ?? Path.Combine(AppContext.BaseDirectory, "data.json"));
    }

    public static async Task<StandInHost> StartAsync(IConfiguration settings)
    {
        var host = new StandInHost(settings);
        // each part starts here and is stopped on dispose
        host.parts.Add(host.Quote = QuoteServer.Start(settings, host.Data));
        host.parts.Add(host.Gateway = await StandIn.Gateway.GatewayPart.StartAsync(host));
        host.Gateway.QuotePort = () => host.Quote.Port;
        RealReports.Attach(host.Gateway.State, host.Quote);
        return host;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var part in parts)
            await part.DisposeAsync();
    }
}
