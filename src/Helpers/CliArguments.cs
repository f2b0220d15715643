/*
 * Turns raw arguments into a case-insensitive option-to-value dictionary. Options are tokens
 * starting with "--", plus a bare "authtoken" or "authtoken=..." that is normalized to
 * "--authtoken". A value comes from the text after "=", from the next token for single-value
 * options, or from all following non-option tokens joined by spaces. A repeated option overwrites
 * the earlier one, except four options that throw when given twice.
 */
namespace NorvoRio.Helpers;

public static class CliArguments
{
    private static readonly HashSet<string> SingleValueOptions =
        new(StringComparer.OrdinalIgnoreCase)
        {
            "--authtoken", "--authtoken-file", "--proxy",
            "--proxy-user", "--http-transport", "--http-transport-url", "--ip"
        };

    /// <summary>
    /// Tokens before the first option are skipped. For example, ["--name","a","b","--debug"] gives
    /// "--name" = "a b" and "--debug" = "", because "--debug" has no following tokens to join.
    /// </summary>
    public static Dictionary<string, string> Parse(string[] args)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        for (var i = 0; i < args.Length; i++)
        {
            if (!IsOption(args[i])) continue;

            var separator = args[i].IndexOf('=');
            var key = separator < 0 ? args[i] : args[i][..separator];
            // Both "authtoken" and "authtoken=x" produce the key "authtoken" here, and the rename
            // makes them count as the single-value "--authtoken".
            if (key.Equals("authtoken", StringComparison.OrdinalIgnoreCase)) key = "--authtoken";

            if (key.Equals("--debug", StringComparison.OrdinalIgnoreCase) &&
                separator >= 0)
            {
                throw new ArgumentException("--debug is a flag; use it without a value.");
            }

            var singleValue = SingleValueOptions.Contains(key);
            // The duplicate check looks at options already stored, so a second "--proxy" throws,
            // while a repeated "--authtoken" or "--ip" silently keeps the last value.
            if ((key.Equals("--proxy", StringComparison.OrdinalIgnoreCase) ||
                 key.Equals("--proxy-user", StringComparison.OrdinalIgnoreCase) ||
                 key.Equals("--http-transport", StringComparison.OrdinalIgnoreCase) ||
                 key.Equals("--http-transport-url", StringComparison.OrdinalIgnoreCase)) &&
                result.ContainsKey(key))
            {
                throw new ArgumentException($"Specify {key} only once.");
            }

            string value;
            if (separator >= 0)
            {
                value = args[i][(separator + 1)..];
            }
            else if (singleValue)
            {
                // The pre-increment consumes the next token as the value, and a next token
                // starting with "--" counts as a missing value rather than as the value itself.
                if (++i >= args.Length || args[i].StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException($"{key} requires a value.");
                value = args[i];
            }
            else
            {
                var start = i + 1;
                while (i + 1 < args.Length && !IsOption(args[i + 1])) i++;
                // When no non-option tokens follow, the range is empty and the value becomes "",
                // which is how plain flags such as "--debug" are stored.
                value = string.Join(" ", args[start..(i + 1)]).Trim();
            }

            // This also rejects "--proxy=" and values made only of whitespace, which pass the
            // earlier checks.
            if (singleValue && string.IsNullOrWhiteSpace(value))
                throw new ArgumentException($"{key} requires a value.");

            result[key] = value;
        }

        return result;
    }

    private static bool IsOption(string value) =>
        value.StartsWith("--", StringComparison.Ordinal) ||
        value.Equals("authtoken", StringComparison.OrdinalIgnoreCase) ||
        value.StartsWith("authtoken=", StringComparison.OrdinalIgnoreCase);
}
