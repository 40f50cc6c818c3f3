/*
 * Carries the library's errors with a message and an optional inner exception. The protected
 * constructor lets serialization rebuild an instance, as its Serializable attribute needs.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// An error raised by the library.
    /// </summary>
    [Serializable]
    public class SQLsafeException : Exception
    {
        public SQLsafeException(string message) : base(message) { }

        public SQLsafeException(string message, Exception innerException) : base(message, innerException) { }

        protected SQLsafeException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
