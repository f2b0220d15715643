// Stand-in for the Jalvolor client library JalvolorSDKV2 (no registry serves it): proxy and
// transport settings, following the rules that CliHelp.ProxyHelpLines documents.
using System.Net;

namespace JalvolorSDKV2.Networking;

public enum ProxyMode { Direct, Explicit, Environment }

public enum HttpTransportMode { Auto, Https, Raw }

public sealed record ProxyOptions(string Scheme, string Host, int Port, string? Username = null, string? Password = null)
{
    public bool HasCredentials => Username is not null;

    /// <summary>
    /// The proxy's address without credentials, so it is safe to print.
    /// </summary>
    public override string ToString() => $"{Scheme}://{Host}:{Port}";

    public static ProxyOptions Parse(string url)
    {
        // The message never repeats the URL, which may hold a password.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "socks5" or "socks5h")
            || string.IsNullOrEmpty(uri.Host) || uri.AbsolutePath is not ("" or "/") || uri.Query != "" || uri.Fragment != "")
            throw new ArgumentException("Invalid proxy URL. Use http://, https://, socks5:// or socks5h://host[:port].");
        // Uri fills in 80 and 443 for http and https; the socks schemes have no default of their own.
        var port = uri.Port > 0 ? uri.Port : 1080;
        if (uri.UserInfo == "") return new(uri.Scheme, uri.Host, port);
        var separator = uri.UserInfo.IndexOf(':');
        return separator < 0
            ? new(uri.Scheme, uri.Host, port, Uri.UnescapeDataString(uri.UserInfo), "")
            : new(uri.Scheme, uri.Host, port, Uri.UnescapeDataString(uri.UserInfo[..separator]),
                Uri.UnescapeDataString(uri.UserInfo[(separator + 1)..]));
    }
}

public sealed record ProxyRoute(ProxyOptions? Proxy, string Source);

public sealed class ProxyConfiguration
{
    private readonly ProxyRoute http, https, raw;
    private readonly string[] bypass;
    private readonly string bypassSource;

    private ProxyConfiguration(ProxyMode mode, ProxyRoute http, ProxyRoute https, ProxyRoute raw,
        string[] bypass, string bypassSource)
    {
        Mode = mode;
        (this.http, this.https, this.raw, this.bypass, this.bypassSource) = (http, https, raw, bypass, bypassSource);
    }

    public ProxyMode Mode { get; }

    public bool HasCredentials => new[] { http, https, raw }.Any(route => route.Proxy?.HasCredentials == true);

    public static ProxyConfiguration Direct { get; } =
        new(ProxyMode.Direct, new(null, "direct"), new(null, "direct"), new(null, "direct"), [], "");

    public static ProxyConfiguration Explicit(ProxyOptions proxy)
    {
        // NO_PROXY is ignored for an explicit proxy URL.
        var route = new ProxyRoute(proxy, "--proxy");
        return new(ProxyMode.Explicit, route, route, route, [], "");
    }

    public static ProxyConfiguration FromEnvironment(Func<string, string?> environment)
    {
        ProxyRoute FirstSet(params string[] names)
        {
            // The first non-empty variable in the listed order decides the route.
            foreach (var name in names)
            {
                var value = environment(name);
                if (string.IsNullOrWhiteSpace(value)) continue;
                try { return new(ProxyOptions.Parse(value.Trim()), name); }
                catch (ArgumentException) { throw new ArgumentException($"{name} does not hold a valid proxy URL."); }
            }
            return new(null, "direct");
        }

        var http = FirstSet("http_proxy", "HTTP_PROXY", "all_proxy", "ALL_PROXY");
        var https = FirstSet("https_proxy", "HTTPS_PROXY", "all_proxy", "ALL_PROXY");
        var raw = FirstSet("all_proxy", "ALL_PROXY", "https_proxy", "HTTPS_PROXY", "http_proxy", "HTTP_PROXY");
        // The raw route reads every variable, so no raw proxy means none is set at all.
        if (raw.Proxy is null)
            throw new ArgumentException("--proxy env: none of http_proxy, https_proxy or all_proxy (or their upper-case forms) is set.");
        // no_proxy wins over NO_PROXY even when it is set but empty.
        var noProxy = environment("no_proxy");
        var source = noProxy is null ? "NO_PROXY" : "no_proxy";
        var rules = (noProxy ?? environment("NO_PROXY") ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(NormalizeRule).ToArray();
        return new(ProxyMode.Environment, http, https, raw, rules, source);
    }

    public ProxyConfiguration WithCredentials(string username, string password)
    {
        ProxyRoute With(ProxyRoute route) => route with { Proxy = route.Proxy is null ? null : route.Proxy with { Username = username, Password = password } };
        return new(Mode, With(http), With(https), With(raw), bypass, bypassSource);
    }

    /// <summary>
    /// The proxy for a connection to the target, with where it came from: the raw transport takes
    /// the raw route, otherwise the target's scheme decides; bypass rules give a direct route.
    /// </summary>
    public ProxyRoute Route(Uri target, bool rawTransport)
    {
        var route = rawTransport ? raw : target.Scheme is "https" or "wss" ? https : http;
        return route.Proxy is not null && IsBypassed(target.Host) ? new(null, bypassSource) : route;
    }

    private bool IsBypassed(string host)
    {
        host = host.Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        var hostIsName = Uri.CheckHostName(host) == UriHostNameType.Dns;
        // IP rules match an IP target exactly and never resolve names; name rules match the name
        // itself and its subdomains at a dot boundary.
        return bypass.Any(rule => rule == "*"
            || (IsIp(rule)
                ? IPAddress.TryParse(host, out var address) && address.Equals(IPAddress.Parse(rule))
                : hostIsName && (host == rule || host.EndsWith("." + rule, StringComparison.Ordinal))));
    }

    private static bool IsIp(string value) => Uri.CheckHostName(value) is UriHostNameType.IPv4 or UriHostNameType.IPv6;

    private static string NormalizeRule(string rule)
    {
        rule = rule.ToLowerInvariant();
        if (rule == "*") return rule;
        if (rule.Contains('*') || rule.Contains('/'))
            throw new ArgumentException($"no_proxy rule '{rule}' is not supported: no CIDR or partial wildcards.");
        // A bracketed IPv6 rule must end at its bracket; anything after it, like a colon outside an
        // IPv6 address, is a port.
        if (rule.StartsWith('[') ? !rule.EndsWith(']') || !IsIp(rule[1..^1]) : rule.Contains(':') && !IsIp(rule))
            throw new ArgumentException($"no_proxy rule '{rule}' is not supported: no port-qualified rules.");
        return rule.Trim('[', ']').TrimStart('.').TrimEnd('.');
    }
}

public sealed record HttpTransportOptions(string? Url, HttpTransportMode Mode)
{
    public static HttpTransportMode ParseMode(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        null or "" or "auto" => HttpTransportMode.Auto,
        "https" => HttpTransportMode.Https,
        "raw" => HttpTransportMode.Raw,
        _ => throw new ArgumentException("--http-transport must be auto, https or raw.")
    };
}
