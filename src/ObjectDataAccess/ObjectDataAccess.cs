/*
 * Maps objects to database rows on top of an MSSQL data access base. Each public call looks up the
 * MappingInfo for a type and has QueryBuilder build a CommandDefinition from it. The command then
 * runs through the inherited ExecuteScalar, ExecuteNonQuery or ExecuteReader. Reads go through
 * getAll or getFirst, which create each object without running a constructor and copy mapped
 * columns into its fields, then its properties, via fillObject and getValue. After that,
 * InitializeObject is called when the type implements IInitializableObject. Mapping XML from the
 * configuration is registered in the constructor, before any lookup can use it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Data.Common;
using System.IO;
using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
    public class ObjectDataAccess : MSSQL.MSSQLDataAccess, IObjectDataAccess
    {
        /// <summary>
        /// The constructor is protected, so outside code obtains instances through this factory
        /// while subclasses can still derive.
        /// </summary>
        public static ObjectDataAccess Create(ObjectDataAccessConfiguration configuration)
        {
            return new ObjectDataAccess(configuration);
        }

        protected ObjectDataAccess(ObjectDataAccessConfiguration configuration)
        {
            Configuration = configuration;
            // With a null MappingXml nothing is registered here, and GetMappingInfo sees only
            // mappings added by other means.
            if (configuration.MappingXml != null)
            {
                MappingInfo.AddMappingXmlDocument(configuration.MappingXml);
            }
        }

        #region IObjectDataAccess Members
        public bool Exists<T>(object id)
        {
            return (Exists(id, typeof(T)));
        }

        public bool Exists(Object id, Type type)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(type);
            // The constraint is an equality on the mapped primary-key member name, with id passed
            // in unchanged.
            Constraint constraint = Constraint.Create(BinaryOperator.Equal, mi.PrimaryKeyMember, id);
            CommandDefinition selectExistCd = QueryBuilder.CreateSelectExistCommand(mi, constraint);

            // The scalar from the exists query is turned into a bool by Convert.ToBoolean, so a
            // numeric 1 gives true and 0 gives false.
            return (Convert.ToBoolean(ExecuteScalar(selectExistCd)));
        }

        public bool ExistsByCriteria<T>(Constraint constraint)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            CommandDefinition selectExistCd = QueryBuilder.CreateSelectExistCommand(mi, constraint);

            return (Convert.ToBoolean(ExecuteScalar(selectExistCd)));
        }

        public int CountAll<T>()
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            // Null is passed for the constraint, unlike CountAllByCriteria, so the count is built
            // with no filter from the caller.
            CommandDefinition selectCountCd = QueryBuilder.CreateSelectCountCommand(mi, null);

            return (Convert.ToInt32(ExecuteScalar(selectCountCd)));
        }

        public int CountAllByCriteria<T>(Constraint constraint)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            CommandDefinition selectCountCd = QueryBuilder.CreateSelectCountCommand(mi, constraint);

            return (Convert.ToInt32(ExecuteScalar(selectCountCd)));
        }

        public T GetById<T>(Object id)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            Constraint constraint = Constraint.Create(BinaryOperator.Equal, mi.PrimaryKeyMember, id);
            CommandDefinition selectCd = QueryBuilder.CreateSelectCommand(mi, constraint);

            // Generated selects pass true for fromTableOnly and canBeReadOnly; when no row
            // matches, the result is default(T), which is null for reference types.
            return (getFirst<T>(mi, selectCd, true, true));
        }

        public T GetByCriteria<T>(Constraint constraint)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            CommandDefinition selectCd = QueryBuilder.CreateSelectCommand(mi, constraint);

            return (getFirst<T>(mi, selectCd, true, true));
        }

        public List<T> GetAll<T>()
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            CommandDefinition selectAllCd = QueryBuilder.CreateSelectCommand(mi, null);

            // Both row bounds are passed as -1 to ExecuteReader, unlike getFirst, which passes 0
            // and 1.
            return (getAll<T>(mi, selectAllCd, -1, -1, true, true));
        }

        public List<T> GetAllByCriteria<T>(Constraint constraint)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            CommandDefinition selectAllCd = QueryBuilder.CreateSelectCommand(mi, constraint);

            return (getAll<T>(mi, selectAllCd, -1, -1, true, true));
        }

        public T GetFromCommand<T>(Enum commandKey)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            // The command is looked up by its enum key in Commands; command-based reads pass false
            // for fromTableOnly where generated selects pass true.
            CommandDefinition selectCd = Commands[commandKey];

            return (getFirst<T>(mi, selectCd, false, true));            
        }

        public T GetFromCommand<T>(CommandDefinition commandDefinition)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));

            return (getFirst<T>(mi, commandDefinition, false, true));
        }

        public List<T> GetAllFromCommand<T>(Enum commandKey)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            CommandDefinition selectAllCd = Commands[commandKey];

            return (getAll<T>(mi, selectAllCd, -1, -1, false, true));
        }

        public List<T> GetAllFromCommand<T>(CommandDefinition commandDefinition)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));

            return (getAll<T>(mi, commandDefinition, -1, -1, false, true));
        }

        /// <summary>
        /// Inserts an object into the database
        /// </summary>
        public int Insert(object obj)
        {
            // The mapping comes from the object's runtime type, so a derived object uses its own
            // mapping; the result is the affected row count from ExecuteNonQuery.
            MappingInfo mi = MappingInfo.GetMappingInfo(obj.GetType());
            CommandDefinition insertCd = QueryBuilder.CreateInsertCommand(mi, obj);

            return (ExecuteNonQuery(insertCd));
        }

        /// <summary>
        /// Updates an object into the database
        /// </summary>
        public int Update(object obj)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(obj.GetType());
            CommandDefinition updateCd = QueryBuilder.CreateUpdateCommand(mi, obj);

            return (ExecuteNonQuery(updateCd));
        }

        public int Delete<T>(Object id)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            // After building the key constraint, this delegates to DeleteByCriteria so both
            // overloads share one delete path.
            Constraint constraint = Constraint.Create(BinaryOperator.Equal, mi.PrimaryKeyMember, id);

            return (DeleteByCriteria<T>(constraint));
        }

        public int Delete(object obj)
        {
            Type objectType = obj.GetType();
            MappingInfo mi = MappingInfo.GetMappingInfo(objectType);
            object primaryKey = null;
            try
            {
                // The key is read by reflection, trying a field first. If GetField finds no field,
                // it returns null and GetValue throws, which lands in the catch and retries with a
                // property of the same name. Any exception here triggers that fallback, and if
                // neither member exists, the property path throws.
                primaryKey = objectType.GetField(mi.PrimaryKeyMember, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
            }
            catch
            {
                primaryKey = objectType.GetProperty(mi.PrimaryKeyMember, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj, null);
            }
            Constraint constraint = Constraint.Create(BinaryOperator.Equal, mi.PrimaryKeyMember, primaryKey);
            CommandDefinition deleteCd = QueryBuilder.CreateDeleteCommand(mi, constraint);
            return (ExecuteNonQuery(deleteCd));
        }

        public int DeleteByCriteria<T>(Constraint constraint)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            CommandDefinition deleteCd = QueryBuilder.CreateDeleteCommand(mi, constraint);

            return (ExecuteNonQuery(deleteCd));
        }
        #endregion

        public int Save(object obj)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(obj.GetType());
            // The command comes from CreateSaveCommand rather than the insert or update builders;
            // the affected row count is returned.
            CommandDefinition saveCd = QueryBuilder.CreateSaveCommand(mi, obj);

            return (ExecuteNonQuery(saveCd));
        }

        private List<T> getAll<T>(MappingInfo mappingInfo, CommandDefinition commandDefinition, int min, int max, bool fromTableOnly, bool canBeReadOnly)
        {
            // An empty result yields an empty list, never null; each record becomes one object in
            // reader order.
            List<T> list = new List<T>();
            foreach (DbDataRecord record in ExecuteReader(commandDefinition, min, max))
            {
                list.Add(createObject<T>(record, mappingInfo, fromTableOnly, canBeReadOnly));
            }

            return (list);
        }

        private T getFirst<T>(MappingInfo mappingInfo, CommandDefinition commandDefinition, bool fromTableOnly, bool canBeReadOnly)
        {
            // Returning inside the loop stops after the first record, so any further rows are
            // ignored.
            foreach (DbDataRecord record in ExecuteReader(commandDefinition, 0, 1))
            {
                return (createObject<T>(record, mappingInfo, fromTableOnly, canBeReadOnly));
            }

            return (default(T));
        }

        private T createObject<T>(DbDataRecord record, MappingInfo mappingInfo, bool fromTableOnly, bool canBeReadOnly)
        {
            // GetUninitializedObject runs no constructor and no field initializers, so unmapped
            // members stay zero or null. InitializeObject is called only after filling, so it sees
            // the loaded values.
            T obj = (T)FormatterServices.GetUninitializedObject(typeof(T));

            fillObject(obj, record, mappingInfo, fromTableOnly, canBeReadOnly);

            if (obj is IInitializableObject)
            {
                (obj as IInitializableObject).InitializeObject();
            }

            return (obj);
        }

        private void fillObject<T>(T obj, DbDataRecord record, MappingInfo mappingInfo, bool fromTableOnly, bool canBeReadOnly)
        {
            // Public and non-public instance fields are matched to mappings by member name, and
            // fields are filled before properties.
            FieldInfo[] fields = typeof(T).GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);

            foreach (FieldInfo field in fields)
            {
                if (mappingInfo.ContainsMappingForMember(field.Name, fromTableOnly, canBeReadOnly))
                {
                    string columnName = mappingInfo.GetMappingForMember(field.Name, fromTableOnly, canBeReadOnly).ColumnName;
                    try
                    {
                        // Only an ArgumentException, such as SetValue rejecting a value of the
                        // wrong type or Enum.Parse failing inside getValue, is wrapped with the
                        // member and column names. Other exceptions pass through unchanged.
                        field.SetValue(obj, getValue(record[columnName], field.FieldType));
                    }
                    catch (System.ArgumentException aex)
                    {
                        throw new ObjectDataAccessException(string.Format("Exception while setting field: {0} and column: {1}. {2}", field.Name, columnName, aex.Message), aex);
                    }
                }
            }

            // Mapped properties are set through their setters; a mapped property with no setter
            // makes SetValue throw ArgumentException, which is wrapped below.
            PropertyInfo[] properties = typeof(T).GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            foreach (PropertyInfo property in properties)
            {
                if (mappingInfo.ContainsMappingForMember(property.Name, fromTableOnly, canBeReadOnly))
                {
                    string columnName = mappingInfo.GetMappingForMember(property.Name, fromTableOnly, canBeReadOnly).ColumnName;
                    try
                    {
                        property.SetValue(obj, getValue(record[columnName], property.PropertyType), null);
                    }
                    catch (System.ArgumentException aex)
                    {
                        throw new ObjectDataAccessException(string.Format("Exception while setting property: {0} and column: {1}. {2}", property.Name, columnName, aex.Message), aex);
                    }
                }
            }
        }

        private object getValue(object value, Type valueType)
        {
            // A database null becomes null before any conversion, so the later steps never see
            // DBNull.
            if (DBNull.Value.Equals(value))
                return (null);

            if (valueType == typeof(float) || valueType == typeof(float?))
            {
                // This runs before the enum check, so a float member can take a double or decimal
                // column value; for example, 2.5 as a double becomes 2.5f.
                value = Convert.ToSingle(value);
            }

            // For int? this gives int; for a non-nullable type it gives null, so the declared type
            // itself is used instead.
            Type underlyingType = Nullable.GetUnderlyingType(valueType);

            if (underlyingType == null)
                underlyingType = valueType;

            if (underlyingType.IsEnum)
            {
                // Parsing goes through ToString, so a numeric column value 2 parses as "2" to the
                // member with value 2, and a stored name parses by name. An unknown name throws
                // ArgumentException.
                return Enum.Parse(underlyingType, value.ToString());
            }

            // Int16 values are widened to Int32, so a smallint column fits an int member; a short
            // member keeps them.
            if (value.GetType() == typeof(Int16) && underlyingType != typeof(Int16))
                value = Convert.ToInt32(value);

            // Any other value is returned with no conversion, so a type mismatch surfaces as an
            // ArgumentException in SetValue.
            return value;
        }

        /// <summary>
        /// Returns the same select that GetByCriteria would run, without executing it.
        /// </summary>
        public CommandDefinition GetCommandDefinition<T>(Constraint constraint)
        {
            MappingInfo mi = MappingInfo.GetMappingInfo(typeof(T));
            return QueryBuilder.CreateSelectCommand(mi, constraint);
        }
    }
}
