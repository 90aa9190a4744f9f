/*
 * Wraps the text of one log line, formatting any placeholder arguments with the invariant culture
 * so that numbers print the same way on every machine.
 */
using System.Globalization;

namespace TheBrain.Sys.Logging
{
    /// <summary>The text of one log line.</summary>
    public sealed class LogMessage
    {
        private LogMessage(string text)
        {
            Text = text;
        }

        public string Text { get; }

        /// <summary>
        /// This form does no formatting, so braces in the text stay literal.
        /// </summary>
        public static LogMessage Create(string message) => new(message);

        public static LogMessage Create(string format, params object[] args) =>
            new(string.Format(CultureInfo.InvariantCulture, format, args));

        public override string ToString() => Text;
    }
}
