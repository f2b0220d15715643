/*
 * Each test runs the built program as a separate process. As used here, Run waits for the process
 * to finish and gives its exit code and output. RunningProgram stays alive while WaitFor watches
 * its output, and Terminate ends it and returns its exit code. StandInServer answers the session
 * requests, and its accounts can be rewritten while a run is polling it.
 */
using static Jalvolor.Tests.RunningProgram;

namespace Jalvolor.Tests;

/// <summary>
/// Each job through the built program, as a user starts it.
/// </summary>
public class ProgramTests
{
    /// <summary>
    /// Builds the extra environment for a run; duplicate keys throw. Tests pass null when the run
    /// needs no extra environment.
    /// </summary>
    private static Dictionary<string, string> Environment(params (string Key, string Value)[] variables)
        => variables.ToDictionary(v => v.Key, v => v.Value);

    [Fact]
    public void HelpAndVersionPrintAndExit()
    {
        using var help = Run(null, "--help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("Command Line Options", help.Output);
        // No ESC character means no ANSI colour codes in captured help output.
        Assert.False(help.Output.Contains('\u001b'));
        using var version = Run(null, "--version");
        Assert.Equal(0, version.ExitCode);
        // The version must have exactly three numeric parts, matching ToString(3).
        Assert.Matches(@"^Jalvolor \d+\.\d+\.\d+\s*$", version.Output);
    }

    [Fact]
    public void CheckConfigValidatesTheTokenWithoutConnecting()
    {
        var tokenFile = Path.GetTempFileName();
        // The trailing newline must be tolerated, and JALVOLOR_HEADLESS stands in for --headless.
        File.WriteAllText(tokenFile, Token + "\n");
        using var valid = Run(Environment(("JALVOLOR_AUTH_TOKEN_FILE", tokenFile), ("JALVOLOR_HEADLESS", "1")), "--check-config");
        Assert.Equal(0, valid.ExitCode);
        Assert.Contains("Jalvolor headless configuration OK.", valid.Output);
        // The first 32 characters of Token are refused; the message goes to stderr.
        using var invalid = Run(null, "--headless", "--check-config", "--authtoken", Token[..32]);
        Assert.Equal(2, invalid.ExitCode);
        Assert.Contains("Invalid Jalvolor headless configuration", invalid.Error);
    }

    [Fact]
    public void HeadlessRunLogsTheSessionAndItsChangesUntilSigterm()
    {
        using var server = new StandInServer();
        using var run = new RunningProgram(["--headless", "--http-transport-url", server.Url],
            Environment(("JALVOLOR_AUTH_TOKEN", Token)));
        // The server's first accounts hold an open tunnel named web.
        Assert.True(run.WaitFor("OPEN tcp web"), run.Output + run.Error);
        // The rewritten accounts change ssh's status, add db and drop web, so the log must show
        // STATUS, ADDED and CLOSED lines.
        server.WriteAccounts(("ssh", "offline"), ("db", "online"));
        Assert.True(run.WaitFor("STATUS tcp ssh") && run.WaitFor("ADDED tcp db") && run.WaitFor("CLOSED tcp web"), run.Output);
        // Exit code 0 shows termination is handled as a normal shutdown.
        Assert.Equal(0, run.Terminate());

        var lines = run.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The heading comes first, then only timestamped event lines, starting with the connection
        // and then the token name.
        Assert.Equal("Jalvolor - headless log", lines[0]);
        Assert.All(lines[1..], line => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d (Connection|AuthTokenName|OPEN|ADDED|CLOSED|STATUS)", line));
        Assert.Contains("Connection: connected", lines[1]);
        Assert.Contains("AuthTokenName: demo", lines[2]);
    }

    [Fact]
    public void DebugRunReachesTheServerThroughTheEnvironmentProxyWithoutShowingCredentials()
    {
        using var server = new StandInServer();
        // The stand-in server also answers requests sent to it as a proxy, so a session through a
        // host that does not exist shows the proxy was used.
        using var run = new RunningProgram(["--debug", "--proxy", "env", "--http-transport-url", "http://jalvolor.invalid/"],
            Environment(("JALVOLOR_AUTH_TOKEN", Token), ("HTTP_PROXY", server.Url.Replace("http://", "http://user:secret@"))));
        Assert.True(run.WaitFor("AuthTokenName: demo"), run.Output + run.Error);
        // The debug route line goes to stderr and names the variable it came from.
        Assert.True(run.WaitFor("from HTTP_PROXY", inError: true), run.Error);
        Assert.Equal(0, run.Terminate());
        // Neither the proxy password nor the token may appear in any output.
        Assert.DoesNotContain("secret", run.Error + run.Output);
        Assert.DoesNotContain(Token, run.Error + run.Output);
    }

    [Fact]
    public void BadProxyOrTransportOptionsExitWith2()
    {
        // --proxy-user without a password cannot be completed in headless mode.
        using var proxyUser = Run(null, "--headless", "--authtoken", Token, "--proxy", "http://127.0.0.1:3128", "--proxy-user", "u");
        Assert.Equal(2, proxyUser.ExitCode);
        Assert.Contains("hidden password", proxyUser.Error);
        using var transport = Run(null, "--headless", "--authtoken", Token, "--http-transport", "bogus");
        Assert.Equal(2, transport.ExitCode);
        Assert.Contains("--http-transport", transport.Error);
    }

    [Fact]
    public void NetworkListsLoopbackAndNetWithIpBindsTheConnection()
    {
        using var network = Run(null, "--network");
        Assert.Equal(0, network.ExitCode);
        // (?m) lets ^ match at each line start; this test expects a loopback interface named lo.
        Assert.Matches(@"(?m)^lo: .*127\.0\.0\.1", network.Output);
        Assert.Contains("--net <NAME> --ip <ADDRESS>", network.Output);

        // --net without --ip is refused.
        using var netAlone = Run(null, "--headless", "--authtoken", Token, "--net", "lo");
        Assert.Equal(2, netAlone.ExitCode);
        using var foreignAddress = Run(null, "--headless", "--authtoken", Token, "--net", "lo", "--ip", "203.0.113.7");
        Assert.Equal(2, foreignAddress.ExitCode);

        using var server = new StandInServer();
        // Without --headless this takes the interactive path, with no terminal input.
        using var pinned = new RunningProgram(
            ["--debug", "--authtoken", Token, "--http-transport-url", server.Url, "--net", "lo", "--ip", "127.0.0.1"]);
        Assert.True(pinned.WaitFor("bound to 127.0.0.1", inError: true), pinned.Error);
        Assert.True(pinned.WaitFor("Connection: connected"), pinned.Output);
    }

    [Fact]
    public void InteractiveRunSavesTheTokenUnlessEphemeralAndReusesIt()
    {
        using var server = new StandInServer();
        // The user's configuration folder does not exist yet.
        var configuration = Path.Combine(Directory.CreateTempSubdirectory().FullName, "config");
        var environment = Environment(("XDG_CONFIG_HOME", configuration));
        var savedToken = Path.Combine(configuration, "Jalvolor", "authtoken");

        // A refused token must leave no saved file.
        using var invalid = Run(environment, "--authtoken", Token[..32]);
        Assert.Equal(2, invalid.ExitCode);
        Assert.False(File.Exists(savedToken));
        // With no token and none saved, the prompt cannot be shown without a terminal.
        using var noToken = Run(environment, "--http-transport-url", server.Url);
        Assert.Equal(2, noToken.ExitCode);

        using (var first = new RunningProgram(["--authtoken", Token, "--http-transport-url", server.Url], environment))
            Assert.True(first.WaitFor("AuthTokenName: demo"), first.Output + first.Error);
        // The saved file holds exactly the token, with no newline.
        Assert.Equal(Token, File.ReadAllText(savedToken));
        // A token differing in its first character is rejected by the server, and
        // --ephemeral-token keeps the saved file unchanged.
        using (var ephemeral = new RunningProgram(["--authtoken", "y" + Token[1..], "--ephemeral-token", "--http-transport-url", server.Url], environment))
            Assert.True(ephemeral.WaitFor("Authentication failed"), ephemeral.Output + ephemeral.Error);
        Assert.Equal(Token, File.ReadAllText(savedToken));
        // With no --authtoken, the saved token is used.
        using (var saved = new RunningProgram(["--http-transport-url", server.Url], environment))
            Assert.True(saved.WaitFor("AuthTokenName: demo"), saved.Output + saved.Error);
    }

    [Fact]
    public void ServiceIsInstalledStartedStoppedAndRemoved()
    {
        using var server = new StandInServer();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Runs one short command against the temporary service folder with the token appended, and
        // returns its stdout.
        string Cli(params string[] args)
        {
            using var run = Run(Environment(("CROSSPLATFORM_SERVICE_DIR", folder)), [.. args, "--authtoken", Token]);
            return run.Output;
        }

        // Starting before installing must fail; the service name comes from the program and the
        // token.
        Assert.Contains("[CLI] Start failed: Service 'Jalvolor_jvdemo012' is not installed.", Cli("--start-service"));
        try
        {
            // Install and start are given in one invocation.
            var started = Cli("--install-service", "--start-service", "--http-transport-url", server.Url);
            Assert.Contains("Installed service 'Jalvolor_jvdemo012'", started);
            Assert.Contains("Started service", started);
            Assert.Contains("status: Running", Cli("--status-service"));
            var log = Path.Combine(folder, "Jalvolor_jvdemo012.log");
            // Waits up to 20 seconds for the service's own log to show the tunnel, which proves
            // the service really runs.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("OPEN tcp web"), 20_000));
            Assert.Contains("Stopped service", Cli("--stop-service"));
            Assert.Contains("status: Stopped", Cli("--status-service"));
            Assert.Contains("Removed service", Cli("--remove-service"));
            Assert.Contains("status: NotInstalled", Cli("--status-service"));
        }
        finally
        {
            // Removal runs even after a failed assertion, so no service is left running.
            Cli("--remove-service");
        }
    }
}
