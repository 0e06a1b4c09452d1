/*
 * Defines the mapped classes and methods that the tests run, and the Scripts helper that runs
 * schema scripts and starts a fresh SQLite file. Test parallelization is turned off for the
 * assembly because Database.Provider and GlobalParameters are static and shared by every test. The
 * classes cover the cases the providers handle: sentinel defaults, a foreign key, an added column,
 * two keys to one table, a Guid key, and classes missing their attributes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EllaTix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    [DBClass("Owner")]
    public class Owner : BaseDBObject
    {
        [DBProp("OwnerID", IsPrimaryKey = true)]
        public long OwnerID { get; set; } = long.MinValue;
        [DBProp("Name", MaxLength = 50)]
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// Serializable for the BinaryFormatter round trip. Sentinel defaults are stored as NULL, and
    /// Name is cut to 10 characters, so "longer than ten" loads as "longer tha".
    /// </summary>
    [DBClass("Item"), Serializable]
    public class Item : BaseDBObject
    {
        [DBProp("ItemID", IsPrimaryKey = true)]
        public long ItemID { get; set; } = long.MinValue;
        [DBProp("Name", MaxLength = 10)]
        public string Name { get; set; } = string.Empty;
        [DBProp("Quantity")]
        public int Quantity { get; set; } = int.MinValue;
        [DBProp("Made")]
        public DateTime Made { get; set; } = DateTime.MinValue;
        [DBProp("Active")]
        public bool Active { get; set; }
        [DBProp("Price")]
        public double Price { get; set; } = double.MinValue;
        [DBProp("OwnerID"), DBForeignKey(ReferenceTableName = "Owner", ReferenceColumnName = "OwnerID")]
        public long OwnerID { get; set; } = long.MinValue;

        public static List<Item> All() { return LoadAll<Item>(); }
        public static List<Item> ByOwner(long ownerID) { return LoadByForeignKey<Item>("OwnerID", ownerID); }
        /// <summary>
        /// Values line up with the names by position. With one name, {OwnerID, Name} meets
        /// {ownerID, name}; with two names there are three values, which MariaDBTests expects to
        /// throw ArgumentException.
        /// </summary>
        public static List<Item> ByOwnerAndName(long ownerID, params object[] names)
        {
            return LoadByForeignKeys<Item>(new[] { "OwnerID", "Name" }, new object[] { ownerID }.Concat(names).ToArray());
        }
    }

    /// <summary>The Item table after a column is added to the mapping.</summary>
    public class ItemWithNote : Item
    {
        /// <summary>
        /// No DBClass of its own, so the inherited DBClass("Item") maps it to the Item table, and
        /// AlterTable has one column to add.
        /// </summary>
        [DBProp("Note", MaxLength = 100)]
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>Two foreign keys to one table, and text and bytes of no set length.</summary>
    [DBClass("Transfer")]
    public class Transfer : BaseDBObject
    {
        [DBProp("TransferID", IsPrimaryKey = true)]
        public long TransferID { get; set; } = long.MinValue;
        [DBProp("FromOwnerID"), DBForeignKey(ReferenceTableName = "Owner", ReferenceColumnName = "OwnerID")]
        public long FromOwnerID { get; set; } = long.MinValue;
        [DBProp("ToOwnerID"), DBForeignKey(ReferenceTableName = "Owner", ReferenceColumnName = "OwnerID")]
        public long ToOwnerID { get; set; } = long.MinValue;
        /// <summary>
        /// Memo has length int.MaxValue and Receipt none, covering columns of no set length;
        /// MariaDBTests stores a 70000-character memo.
        /// </summary>
        [DBProp("Memo", MaxLength = int.MaxValue)]
        public string Memo { get; set; } = string.Empty;
        [DBProp("Receipt")]
        public byte[] Receipt { get; set; }
    }

    [DBClass("Tag")]
    public class Tag : BaseDBObject
    {
        /// <summary>
        /// A Guid key starting at Guid.Empty; Save gives it a new value, and a Tag loaded with the
        /// same key compares equal.
        /// </summary>
        [DBProp("TagID", IsGuidPrimaryKey = true)]
        public Guid TagID { get; set; } = Guid.Empty;
        [DBProp("Label", MaxLength = 20, DefaultValue = "none")]
        public string Label { get; set; } = string.Empty;
    }

    /// <summary>
    /// Unmapped has no DBClass and NoKey no primary key; tests expect MissingDataBaseAttribute from
    /// each.
    /// </summary>
    public class Unmapped : BaseDBObject { }

    [DBClass("NoKey")]
    public class NoKey : BaseDBObject
    {
        [DBProp("Name")]
        public string Name { get; set; }
    }

    /// <summary>
    /// ORDER BY ItemID fixes row order on SQLite and MySql, where tests compare names in order.
    /// </summary>
    [DBMethod("ItemsOfOwner")]
    [DBMethodBody(DBMS.SQLite, "SELECT * FROM Item WHERE OwnerID = @OwnerID ORDER BY ItemID")]
    [DBMethodBody(DBMS.MySql, "SELECT * FROM Item WHERE OwnerID = ?OwnerID ORDER BY ItemID;")]
    [DBMethodBody(DBMS.SqlServer, "SELECT * FROM dbo.Item WHERE OwnerID = @OwnerID")]
    public class ItemsOfOwner : BaseDBMethod
    {
        [DBMethodParam("OwnerID", ParameterType = typeof(long))]
        public long OwnerID { get; set; }
    }

    [DBMethod("CountItems")]
    [DBMethodBody(DBMS.SQLite, "SELECT COUNT(*) FROM Item WHERE OwnerID = @OwnerID")]
    [DBMethodBody(DBMS.MySql, "SELECT COUNT(*) FROM Item WHERE OwnerID = ?OwnerID;")]
    public class CountItems : BaseDBMethod
    {
        [DBMethodParam("OwnerID", ParameterType = typeof(long))]
        public long OwnerID { get; set; }
    }

    [DBMethod("SetQuantity")]
    [DBMethodBody(DBMS.SQLite, "UPDATE Item SET Quantity = @Quantity WHERE OwnerID = @OwnerID")]
    [DBMethodBody(DBMS.MySql, "UPDATE Item SET Quantity = ?Quantity WHERE OwnerID = ?OwnerID;")]
    public class SetQuantity : BaseDBMethod
    {
        [DBMethodParam("OwnerID", ParameterType = typeof(long))]
        public long OwnerID { get; set; }
        [DBMethodParam("Quantity", ParameterType = typeof(int))]
        public int Quantity { get; set; }
    }

    /// <summary>
    /// Bodies only for SqlServer and SqlAzure, with Rows passed as the table type ItemRows.
    /// </summary>
    [DBMethod("ImportItems", ForceRecompile = true)]
    [DBMethodBody(DBMS.SqlServer, "INSERT INTO dbo.Item (Name, OwnerID) SELECT Name, @OwnerID FROM @Rows")]
    [DBMethodBody(DBMS.SqlAzure, "INSERT INTO dbo.Item (Name) SELECT Name FROM @Rows")]
    public class ImportItems : BaseDBMethod
    {
        [DBMethodParam("OwnerID")]
        public long OwnerID { get; set; } = long.MinValue;
        [DBMethodParam("Rows", ParameterTableType = "ItemRows")]
        public DataTable Rows { get; set; }
    }

    public static class Scripts
    {
        /// <summary>Runs a schema script as its callers do, splitting it on GO lines.</summary>
        public static void Run(string script)
        {
            // The pattern matches only lines holding GO alone, case-sensitively, so a script of
            // CREATE A, a GO line, then CREATE B runs two commands. Empty pieces are skipped.
            foreach (string statement in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline))
                if (statement.Trim().Length > 0)
                    Database.Provider.ExecuteNonQuery(Database.Provider.GetDBCommand(statement));
        }

        public static void UseNewSQLiteFile()
        {
            // Null first, so the provider is rebuilt from configuration. A GUID-named file in the
            // temp folder then gives each test an empty database.
            Database.Provider = null;
            Database.Provider.ConnectionString = "Data Source=" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        }
    }
}
