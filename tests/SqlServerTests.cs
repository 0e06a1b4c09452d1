/*
 * Checks that the SQL Server provider turns entity and procedure types into table scripts,
 * procedure scripts and parameterized commands, comparing the generated text with expected
 * strings. Because Database.Provider is static, the constructor sets it before each test, and the
 * Azure test replaces it only for its own run. Lines and Describe reduce scripts and commands to
 * plain strings so each expectation is a single equality check.
 */
using System;
using System.Data;
using System.Linq;
using EllaTix;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SQL Server and SQL Azure: the scripts and commands, built without a server (no connection
    /// is opened).
    /// </summary>
    public class SqlServerTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test and
        /// undoes the provider swap made in the Azure test.
        /// </summary>
        public SqlServerTests()
        {
            Database.Provider = new SqlServerDBProvider();
        }

        /// <summary>
        /// Verbatim expected strings take the line endings of this source file, so both sides are
        /// reduced to LF before comparing.
        /// </summary>
        static string Lines(string text)
        {
            return text.Replace("\r\n", "\n");
        }

        /// <summary>
        /// Joins command type, text and each parameter as name=value, with DBNull printed as NULL.
        /// A command with no parameters still ends in " | ", as the select-all expectation shows.
        /// </summary>
        static string Describe(IDbCommand cmd)
        {
            return cmd.CommandType + " " + cmd.CommandText + " | " + string.Join(", ", cmd.Parameters.Cast<IDbDataParameter>()
                .Select(p => p.ParameterName + "=" + (p.Value is DBNull ? "NULL" : p.Value)));
        }

        [Fact]
        public void CreateTableScripts()
        {
            // The long key gets IDENTITY(1,1), and OwnerID gets a foreign key named after table,
            // referenced table and column.
            Assert.Equal(@"CREATE TABLE dbo.[Item] (
	[ItemID] BIGINT NOT NULL IDENTITY(1,1),
	[Name] VARCHAR(10) NULL,
	[Quantity] INT NULL,
	[Made] DATETIME NULL,
	[Active] BIT NULL,
	[Price] decimal(18,4) NULL,
	[OwnerID] bigint NULL,

	PRIMARY KEY ([ItemID]),
	CONSTRAINT [FK_Item_Owner_OwnerID] FOREIGN KEY ([OwnerID]) REFERENCES [Owner] ([OwnerID])
);", Lines(Database.Provider.CreateTable(typeof(Item))));
            // The Guid key gets a NEWSEQUENTIALID() default instead of an identity, and Label
            // carries a named default constraint.
            Assert.Equal(@"CREATE TABLE dbo.[Tag] (
	[TagID] uniqueidentifier NOT NULL DEFAULT NEWSEQUENTIALID(),
	[Label] VARCHAR(20) NULL CONSTRAINT df_Tag_Label DEFAULT none,

	PRIMARY KEY ([TagID])
);", Lines(Database.Provider.CreateTable(typeof(Tag))));
        }

        [Fact]
        public void StoredProcedureScripts()
        {
            // The drop-if-exists guard comes first so the script can be rerun, with GO separating
            // it from the CREATE.
            Assert.Equal(@"IF EXISTS(SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[ImportItems]') and OBJECTPROPERTY(id, N'IsProcedure') = 1)
  DROP PROCEDURE dbo.[ImportItems]
GO

CREATE PROCEDURE dbo.[ImportItems]
  @OwnerID BIGINT,
  @Rows AS ItemRows READONLY
WITH RECOMPILE

AS
INSERT INTO dbo.Item (Name, OwnerID) SELECT Name, @OwnerID FROM @Rows

GO
", Lines(Database.Provider.CreateStoredProcedure(typeof(ImportItems))));
            Assert.Equal(@"IF NOT EXISTS(SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[ImportItems]') and OBJECTPROPERTY(id, N'IsProcedure') = 1)
	PRINT 'Stored Procedure not found [dbo].[ImportItems]'

", Lines(Database.Provider.MissingStoredProcedure(typeof(ImportItems))));
            // CountItems has no body, so creation yields a placeholder comment and the
            // missing-procedure check is empty.
            Assert.Equal("-- No Body Found for CountItems --", Database.Provider.CreateStoredProcedure(typeof(CountItems)));
            Assert.Equal("", Database.Provider.MissingStoredProcedure(typeof(CountItems)));
        }

        [Fact]
        public void CommandsForALongKey()
        {
            Item item = new Item { ItemID = 5, Name = "n", OwnerID = 2 };
            // The identity key is left out of the insert, which appends Scope_Identity() to return
            // the new key. Unset nullable columns go as NULL, while the bool Active goes as 0.
            Assert.Equal("Text SELECT * FROM dbo.Item WHERE ItemID = @ItemID | @ItemID=5", Describe(Database.BuildSelect(item)));
            Assert.Equal("Text INSERT INTO dbo.Item (Name, Quantity, Made, Active, Price, OwnerID) VALUES(@Name, @Quantity, @Made, @Active, @Price, @OwnerID); select Scope_Identity(); | @Name=n, @Quantity=NULL, @Made=NULL, @Active=0, @Price=NULL, @OwnerID=2",
                Describe(Database.BuildInsert(item)));
            Assert.Equal("Text UPDATE dbo.Item SET Name = @Name, Quantity = @Quantity, Made = @Made, Active = @Active, Price = @Price, OwnerID = @OwnerID WHERE ItemID = @ItemID | @Name=n, @Quantity=NULL, @Made=NULL, @Active=0, @Price=NULL, @OwnerID=2, @ItemID=5",
                Describe(Database.BuildUpdate(item)));
            Assert.Equal("Text DELETE FROM dbo.Item WHERE ItemID = @ItemID | @ItemID=5", Describe(Database.BuildDelete(item)));
        }

        [Fact]
        public void CommandsForAGuidKey()
        {
            Tag tag = new Tag { TagID = new Guid("11111111-2222-3333-4444-555555555555"), Label = "x" };
            Assert.Equal("Text SELECT * FROM dbo.Tag WHERE TagID = @TagID | @TagID=11111111-2222-3333-4444-555555555555", Describe(Database.BuildSelect(tag)));
            // With a Guid key, the insert writes TagID itself and fetches no identity, while the
            // update still keeps the key out of SET.
            Assert.Equal("Text INSERT INTO dbo.Tag (TagID, Label) VALUES(@TagID, @Label); | @TagID=11111111-2222-3333-4444-555555555555, @Label=x", Describe(Database.BuildInsert(tag)));
            Assert.Equal("Text UPDATE dbo.Tag SET Label = @Label WHERE TagID = @TagID | @Label=x, @TagID=11111111-2222-3333-4444-555555555555", Describe(Database.BuildUpdate(tag)));
            Assert.Equal("Text DELETE FROM dbo.Tag WHERE TagID = @TagID | @TagID=11111111-2222-3333-4444-555555555555", Describe(Database.BuildDelete(tag)));
        }

        [Fact]
        public void SelectsOfManyRecords()
        {
            Item item = new Item();
            Assert.Equal("Text SELECT * FROM dbo.Item | ", Describe(Database.BuildSelectAll(item)));
            // These parameter names lack the @ prefix used by the key-based commands, and the
            // empty string for Name is sent as NULL.
            Assert.Equal("Text SELECT * FROM dbo.Item WHERE OwnerID = @OwnerID | OwnerID=2", Describe(Database.BuildSelectByForeignKey(item, "OwnerID", 2L)));
            Assert.Equal("Text SELECT * FROM dbo.Item WHERE OwnerID = @OwnerID AND Name = @Name  | OwnerID=2, Name=NULL",
                Describe(Database.BuildSelectByForeignKeys(item, new[] { "OwnerID", "Name" }, new object[] { 2L, "" })));
            // Name and value arrays of different lengths are rejected, and so is an empty pair of
            // arrays.
            Assert.Throws<ArgumentException>(() => Database.BuildSelectByForeignKeys(item, new[] { "OwnerID", "Name" }, new object[] { 2L }));
            Assert.Throws<ArgumentException>(() => Database.BuildSelectByForeignKeys(item, new string[0], new object[0]));
        }

        [Fact]
        public void ProceduresAreCalledByName()
        {
            // The procedure runs by its dbo-qualified name with CommandType StoredProcedure, and
            // its CommandTimeout of 45 carries over to the command.
            IDbCommand cmd = Database.BuildProcedure(new ImportItems { CommandTimeout = 45 });
            Assert.Equal("StoredProcedure dbo.ImportItems | OwnerID=NULL, Rows=NULL", Describe(cmd));
            Assert.Equal(45, cmd.CommandTimeout);
        }

        [Fact]
        public void SqlAzureHasItsOwnConnectionAndBodies()
        {
            // The Azure provider reports no table-valued parameter support and has its own
            // connection string and procedure bodies.
            Database.Provider = new SqlAzureDBProvider();
            Assert.Contains("Database=ellatix_azure", Database.Provider.ConnectionString);
            Assert.False(Database.Provider.SupportsTableParameters);
            Assert.Contains("\nINSERT INTO dbo.Item (Name) SELECT Name FROM @Rows", Database.Provider.CreateStoredProcedure(typeof(ImportItems)));
            Assert.Contains("\nSELECT * FROM dbo.Item WHERE OwnerID = @OwnerID", Database.Provider.CreateStoredProcedure(typeof(ItemsOfOwner)));
        }
    }
}
