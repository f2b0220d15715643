/*
 * Handles the service-management command-line flags. It strips them from the argument list that
 * will be forwarded, then runs install, start, stop, remove and status, in that fixed order, for
 * each flag present as a key in the parsed dictionary. Every action works on one service name
 * derived from the token and prints its result. Each action catches its own exception and prints a
 * failure line, so a failed install does not stop a later start. The method returns true when any
 * of the five flags matched.
 */
using CrossPlatformService.Services;
using Spectre.Console;

namespace NorvoRio.Helpers;

internal class AutoServiceHelper
{
    /// <summary>
    /// Flags are looked up in arguments, but argsList is changed in place, so the caller sees the
    /// stripped list afterwards and several flags can be combined in one call.
    /// </summary>
    public static async Task<bool> Service(
        Dictionary<string, string> arguments,
        List<string> argsList,
        string token)
    {
        var handled = false;
        var serviceName = GetServiceName(token);

        HashSet<string> mgmtFlags = new(StringComparer.OrdinalIgnoreCase)
        {
            "--install-service",
            "--start-service",
            "--stop-service",
            "--remove-service",
            "--status-service"
        };

        // Matching is whole-token and case-insensitive, so the installed service is not launched
        // again with a management flag among its own arguments.
        argsList.RemoveAll(x =>
            mgmtFlags.Contains(x));

        if (arguments.ContainsKey("--install-service"))
        {
            // The marker is added at most once, so the installed service always receives it in its
            // arguments.
            if (!argsList.Exists(x => x.Equals("--iamservice", StringComparison.OrdinalIgnoreCase)))
                argsList.Add("--iamservice");

            handled = true;

            try
            {
                // Validation throws inside the try, so invalid arguments end up as an "Install
                // failed" line and the service manager is never created.
                ProxyArguments.ValidateServiceArguments(argsList.ToArray());
                var mgr = ServiceManagerFactory.Create();
                // A missing process path throws inside the try as well and is reported as an
                // install failure rather than escaping the method.
                await mgr.InstallServiceAsync(
                    name: serviceName,
                    executablePath: Environment.ProcessPath ?? throw new InvalidOperationException("ProcessPath not available."),
                    description: "Jalvolor Service",
                    environmentVariables: null,
                    arguments: argsList.ToArray(),
                    autoStart: true);
                AnsiConsole.WriteLine($"[CLI] Installed service '{serviceName}'");
            }
            catch (Exception ex)
            {
                AnsiConsole.WriteLine($"[CLI] Install failed: {ex.Message}");
            }
        }

        if (arguments.ContainsKey("--start-service"))
        {
            handled = true;

            try
            {
                await ServiceManagerExtensions.StartAsync(name: serviceName);
                AnsiConsole.WriteLine($"[CLI] Started service '{serviceName}'.");
            }
            catch (Exception ex)
            {
                AnsiConsole.WriteLine($"[CLI] Start failed: {ex.Message}");
            }
        }

        if (arguments.ContainsKey("--stop-service"))
        {
            handled = true;

            try
            {
                await ServiceManagerExtensions.StopAsync(name: serviceName);
                AnsiConsole.WriteLine($"[CLI] Stopped service '{serviceName}'.");
            }
            catch (Exception ex)
            {
                AnsiConsole.WriteLine($"[CLI] Stop failed: {ex.Message}");
            }
        }

        if (arguments.ContainsKey("--remove-service"))
        {
            handled = true;

            try
            {
                await ServiceManagerExtensions.RemoveAsync(name: serviceName);
                AnsiConsole.WriteLine($"[CLI] Removed service '{serviceName}'.");
            }
            catch (Exception ex)
            {
                AnsiConsole.WriteLine($"[CLI] Remove failed: {ex.Message}");
            }
        }

        if (arguments.ContainsKey("--status-service"))
        {
            handled = true;

            try
            {
                var st = await ServiceManagerExtensions.StatusAsync(name: serviceName);
                AnsiConsole.WriteLine($"[CLI] Service '{serviceName}' status: {st}");
            }
            catch (Exception ex)
            {
                AnsiConsole.WriteLine($"[CLI] Status failed: {ex.Message}");
            }
        }

        return handled;
    }

    /// <summary>
    /// The same token always yields the same name, which is how the start, stop, remove and status
    /// calls find the service that install created.
    /// </summary>
    private static string GetServiceName(string token)
    {
        if (string.IsNullOrEmpty(token))
            return "Jalvolor_srv";

        // Uses at most the first 9 characters: "abcdefghijkl" gives "Jalvolor_abcdefghi", and "abc"
        // gives "Jalvolor_abc".
        return "Jalvolor_" + token.Substring(0, Math.Min(9, token.Length));
    }
}
