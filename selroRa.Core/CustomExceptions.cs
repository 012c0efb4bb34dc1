/*
 * Declares a family of exceptions for signing failures, all derived from AppleSigningException, so
 * a caller can catch every one of them with a single handler. Each derived type takes only a
 * message, while the base also offers the empty, inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace selroRa.Core
{
    public class NotSignableException : AppleSigningException
    {
        public NotSignableException(string message) : base(message) { }
    }

    public class NotMatchedException : AppleSigningException
    {
        public NotMatchedException(string message) : base(message) { }
    }

    public class MissingCredentials : AppleSigningException
    {
        public MissingCredentials(string message) : base(message) { }
    }

    public class ImproperCredentials : AppleSigningException
    {
        public ImproperCredentials(string message) : base(message) { }
    }

    public class AppleSigningException : Exception
    {
        public AppleSigningException()
        {
        }

        public AppleSigningException(string message) : base(message)
        {
        }

        public AppleSigningException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Used by serialization to rebuild the exception from SerializationInfo; the derived types
        /// do not declare this constructor.
        /// </summary>
        protected AppleSigningException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    public class ApplicationNotSignedException : AppleSigningException
    {
        public ApplicationNotSignedException(string message) : base(message) { }
    }

    public class MissingInfoPlistException : AppleSigningException
    {
        public MissingInfoPlistException(string message) : base(message) { }
    }

    public class InvalidMachOTypeException : AppleSigningException
    {
        public InvalidMachOTypeException(string message) : base(message) { }
    }
}
