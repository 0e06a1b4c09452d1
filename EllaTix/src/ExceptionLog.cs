/*
 * Captures an exception's source, message, stack trace and inner exception text with a timestamp
 * as a database record. The base class's save stores it when any connection string is configured.
 * With no connection string, or when the database save fails, the formatted text goes to an event
 * log instead. Log builds and saves in one call, and Load reads a record back by its ID. If the
 * event-log write also fails, Save throws UnableToLogException.
 */
using System;
using System.Configuration;

namespace EllaTix
{
    [DBClass("ExceptionLog")]
    public class ExceptionLog : BaseDBObject
    {
        #region Data

        private Int64 _ExceptionLogID = Int64.MinValue;
        private string _Source = string.Empty;
        private string _Message = string.Empty;
        private string _StackTrace = string.Empty;
        private string _InnerException = string.Empty;
        private DateTime _ExceptionDate = DateTime.MinValue;
        private Exception _OriginalException = null;

        #endregion;

        #region Static Functions

        public ExceptionLog() : this(null) { }

        public ExceptionLog(Exception ex)
        {
            // With a null exception every field keeps its default, including ExceptionDate at
            // DateTime.MinValue; the parameterless constructor relies on this.
            if (ex != null)
            {
                ExceptionDate = DateTime.Now;
                Source = ex.Source;
                Message = ex.Message;
                StackTrace = ex.StackTrace;
                if (ex.InnerException != null)
                {
                    // The inner exception's ToString includes its type, message and stack trace,
                    // so it can be long; the column allows 8000 characters, against 2000 for
                    // StackTrace.
                    InnerException = ex.InnerException.ToString();
                }

            }
        }

        public static ExceptionLog Log(Exception ex)
        {
            // Save may throw UnableToLogException, so callers in catch blocks can still see an
            // exception.
            ExceptionLog el = new ExceptionLog(ex);
            el.Save();
            return el;
        }

        public static ExceptionLog Load(long ID)
        {
            return BaseDBObject.Load<ExceptionLog>(ID);
        }

        #endregion;

        #region Public Properties

        [DBProp("ExceptionDate")]
        public DateTime ExceptionDate
        {
            get { return _ExceptionDate; }
            set { _ExceptionDate = value; }
        }
        [DBProp("InnerException", MaxLength = 8000)]
        public string InnerException
        {
            get { return _InnerException; }
            set { _InnerException = value; }
        }
        [DBProp("StackTrace", MaxLength = 2000)]
        public string StackTrace
        {
            get { return _StackTrace; }
            set { _StackTrace = value; }
        }
        [DBProp("Message", MaxLength = 2000)]
        public string Message
        {
            get { return _Message; }
            set { _Message = value; }
        }
        [DBProp("Source", MaxLength = 200)]
        public string Source
        {
            get { return _Source; }
            set { _Source = value; }
        }
        [DBProp("ExceptionLogID", IsPrimaryKey = true)]
        public Int64 ExceptionLogID
        {
            get { return _ExceptionLogID; }
            set { _ExceptionLogID = value; }
        }

        #endregion;

        #region Public Functions

        public override string ToString()
        {
            // When no original exception object is held, this builds CRLF-separated text from the
            // stored fields, which is the text written to the event log.
            if (_OriginalException != null)
                return _OriginalException.ToString();
            else
                return string.Format("Date: {0}\r\nSource: {1}\r\nMessage: {2}\r\nStackTrace: {3}\r\nInnerException: {4}",
                    _ExceptionDate, _Source, _Message, _StackTrace, _InnerException);
        }

        public override void Save()
        {
            try
            {
                try
                {
                    // With zero configured connection strings there is no database to use, so the
                    // record goes straight to the event log.
                    if (ConfigurationManager.ConnectionStrings.Count > 0)
                    {
                        base.Save();
                    }
                    else
                    {
                        RIEventLog.WriteEntry(ToString());
                    }
                }
                catch
                {
                    // Any database failure is swallowed here and the record is written to the
                    // event log instead, so only a failure of that fallback reaches the outer
                    // catch.
                    RIEventLog.WriteEntry(ToString());
                }
            }
            catch (Exception ex)
            {
                // The caller gets UnableToLogException wrapping the event-log error, not the
                // original database error.
                throw new UnableToLogException(ex);
            }
        }
        #endregion
    }
}
