// Stand-in for the service-manager library CrossPlatformService (no registry serves it), and for the
// operating system's service manager, which these machines do not run: each installed service is a
// definition file in one folder (CROSSPLATFORM_SERVICE_DIR, else CrossPlatformService under the common
// application data folder); a started service runs in the background, its output appended to a log
// file beside its definition.
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CrossPlatformService.Services;

public enum ServiceStatus { NotInstalled, Stopped, Running }

public static class ServiceManagerFactory
{
    public static ServiceManager Create() => new();
}

public sealed class ServiceManager
{
    public Task InstallServiceAsync(string name, string executablePath, string description,
        Dictionary<string, string>? environmentVariables, string[] arguments, bool autoStart)
    {
        if (File.Exists(ServiceDefinition.PathOf(name, ".json")))
            throw new InvalidOperationException($"Service '{name}' is already installed.");
        new ServiceDefinition(executablePath, arguments, description, environmentVariables ?? [], autoStart, null).Save(name);
        return Task.CompletedTask;
    }
}

public static class ServiceManagerExtensions
{
    private const int SIGTERM = 15;

    [DllImport("libc", EntryPoint = "kill", SetLastError = true)]
    private static extern int Kill(int pid, int signal);

    public static Task StartAsync(string name)
    {
        var service = ServiceDefinition.Load(name);
        if (service.IsRunning) return Task.CompletedTask;
        // The shell hands its process over to the service, so the recorded id is the service's own.
        var start = new ProcessStartInfo("/bin/sh") { UseShellExecute = false };
        foreach (var argument in new[] { "-c", "log=$1; shift; exec \"$@\" >>\"$log\" 2>&1 </dev/null", "sh",
                     ServiceDefinition.PathOf(name, ".log"), service.ExecutablePath }.Concat(service.Arguments))
            start.ArgumentList.Add(argument);
        foreach (var (key, value) in service.EnvironmentVariables) start.Environment[key] = value;
        using var process = Process.Start(start)!;
        (service with { ProcessId = process.Id }).Save(name);
        return Task.CompletedTask;
    }

    public static async Task StopAsync(string name)
    {
        var service = ServiceDefinition.Load(name);
        if (service.IsRunning)
        {
            // SIGTERM, as a service manager sends it, lets the service shut down on its own.
            Kill(service.ProcessId!.Value, SIGTERM);
            for (var i = 0; i < 100 && service.IsRunning; i++) await Task.Delay(100);
        }
        (service with { ProcessId = null }).Save(name);
    }

    public static async Task RemoveAsync(string name)
    {
        await StopAsync(name);
        File.Delete(ServiceDefinition.PathOf(name, ".json"));
    }

    public static Task<ServiceStatus> StatusAsync(string name) => Task.FromResult(
        !File.Exists(ServiceDefinition.PathOf(name, ".json")) ? ServiceStatus.NotInstalled
        : ServiceDefinition.Load(name).IsRunning ? ServiceStatus.Running : ServiceStatus.Stopped);
}

internal sealed record ServiceDefinition(string ExecutablePath, string[] Arguments, string Description,
    Dictionary<string, string> EnvironmentVariables, bool AutoStart, int? ProcessId)
{
    private static string Folder => Environment.GetEnvironmentVariable("CROSSPLATFORM_SERVICE_DIR")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CrossPlatformService");

    internal static string PathOf(string name, string extension) => Path.Combine(Folder, name + extension);

    internal static ServiceDefinition Load(string name) => File.Exists(PathOf(name, ".json"))
        ? JsonSerializer.Deserialize<ServiceDefinition>(File.ReadAllText(PathOf(name, ".json")))!
        : throw new InvalidOperationException($"Service '{name}' is not installed.");

    internal void Save(string name)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(PathOf(name, ".json"), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Running while the recorded process exists and is not a zombie that nobody has reaped yet.
    /// </summary>
    internal bool IsRunning
    {
        get
        {
            try { return ProcessId is { } pid && !File.ReadAllText($"/proc/{pid}/stat").Split(')')[^1].TrimStart().StartsWith('Z'); }
            catch (IOException) { return false; }
        }
    }
}
