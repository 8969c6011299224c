/*
 * Turns text lines reported through IProgress<string> into integer progress values. Each reported
 * line is checked for a "Progress:" prefix followed by an integer, and only lines that parse call
 * the supplied handler. Because the class derives from Progress<string>, the handler runs wherever
 * Progress posts its callbacks.
 */
using System;
using System.Globalization;

namespace ImpedRender.Library
{
    public class BackgroundProcessProgress : Progress<string>
    {
        public BackgroundProcessProgress(Action<int> handler) : base((line) => HandleLine(line, handler))
        {
            if (handler == null) throw new ArgumentNullException(nameof(handler));
        }

        private static void HandleLine(string line, Action<int> handler)
        {
            int? value = ParseLine(line);
            if (value != null)
            {
                handler(value.Value);
            }
        }

        private static int? ParseLine(string line)
        {
            if (!string.IsNullOrEmpty(line))
            {
                string strippedLine = line.TrimStart(); // removes white spaces from the beginning
                if (strippedLine.StartsWith("Progress:", StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "  progress: 42" is trimmed to "progress: 42" and matches
                    // case-insensitively. The remainder " 42" parses to 42 because
                    // NumberStyles.Integer allows surrounding white space. "Progress: 4.2" and
                    // "Progress:" both yield null.
                    if (
                        int.TryParse(strippedLine.Substring("Progress:".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
                    )
                    {
                        return value;
                    }
                }
            }
            return null;
        }
    }
}
