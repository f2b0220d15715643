/*
 * Immutable record that carries a raw argument array.
 */
namespace NorvoRio.Services;

public sealed record WorkerArguments(string[] Args);
