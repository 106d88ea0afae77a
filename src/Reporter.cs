using System;

namespace JsValidator
{
    public enum ReportEntryType
    {
        Error,
        Warning
    }

    /// <summary>
    /// Maps entry types to the lowercase keywords the build output parser recognises.
    /// </summary>
    public static class ReportEntryTypeExtensions
    {
        /// <summary>
        /// Formats the type to be consumed by VS warning / error parsing logic
        /// </summary>
        public static string ToVsString(this ReportEntryType type)
        {
            // Any value outside the two members throws rather than emitting a line the parser
            // would ignore.
            switch (type)
            {
                case ReportEntryType.Error:
                    return "error";
                case ReportEntryType.Warning:
                    return "warning";
                default:
                    throw new ArgumentOutOfRangeException("type", type, "");
            }
        }
    }

    /// <summary>
    /// Abstraction over output so a processor can be given another sink; lineNumber stays a string
    /// because it is copied straight from regex text.
    /// </summary>
    internal interface IReporter
    {
        void Report(string text, ReportEntryType type);
        /// <summary>
        /// Reports a message to Visual Studio so the user can be navigated to the error line
        /// </summary>
        /// <param name="type">Warning / error message</param>
        /// <param name="filename">Full path to the file with which this error / warning is associated to</param>
        /// <param name="lineNumber">Line number at which the error got appeared</param>
        /// <param name="column">Column number at which the error occurred</param>
        void Report(
            ReportEntryType type,
            string message,
            string filename,
            string lineNumber,
            int column);
        void ReportWarning(string text);
        void ReportError(string text);
    }

    internal class Reporter : IReporter
    {
        /// <summary>
        /// Without a file position the entry still carries the type and code, so it appears in the
        /// error list but cannot navigate.
        /// </summary>
        public virtual void Report(string text, ReportEntryType type)
        {
            var typeString = type.ToVsString();
            Console.WriteLine(string.Format("{0} JS0000: {1}", typeString, text));
        }

        public virtual void Report(ReportEntryType type, string message, string filename,
            string lineNumber, int column)
        {
            var typeString = type.ToVsString();
            // Emits "file(line,col): error JS0000: message", the shape the build log parser turns
            // into a clickable entry.
            Console.WriteLine("{0}({1},{2}): {3} JS0000: {4}", filename, lineNumber, column, typeString, message);
        }

        public virtual void ReportWarning(string text)
        {
            Report(text, ReportEntryType.Warning);
        }

        public virtual void ReportError(string text)
        {
            Report(text, ReportEntryType.Error);
        }
    }
}
