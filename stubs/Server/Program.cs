using Microsoft.Extensions.Configuration;
using StandIn;

var settings = new ConfigurationBuilder()
    .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
    .AddCommandLine(args)
    .Build();
await using var host = await StandInHost.StartAsync(settings);
Console.WriteLine($"quote server on {host.Host}:{host.Quote.Port}");
Console.WriteLine("stand-in server started; Ctrl+C stops it");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
