namespace WinPanel
{
    /// <summary>
    /// Message categories and message formatting
    /// </summary>
    public static class Message
    {
        /// <summary>
        /// Categories of reported messages.
        /// </summary>
        public enum Category
        {
            None, Info, InfoQ, Check, Warning, Error, WW
        }

        /// <summary>
        /// Indents any additional, continuing lines of a multi-line message.
        /// </summary>
        /// <param name="message">Message to be reformated</param>
        public static string Indent(string message)
        {
            // Continuation lines get three spaces; only "\n" is matched, so in "\r\n" the indent
            // follows the "\n".
            return message.Replace("\n", "\n   ");
        }
    }
}
