using System;
using System.Collections.Generic;
using System.Text;

namespace Elnerex.Wildcat.AceClient.Transactions
{
    /// <summary>
    /// Provides various extensions which act on System.Exceptions.
    /// </summary>
    internal static class SystemExceptionExtensions
    {
        /// <summary>
        /// Builds a string of all of the exceptions messages up to the outer-most Exception.
        /// </summary>
        /// <param name="e">The exception.</param>
        public static string GetMessage(this Exception e)
        {
            // The stack yields the innermost exception first, so the text reads from the root
            // cause out to the outer exception.
            var exception = e;
            var messageList = new Stack<string>();

            while (exception != null)
            {
                messageList.Push(exception.Message);
                exception = exception.InnerException;
            }

            var builder = new StringBuilder();
            foreach (string message in messageList)
            {
                // Each message is followed by a blank line, so the result ends with two line
                // breaks; a null exception gives an empty string.
                builder.Append(message).AppendLine().AppendLine();
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds a string of all of the exceptions stack traces up to the outer-most Exception.
        /// </summary>
        /// <param name="e">The exception.</param>
        public static string GetStackTrace(this Exception e)
        {
            var exception = e;
            var stackTraces = new Stack<string>();

            while (exception != null)
            {
                // StackTrace is null for an exception that was never thrown; Append treats null as
                // nothing, which leaves only the separator lines.
                stackTraces.Push(exception.StackTrace);
                exception = exception.InnerException;
            }

            var builder = new StringBuilder();
            foreach (string stackTrace in stackTraces)
            {
                builder.Append(stackTrace).AppendLine().AppendLine();
            }

            return builder.ToString();
        }
    }
}
