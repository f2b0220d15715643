/*
 * Runs the program without a UI inside a generic host. It reads the token first and exits with
 * code 2 and a generic message on known configuration errors. With --check-config it exits with 0
 * right after that read. Otherwise it builds a host with plain single-line console logging and one
 * background worker, which starts the client with the token and writes output until shutdown. The
 * method returns 0 when the host stops normally.
 */
using NorvoRio.Helpers;
using JalvolorSDKV2;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvoRio.Services;

internal static class HeadlessRunner
{
    public static async Task<int> RunAsync(string[] args)
    {
        string configuredToken;

        try
        {
            // Only the listed exception types map to exit code 2; any other exception propagates
            // out of RunAsync.
            configuredToken = HeadlessOptions.ReadToken(args);
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or InvalidOperationException
            or IOException
            or UnauthorizedAccessException
            or System.Text.Json.JsonException)
        {
            await Console.Error.WriteLineAsync(
                "Invalid Jalvolor headless configuration. Check the token file or environment settings.");
            return 2;
        }

        // The check comes after the token read, so a successful --check-config also means the
        // token could be read.
        if (args.Contains("--check-config", StringComparer.OrdinalIgnoreCase))
        {
            await Console.Out.WriteLineAsync("Jalvolor headless configuration OK.");
            return 0;
        }

        var host = Host.CreateDefaultBuilder()
            .ConfigureLogging(logging =>
            {
                logging.ClearProviders();
                logging.AddSimpleConsole(options =>
                {
                    // Keep service logs readable when captured by systemd/Docker.
                    options.ColorBehavior = Microsoft.Extensions.Logging.Console.LoggerColorBehavior.Disabled;
                    options.SingleLine = true;
                    options.TimestampFormat = "yyyy-MM-dd HH:mm:ss ";
                });
                // Lifetime messages below Warning are dropped; warnings and errors from that
                // category still appear.
                logging.AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Warning);
            })
            .ConfigureServices(services =>
                    services.AddHostedService(_ => new HeadlessWorker(configuredToken)))
            .Build();

        try
        {
            await host.RunAsync();
            return 0;
        }
        finally
        {
            // Disposal sits in finally so host resources are released even when RunAsync throws.
            host.Dispose();
        }
    }

    /// <summary>
    /// The token is captured through the primary constructor when the host factory creates the
    /// worker.
    /// </summary>
    private sealed class HeadlessWorker(string token) : BackgroundService
    {
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var jalvolorClient = new JalvolorClient();
            using var output = new ConsoleWriter(null);

            try
            {
                jalvolorClient.StartJalvolor(token);
                // The worker ends when this await completes. Cancellation is swallowed only when
                // stoppingToken was signalled, so a cancellation from any other source still
                // propagates.
                await output.WriteHeadlessAsync(stoppingToken, token);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Host shutdown was requested by systemd, Docker, or SIGTERM.
            }
            finally
            {
                // Runs on every exit path, including when StartJalvolor itself throws.
                jalvolorClient.StopJalvolor();
            }
        }
    }
}
