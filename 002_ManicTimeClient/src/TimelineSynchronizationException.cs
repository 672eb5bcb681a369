/*
 * A general synchronization error with the four standard exception constructors. The protected
 * serialization constructor, together with the Serializable attribute, lets the runtime's
 * serialization rebuild instances.
 */
namespace ManicTime.Client
{
    using System;
    using System.Runtime.Serialization;

    [Serializable]
    public class TimelineSynchronizationException : Exception
    {
        public TimelineSynchronizationException()
        {
        }

        public TimelineSynchronizationException(string message)
            : base(message)
        {
        }

        public TimelineSynchronizationException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected TimelineSynchronizationException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        {
        }
    }
}
