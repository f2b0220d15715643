// Stand-in for the Jalvolor client library JalvolorSDKV2 (no registry serves it): signs in to the
// server at the transport URL and keeps a snapshot of the session that the program reads.
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using JalvolorSDKV2.Networking;

namespace JalvolorSDKV2;

public sealed record JalvolorTunnel(string Id, string Protocol, string PublicAddress, string LocalAddress, string Status);

public sealed record JalvolorSnapshot(string Connection, bool InvalidToken, string? TokenName, IReadOnlyList<JalvolorTunnel> Tunnels);

public sealed class JalvolorClient
{
    public static ProxyConfiguration Proxy { get; set; } = ProxyConfiguration.Direct;
    public static HttpTransportOptions HttpTransport { get; set; } = new(null, HttpTransportMode.Auto);
    /// <summary>
    /// When set, every outgoing connection is bound to this local address.
    /// </summary>
    public static IPAddress? LocalAddress { get; set; }
    public static Action<string>? DebugLog { get; set; }
    /// <summary>
    /// The latest session state; null until the first attempt after a start has finished.
    /// </summary>
    public static JalvolorSnapshot? Snapshot { get; private set; }

    private CancellationTokenSource? stop;
    private Task? loop;

    public void StartJalvolor(string token)
    {
        Snapshot = null;
        stop = new CancellationTokenSource();
        loop = Task.Run(() => RunAsync(token, stop.Token));
    }

    public void StopJalvolor()
    {
        stop?.Cancel();
        try { loop?.Wait(TimeSpan.FromSeconds(5)); }
        catch (AggregateException) { }
    }

    private sealed record Account(string? Name, List<JalvolorTunnel>? Tunnels);

    private static async Task RunAsync(string token, CancellationToken cancellation)
    {
        if (!Uri.TryCreate(HttpTransport.Url, UriKind.Absolute, out var server))
        {
            Snapshot = new($"disconnected ({(HttpTransport.Url is null ? "no server URL set" : "invalid server URL")})", false, null, []);
            DebugLog?.Invoke($"[debug] transport {HttpTransport.Mode}: {Snapshot.Connection}");
            return;
        }
        var session = new Uri(server, "session");
        var (proxy, source) = Proxy.Route(session, HttpTransport.Mode == HttpTransportMode.Raw);
        // socks5 resolves the destination here; socks5h and the HTTP proxies resolve it at the proxy.
        var localDns = proxy is null || proxy.Scheme == "socks5";
        using var http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = proxy is not null,
            Proxy = proxy is null ? null : new WebProxy($"{(proxy.Scheme == "socks5h" ? "socks5" : proxy.Scheme)}://{proxy.Host}:{proxy.Port}")
            {
                Credentials = proxy.HasCredentials ? new NetworkCredential(proxy.Username, proxy.Password) : null
            },
            ConnectCallback = LocalAddress is null ? null : ConnectFromLocalAddressAsync
        }) { Timeout = TimeSpan.FromSeconds(10) };

        while (true)
        {
            string answer;
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, session);
                if (proxy is not null && localDns && Uri.CheckHostName(session.Host) == UriHostNameType.Dns)
                {
                    var address = (await Dns.GetHostAddressesAsync(session.Host, cancellation))[0];
                    request.RequestUri = new UriBuilder(session) { Host = address.ToString() }.Uri;
                    request.Headers.Host = session.Authority;
                }
                request.Headers.Authorization = new("Bearer", token);
                using var response = await http.SendAsync(request, cancellation);
                answer = $"{(int)response.StatusCode} {response.ReasonPhrase}";
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                    Snapshot = new("disconnected (AuthToken rejected)", true, Snapshot?.TokenName, []);
                else
                {
                    response.EnsureSuccessStatusCode();
                    var account = await response.Content.ReadFromJsonAsync<Account>(cancellation);
                    Snapshot = new("connected", false, account?.Name, account?.Tunnels ?? []);
                }
            }
            catch (Exception ex) when (!cancellation.IsCancellationRequested)
            {
                answer = ex.Message;
                Snapshot = new($"disconnected ({ex.Message})", false, Snapshot?.TokenName, []);
            }
            DebugLog?.Invoke($"[debug] route {proxy?.ToString() ?? "direct"} from {source}, DNS {(localDns ? "local" : "at the proxy")}, " +
                $"transport {HttpTransport.Mode}, bound to {LocalAddress?.ToString() ?? "any address"}, GET {session}: {answer}");
            await Task.Delay(TimeSpan.FromSeconds(2), cancellation);
        }
    }

    private static async ValueTask<Stream> ConnectFromLocalAddressAsync(SocketsHttpConnectionContext context, CancellationToken cancellation)
    {
        var socket = new Socket(LocalAddress!.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            socket.Bind(new IPEndPoint(LocalAddress, 0));
            await socket.ConnectAsync(context.DnsEndPoint, cancellation);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }
}
