/*
 * Turns repeated status snapshots into a timestamped log of changes for headless runs. Each Update
 * compares the connection text, the authentication flag, the token name and the tunnel map with
 * the values kept from the previous call, and writes only what changed. Callers can therefore pass
 * the full state every time.
 */
namespace NorvoRio.Helpers;

internal sealed class HeadlessLogState
{
    private readonly Action<string> write; private readonly string? token; private string? lastConnection, lastTokenName;
    /// <summary>
    /// previous holds the tunnel map from the last Update, compared by id with ordinal matching.
    /// firstSnapshot makes the first call print a header and label the existing tunnels OPEN
    /// instead of ADDED.
    /// </summary>
    private bool authenticationFailed, firstSnapshot = true; private Dictionary<string,string> previous=new(StringComparer.Ordinal);
    public HeadlessLogState(Action<string> output, string? authToken = null) { write = output; token = authToken; }

    public void Update(string connection, bool invalidToken, string? tokenName, IReadOnlyDictionary<string, string> tunnels)
    {
        // The header goes straight to the output delegate, so it has no timestamp and no
        // redaction.
        if (firstSnapshot) write("Jalvolor - headless log");
        if (connection != lastConnection) { Write("Connection: " + connection); lastConnection = connection; }
        // A rejection is logged once, when the flag turns true. It is logged again only after a
        // snapshot has reported the flag as false.
        if (invalidToken && !authenticationFailed) Write("Authentication failed: AuthToken was rejected.");
        authenticationFailed = invalidToken;
        if (!string.IsNullOrWhiteSpace(tokenName) && tokenName != lastTokenName)
        { Write("AuthTokenName: " + tokenName); lastTokenName = tokenName; }
        foreach (var (id, text) in tunnels)
        {
            if (!previous.TryGetValue(id, out var old)) Write((firstSnapshot ? "OPEN " : "ADDED ") + text);
            else if (text != old) Write("STATUS " + text);
        }
        foreach (var (id, text) in previous) if (!tunnels.ContainsKey(id)) Write("CLOSED " + text);
        // Stores a copy of the tunnel map, so later changes to the caller's dictionary do not
        // affect the next comparison.
        previous = new(tunnels, StringComparer.Ordinal); firstSnapshot = false;
    }

    private void Write(string message)
    {
        // Replaces the token first and then turns control characters into spaces, so each message
        // stays on one output line. For example, "a\nb" becomes "a b".
        if (!string.IsNullOrEmpty(token)) message = message.Replace(token, "[redacted]", StringComparison.Ordinal);
        message = new string(message.Select(c => char.IsControl(c) ? ' ' : c).ToArray());
        write($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {message}");
    }
}
