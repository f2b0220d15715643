using JalvolorSDKV2;

namespace NorvoRio.Helpers;

/// <summary>
/// Writes the status log to the console as it was when this instance was created; every other
/// console write meanwhile becomes a whole line for the debug writer, or is dropped without one.
/// </summary>
internal sealed class ConsoleWriter : IDisposable
{
    // Field initializers run in order, so the original Console.Out is kept before the redirect.
    private readonly TextWriter output = Console.Out;
    private readonly DebugConsoleOutput debugOutput;

    public ConsoleWriter(Action<string>? debugWriter) => debugOutput = new DebugConsoleOutput(debugWriter);

    /// <summary>
    /// Logs the client's snapshot about once a second until the token is cancelled, which ends
    /// this with an OperationCanceledException.
    /// </summary>
    public async Task WriteHeadlessAsync(CancellationToken cancellationToken, string token)
    {
        var state = new HeadlessLogState(output.WriteLine, token);
        while (true)
        {
            if (JalvolorClient.Snapshot is { } snapshot)
                state.Update(snapshot.Connection, snapshot.InvalidToken, snapshot.TokenName, snapshot.Tunnels.ToDictionary(
                    tunnel => tunnel.Id, tunnel => $"{tunnel.Protocol} {tunnel.PublicAddress} -> {tunnel.LocalAddress} ({tunnel.Status})"));
            await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        }
    }

    public void Dispose() => debugOutput.Dispose();
}
