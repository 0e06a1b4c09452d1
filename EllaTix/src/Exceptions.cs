using System;

namespace EllaTix
{
    /// <summary>
    /// A class or property lacks the database attribute that an operation needs.
    /// </summary>
    public class MissingDataBaseAttribute : Exception
    {
        public MissingDataBaseAttribute(string message, object source)
            : base(message)
        {
            base.Source = (source == null) ? null : source.GetType().FullName;
        }
    }

    /// <summary>
    /// Neither the database nor the event log took an ExceptionLog entry.
    /// </summary>
    public class UnableToLogException : Exception
    {
        public UnableToLogException(Exception innerException)
            : base("Unable to log the exception", innerException)
        {
        }
    }
}
