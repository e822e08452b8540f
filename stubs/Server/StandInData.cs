/*
 * Loads JSON data, matching property names case-insensitively.
 */
using System.Text.Json;

namespace StandIn;

/// <summary>The stand-in's data file: accounts, holdings and quotes.</summary>
public sealed class StandInData
{
    public List<QuoteStock> QuoteStocks { get; set; }
    public List<QuoteFunction> QuoteFunctions { get; set; }

    public Gateway.GatewayData Gateway { get; set; }
    public static StandInData Load(string path) =>
        JsonSerializer.Deserialize<StandInData>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
}
