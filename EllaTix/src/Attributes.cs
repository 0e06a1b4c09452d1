using System;

namespace EllaTix
{
    /// <summary>
    /// Maps a BaseDBObject class to its table; Skip leaves the table out of the schema scripts.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DBClassAttribute : Attribute
    {
        public DBClassAttribute(string tableName)
        {
            TableName = tableName;
        }

        public string TableName { get; set; }
        public bool Skip { get; set; }
    }

    /// <summary>
    /// Maps a property to a column. Columns allow NULL and are updated unless set otherwise.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class DBPropAttribute : Attribute
    {
        public DBPropAttribute(string columnName)
        {
            ColumnName = columnName;
            AutoUpdate = true;
            AllowNull = true;
        }

        public string ColumnName { get; set; }
        public bool IsPrimaryKey { get; set; }
        public bool IsGuidPrimaryKey { get; set; }
        public int MaxLength { get; set; }
        public bool AutoUpdate { get; set; }
        public bool AllowNull { get; set; }
        public object DefaultValue { get; set; }
        public bool International { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class DBForeignKeyAttribute : Attribute
    {
        public string ReferenceTableName { get; set; }
        public string ReferenceColumnName { get; set; }
    }

    /// <summary>
    /// Maps a BaseDBMethod class to its stored procedure.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DBMethodAttribute : Attribute
    {
        public DBMethodAttribute(string procedureName)
        {
            ProcedureName = procedureName;
        }

        public string ProcedureName { get; set; }
        public bool ForceRecompile { get; set; }
    }

    /// <summary>
    /// The method's body for one DBMS; a method carries one per DBMS it runs on.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public class DBMethodBodyAttribute : Attribute
    {
        public DBMethodBodyAttribute(DBMS db, string body)
        {
            DB = db;
            Body = body;
        }

        public DBMS DB { get; set; }
        public string Body { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class DBMethodParamAttribute : Attribute
    {
        public DBMethodParamAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; set; }
        public Type ParameterType { get; set; }
        public string ParameterTableType { get; set; }
        public object DefaultValue { get; set; }
    }
}
