/*
 * Endpoint records with a host and login and session ports; the second copies Production, changing
 * only ConnectHost.
 */
namespace DraleNo;

internal sealed record TlsEndpoint(string Host, int LoginPort, int SessionPort, string ConnectHost = null)
{
    public static readonly TlsEndpoint Production = new("server.example", 29512, 29513, "203.0.113.10");
    internal static readonly TlsEndpoint Netcup = Production with { ConnectHost = "203.0.113.20" };
}
