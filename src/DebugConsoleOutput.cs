using System.Text;

namespace NorvoRio;

/// <summary>
/// Routes every Console.Out / Console.Error write performed while this instance
/// is active into complete debug-log lines. Code freely mixes Console.Write with
/// Console.WriteLine, and concurrent writers would otherwise interleave inside a
/// single log line. A LineWriter per stream assembles whole lines under a lock
/// and routes each one through the caller's debug writer.
/// </summary>
internal sealed class DebugConsoleOutput : IDisposable
{
    private readonly Action<string> _writeLine;
    private readonly TextWriter _output;
    private readonly TextWriter _error;
    private readonly object _gate = new();
    private bool _disposed;

    /// <summary>
    /// Field initializers run before the constructor body, so these capture the writers in place
    /// before this instance redirects the console.
    /// </summary>
    private readonly TextWriter _originalOut = Console.Out;
    private readonly TextWriter _originalError = Console.Error;

    public DebugConsoleOutput(Action<string>? writeLine = null)
    {
        // With no callback, assembled lines are discarded.
        _writeLine = writeLine ?? (static _ => { });

        _output = new LineWriter(this, _originalOut);
        _error = new LineWriter(this, _originalError);

        Console.SetOut(_output);
        Console.SetError(_error);
    }

    /// <summary>
    /// Flushes pending partial lines through the debug writer, then restores the
    /// original console writers. Guarded per instance and safe to call more than
    /// once.
    /// </summary>
    public void Dispose()
    {
        // Same lock as every LineWriter write, so no write can interleave with the final flush and
        // restore.
        lock (_gate)
        {
            if (_disposed) return;

            try
            {
                _output.Flush();
                _error.Flush();
            }
            finally
            {
                // In finally so the console is restored and disposal is recorded even if the
                // callback throws while flushing.
                _disposed = true;
                Console.SetOut(_originalOut);
                Console.SetError(_originalError);
            }
        }
    }

    /// <summary>
    /// Wraps an underlying console writer and re-assembles its output into
    /// whole lines, which are handed to the debug-log writer. After disposal,
    /// writes go straight to the original writer.
    /// </summary>
    private sealed class LineWriter : TextWriter
    {
        /// <summary>
        /// Caps a run without a newline: 10,000 characters with no '\n' become lines of 4096, 4096
        /// and 1808.
        /// </summary>
        private const int MaxPending = 4096;

        private readonly DebugConsoleOutput _owner;
        private readonly TextWriter _original;
        private readonly StringBuilder _pending = new();

        public LineWriter(DebugConsoleOutput owner, TextWriter original)
        {
            _owner = owner;
            _original = original;
        }

        public override Encoding Encoding => _original.Encoding;

        /// <summary>
        /// Single characters and buffers funnel into Write(string) so every path takes the lock.
        /// </summary>
        public override void Write(char value) => Write(value.ToString());

        public override void Write(char[] buffer, int index, int count)
            => Write(new string(buffer, index, count));

        public override void Write(string? value)
        {
            lock (_owner._gate)
            {
                // A reference to this writer kept past disposal still reaches the original
                // console.
                if (_owner._disposed)
                {
                    _original.Write(value);
                    return;
                }

                if (value is null) return;

                foreach (var character in value)
                {
                    // Only '\n' ends a line. A '\r' is kept here and trimmed in EmitLine, so
                    // "\r\n" yields one line.
                    if (character == '\n')
                        EmitLine();
                    else
                        _pending.Append(character);

                    if (_pending.Length >= MaxPending)
                        EmitLine();
                }
            }
        }

        public override void WriteLine(string? value)
        {
            // The monitor is re-entrant. Holding it across both calls keeps the value and its
            // newline together against other writers.
            lock (_owner._gate)
            {
                Write(value);
                Write(NewLine);
            }
        }

        public override void Flush()
        {
            lock (_owner._gate)
            {
                // A partial line is emitted only when it is non-empty. The original writer is not
                // flushed.
                if (_pending.Length > 0) EmitLine();
            }
        }

        /// <summary>
        /// Emits the pending line to the debug writer. The line is not
        /// forwarded to the original console writer.
        /// </summary>
        private void EmitLine()
        {
            var line = _pending.ToString().TrimEnd('\r');
            _pending.Clear();
            // Runs under the gate lock, so lines reach the callback one at a time and in order.
            _owner._writeLine(line);
        }
    }
}
