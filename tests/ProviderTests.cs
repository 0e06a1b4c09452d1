/*
 * Runs the same table and method tests through Database on SQLite and on MariaDB, with each
 * subclass choosing the provider in its constructor. xUnit builds a new instance for each test, so
 * that constructor runs before every test. SQLite gets a fresh file, while MariaDB keeps its
 * server and drops tables in CreateTables instead. CreateTables and CreateMethods are the hooks a
 * subclass overrides; the base tests call them and then use only Database, Scripts and the mapped
 * classes.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using EllaTix;
using MySql.Data.MySqlClient;
using Xunit;

namespace Tests
{
    /// <summary>The table and method operations, run through Database on each real database.</summary>
    public abstract class ProviderTests
    {
        /// <summary>
        /// Asserts each table is absent first, so every test needs an empty database. Owner comes
        /// before Item, whose foreign key references it.
        /// </summary>
        protected virtual void CreateTables()
        {
            foreach (Type table in new[] { typeof(Owner), typeof(Item) })
            {
                Assert.False(Database.Provider.TableExists(table));
                Scripts.Run(Database.Provider.CreateTable(table));
                Assert.True(Database.Provider.TableExists(table));
            }
        }

        /// <summary>
        /// Nothing by default: on SQLite, methods run their bodies from code and need no setup.
        /// </summary>
        protected virtual void CreateMethods() { }

        protected Owner NewOwner()
        {
            // Tables are created here, so a test calling NewOwner must not also call CreateTables.
            CreateTables();
            Owner owner = new Owner { Name = "Ann" };
            owner.Save();
            return owner;
        }

        [Fact]
        public void AlterTableAddsAMissingColumn()
        {
            CreateTables();
            // The Item table lacks ItemWithNote's Note column, so the script adds it, and the
            // subclass can then save and load Note.
            string script = Database.Provider.AlterTable(typeof(ItemWithNote));
            Assert.Contains("Note", script);
            Scripts.Run(script);
            ItemWithNote item = new ItemWithNote { Note = "noted" };
            item.Save();
            Assert.Equal("noted", BaseDBObject.Load<ItemWithNote>(item.ItemID).Note);
        }

        [Fact]
        public void RecordsAreInsertedLoadedUpdatedAndDeleted()
        {
            Owner owner = NewOwner();
            Assert.True(owner.OwnerID > 0);
            DateTime made = new DateTime(2020, 1, 2, 3, 4, 5);
            // Name has 15 characters and loads back cut to MaxLength 10. made has whole seconds,
            // so it compares equal after the round trip.
            Item item = new Item { Name = "longer than ten", Quantity = 3, Made = made, Active = true, Price = 2.5, OwnerID = owner.OwnerID };
            item.Save();
            Assert.NotEqual(long.MinValue, item.ItemID);

            Item loaded = BaseDBObject.Load<Item>(item.ItemID);
            Assert.Equal(new object[] { "longer tha", 3, made, true, 2.5, owner.OwnerID },
                new object[] { loaded.Name, loaded.Quantity, loaded.Made, loaded.Active, loaded.Price, loaded.OwnerID });
            MemoryStream stream = new MemoryStream();
            new BinaryFormatter().Serialize(stream, loaded);
            stream.Position = 0;
            // Deserializing gives a new instance, so this passes only if the two compare equal by
            // value.
            Assert.Equal(loaded, new BinaryFormatter().Deserialize(stream));

            loaded.Quantity = 4;
            loaded.Active = false;
            loaded.Save();
            Item updated = BaseDBObject.Load<Item>(item.ItemID);
            Assert.Equal(4, updated.Quantity);
            Assert.False(updated.Active);

            updated.Delete();
            // After Delete, Load finds no row and returns null.
            Assert.Null(BaseDBObject.Load<Item>(item.ItemID));
        }

        [Fact]
        public void SentinelValuesAreStoredAsNullAndReadBack()
        {
            CreateTables();
            // A new Item keeps its sentinel values, so the row has NULL in all four columns, and
            // loading turns each NULL back into its sentinel.
            Item item = new Item();
            item.Save();
            IDbCommand count = Database.Provider.GetDBCommand("SELECT COUNT(*) FROM Item WHERE Name IS NULL AND Quantity IS NULL AND Made IS NULL AND OwnerID IS NULL");
            Assert.Equal(1L, Database.ExecuteScalar<long>(count));
            Item loaded = BaseDBObject.Load<Item>(item.ItemID);
            Assert.Equal(new object[] { string.Empty, int.MinValue, DateTime.MinValue, long.MinValue },
                new object[] { loaded.Name, loaded.Quantity, loaded.Made, loaded.OwnerID });
            // ExecuteScalar converts the result to the type asked for, with NULL giving 0u here.
            Assert.Equal(new object[] { 5u, 6ul, 0u }, new object[] { Database.ExecuteScalar<uint>(Database.Provider.GetDBCommand("SELECT 5")),
                Database.ExecuteScalar<ulong>(Database.Provider.GetDBCommand("SELECT 6")), Database.ExecuteScalar<uint>(Database.Provider.GetDBCommand("SELECT NULL")) });
        }

        [Fact]
        public void ManyRecordsLoadByTableAndForeignKeys()
        {
            Owner owner = NewOwner();
            Owner other = new Owner { Name = "Bo" };
            other.Save();
            new Item { Name = "a", OwnerID = owner.OwnerID }.Save();
            new Item { Name = "b", OwnerID = owner.OwnerID }.Save();
            new Item { Name = "c", OwnerID = other.OwnerID }.Save();

            Assert.Equal(3, Item.All().Count);
            // ByOwner gives no set order, so names are sorted before comparing.
            Assert.Equal(new[] { "a", "b" }, Item.ByOwner(owner.OwnerID).Select(i => i.Name).OrderBy(n => n));
            // Both columns must match: the first owner with "b" finds one item, the other owner
            // with "b" none.
            Assert.Equal("b", Item.ByOwnerAndName(owner.OwnerID, "b").Single().Name);
            Assert.Empty(Item.ByOwnerAndName(other.OwnerID, "b"));
        }

        [Fact]
        public void MethodsRunWithTheirParameters()
        {
            Owner owner = NewOwner();
            CreateMethods();
            new Item { Name = "a", OwnerID = owner.OwnerID }.Save();
            new Item { Name = "b", OwnerID = owner.OwnerID }.Save();

            // The owner has two items, so COUNT gives 2, asked for as long.
            Assert.Equal(2L, new CountItems { OwnerID = owner.OwnerID }.ToScalarValue<long>());
            new SetQuantity { OwnerID = owner.OwnerID, Quantity = 7 }.Execute();
            // ToDataTable returns the rows of ItemsOfOwner, and Load maps each row to an Item.
            // They come ordered by ItemID, so a then b, each with Quantity 7 from SetQuantity.
            var items = BaseDBObject.Load<Item>(new ItemsOfOwner { OwnerID = owner.OwnerID }.ToDataTable());
            Assert.Equal(new[] { "a", "b" }, items.Select(i => i.Name));
            Assert.All(items, i => Assert.Equal(7, i.Quantity));
        }

        [Fact]
        public void MissingAttributesAndRowsAreReported()
        {
            CreateTables();
            // A key with no row gives null. Each missing attribute instead throws
            // MissingDataBaseAttribute: no DBClass, no primary key, no Oracle body.
            Assert.Null(BaseDBObject.Load<Item>(12345));
            Assert.Throws<MissingDataBaseAttribute>(() => Database.Provider.CreateTable(typeof(Unmapped)));
            Assert.Throws<MissingDataBaseAttribute>(() => BaseDBObject.Load<NoKey>(1));
            Assert.Throws<MissingDataBaseAttribute>(() => new Unmapped().TableName);
            Assert.Throws<MissingDataBaseAttribute>(() => new SetQuantity().StoredProcedureBody(DBMS.Oracle));
        }
    }

    public class SQLiteTests : ProviderTests
    {
        public SQLiteTests()
        {
            Scripts.UseNewSQLiteFile();
        }

        [Fact]
        public void ConfigurationChoosesTheProviderAndItsConnectionString()
        {
            Database.Provider = null;
            Assert.IsType<SQLiteDBProvider>(Database.Provider);
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
            // The configured connection string is expected as the InternetCache folder followed by
            // /ellatix-tests.db.
            Assert.Equal("Data Source=" + folder + "/ellatix-tests.db", Database.Provider.ConnectionString);

            IDbCommand select = Database.BuildSelect(new Item { ItemID = 5 });
            Assert.Equal("SELECT * FROM Item WHERE ItemID = @ItemID", select.CommandText);
            // ItemID is long, so the parameter holds 5L.
            Assert.Equal(5L, ((IDbDataParameter)select.Parameters[0]).Value);
        }

        [Fact]
        public void AlterTableIsEmptyOnceTheTableMatches()
        {
            CreateTables();
            // Empty once mapping and table match, both for Item and, after its script runs, for
            // ItemWithNote.
            Assert.Equal("", Database.Provider.AlterTable(typeof(Item)));
            Scripts.Run(Database.Provider.AlterTable(typeof(ItemWithNote)));
            Assert.Equal("", Database.Provider.AlterTable(typeof(ItemWithNote)));
        }

        [Fact]
        public void MethodsAreDefinedInCode()
        {
            Assert.False(Database.Provider.ProcExists(typeof(CountItems)));
            // SQLite has no stored procedures: ProcExists is false, CreateStoredProcedure gives
            // only a comment, and MissingStoredProcedure an empty script.
            Assert.Equal("-- Defined in Code CountItems --", Database.Provider.CreateStoredProcedure(typeof(CountItems)));
            Assert.Equal("", Database.Provider.MissingStoredProcedure(typeof(CountItems)));
            // CommandTimeout set on the method carries into its Command.
            Assert.Equal(45, new CountItems { CommandTimeout = 45 }.Command.CommandTimeout);
        }

        [Fact]
        public void GuidKeyedRecordsAreSavedLoadedUpdatedAndDeleted()
        {
            Scripts.Run(Database.Provider.CreateTable(typeof(Tag)));
            Tag tag = new Tag { Label = "red" };
            tag.Save();
            Assert.NotEqual(Guid.Empty, tag.TagID);
            Assert.Equal("red", BaseDBObject.Load<Tag>(tag.TagID).Label);
            // Equal to a loaded copy with the same key, unequal to a Tag with another key.
            Assert.Equal(tag, BaseDBObject.Load<Tag>(tag.TagID));
            Assert.NotEqual(tag, new Tag { TagID = Guid.NewGuid() });

            tag.Label = "blue";
            tag.Save();
            Assert.Equal("blue", BaseDBObject.Load<Tag>(tag.TagID).Label);

            tag.Delete();
            Assert.Null(BaseDBObject.Load<Tag>(tag.TagID));
        }
    }

    public class MariaDBTests : ProviderTests
    {
        public MariaDBTests()
        {
            // The MariaDB server keeps its tables between tests, so nothing here resets them;
            // CreateTables drops them instead.
            Database.Provider = new MySqlDBProvider();
        }

        protected override void CreateTables()
        {
            // Drops Transfer and Item before Owner, since their foreign keys reference Owner.
            Scripts.Run("DROP TABLE IF EXISTS Transfer; DROP TABLE IF EXISTS Item; DROP TABLE IF EXISTS Owner;");
            base.CreateTables();
        }

        protected override void CreateMethods()
        {
            foreach (Type method in new[] { typeof(ItemsOfOwner), typeof(CountItems), typeof(SetQuantity) })
            {
                // Each procedure script runs through MySqlScript on a new connection, and
                // ProcExists must then see it.
                new MySqlScript(new MySqlConnection(Database.Provider.ConnectionString), Database.Provider.CreateStoredProcedure(method)).Execute();
                Assert.True(Database.Provider.ProcExists(method));
            }
        }

        [Fact]
        public void TwoKeysToOneTableAndColumnsOfNoSetLengthAreCreated()
        {
            Owner owner = NewOwner();
            Scripts.Run(Database.Provider.CreateTable(typeof(Transfer)));
            // AlterTable on the just-created table must run without error.
            Scripts.Run(Database.Provider.AlterTable(typeof(Transfer)));
            // 70000 characters exceeds 65535, the limit of a MySQL TEXT column, so the loaded
            // length of 70000 shows none was cut.
            Transfer transfer = new Transfer { FromOwnerID = owner.OwnerID, ToOwnerID = owner.OwnerID, Memo = new string('m', 70000), Receipt = new byte[] { 1, 2, 3 } };
            transfer.Save();
            Transfer loaded = BaseDBObject.Load<Transfer>(transfer.TransferID);
            Assert.Equal(new object[] { owner.OwnerID, 70000, new byte[] { 1, 2, 3 } }, new object[] { loaded.ToOwnerID, loaded.Memo.Length, loaded.Receipt });
        }

        [Fact]
        public void ForeignKeyArraysOfUnequalLengthAreRefused()
        {
            // Two names give three values for two property names.
            Assert.Throws<ArgumentException>(() => Item.ByOwnerAndName(1, "a", "b"));
        }
    }
}
