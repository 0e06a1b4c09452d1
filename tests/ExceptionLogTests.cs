/*
 * Checks that ExceptionLog stores and reloads an exception on SQLite and MySql, and that it writes
 * to the event log when the database save fails.
 */
using System;
using System.Diagnostics;
using System.Linq;
using EllaTix;
using Xunit;

namespace Tests
{
    public class ExceptionLogTests
    {
        /// <summary>
        /// Throwing sets StackTrace and Source, which stay null on an exception that was only
        /// constructed.
        /// </summary>
        static Exception Thrown(Exception ex)
        {
            try { throw ex; }
            catch (Exception caught) { return caught; }
        }

        [Theory]
        [InlineData(DBMS.SQLite)]
        [InlineData(DBMS.MySql)]
        public void LoggedExceptionsAreSavedAndLoadedBack(DBMS dbms)
        {
            Scripts.UseNewSQLiteFile();
            if (dbms == DBMS.MySql)
            {
                Database.Provider = new MySqlDBProvider();
                Scripts.Run("DROP TABLE IF EXISTS ExceptionLog");
            }
            Scripts.Run(Database.Provider.CreateTable(typeof(ExceptionLog)));
            // A 2100-character message is expected back as its first 2000 characters.
            Exception thrown = Thrown(new InvalidOperationException(new string('m', 2100), new ArgumentException("inner")));

            ExceptionLog logged = ExceptionLog.Log(thrown);
            ExceptionLog loaded = ExceptionLog.Load(logged.ExceptionLogID);
            Assert.Equal(new[] { logged.ExceptionDate.ToString("s"), thrown.Source, thrown.Message.Substring(0, 2000), thrown.StackTrace, thrown.InnerException.ToString() },
                new[] { loaded.ExceptionDate.ToString("s"), loaded.Source, loaded.Message, loaded.StackTrace, loaded.InnerException });
            // Logging the same exception again adds a second entry with a new key.
            Assert.NotEqual(logged.ExceptionLogID, ExceptionLog.Log(thrown).ExceptionLogID);
        }

        [Fact]
        public void ExceptionsGoToTheEventLogWhenTheDatabaseSaveFails()
        {
            // The new SQLite file has no ExceptionLog table, so the save fails. The GUID keeps the
            // message apart from earlier event log entries.
            Scripts.UseNewSQLiteFile();
            string message = "not in the database " + Guid.NewGuid();
            ExceptionLog.Log(new Exception(message));
            using (EventLog log = new EventLog("EllaTixLog"))
                Assert.Contains(log.Entries.Cast<EventLogEntry>(), entry => entry.Message.Contains(message) && entry.Source == "EllaTixLogSource");
        }
    }
}
