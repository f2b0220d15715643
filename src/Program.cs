/*
 * Dispatches one command line to exactly one job and turns it into an exit code. Help, version and
 * the network listing print and return 0 before any other argument is read. Service flags go to
 * AutoServiceHelper, and only when the process is elevated. Any other run first fills the client's
 * static settings (pinned address, transport, proxy, debug log), then runs headless or
 * interactively. An ArgumentException or InvalidOperationException from any of these steps becomes
 * its message on stderr and exit code 2.
 */
using System.Net;
using System.Net.NetworkInformation;
using JalvolorSDKV2;
using NorvoRio.Helpers;
using NorvoRio.Services;
using Spectre.Console;

namespace NorvoRio;

internal static class Program
{
    /// <summary>
    /// Any one of these flags, in any position and any case, sends the whole run down the service
    /// path.
    /// </summary>
    private static readonly string[] ServiceFlags =
        ["--install-service", "--start-service", "--stop-service", "--remove-service", "--status-service"];

    public static async Task<int> Main(string[] args)
    {
        // Help is checked first, so it wins over every other flag below.
        if (CliHelp.HandleHelp(args)) return 0;
        if (args.Contains("--version", StringComparer.OrdinalIgnoreCase))
        {
            Console.WriteLine($"Jalvolor {typeof(Program).Assembly.GetName().Version?.ToString(3)}");
            return 0;
        }
        if (args.Contains("--network", StringComparer.OrdinalIgnoreCase))
        {
            ShowNetworks();
            return 0;
        }

        // Kept before ConsoleWriter redirects the console, so diagnostics reach the real stderr.
        var error = Console.Error;
        // Only these two exception types become exit code 2; any other exception escapes Main.
        try
        {
            var parsed = CliArguments.Parse(args);
            // This tests the raw arguments, not the parsed dictionary, and compares them
            // case-insensitively.
            if (args.Any(arg => ServiceFlags.Contains(arg, StringComparer.OrdinalIgnoreCase)))
            {
                if (!CrossPlatformElevation.IsElevated())
                {
                    error.WriteLine("[CLI] Service management requires root/administrator rights.");
                    return 1;
                }
                // A missing --authtoken is passed on as an empty string.
                await AutoServiceHelper.Service(parsed, args.ToList(), parsed.GetValueOrDefault("--authtoken") ?? "");
                return 0;
            }

            // --iamservice also selects headless mode, as does anything HeadlessOptions accepts.
            var headless = HeadlessOptions.IsRequested(args) || args.Contains("--iamservice", StringComparer.OrdinalIgnoreCase);
            // All of these static settings must be set before the client starts; ReadPinnedAddress
            // throws ArgumentException on a bad pair, which gives exit code 2.
            JalvolorClient.LocalAddress = ReadPinnedAddress(parsed);
            JalvolorClient.HttpTransport = ProxyArguments.ReadHttpTransport(args);
            // The password prompt is allowed only when the run is not headless and a terminal
            // supplies input.
            JalvolorClient.Proxy = ProxyArguments.Read(args, readPassword: () => AnsiConsole.Prompt(
                new TextPrompt<string>("Proxy password:").Secret()), interactive: !headless && !Console.IsInputRedirected);
            // Debug lines go to the stderr captured above, not to the redirected console.
            if (args.Contains("--debug", StringComparer.OrdinalIgnoreCase)) JalvolorClient.DebugLog = error.WriteLine;

            return headless ? await HeadlessRunner.RunAsync(args) : await RunInteractiveAsync(parsed);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            error.WriteLine(ex.Message);
            return 2;
        }
    }

    private static void ShowNetworks()
    {
        // Interfaces that are down are left out, and each remaining one prints its unicast
        // addresses.
        foreach (var network in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus != OperationalStatus.Down))
            Console.WriteLine($"{network.Name}: {string.Join(", ", network.GetIPProperties().UnicastAddresses.Select(a => a.Address))}");
        Console.WriteLine("Pin one of them with --net <NAME> --ip <ADDRESS>.");
    }

    /// <summary>
    /// --net and --ip come together, and the address must be one of that network's own.
    /// </summary>
    private static IPAddress? ReadPinnedAddress(Dictionary<string, string> parsed)
    {
        var name = parsed.GetValueOrDefault("--net");
        var ip = parsed.GetValueOrDefault("--ip");
        // Neither flag given means no pinning.
        if (name is null && ip is null) return null;
        if (string.IsNullOrEmpty(name) || ip is null) throw new ArgumentException("Use --net <NAME> and --ip <ADDRESS> together.");
        return NetworkInterface.GetAllNetworkInterfaces().Where(n => n.Name == name)
                   .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                   .FirstOrDefault(a => IPAddress.TryParse(ip, out var wanted) && a.Equals(wanted))
               ?? throw new ArgumentException($"{ip} is not an address of network '{name}'. See jalvolor --network.");
    }

    private static async Task<int> RunInteractiveAsync(Dictionary<string, string> parsed)
    {
        // SpecialFolderOption.Create makes the folder if it is missing; on Linux, .NET takes it
        // from XDG_CONFIG_HOME when that is set.
        var savedToken = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Jalvolor", "authtoken");
        var saved = File.Exists(savedToken) ? File.ReadAllText(savedToken) : null;
        // The token comes from the --authtoken argument first, then from the saved file, and only
        // then from a prompt.
        var token = parsed.GetValueOrDefault("--authtoken") ?? saved ?? AnsiConsole.Prompt(new TextPrompt<string>("AuthToken:").Secret());
        // The same rule as headless mode; the environment plays no part here.
        token = HeadlessOptions.ReadToken(["--authtoken=" + token], _ => null);
        // The file is written only when --ephemeral-token is absent and the token differs from
        // what was read.
        if (!parsed.ContainsKey("--ephemeral-token") && token != saved)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(savedToken)!);
            File.WriteAllText(savedToken, token);
        }

        AnsiConsole.MarkupLine("Press [bold]Ctrl+C[/] to exit; press [bold]F12[/] to clear the saved token and exit.");
        using var stop = new CancellationTokenSource();
        // Setting Cancel keeps the process alive, so the finally block below still stops the
        // client.
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Cancel(); };
        // The key reader starts only when a terminal supplies input.
        if (!Console.IsInputRedirected)
            _ = Task.Run(() =>
            {
                // Every key except F12 is read and ignored.
                while (Console.ReadKey(intercept: true).Key != ConsoleKey.F12) { }
                // The saved token is deleted before the stop, so it is gone by the time the run
                // exits.
                File.Delete(savedToken);
                stop.Cancel();
            });

        var client = new JalvolorClient();
        using var output = new ConsoleWriter(null);
        try
        {
            client.StartJalvolor(token);
            // This returns only by throwing once stop is cancelled; the filter swallows only that
            // cancellation.
            await output.WriteHeadlessAsync(stop.Token, token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        finally
        {
            // The client is stopped on every way out of the try block, including exceptions.
            client.StopJalvolor();
        }
        return 0;
    }
}
