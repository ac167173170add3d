/*
 * Builds SQL command definitions for persistent objects. The SELECT, count, exists and DELETE
 * texts come from a ConstraintParser, which turns a Constraint tree into table, join, where,
 * order, column and top fragments plus a parameter collection; these are rebuilt on every call.
 * The INSERT, UPDATE and IF EXISTS update-or-insert texts are built by reflection over the
 * object's mapped fields and properties and cached per type full name. Each call clones the cached
 * definition so fillParmeters can put the current object's values into the copy, which means the
 * shared cached definitions are never filled directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Text;
using System.Reflection;

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
    /// <summary>
    /// Builds sql queries to load, save, update and delete persistent objects.
    /// </summary>
    internal class QueryBuilder
    {
        /// <summary>
        /// Parse(false) is used here and in the exists and delete builders; only the count builder
        /// calls Parse(true).
        /// </summary>
        internal static CommandDefinition CreateSelectCommand(MappingInfo mappingInfo, Constraint constraint)
        {
            ConstraintParser parser = new ConstraintParser(mappingInfo, constraint);
            parser.Parse(false);

            string distinctText = parser.IsDistinct ? "DISTINCT" : "";
            // When distinct is off, its slot becomes an empty string between spaces; with it on
            // and every fragment present, the text reads SELECT DISTINCT, then top, columns, FROM
            // table, joins, where and order.
            string commandText = string.Format(
                "SELECT {0} {1} {2} FROM {3} {4} {5} {6}",
                distinctText, parser.TopText, parser.ColumnsText, parser.TableText, parser.JoinText, parser.WhereText, parser.OrderText);
            return new CommandDefinition(commandText, parser.ParameterCollection);
        }

        /// <summary>
        /// Counting keeps only the table, join and where fragments, so whatever the top, column and
        /// order fragments hold has no effect on the count.
        /// </summary>
        internal static CommandDefinition CreateSelectCountCommand(MappingInfo mappingInfo, Constraint constraint)
        {
            ConstraintParser parser = new ConstraintParser(mappingInfo, constraint);
            parser.Parse(true);

            string commandText = string.Format(
                "SELECT count(*) FROM {0} {1} {2}",
                parser.TableText, parser.JoinText, parser.WhereText);
            return new CommandDefinition(commandText, parser.ParameterCollection);
        }

        internal static CommandDefinition CreateSelectExistCommand(MappingInfo mappingInfo, Constraint constraint)
        {
            ConstraintParser parser = new ConstraintParser(mappingInfo, constraint);
            parser.Parse(false);

            // Only tests whether a row matches, so the query returns one row or none. The order is
            // left out: SQL Server refuses an ORDER BY in a subquery without TOP.
            string commandText = string.Format(
                "SELECT 1 WHERE EXISTS (SELECT 1 FROM {0} {1} {2})",
                parser.TableText, parser.JoinText, parser.WhereText);
            return new CommandDefinition(commandText, parser.ParameterCollection);
        }

        /// <summary>
        /// One lock per cache guards adding entries. Reads by ContainsKey and the indexer are done
        /// outside the lock, which concurrent dictionaries allow.
        /// </summary>
        private volatile static object _insertCacheLocker = new Object();
        private volatile static object _updateCacheLocker = new Object();
        private volatile static object _saveCacheLocker = new Object();

        /// <summary>
        /// Keys are obj.GetType().FullName, so a type's command text and parameter types are fixed
        /// by the mappingInfo passed on that type's first call; entries are only ever added.
        /// </summary>
        private static ConcurrentDictionary<string, CommandDefinition> _insertCommandsCache = new ConcurrentDictionary<string, CommandDefinition>();
        private static ConcurrentDictionary<string, CommandDefinition> _updateCommandsCache = new ConcurrentDictionary<string, CommandDefinition>();
        private static ConcurrentDictionary<string, CommandDefinition> _saveCommandsCache = new ConcurrentDictionary<string, CommandDefinition>();

        internal static CommandDefinition CreateInsertCommand(MappingInfo mappingInfo, object obj)
        {
            string fullName = obj.GetType().FullName;
            // Two threads can both miss here and both build a definition; the second check inside
            // the lock lets only the first one into the cache, and the other is dropped.
            if (!_insertCommandsCache.ContainsKey(fullName))
            {
                List<string> columnNames;
                List<string> parameterNames;
                int idIndex;
                // The values read here also land in the cached collection, but each caller's own
                // values come from fillParmeters on the clone.
                ParameterCollection collection = createParmeters(mappingInfo, obj, out columnNames, out parameterNames, out idIndex);
                string columns = String.Join(", ", columnNames.ToArray());
                string parameters = String.Join(", ", parameterNames.ToArray());
                // Column names go in unbracketed: mapped members Id and Name on table Person give
                // INSERT INTO [Person] (Id, Name) VALUES (@Id, @Name).
                string command = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", mappingInfo.TableName, columns, parameters);
                CommandDefinition commandDefinition = new CommandDefinition(command, collection);
                lock (_insertCacheLocker)
                {
                    if (!_insertCommandsCache.ContainsKey(fullName))
                        _insertCommandsCache.TryAdd(fullName, commandDefinition);
                }
            }
            // The indexer cannot miss, because an entry exists by this point and none is removed;
            // only the copy receives this object's values.
            CommandDefinition commandDefinitionClone = _insertCommandsCache[fullName].Clone();
            fillParmeters(mappingInfo, obj, commandDefinitionClone.Parameters);
            return commandDefinitionClone;
        }

        internal static CommandDefinition CreateUpdateCommand(MappingInfo mappingInfo, object obj)
        {
            string fullName = obj.GetType().FullName;
            if (!_updateCommandsCache.ContainsKey(fullName))
            {
                List<string> columnNames;
                List<string> parameterNames;
                int idIndex;
                // A mapped primary key is required: with idIndex at -1, the columnNames[idIndex]
                // lookups below throw ArgumentOutOfRangeException.
                ParameterCollection collection = createParmeters(mappingInfo, obj, out columnNames, out parameterNames, out idIndex);

                // make sets and where
                StringBuilder sb = new StringBuilder();
                // Every mapped member except the key goes into SET, in collection order: Id, Name
                // and Age with idIndex 0 give SET [Name] = @Name, [Age] = @Age WHERE [Id] = @Id.
                for (int i = 0; i < parameterNames.Count; i++)
                {
                    if (i == idIndex)
                        continue;

                    if (sb.Length > 0)
                        sb.Append(", ");

                    sb.Append(String.Format("[{0}] = {1}", columnNames[i], parameterNames[i]));
                }
                string sets = sb.ToString();
                string where = String.Format("[{0}] = {1}", columnNames[idIndex], parameterNames[idIndex]);

                string command = string.Format("UPDATE [{0}] SET {1} WHERE {2}", mappingInfo.TableName, sets, where);
                CommandDefinition commandDefinition = new CommandDefinition(command, collection);
                lock (_updateCacheLocker)
                {
                    if (!_updateCommandsCache.ContainsKey(fullName))
                        _updateCommandsCache.TryAdd(fullName, commandDefinition);
                }
            }
            CommandDefinition commandDefinitionClone = _updateCommandsCache[fullName].Clone();
            fillParmeters(mappingInfo, obj, commandDefinitionClone.Parameters);
            return commandDefinitionClone;
        }

        /// <summary>
        /// The DELETE text uses only the table and where fragments.
        /// </summary>
        internal static CommandDefinition CreateDeleteCommand(MappingInfo mappingInfo, Constraint constraint)
        {
            ConstraintParser parser = new ConstraintParser(mappingInfo, constraint);
            parser.Parse(false);

            string commandText = string.Format(
                "DELETE FROM {0} {1}",
                parser.TableText, parser.WhereText);
            return new CommandDefinition(commandText, parser.ParameterCollection);
        }

        internal static CommandDefinition CreateSaveCommand(MappingInfo mappingInfo, object obj)
        {
            // Cached and cloned like the insert command; the text tests for the key before
            // choosing between update and insert.
            string fullName = obj.GetType().FullName;
            if (!_saveCommandsCache.ContainsKey(fullName))
            {
                List<string> columnNames;
                List<string> parameterNames;
                int idIndex;
                ParameterCollection collection = createParmeters(mappingInfo, obj, out columnNames, out parameterNames, out idIndex);
                string columns = String.Join(", ", columnNames.ToArray());
                string parameters = String.Join(", ", parameterNames.ToArray());
                string insert = string.Format("INSERT INTO [{0}] ({1}) VALUES ({2})", mappingInfo.TableName, columns, parameters);

                // make sets
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < parameterNames.Count; i++)
                {
                    if (i == idIndex)
                        continue;

                    if (sb.Length > 0)
                        sb.Append(", ");

                    sb.Append(String.Format("[{0}] = {1}", columnNames[i], parameterNames[i]));
                }
                string sets = sb.ToString();
                string where = String.Format("[{0}] = {1}", columnNames[idIndex], parameterNames[idIndex]);
                string determinePKCommand = String.Format("SELECT 1 FROM [{0}] WHERE [{1}] = {2}",
                    mappingInfo.TableName,
                    columnNames[idIndex],
                    parameterNames[idIndex]);
                string update = string.Format("UPDATE [{0}] SET {1} WHERE {2}", mappingInfo.TableName, sets, where);
                // For table Person keyed by Id, the batch reads IF EXISTS(SELECT 1 FROM [Person]
                // WHERE [Id] = @Id) UPDATE ... ELSE INSERT ..., so both branches read the same
                // parameters, and one run either updates the row or inserts it.
                string command = string.Format("IF EXISTS({0}) {1} ELSE {2}", determinePKCommand, update, insert);

                CommandDefinition commandDefinition = new CommandDefinition(command, collection);
                lock (_saveCacheLocker)
                {
                    if (!_saveCommandsCache.ContainsKey(fullName))
                        _saveCommandsCache.TryAdd(fullName, commandDefinition);
                }
            }
            CommandDefinition commandDefinitionClone = _saveCommandsCache[fullName].Clone();
            fillParmeters(mappingInfo, obj, commandDefinitionClone.Parameters);
            return commandDefinitionClone;
        }

        #region " PRIVATE METHODS "

        /// <summary>
        /// Fills values into a cloned collection by parameter name.
        /// </summary>
        private static void fillParmeters(MappingInfo mappingInfo, object obj, ParameterCollection parameters)
        {
            // Members are walked as in createParmeters, private ones included, but values are set
            // by parameter name, so the order of the collection does not matter here; members
            // without a mapping are skipped.
            FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo fieldInfo = fields[i];
                if (!mappingInfo.ContainsMappingForMember(fieldInfo.Name, true, false))
                    continue;

                MemberMapping memberMapping = mappingInfo.GetMappingForMember(fieldInfo.Name, true, false);
                object value = fieldInfo.GetValue(obj);
                string parameterName = getParameterName(memberMapping.ColumnName);
                parameters.Set(parameterName, value);
            }

            PropertyInfo[] properties = obj.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < properties.Length; i++)
            {
                PropertyInfo propertyInfo = properties[i];
                if (!mappingInfo.ContainsMappingForMember(propertyInfo.Name, true, false))
                    continue;

                MemberMapping memberMapping = mappingInfo.GetMappingForMember(propertyInfo.Name, true, false);
                object value = propertyInfo.GetValue(obj, null);
                string parameterName = getParameterName(memberMapping.ColumnName);
                parameters.Set(parameterName, value);
            }
        }

        /// <summary>
        /// Collects the mapped fields first, then the properties, keeping columnNames,
        /// parameterNames and the collection in the same order. idIndex is the position of the
        /// primary key member, or -1 when none is found.
        /// </summary>
        private static ParameterCollection createParmeters(MappingInfo mappingInfo, object obj, out List<string> columnNames, out List<string> parameterNames, out int idIndex)
        {
            // The collection, columnNames and parameterNames all grow together below, so index i
            // refers to the same member in each.
            ParameterCollection collection = ParameterCollection.Empty;

            columnNames = new List<string>();
            parameterNames = new List<string>();
            idIndex = -1;
            FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo fieldInfo = fields[i];
                if (!mappingInfo.ContainsMappingForMember(fieldInfo.Name, true, false))
                    continue;

                // idIndex is taken before the add, so it equals the position the key member gets;
                // if both a field and a property match PrimaryKeyMember, the property's position
                // wins.
                if (fieldInfo.Name == mappingInfo.PrimaryKeyMember)
                    idIndex = parameterNames.Count;

                MemberMapping memberMapping = mappingInfo.GetMappingForMember(fieldInfo.Name, true, false);
                object value = fieldInfo.GetValue(obj);
                string parameterName = getParameterName(memberMapping.ColumnName);
                parameterNames.Add(parameterName);
                columnNames.Add(memberMapping.ColumnName);
                // The DbType and Size from the mapping are fixed here, in the definition that gets
                // cached for the type.
                collection.Set(parameterName, memberMapping.DbType, memberMapping.Size, value);
            }

            PropertyInfo[] properties = obj.GetType().GetProperties(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < properties.Length; i++)
            {
                PropertyInfo propertyInfo = properties[i];
                if (!mappingInfo.ContainsMappingForMember(propertyInfo.Name, true, false))
                    continue;

                if (propertyInfo.Name == mappingInfo.PrimaryKeyMember)
                    idIndex = parameterNames.Count;

                MemberMapping memberMapping = mappingInfo.GetMappingForMember(propertyInfo.Name, true, false);
                object value = propertyInfo.GetValue(obj, null);
                string parameterName = getParameterName(memberMapping.ColumnName);
                parameterNames.Add(parameterName);
                columnNames.Add(memberMapping.ColumnName);
                collection.Set(parameterName, memberMapping.DbType, memberMapping.Size, value);
            }
            return collection;
        }

        private static string getParameterName(string columnName)
        {
            // Column Name gives parameter @Name; fillParmeters uses the same rule, which is how
            // its values find the parameters created in createParmeters.
            return "@" + columnName;
        }

        #endregion

        #region " OBJECT IMPLEMENTATION "

        public override string ToString()
        {
            // Reports only the insert and update cache sizes.
            return string.Format("QueryBuilder. Commands count in cache: insert ({0}), update ({1})", _insertCommandsCache.Count.ToString(), _updateCommandsCache.Count.ToString());
        }

        #endregion
    }
}
