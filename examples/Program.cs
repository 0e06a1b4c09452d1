/*
 * Walks the library through one run. It maps a Note table and a CountNotes method, creates missing
 * tables, saves two notes, loads and changes one, and lists all. It then counts matches, deletes
 * the other note and logs a caught exception.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using EllaTix;
using MySql.Data.MySqlClient;

namespace Example
{
    /// <summary>
    /// Properties start at sentinel values, which Save stores as NULL. A NoteID still at
    /// long.MinValue is the unsaved state that Save replaces with the row's key.
    /// </summary>
    [DBClass("Note")]
    public class Note : BaseDBObject
    {
        [DBProp("NoteID", IsPrimaryKey = true)]
        public long NoteID { get; set; } = long.MinValue;
        [DBProp("Text", MaxLength = 200)]
        public string Text { get; set; } = string.Empty;
        [DBProp("Written")]
        public DateTime Written { get; set; } = DateTime.MinValue;

        public static List<Note> All() { return LoadAll<Note>(); }
    }

    /// <summary>
    /// Bodies use each DBMS's parameter marker, @ for SQLite and ? for MySql. Asking for the body
    /// of a DBMS not listed throws MissingDataBaseAttribute.
    /// </summary>
    [DBMethod("CountNotes")]
    [DBMethodBody(DBMS.SQLite, "SELECT COUNT(*) FROM Note WHERE Text LIKE @Pattern")]
    [DBMethodBody(DBMS.MySql, "SELECT COUNT(*) FROM Note WHERE Text LIKE ?Pattern;")]
    public class CountNotes : BaseDBMethod
    {
        [DBMethodParam("Pattern", ParameterType = typeof(string))]
        public string Pattern { get; set; }
    }

    class Program
    {
        static void CreateTableIfMissing(Type table)
        {
            if (Database.Provider.TableExists(table))
                return;
            // The whole CreateTable script runs as one command here, unlike Scripts.Run in the
            // tests, which splits it on GO lines.
            Database.Provider.ExecuteNonQuery(Database.Provider.GetDBCommand(Database.Provider.CreateTable(table)));
            Console.WriteLine("Created table {0}", table.Name);
        }

        static void Main(string[] args)
        {
            CreateTableIfMissing(typeof(Note));
            CreateTableIfMissing(typeof(ExceptionLog));
            // MySql runs the method as a stored procedure; SQLite runs its body inline.
            if (ConfigurationManager.AppSettings["DBMS"] == "MySql")
                new MySqlScript(new MySqlConnection(Database.Provider.ConnectionString), Database.Provider.CreateStoredProcedure(typeof(CountNotes))).Execute();

            Note first = new Note { Text = "first note", Written = DateTime.Now };
            Note second = new Note { Text = "second note", Written = DateTime.Now };
            first.Save();
            second.Save();
            Console.WriteLine("Saved notes {0} and {1}", first.NoteID, second.NoteID);

            Note loaded = BaseDBObject.Load<Note>(first.NoteID);
            Console.WriteLine("Loaded note {0}: {1}, written {2}", loaded.NoteID, loaded.Text, loaded.Written);

            loaded.Text = "first note, changed";
            loaded.Save();
            Console.WriteLine("Changed note {0}: {1}", loaded.NoteID, BaseDBObject.Load<Note>(loaded.NoteID).Text);

            Console.WriteLine("All notes: {0}", string.Join("; ", Note.All().ConvertAll(n => n.NoteID + " " + n.Text)));
            // On a fresh table only "first note, changed" ends in "changed", so this prints 1;
            // notes left by earlier runs add to the count.
            Console.WriteLine("Notes changed: {0}", new CountNotes { Pattern = "%changed" }.ToScalarValue<long>());

            second.Delete();
            // Load returns null for a key with no row.
            Console.WriteLine("Deleted note {0}: loads as {1}", second.NoteID, BaseDBObject.Load<Note>(second.NoteID) == null ? "null" : "a note");

            try
            {
                throw new InvalidOperationException("An example error");
            }
            catch (Exception ex)
            {
                // Log saves the exception and returns the entry with its new key, which Load reads
                // back.
                ExceptionLog log = ExceptionLog.Log(ex);
                Console.WriteLine("Logged exception {0}: {1}", log.ExceptionLogID, ExceptionLog.Load(log.ExceptionLogID).Message);
            }
        }
    }
}
