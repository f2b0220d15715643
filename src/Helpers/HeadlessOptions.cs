/*
 * Reads the headless switch, the AuthToken, and the proxy and HTTP transport settings from
 * command-line arguments, falling back to environment variables. Apart from IsRequested, every
 * reader runs the arguments through CliArguments.Parse. Where an environment delegate parameter
 * exists, the reader uses it in place of Environment.GetEnvironmentVariable, which lets values be
 * supplied without touching the real environment. Invalid tokens and conflicting proxy options
 * throw exceptions instead of falling back to defaults.
 */
using System.Text.Json;
using JalvolorSDKV2.Networking;

namespace NorvoRio.Helpers;

public static class HeadlessOptions
{
    /// <summary>
    /// --debug implies headless, as does JALVOLOR_HEADLESS set to exactly "1"; other values such as
    /// "true" do not.
    /// </summary>
    public static bool IsRequested(string[] args)
        => args.Contains("--headless", StringComparer.OrdinalIgnoreCase)
           || args.Contains("--debug", StringComparer.OrdinalIgnoreCase)
           || Environment.GetEnvironmentVariable("JALVOLOR_HEADLESS") == "1";

    /// <summary>
    /// The token sources are ranked. --authtoken beats JALVOLOR_AUTH_TOKEN, and a non-blank file
    /// path from --authtoken-file or JALVOLOR_AUTH_TOKEN_FILE then overrides either of them. The
    /// JSON options file is read only when no token has been found. If a file cannot be read or
    /// parsed, the exception leaves this method.
    /// </summary>
    public static string ReadToken(string[] args, Func<string, string?>? environment = null)
    {
        environment ??= Environment.GetEnvironmentVariable;
        var parsed = CliArguments.Parse(args);
        string? token = parsed.GetValueOrDefault("--authtoken") ?? environment("JALVOLOR_AUTH_TOKEN");
        var path = parsed.GetValueOrDefault("--authtoken-file") ?? environment("JALVOLOR_AUTH_TOKEN_FILE");
        if (!string.IsNullOrWhiteSpace(path)) token = File.ReadAllText(path).Trim();
        var options = environment("JALVOLOR_OPTIONS_FILE");
        if (string.IsNullOrWhiteSpace(token) && !string.IsNullOrWhiteSpace(options))
        {
            using var document = JsonDocument.Parse(File.ReadAllText(options));
            token = document.RootElement.TryGetProperty("authtoken", out var value) && value.ValueKind == JsonValueKind.String
                ? value.GetString() : null;
        }
        token = token?.Trim();
        // After trimming, the token must be exactly 33 characters, must not contain DUMMY in any
        // letter case, and must have no inner whitespace; a null token also fails. For example, a
        // 32-character token throws, and so does a 33-character token that contains a space.
        if (token is not { Length: 33 } || token.Contains("DUMMY", StringComparison.OrdinalIgnoreCase)
            || token.Any(char.IsWhiteSpace))
            throw new InvalidOperationException(
                "A valid 33-character AuthToken is required. Set JALVOLOR_AUTH_TOKEN_FILE or JALVOLOR_AUTH_TOKEN.");
        return token;
    }
}

public static class ProxyArguments
{
    /// <summary>
    /// The URL and the mode each fall back to their own environment variable. The URL can therefore
    /// come from the environment while the mode comes from --http-transport.
    /// </summary>
    public static HttpTransportOptions ReadHttpTransport(string[] args, Func<string, string?>? environment = null)
    {
        var parsed = CliArguments.Parse(args);
        environment ??= Environment.GetEnvironmentVariable;
        return new HttpTransportOptions(
            parsed.GetValueOrDefault("--http-transport-url") ?? environment("JALVOLOR_HTTP_TRANSPORT_URL"),
            HttpTransportOptions.ParseMode(parsed.GetValueOrDefault("--http-transport")
                ?? environment("JALVOLOR_HTTP_TRANSPORT_MODE")));
    }

    public static ProxyConfiguration Read(string[] args, Func<string, string?>? environment = null,
        Func<string>? readPassword = null, bool interactive = false)
    {
        var parsed = CliArguments.Parse(args);
        var proxyArgument = parsed.GetValueOrDefault("--proxy");
        var username = parsed.GetValueOrDefault("--proxy-user");
        // A missing --proxy or the value none means a direct connection. The value env reads the
        // proxy from the environment through the supplied delegate, and any other value is parsed
        // as a proxy URL.
        var configuration = proxyArgument is null || proxyArgument.Equals("none", StringComparison.OrdinalIgnoreCase)
            ? ProxyConfiguration.Direct
            : proxyArgument.Equals("env", StringComparison.OrdinalIgnoreCase)
                ? ProxyConfiguration.FromEnvironment(environment ?? Environment.GetEnvironmentVariable)
                : ProxyConfiguration.Explicit(ProxyOptions.Parse(proxyArgument));
        // The --proxy-user checks run in a fixed order: direct mode is reported first, then
        // credentials already in the URL, then the missing interactive terminal. The password
        // delegate is called only after all three checks pass.
        if (username is null) return configuration;
        if (configuration.Mode == ProxyMode.Direct)
            throw new ArgumentException("--proxy-user requires --proxy env or --proxy <URL>.");
        if (configuration.HasCredentials)
            throw new ArgumentException("Do not combine --proxy-user with credentials in a proxy URL.");
        if (!interactive || readPassword is null)
            throw new ArgumentException("--proxy-user requires an interactive terminal for hidden password input. " +
                "In headless/service mode provide credentials in the proxy URL or use --proxy env with a credentialed proxy URL.");
        return configuration.WithCredentials(username, readPassword());
    }

    /// <summary>
    /// Rejects --proxy-user, and any explicit proxy URL that contains credentials. The values none
    /// and env, and URLs without credentials, pass without error.
    /// </summary>
    public static void ValidateServiceArguments(string[] args)
    {
        var parsed = CliArguments.Parse(args);
        if (parsed.ContainsKey("--proxy-user"))
            throw new ArgumentException("Service installation cannot persist proxy passwords. Use --proxy env and supply credentials in the service's runtime environment.");
        var proxy = parsed.GetValueOrDefault("--proxy");
        if (proxy is not null && !proxy.Equals("none", StringComparison.OrdinalIgnoreCase)
            && !proxy.Equals("env", StringComparison.OrdinalIgnoreCase) && ProxyOptions.Parse(proxy).HasCredentials)
            throw new ArgumentException("Service installation cannot persist proxy passwords. Use --proxy env and supply credentials in the service's runtime environment.");
    }
}
