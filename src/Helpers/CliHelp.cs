/*
 * Prints the command-line help and decides whether to print it. HandleHelp scans the arguments for
 * a help flag and, if one is found, calls PrintHelp. PrintHelp gathers terminal facts (window
 * width, redirection, ANSI and Unicode support, the NO_COLOR variable) and passes them to
 * ChooseMode. The chosen mode leads either to RenderPlain, which writes fixed text through
 * Console, or to RenderFancyOrAscii, which builds Spectre.Console rules and tables whose banner
 * and borders depend on the mode. Both renderers write the same shared ProxyHelpLines, so the
 * proxy text is kept in one place.
 */
using Spectre.Console;

namespace NorvoRio.Helpers;

public static class CliHelp
{
    /// <summary>
    /// Shows help if --help/-h passed. Returns true when help was shown.
    /// </summary>
    public static bool HandleHelp(string[] args)
    {
        // A null or empty array cannot contain a flag, so the method returns false and prints
        // nothing.
        if (args is null || args.Length == 0)
            return false;

        // The flag can appear at any position and is matched ignoring case, so "--HELP" and "-H"
        // also show help. The other arguments are not examined.
        var wantsHelp = args.Any(a =>
            string.Equals(a, "--help", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(a, "-h", StringComparison.OrdinalIgnoreCase));

        if (!wantsHelp)
            return false;

        PrintHelp();
        return true;
    }

    /// <summary>
    /// Spectre.Console'daki tarz ve renklerle zengin help çıktısı basar.
    /// </summary>
    public static void PrintHelp()
    {
        // Terminal yetenekleri
        var profile = AnsiConsole.Profile;
        var caps = profile.Capabilities;
        var width = SafeConsoleWidth(80);
        // Both streams must be unredirected to count as a terminal. Piping either stdout or stderr
        // makes ChooseMode pick Plain.
        var isTty = !Console.IsOutputRedirected && !Console.IsErrorRedirected;
        var hasAnsi = caps.Ansi;
        var hasUnicode = caps.Unicode;
        // Only whether the variable is present is checked, not its value.
        var noColor = Environment.GetEnvironmentVariable("NO_COLOR") is not null;

        var mode = ChooseMode(width, isTty, hasAnsi, hasUnicode, noColor);

        // Plain mode does not use AnsiConsole and writes straight through Console, so no markup or
        // table drawing is involved.
        if (mode == HelpRenderMode.Plain)
        {
            // Paylaşmaya uygun düz ASCII çıkışı
            RenderPlain();
            return;
        }

        // Fancy veya Ascii render
        RenderFancyOrAscii(mode, width);
    }

    private enum HelpRenderMode { Fancy, Ascii, Plain }

    /// <summary>
    /// Writes the banner, then the Common, Network and Service Management sections. SectionHeader
    /// introduces each section and BuildTable supplies its table. The proxy lines go between
    /// Network and Service Management, and the notes and quick start come last.
    /// </summary>
    private static void RenderFancyOrAscii(HelpRenderMode mode, int width)
    {
        // Banner
        if (mode == HelpRenderMode.Fancy)
        {
            try
            {
                // Below 68 columns the large figlet banner is replaced by a one-line bold title.
                // Any exception while drawing the figlet also falls back to that same title.
                if (width >= 68)
                    AnsiConsole.Write(new FigletText("Jalvolor").Color(Color.Blue));
                else
                    AnsiConsole.MarkupLine("[bold blue]Jalvolor[/]");
            }
            catch
            {
                // Figlet çizimi başarısız olursa sadece başlık göster
                AnsiConsole.MarkupLine("[bold blue]Jalvolor[/]");
            }
        }
        else
        {
            // Ascii mode prints the name without markup styling.
            AnsiConsole.MarkupLine("Jalvolor");
        }

        AnsiConsole.Write(new Rule("[bold blue]Command Line Options[/]"));

        // Tablo kenarlığı moda göre
        var border = mode == HelpRenderMode.Fancy ? TableBorder.Rounded : TableBorder.Ascii;

        SectionHeader("Common", mode);
        var commonTable = BuildTable(border);
        commonTable.AddRow("[bold]--help[/], -h", "Show this help and exit.", "jalvolor --help");
        commonTable.AddRow("[bold]--version[/]", "Print Jalvolor version and exit.", "jalvolor --version");
        commonTable.AddRow("[bold]--authtoken[/] <TOKEN>", "Authentication token (33 chars). If omitted, you’ll be prompted or saved token is used.", "jalvolor --authtoken 1234567890ABCDEFGHIJKLMNO12345");
        AnsiConsole.Write(commonTable);
        // These options are printed as single marked-up lines below the table, not as table rows.
        AnsiConsole.MarkupLine("[bold]--ephemeral-token[/]: Do not persist token changes (temporary sessions).");
        AnsiConsole.MarkupLine("[bold]--headless[/]: Run without prompts. Read credentials with [bold]--authtoken-file[/] or JALVOLOR_AUTH_TOKEN_FILE.");
        AnsiConsole.MarkupLine("[bold]--headless --check-config[/]: Validate the token file locally without connecting.");
        AnsiConsole.MarkupLine("[bold]--debug[/]: Enable headless mode and proxy diagnostics on stderr, including Release builds. Credentials are omitted.");

        SectionHeader("Network", mode);
        var networkTable = BuildTable(border);
        networkTable.AddRow("[bold]--network[/]", "Check active connections and show guidance (exits after info).", "jalvolor --network");
        networkTable.AddRow("[bold]--net[/] <NAME>, [bold]--ip[/] <ADDRESS>", "Pin a specific provider and IP globally (requires both).", "jalvolor --net MyLTE --ip 10.10.10.5");
        AnsiConsole.Write(networkTable);

        // The proxy lines are written with WriteLine, not MarkupLine, so their text is printed
        // as-is and not parsed as markup.
        foreach (var line in ProxyHelpLines)
            AnsiConsole.WriteLine(line);

        SectionHeader("Service Management", mode);
        var serviceTable = BuildTable(border);
        serviceTable.AddRow("[bold]--install-service[/]", "Install Jalvolor as a system service.", "jalvolor --install-service --authtoken 123...");
        serviceTable.AddRow("[bold]--start-service[/]", "Start the installed Jalvolor service.", "jalvolor --start-service --authtoken 123...");
        serviceTable.AddRow("[bold]--stop-service[/]", "Stop the Jalvolor service.", "jalvolor --stop-service --authtoken 123...");
        serviceTable.AddRow("[bold]--remove-service[/]", "Uninstall the Jalvolor service.", "jalvolor --remove-service --authtoken 123...");
        serviceTable.AddRow("[bold]--status-service[/]", "Show service status.", "jalvolor --status-service --authtoken 123...");
        AnsiConsole.Write(serviceTable);

        AnsiConsole.Write(new Rule());
        AnsiConsole.MarkupLine("[bold]Notes[/]:");
        AnsiConsole.MarkupLine("- Use [bold]--net[/] and [bold]--ip[/] together to pin a provider/IP.");
        AnsiConsole.MarkupLine("- Press [bold]Ctrl+C[/] to exit; press [bold]F12[/] while running to clear saved token and exit.");
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine("[dim]Quick start[/]: [green]jalvolor --authtoken YOUR_TOKEN[/]");
    }

    /// <summary>
    /// Uses Console directly, so the output is the same whatever the terminal can do. The columns
    /// line up only through the spaces padded into each literal.
    /// </summary>
    private static void RenderPlain()
    {
        Console.WriteLine("Jalvolor");
        Console.WriteLine("==================================");
        Console.WriteLine("Command Line Options\n");
        Console.WriteLine("Common");
        Console.WriteLine("  --help, -h                 Show this help and exit");
        Console.WriteLine("  --version                  Print Jalvolor version and exit");
        Console.WriteLine("  --authtoken <TOKEN>        Authentication token (33 chars)");
        Console.WriteLine("  --headless                Run without prompts; suitable for procd/systemd/containers");
        Console.WriteLine("  --authtoken-file <PATH>    Read a token file in headless mode");
        Console.WriteLine("  --headless --check-config Validate credentials locally without connecting");
        Console.WriteLine("  --debug                   Enable headless mode and proxy diagnostics on stderr (also in Release)");
        Console.WriteLine("  Environment: JALVOLOR_HEADLESS=1, JALVOLOR_AUTH_TOKEN_FILE or JALVOLOR_AUTH_TOKEN");
        Console.WriteLine("  --ephemeral-token         Do not persist token changes (automation/temporary sessions)");
        Console.WriteLine();
        Console.WriteLine("Network");
        Console.WriteLine("  --network                  Check active connections and show guidance (exits)");
        Console.WriteLine("  --net <NAME> --ip <ADDR>   Pin provider and IP globally (requires both)");
        foreach (var line in ProxyHelpLines) Console.WriteLine(line);
        Console.WriteLine();
        Console.WriteLine("Service Management");
        Console.WriteLine("  --install-service --authtoken 123...       Install Jalvolor as a system service");
        Console.WriteLine("  --start-service --authtoken 123...         Start the installed Jalvolor service");
        Console.WriteLine("  --stop-service --authtoken 123...          Stop the Jalvolor service");
        Console.WriteLine("  --remove-service --authtoken 123...        Uninstall the Jalvolor service");
        Console.WriteLine("  --status-service --authtoken 123...        Show service status");
        Console.WriteLine();
        Console.WriteLine("Notes:");
        Console.WriteLine("  - Use --net and --ip together.");
        Console.WriteLine("  - Ctrl+C to exit, F12 clears saved token and exits.");
        Console.WriteLine();
        Console.WriteLine("Quick start: jalvolor --authtoken YOUR_TOKEN");
    }

    /// <summary>
    /// Each call returns a new three-column table. Callers must add cells in the order Option,
    /// Description, Example, and only the Option column is centered.
    /// </summary>
    private static Table BuildTable(TableBorder border)
    {
        var t = new Table().Border(border);
            t.AddColumn(new TableColumn("Option").Centered());
            t.AddColumn(new TableColumn("Description"));
            t.AddColumn(new TableColumn("Example"));
            return t;
    }

    /// <summary>
    /// Fancy mode wraps the title in bold markup, while Ascii mode passes the title unstyled.
    /// </summary>
    private static void SectionHeader(string title, HelpRenderMode mode)
    {
        if (mode == HelpRenderMode.Fancy)
            AnsiConsole.Write(new Rule($"[bold]{title}[/]"));
        else
            AnsiConsole.Write(new Rule(title));
    }

    /// <summary>
    /// Uses Console.WindowWidth first and reads the COLUMNS variable only if that property throws.
    /// Any positive value is raised to at least 50, so ChooseMode never sees a width from 1 to 49.
    /// For example, a 40-column window yields 50, and a width of 0 yields the fallback of 80.
    /// </summary>
    private static int SafeConsoleWidth(int fallback)
    {
        try
        {
            var w = Console.WindowWidth;
            if (w > 0) return Math.Max(w, 50);
            return fallback;
        }
        catch
        {
            var env = Environment.GetEnvironmentVariable("COLUMNS");
            // An unset or non-numeric COLUMNS value fails TryParse, and so does zero or a negative
            // value; all of these return the fallback.
            if (int.TryParse(env, out var cols) && cols > 0) return Math.Max(cols, 50);

            return fallback;
        }
    }

    /// <summary>
    /// The checks run in priority order. Output that is not a terminal always gets Plain, and
    /// NO_COLOR gets Ascii whatever the width. Next, narrow or non-Unicode terminals get Ascii when
    /// ANSI works and Plain when it does not. For example, a terminal 55 columns wide with ANSI
    /// gets Ascii, and a terminal 100 columns wide with Unicode but no ANSI reaches the last line
    /// and also gets Ascii.
    /// </summary>
    private static HelpRenderMode ChooseMode(int width, bool isTty, bool hasAnsi, bool hasUnicode, bool noColor)
    {
        if (!isTty) return HelpRenderMode.Plain;
        if (noColor) return HelpRenderMode.Ascii;
        if (width < 60) return hasAnsi ? HelpRenderMode.Ascii : HelpRenderMode.Plain;
        if (!hasUnicode) return hasAnsi ? HelpRenderMode.Ascii : HelpRenderMode.Plain;
        return hasAnsi ? HelpRenderMode.Fancy : HelpRenderMode.Ascii;
    }

    /// <summary>
    /// Both renderers print these lines, so the proxy, debug, environment-routing and transport
    /// help is the same in every mode. Each string is one output line and includes its own
    /// indentation.
    /// </summary>
    private static readonly string[] ProxyHelpLines =
    [
        "  --proxy <none|env|URL>    Outbound proxy for control/relay server connections",
        "    Omitted or none: connect directly, ignoring proxy environment variables.",
        "    env: opt in to environment settings below; missing/invalid settings are errors.",
        "    URL: http://host:3128, https://host:8443, socks5://host:1080 or socks5h://host:1080",
        "    HTTP uses CONNECT; HTTPS first establishes verified TLS to the proxy, then CONNECT.",
        "    socks5 resolves destination DNS locally; socks5h resolves it at the proxy (TCP and UDP).",
        "    IPv4, hostnames and bracketed IPv6 are supported. Defaults: HTTP 80, HTTPS 443, SOCKS 1080.",
        "    Optional user:password@host:port; URL-encode special characters in credentials.",
        "    Authentication: HTTP/HTTPS none or Basic; SOCKS5 none or username/password.",
        "  --proxy-user <USER>       Prompt for a hidden password (interactive terminal only)",
        "    Cannot be combined with URL credentials. Headless/service mode never prompts.",
        "    Passwords are not saved. Service installation rejects inline credentials and --proxy-user;",
        "    use --proxy env and provide credentials in the service's runtime environment.",
        "    Example: jalvolor --authtoken TOKEN --proxy socks5h://host:1080 --proxy-user user",
        "    Options may appear in any order, including --authtoken TOKEN at the end.",
        "    --authtoken=TOKEN, --proxy=URL and --proxy-user=USER are also accepted.",
        "    --debug shows routes/env sources, DNS mode, handshake results, peers and UDP status.",
        "    Debug output omits credentials/request bodies; --debug implies --headless (no prompts).",
        "    Example: jalvolor --debug --proxy env --authtoken TOKEN",
        "  Environment routing (only with --proxy env):",
        "    HTTP/WS: http_proxy, HTTP_PROXY, all_proxy, ALL_PROXY (first non-empty).",
        "    HTTPS/WSS: https_proxy, HTTPS_PROXY, all_proxy, ALL_PROXY (first non-empty).",
        "    Raw TCP/UDP: all_proxy, ALL_PROXY, https_proxy, HTTPS_PROXY, http_proxy, HTTP_PROXY.",
        "    Raw transport precedence is a Jalvolor design choice, not a universal standard.",
        "    no_proxy takes precedence over NO_PROXY, including an explicitly empty value.",
        "    Comma-separated hosts/domains match themselves and subdomains at a dot boundary.",
        "    Matching ignores case, a leading domain dot and trailing DNS dot; IPs match exactly.",
        "    IPv6 may be bracketed. IP rules do not resolve hostnames. '*' bypasses every target.",
        "    CIDR, port-qualified rules and partial wildcards are unsupported (configuration error).",
        "    NO_PROXY is ignored for explicit proxy URLs and direct mode.",
        "  --http-transport <auto|https|raw>  Server transport policy (default auto)",
        "    auto: HTTP/HTTPS proxies prefer a capability-advertising HTTPS gateway; older servers keep CONNECT.",
        "    SOCKS5 keeps native TCP/UDP first and can fall back to the same proxy's HTTPS gateway.",
        "    https: require the gateway for server TCP/UDP; raw: use legacy CONNECT/SOCKS only.",
        "    HTTPS transport uses ordinary finite GET/POST requests; UDP/KCP/QUIC retain datagram framing."
    ];
}
