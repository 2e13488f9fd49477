/*
 * Defines the format error raised for a line whose date and time cannot be read;
 * FileDirectoryIndex catches it and warns, then skips that file instead of failing the
 * acquisition.
 */
namespace FendaVia.Em2s.Connectors.TextFile
{
    using System;
    using System.Runtime.Serialization;
    using System.Security;

    [Serializable]
    internal class LineDateTimeFormatException : FormatException
    {
        public LineDateTimeFormatException()
        {
        }

        public LineDateTimeFormatException(string message)
            : base(message)
        {
        }

        public LineDateTimeFormatException(string message, Exception inner)
            : base(message, inner)
        {
        }

        [SecuritySafeCritical]
        protected LineDateTimeFormatException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
