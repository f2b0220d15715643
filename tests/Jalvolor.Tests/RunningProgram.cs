/*
 * Runs a program from the build output as a child process with a cleaned environment, collecting
 * its standard output and error as they arrive so tests can poll them for text, await its exit or
 * end it with a signal. StandInServer builds on it: it picks a free loopback port, writes an
 * accounts file keyed by Token, starts the JalvolorServer program and waits until it is listening.
 * WriteAccounts can be called again while the server runs to change the tunnels it reports.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace Jalvolor.Tests;

/// <summary>
/// A program of the build output (jalvolor or the stand-in server) running as its own process,
/// without the caller's Jalvolor and proxy environment.
/// </summary>
internal sealed class RunningProgram : IDisposable
{
    /// <summary>
    /// The only account key in the accounts file; it has the 33 characters a token needs.
    /// </summary>
    public const string Token = "jvdemo0123456789abcdefghijklmnopq";
    private readonly Process process;
    private readonly StringBuilder output = new(), error = new();

    /// <summary>
    /// Unix signal call from libc, used to send SIGTERM, which the Process class cannot send.
    /// </summary>
    [DllImport("libc", EntryPoint = "kill")]
    private static extern int Kill(int pid, int signal);

    /// <summary>
    /// The program in its own project's output, built with the same configuration as the tests.
    /// </summary>
    public RunningProgram(string project, string program, IEnumerable<string> args, IDictionary<string, string>? environment = null)
    {
        // The test binaries sit three folders below the test project, so the same relative path,
        // bin plus configuration plus framework, is reused under the target project to find a
        // build of the same configuration.
        var testProject = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../.."));
        var folder = Path.Combine(testProject, "../..", project, Path.GetRelativePath(testProject, AppContext.BaseDirectory));
        var start = new ProcessStartInfo(Path.Combine(folder, program))
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var argument in args) start.ArgumentList.Add(argument);
        // The keys are copied to a list first because removing from the dictionary while
        // enumerating it would throw.
        foreach (var key in start.Environment.Keys.Where(key => key.StartsWith("JALVOLOR_")
                     || key.EndsWith("_proxy", StringComparison.OrdinalIgnoreCase)).ToList())
            start.Environment.Remove(key);
        // Caller variables are applied after the cleanup, so a test can still set JALVOLOR_ or
        // proxy variables on purpose.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) start.Environment[key] = value;
        process = new Process { StartInfo = start };
        // Handlers run on pool threads, hence the locks; the null Data at end of stream appends an
        // empty line.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (error) error.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public RunningProgram(IEnumerable<string> args, IDictionary<string, string>? environment = null)
        : this("src", "jalvolor", args, environment) { }

    public static RunningProgram Run(IDictionary<string, string>? environment, params string[] args)
    {
        var run = new RunningProgram(args, environment);
        run.WaitForExit();
        return run;
    }

    public string Output { get { lock (output) return output.ToString(); } }
    public string Error { get { lock (error) return error.ToString(); } }

    public bool WaitFor(string text, bool inError = false)
    {
        // Polls every 100 ms for up to 200 tries, about 20 seconds, and returns false instead of
        // failing.
        for (var i = 0; i < 200; i++, Thread.Sleep(100))
            if ((inError ? Error : Output).Contains(text)) return true;
        return false;
    }

    public int WaitForExit()
    {
        // After the timed wait succeeds, the untimed WaitForExit also waits for the redirected
        // output to be fully read, so Output is complete when the exit code is returned.
        Assert.True(process.WaitForExit(60_000), "still running: " + Output);
        process.WaitForExit();
        return process.ExitCode;
    }

    public int Terminate()
    {
        // Signal 15 is SIGTERM, which lets the program run its own shutdown before the exit code
        // is read.
        Kill(process.Id, 15);
        return WaitForExit();
    }

    public int ExitCode => process.ExitCode;

    public void Dispose()
    {
        // Only a process still running is killed, along with any children it started.
        if (!process.HasExited) process.Kill(entireProcessTree: true);
        process.Dispose();
    }
}

/// <summary>
/// The stand-in tunnel server on a free local port, with an accounts file of its own that holds
/// one account for <see cref="RunningProgram.Token"/>.
/// </summary>
internal sealed class StandInServer : IDisposable
{
    private readonly RunningProgram server;
    private readonly string accountsFile = Path.GetTempFileName();

    public StandInServer()
    {
        // Binding to port 0 makes the system choose a free port, which is released so the server
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        WriteAccounts(("ssh", "online"), ("web", "online"));
        server = new RunningProgram("stubs/JalvolorServer", "JalvolorServer", [port.ToString(), accountsFile]);
        // Failing here shows the server's output and errors.
        Assert.True(server.WaitFor("Now listening"), server.Output + server.Error);
    }

    public string Url { get; }

    public void WriteAccounts(params (string Id, string Status)[] tunnels)
    {
        var account = new
        {
            name = "demo",
            tunnels = tunnels.Select(t => new { id = t.Id, protocol = "tcp", publicAddress = t.Id + ".tunnel.test:4000", localAddress = "127.0.0.1:22", status = t.Status })
        };
        // Writing to a side file and then renaming it over the real one means a reader sees either
        // the whole old file or the whole new one.
        File.WriteAllText(accountsFile + ".new", JsonSerializer.Serialize(new Dictionary<string, object> { [RunningProgram.Token] = account }));
        File.Move(accountsFile + ".new", accountsFile, overwrite: true);
    }

    public void Dispose()
    {
        server.Dispose();
        File.Delete(accountsFile);
    }
}
