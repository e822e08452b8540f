// Stands in for the trading gateway and its service-host configuration: serves the seven gRPC services
// over TLS (a certificate made at start) on Server:GatewayPort, and the API-info document over HTTP on
// Server:ApiInfoPort (GET /apiinfo/{mode}), both on the host's loopback address (port 0 = any free one).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Nexus.TCBus;
using Nexus.TCBus.NXAlgoCOV2;
using Nexus.TCBus.NXLogin;
using Nexus.TCBus.NXPositionPortfolio;
using Nexus.TCBus.NXTradeTW;

namespace StandIn.Gateway;

public sealed class GatewayPart : IAsyncDisposable
{
    static readonly string[] clientNames =
    [
        nameof(NX_LoginSVC.NX_LoginSVCClient), nameof(NX_PositionPortfolioSVC.NX_PositionPortfolioSVCClient), nameof(NX_Trade_TW_SVC.NX_Trade_TW_SVCClient),
        nameof(NX_StockInfoSVC.NX_StockInfoSVCClient), nameof(NX_StockScreeningSVC.NX_StockScreeningSVCClient), nameof(NX_AlgoCOSVC.NX_AlgoCOSVCClient),
        nameof(NX_UserProfileSVC.NX_UserProfileSVCClient),
    ];

    WebApplication app;
    StandInHost host;
    public GatewayState State { get; private set; }
    /// <summary>The gRPC (TLS) port.</summary>
    public int Port { get; private set; }
    public int ApiInfoPort { get; private set; }
    /// <summary>The quote servers' port listed in the API-info document; the quote part sets it (default Server:QuotePort).</summary>
    public Func<int> QuotePort { get; set; }

    public static async Task<GatewayPart> StartAsync(StandInHost host)
    {
        var part = new GatewayPart { host = host, State = new GatewayState(host.Data.Gateway ?? new GatewayData()) };
        part.QuotePort = () => int.Parse(host.Settings["Server:QuotePort"] ?? "0");
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(part.State);
        builder.Services.AddSingleton<IHostLifetime, HostOwnsLifetime>();
        var certificate = MakeCertificate(IPAddress.Parse(host.Host));
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Parse(host.Host), int.Parse(host.Settings["Server:GatewayPort"] ?? "0"), o =>
            {
                o.Protocols = HttpProtocols.Http1AndHttp2;
                o.UseHttps(certificate);
            });
            k.Listen(IPAddress.Parse(host.Host), int.Parse(host.Settings["Server:ApiInfoPort"] ?? "0"));
        });
        part.app = builder.Build();
        part.app.MapGrpcService<LoginService>();
        part.app.MapGrpcService<PortfolioService>();
        part.app.MapGrpcService<TradeService>();
        part.app.MapGrpcService<StockInfoService>();
        part.app.MapGrpcService<AlgoCOService>();
        part.app.MapGrpcService<UserProfileService>();
        part.app.MapGet("/apiinfo/{mode}", (string mode) => Results.Json(part.Document(), JsonSerializerOptions.Default));
        await part.app.StartAsync();
        var addresses = part.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.Select(a => new Uri(a)).ToList();
        part.Port = addresses.First(a => a.Scheme == "https").Port;
        part.ApiInfoPort = addresses.First(a => a.Scheme == "http").Port;
        Console.WriteLine($"gateway: gRPC https://{host.Host}:{part.Port}, API info http://{host.Host}:{part.ApiInfoPort}/apiinfo/{{mode}}");
        return part;
    }

    /// <summary>The data file's document with Server:ApiInfo settings over it, listing this host's ports.
    /// Without dates, an old version is reminded in 30 days and stopped in 60.</summary>
    APIInfoForJson Document()
    {
        var doc = JsonSerializer.Deserialize<APIInfoForJson>(JsonSerializer.Serialize(State.Data.ApiInfo));
        host.Settings.GetSection("Server:ApiInfo").Bind(doc);
        doc.EXpireRemindDate ??= DateTime.Today.AddDays(30).ToString("yyyyMMdd");
        doc.ExpireDate ??= DateTime.Today.AddDays(60).ToString("yyyyMMdd");
        doc.GrpcServers = clientNames.Select(n => new APIInfoForJson.Server { ServerKey = n, Description = n, Host = host.Host, Port = Port }).ToList();
        doc.QuoteServers?.ForEach(q => (q.Host, q.Port) = (host.Host, QuotePort()));
        return doc;
    }

    static X509Certificate2 MakeCertificate(IPAddress address)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest($"CN={address}", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(address);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();

    /// <summary>The stand-in host, not this web host, handles Ctrl+C and termination.</summary>
    sealed class HostOwnsLifetime : IHostLifetime
    {
        /// <summary>
        /// Returns at once without hooking Ctrl+C or SIGTERM, unlike the default console lifetime,
        /// which hooks both and stops the application on either signal. So neither signal reaches
        /// this web host through its lifetime.
        /// </summary>
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }
}
