/*
 * Maps database rows onto objects. Derived classes mark properties with column attributes, one of
 * them as a long or Guid primary key. The static Load methods create instances, fetch rows through
 * the Database class and copy column values into the marked properties by reflection. Save chooses
 * insert or update from the key value, and Delete builds its command from this object. Equals and
 * GetHashCode compare by key column name and key value. The key property is found lazily and
 * cached per instance, so the key itself lives in the derived class's own property.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;

namespace EllaTix
{
    /// <summary>
    /// classes that inherit BaseDBObject are .NET representations of tables that exist in the database
    /// </summary>
    [Serializable]
    public abstract class BaseDBObject
    {

        #region private methods
        /// <summary>
        /// Marked NonSerialized, so it is left out of the serialized state; after deserialization
        /// it is null and PKInfo rebuilds it on the next use.
        /// </summary>
        [NonSerialized]
        PrimaryKeyInfo _PKInfo;
        private PrimaryKeyInfo PKInfo
        {
            get
            {
                // Built once on first use by scanning the properties for the primary key
                // attribute; the key value is read from the key property on each use.
                if (_PKInfo == null)
                {
                    _PKInfo = new PrimaryKeyInfo(this);
                }
                return _PKInfo;
            }
        }
        #endregion

        #region public properties
        public virtual string TableName
        {
            get
            {
                DBClassAttribute dbattr = this.GetAttribute<DBClassAttribute>();
                if (dbattr != null)
                    return dbattr.TableName;
                else
                    throw new MissingDataBaseAttribute("No Table Name Defined", this);
            }
        }

        internal enum ePKType { Long, Guid }
        internal virtual ePKType PrimaryKeyType
        {
            get
            {
                // Reading the key type triggers the property scan, so a class without a key
                // attribute throws MissingDataBaseAttribute here.
                return PKInfo.Type;
            }
        }

        public virtual string PrimaryKeyName
        {
            get
            {
                return PKInfo.ColumnName;
            }
        }

        public virtual long PrimaryKeyValue
        {
            get
            {
                // For a Guid-keyed object this reads 0, since PrimaryKeyInfo.Value only reads the
                // property when the key type is Long.
                return PKInfo.Value;
            }
            set
            {
                PKInfo.SetPrimaryKey(value);
            }
        }

        public virtual Guid PrimaryKeyGuidValue
        {
            get
            {
                return PKInfo.GuidValue;
            }
            set
            {
                PKInfo.SetPrimaryKey(value);
            }
        }
        #endregion

        #region static methods
        /// <summary>
        /// Loads a record from the Database into an object based upon the primary key value
        /// </summary>
        public static T Load<T>(long ID) where T : BaseDBObject
        {
            // Activator.CreateInstance needs a public parameterless constructor on T. The key is
            // set before BuildSelect so the command is built from an object that already carries
            // it.
            T obj = (T)Activator.CreateInstance(typeof(T));
            obj.PrimaryKeyValue = ID;
            IDbCommand comm = Database.BuildSelect(obj);
            DataSet ds = Database.ExecuteQuery(comm);
            // When no row comes back the caller gets null instead of an empty object; if several
            // rows come back only the first is loaded.
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                obj.Load(dr);
                return obj;
            }
            else
            {
                return null;
            }
        }

        public static T Load<T>(Guid guid) where T : BaseDBObject
        {
            T obj = (T)Activator.CreateInstance(typeof(T));
            // Same flow as the long overload, but the key is written as a Guid, so T's key
            // property must accept a Guid.
            obj.PrimaryKeyGuidValue = guid;
            IDbCommand comm = Database.BuildSelect(obj);
            DataSet ds = Database.ExecuteQuery(comm);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                DataRow dr = ds.Tables[0].Rows[0];
                obj.Load(dr);
                return obj;
            }
            else
            {
                return null;
            }
        }

        public static List<T> Load<T>(DataTable dt) where T : BaseDBObject
        {
            List<T> ret = new List<T>();
            // A null table yields an empty list rather than null, the same as a table with no
            // rows.
            if (dt != null)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    T obj = (T)Activator.CreateInstance(typeof(T));
                    obj.Load(dr);
                    ret.Add(obj);
                }
            }
            return ret;
        }
        #endregion

        #region public methods
        /// <summary>
        /// a DataRow's column has a name that corresponds to the DBPropAttribute property on an object instance, but that can be overwritten
        /// </summary>
        public void Load(DataRow dr)
        {
            foreach (var prop in GetType().GetProperties())
            {
                string propName = prop.Name;
                DBPropAttribute dbattr = null;
                var attrs = prop.GetCustomAttributes(typeof(DBPropAttribute), true);
                if (attrs != null && attrs.Length > 0)
                    dbattr = attrs[0] as DBPropAttribute;

                if (dbattr != null)
                {
                    propName = dbattr.ColumnName;                            
                    // The column is looked up by the attribute's ColumnName, not the property
                    // name; indexing a DataRow by a column name it lacks throws ArgumentException,
                    // so every mapped column must be in the result.
                    prop.SetValue(this, Database.FromDBValue(dr[propName], prop.PropertyType), null);
                }                
            }
        }

        /// <summary>
        /// commands built and executed use the object's Primary Key Type
        /// </summary>
        public virtual void Save()
        {
            // long.MinValue marks an unsaved long-keyed object, and the insert's scalar result
            // becomes the key. A Guid-keyed object never takes this branch because PrimaryKeyValue
            // reads 0 for it.
            if(PrimaryKeyType == ePKType.Long && PrimaryKeyValue == long.MinValue)
            {
                IDbCommand comm = Database.BuildInsert(this);
                PrimaryKeyValue = Database.ExecuteScalar<long>(comm);
            }
            else if (PrimaryKeyType == ePKType.Guid && PrimaryKeyGuidValue == Guid.Empty)
            {
                // The Guid is assigned before the insert is built so the new row is written with
                // that key; nothing is read back from the database.
                PrimaryKeyGuidValue = Guid.NewGuid();
                IDbCommand comm = Database.BuildInsert(this);
                Database.ExecuteNonQuery(comm);
            }
            else
            {
                // Any other key value, such as 42 or a non-empty Guid, is treated as an existing
                // row and updated.
                IDbCommand comm = Database.BuildUpdate(this);
                Database.ExecuteNonQuery(comm);
            }
        }

        public virtual void Delete()
        {
            // The object keeps its property values, including the key, after the command runs.
            IDbCommand comm = Database.BuildDelete(this);
            Database.ExecuteNonQuery(comm);
        }
        #endregion
        
        #region protected methods

        protected static List<T> LoadAll<T>() where T:BaseDBObject
        {
            List<T> objList = new List<T>();
            // This instance only gives BuildSelectAll something to build from; it is not returned.
            IDbCommand comm = Database.BuildSelectAll((T)Activator.CreateInstance(typeof(T)));
            DataSet ds = Database.ExecuteQuery(comm);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    T obj = (T)Activator.CreateInstance(typeof(T));
                    obj.Load(row);
                    objList.Add(obj);
                }
            }
            return objList;
        }

        protected static List<T> LoadByForeignKey<T>(string foreignKeyProp, object foreignKeyValue) where T : BaseDBObject
        {
            List<T> objList = new List<T>();
            // The foreign key is passed as a property name plus value; results are mapped as in
            // LoadAll, and no match gives an empty list.
            IDbCommand comm = Database.BuildSelectByForeignKey((T)Activator.CreateInstance(typeof(T)), foreignKeyProp, foreignKeyValue);
            DataSet ds = Database.ExecuteQuery(comm);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    T obj = (T)Activator.CreateInstance(typeof(T));
                    obj.Load(row);
                    objList.Add(obj);
                }
            }
            return objList;
        }

        protected static List<T> LoadByForeignKeys<T>(string[] foreignKeyProp, object[] foreignKeyValue) where T : BaseDBObject
        {
            List<T> objList = new List<T>();
            // Same flow as LoadByForeignKey, with the name and value arrays passed as given to
            // BuildSelectByForeignKeys.
            IDbCommand comm = Database.BuildSelectByForeignKeys((T)Activator.CreateInstance(typeof(T)), foreignKeyProp, foreignKeyValue);
            DataSet ds = Database.ExecuteQuery(comm);
            if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {
                foreach (DataRow row in ds.Tables[0].Rows)
                {
                    T obj = (T)Activator.CreateInstance(typeof(T));
                    obj.Load(row);
                    objList.Add(obj);
                }
            }
            return objList; 
        }
        #endregion

        #region iequatable

        public override bool Equals(object obj)
        {
            // Also requires the same key column name, so objects of two different classes whose
            // key columns are both named Id and both hold 5 compare equal.
            var o = obj as BaseDBObject;
            if (o == null)
                return false;
            else
                return (PrimaryKeyType == ePKType.Guid ? PrimaryKeyGuidValue.Equals(o.PrimaryKeyGuidValue) : PrimaryKeyValue.Equals(o.PrimaryKeyValue)) && PrimaryKeyName == o.PrimaryKeyName;
        }

        public override int GetHashCode()
        {
            // Kept consistent with Equals by using the same column name and key value.
            return (PrimaryKeyName + (PrimaryKeyType == ePKType.Guid ? PrimaryKeyGuidValue.ToString() : PrimaryKeyValue.ToString())).GetHashCode();
        }
       
        /// <summary>
        /// Finds the first property, in the order reflection returns them, carrying a
        /// DBPropAttribute with IsPrimaryKey or IsGuidPrimaryKey; IsPrimaryKey is checked first, so
        /// a property flagged both ways is treated as a long key.
        /// </summary>
        class PrimaryKeyInfo
        {
            public BaseDBObject.ePKType Type { get; private set; }
            public string ColumnName { get; private set; }
            /// <summary>
            /// The key kind that does not apply reads as 0 or Guid.Empty without touching the
            /// property.
            /// </summary>
            public long Value { get { return (Type == ePKType.Long) ? Property.GetValue(BaseObj, null).ToLong() : 0; } }
            public Guid GuidValue { get { return (Type == ePKType.Guid) ? Property.GetValue(BaseObj, null).ToGuid() : Guid.Empty; } }
            public PropertyInfo Property { get; private set; }
            public object BaseObj { get; private set;}

            public PrimaryKeyInfo(BaseDBObject o)
            {
                PropertyInfo[] props = o.GetType().GetProperties();
                foreach (var prop in props)
                {
                    var dbAttrs = prop.GetAttributes<DBPropAttribute>();
                    foreach (var dp in dbAttrs)
                    {
                        if (dp.IsPrimaryKey)
                        {
                            Type = ePKType.Long;
                            ColumnName = dp.ColumnName;
                            Property = prop;
                            BaseObj = o;
                            return;
                        }
                        else if (dp.IsGuidPrimaryKey)
                        {
                            Type = ePKType.Guid;
                            ColumnName = dp.ColumnName;
                            Property = prop;
                            BaseObj = o;
                            return;
                        }
                    }
                }
                // Reached only when no property carries a key flag; this helper, not the data
                // object, is passed to the exception.
                throw new MissingDataBaseAttribute("No Primary Key Defined", this);
            }

            public void SetPrimaryKey(long value)
            {
                // Writes the key to the object's property, which Value reads, so later loads and
                // command building see the same value.
                Property.SetValue(BaseObj, value, null);
            }

            public void SetPrimaryKey(Guid value)
            {
                // Writing a Guid into a long key property, or a long into a Guid one, makes
                // SetValue throw ArgumentException.
                Property.SetValue(BaseObj, value, null);
            }
        }
        #endregion
    }
}
