/*
 * Unit tests for the rules behind the jobs: command-line parsing, where the AuthToken comes from,
 * proxy and HTTP transport options, change-only headless logging, and line capture of console
 * output. Each test builds its own inputs from the shared tokens and the Environment helper, so
 * they need no set order and share no state. Environments are passed in as lookup functions rather
 * than read from the process, which keeps the results independent of the machine running them.
 */
using JalvolorSDKV2.Networking;
using NorvoRio;
using NorvoRio.Helpers;

namespace Jalvolor.Tests;

/// <summary>
/// The rules that the jobs rest on, one group a test.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Both tokens are 33 characters long; the rejected cases below cut one to 32, insert a space
    /// or add a prefix, so plain 33-character tokens must count as valid.
    /// </summary>
    private static readonly string TokenA = new('a', 33), TokenB = new('b', 33);

    /// <summary>
    /// Builds a variable lookup from pairs; an unknown name yields the default tuple, whose Value
    /// is null, and for a repeated key the first pair wins.
    /// </summary>
    private static Func<string, string?> Environment(params (string Key, string Value)[] variables)
        => name => variables.FirstOrDefault(v => v.Key == name).Value;

    [Fact]
    public void CliArgumentsParseValueFormsRepeatsAndMissingValues()
    {
        // The bare words "positional", "authtoken" and "T1" must not become keys, "=" splits only
        // at its first occurrence so "a=b" stays in the proxy URL, the words after "--net" join as
        // "My LTE", and a flag with no value maps to an empty string.
        var parsed = CliArguments.Parse(["positional", "authtoken", "T1", "--proxy=http://h/a=b", "--net", "My", "LTE", "--headless", "--authtoken=T2"]);
        Assert.Equal("T2", parsed["--authtoken"]);
        Assert.Equal("http://h/a=b", parsed["--proxy"]);
        Assert.Equal("My LTE", parsed["--net"]);
        Assert.Equal("", parsed["--headless"]);
        Assert.False(parsed.ContainsKey("positional"));

        // Each set must throw: a repeated flag in both forms, a value-taking flag followed by
        // another flag, an empty "=" value, a lone "--ip", and "--debug" given a value.
        string[][] rejected =
        [
            ["--proxy", "none", "--proxy=env"], ["--authtoken", "--headless"], ["--authtoken="], ["--ip"], ["--debug=x"]
        ];
        foreach (var args in rejected) Assert.Throws<ArgumentException>(() => CliArguments.Parse(args));
    }

    [Fact]
    public void ReadTokenTakesItsSourcesInOrderAndRejectsBadTokens()
    {
        var tokenFile = Path.GetTempFileName();
        File.WriteAllText(tokenFile, $"  {TokenB}\n");
        var optionsFile = Path.GetTempFileName();
        File.WriteAllText(optionsFile, $$"""{"authtoken": "{{TokenA}}"}""");

        // Precedence, traced case by case: --authtoken beats the variable, the variable is
        // trimmed, --authtoken-file beats --authtoken and its content " b...\n" is trimmed, the
        // token-file variable beats the options file, and the options file's "authtoken" is used
        // last.
        Assert.Equal(TokenA, HeadlessOptions.ReadToken(["--authtoken", TokenA], Environment(("JALVOLOR_AUTH_TOKEN", TokenB))));
        Assert.Equal(TokenB, HeadlessOptions.ReadToken([], Environment(("JALVOLOR_AUTH_TOKEN", $" {TokenB} "))));
        Assert.Equal(TokenB, HeadlessOptions.ReadToken(["--authtoken", TokenA, "--authtoken-file", tokenFile], Environment()));
        Assert.Equal(TokenB, HeadlessOptions.ReadToken([], Environment(("JALVOLOR_AUTH_TOKEN_FILE", tokenFile), ("JALVOLOR_OPTIONS_FILE", optionsFile))));
        Assert.Equal(TokenA, HeadlessOptions.ReadToken([], Environment(("JALVOLOR_OPTIONS_FILE", optionsFile))));

        foreach (var bad in new[] { TokenA[..32], TokenA[..16] + " " + TokenA[..16], "dummy" + TokenA[5..] })
            Assert.Throws<InvalidOperationException>(() => HeadlessOptions.ReadToken(["--authtoken", bad], Environment()));
        // A named token file that is missing raises rather than falling through to later sources.
        Assert.Throws<FileNotFoundException>(() => HeadlessOptions.ReadToken([], Environment(("JALVOLOR_AUTH_TOKEN_FILE", tokenFile + ".missing"))));
        // A non-string "authtoken" in the options file is rejected, not converted.
        File.WriteAllText(optionsFile, """{"authtoken": 5}""");
        Assert.Throws<InvalidOperationException>(() => HeadlessOptions.ReadToken([], Environment(("JALVOLOR_OPTIONS_FILE", optionsFile))));
    }

    [Fact]
    public void ProxyArgumentsReadEachModeAndPromptOnlyWhenAllowed()
    {
        // HTTPS_PROXY is set, yet with no --proxy the mode stays Direct, so the environment proxy
        // is used only when asked for with "env"; "NONE" shows the mode word is case-insensitive.
        var environment = Environment(("HTTPS_PROXY", "http://127.0.0.1:3128"));
        Assert.Equal(ProxyMode.Direct, ProxyArguments.Read([], environment).Mode);
        Assert.Equal(ProxyMode.Direct, ProxyArguments.Read(["--proxy", "NONE"], environment).Mode);
        Assert.Equal(ProxyMode.Environment, ProxyArguments.Read(["--proxy", "env"], environment).Mode);
        Assert.Equal(ProxyMode.Explicit, ProxyArguments.Read(["--proxy", "socks5h://[::1]"]).Mode);

        // Counts password prompts, to show that invalid combinations fail before any prompt.
        var prompts = 0;
        string Password() { prompts++; return "pw"; }
        // Rejected in turn: a user without a proxy, a user both in the URL and in --proxy-user,
        // and a user when prompting is not allowed.
        Assert.Throws<ArgumentException>(() => ProxyArguments.Read(["--proxy-user", "u"], null, Password, true));
        Assert.Throws<ArgumentException>(() => ProxyArguments.Read(["--proxy", "http://u:p@h", "--proxy-user", "u"], null, Password, true));
        Assert.Throws<ArgumentException>(() => ProxyArguments.Read(["--proxy", "http://h", "--proxy-user", "u"], null, Password));
        Assert.Equal(0, prompts);
        Assert.True(ProxyArguments.Read(["--proxy", "env", "--proxy-user", "u"], environment, Password, true).HasCredentials);
        Assert.Equal(1, prompts);

        // Service arguments accept a proxy without credentials but refuse a user given by flag or
        // inside the URL, percent-encoded or not.
        ProxyArguments.ValidateServiceArguments(["--proxy", "env"]);
        ProxyArguments.ValidateServiceArguments(["--proxy", "http://h:8080"]);
        Assert.Throws<ArgumentException>(() => ProxyArguments.ValidateServiceArguments(["--proxy", "env", "--proxy-user", "u"]));
        Assert.Throws<ArgumentException>(() => ProxyArguments.ValidateServiceArguments(["--proxy", "socks5://u:p%40@h"]));
    }

    [Fact]
    public void ReadHttpTransportPrefersTheCommandLine()
    {
        var environment = Environment(("JALVOLOR_HTTP_TRANSPORT_URL", "http://env"), ("JALVOLOR_HTTP_TRANSPORT_MODE", "https"));
        // With no command-line values both settings come from the environment; the command line
        // overrides both, its mode word is case-insensitive, and the records compare by value.
        Assert.Equal(new HttpTransportOptions("http://env", HttpTransportMode.Https), ProxyArguments.ReadHttpTransport([], environment));
        Assert.Equal(new HttpTransportOptions("http://cli", HttpTransportMode.Raw),
            ProxyArguments.ReadHttpTransport(["--http-transport", "RAW", "--http-transport-url", "http://cli"], environment));
        Assert.Throws<ArgumentException>(() => ProxyArguments.ReadHttpTransport(["--http-transport", "bogus"], environment));
    }

    /// <summary>
    /// Strips the leading "yyyy-MM-dd HH:mm:ss " stamp so lines can be compared without the clock.
    /// </summary>
    private static string[] WithoutTime(List<string> lines)
        => lines.Select(line => System.Text.RegularExpressions.Regex.Replace(line, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d ", "")).ToArray();

    [Fact]
    public void HeadlessLogStateLogsOnlyChanges()
    {
        var lines = new List<string>();
        var state = new HeadlessLogState(lines.Add);
        // The first update writes a header, the connection, the token name and an OPEN line for
        // each entry.
        state.Update("connected", false, "demo", new Dictionary<string, string> { ["a"] = "a online", ["b"] = "b online" });
        Assert.Equal(["Jalvolor - headless log", "Connection: connected", "AuthTokenName: demo", "OPEN a online", "OPEN b online"], WithoutTime(lines));

        lines.Clear();
        // An empty token name with unchanged connection and entries writes nothing.
        state.Update("connected", false, "", new Dictionary<string, string> { ["a"] = "a online", ["b"] = "b online" });
        Assert.Empty(lines);
        // Against the previous entries: a changed text gives STATUS, a new key ADDED, and a
        // missing key CLOSED with its last known text, in that order; the unchanged name "demo" is
        // not repeated.
        state.Update("connected", false, "demo", new Dictionary<string, string> { ["a"] = "a offline", ["c"] = "c online" });
        Assert.Equal(["STATUS a offline", "ADDED c online", "CLOSED b online"], WithoutTime(lines));
    }

    [Fact]
    public void HeadlessLogStateLogsRejectionOncePerStreakAndCleansEntries()
    {
        var lines = new List<string>();
        // The token given here is redacted from every logged line.
        var state = new HeadlessLogState(lines.Add, TokenA);
        // Two rejections in a row log once, a connected state ends the streak, and the next
        // rejection logs again, giving two lines.
        state.Update("rejected", true, null, new Dictionary<string, string>());
        state.Update("rejected", true, null, new Dictionary<string, string>());
        state.Update("connected", false, null, new Dictionary<string, string>());
        state.Update("rejected", true, null, new Dictionary<string, string>());
        Assert.Equal(2, lines.Count(line => line.EndsWith("Authentication failed: AuthToken was rejected.")));

        lines.Clear();
        state.Update($"bad\nline {TokenA}\u0007", false, null, new Dictionary<string, string>());
        Assert.Equal(["Connection: bad line [redacted] "], WithoutTime(lines));
    }

    [Fact]
    public void DebugConsoleOutputAssemblesWholeLinesAndRestoresTheConsole()
    {
        var (originalOut, originalError) = (Console.Out, Console.Error);
        var lines = new List<string>();
        using (new DebugConsoleOutput(lines.Add))
        {
            // "error" is logged first because "par" is still an unfinished line; "\r\n" ends
            // "partial" without the "\r", and 5000 characters split into 4096 plus the 904 left
            // over, which is flushed when the capture is disposed.
            Console.Write("par");
            Console.Error.WriteLine("error");
            Console.Write("tial\r\n");
            Console.Write(new string('z', 5000));
        }
        Assert.Same(originalOut, Console.Out);
        Assert.Same(originalError, Console.Error);
        Assert.Equal(["error", "partial", new string('z', 4096), new string('z', 904)], lines);
    }
}
