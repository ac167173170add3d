using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Reflection;

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
    /// <summary>
    /// Contains all mapping information from mapping definition file
    /// for one particular type.
    /// </summary>
    internal class MappingInfo
    {
        #region Fields
        /// <summary>
        /// Guards only additions to the document list. GetMappingInfo locks on a string literal
        /// instead, so the two paths do not exclude each other.
        /// </summary>
        static volatile object _locker = new object();
        static List<XmlDocument> _mappingXmlDocumentList = new List<XmlDocument>();
        static ConcurrentDictionary<Type, MappingInfo> _mappings = new ConcurrentDictionary<Type, MappingInfo>();

        internal Dictionary<string, MemberMapping> _memberMappings = new Dictionary<string, MemberMapping>();
        internal Dictionary<Type, JoinMapping> _joinMapping = new Dictionary<Type, JoinMapping>();
        private Type _type;
        private string _tableName;
        private string _primaryKeyMember;
        #endregion

        #region Public Methods
        /// <summary>
        /// Gets the <see cref="Velletec.Library.DataAccess.ObjectDataAccess.MappingInfo"/> for an independent object type.
        /// </summary>
        /// <param name="type">Type of an independent object.</param>
        /// <returns>
        /// <see cref="Velletec.Library.DataAccess.ObjectDataAccess.MappingInfo"/> configuration specified in mapping document for
        /// a given type of independent object.
        /// </returns>
        public static MappingInfo GetMappingInfo(Type type)
        {
            if (_mappingXmlDocumentList.Count == 0)
            {
                throw new ObjectDataAccessException("Xml document with mapping information is not set. Use MappingXmlDocument property.");
            }
            // The cache is read outside the lock; a concurrent dictionary keeps those reads safe
            // while another thread adds.
            if (!_mappings.ContainsKey(type))
            {
                lock ("GetMappingInfo_LockToken")
                {
                    if (!_mappings.ContainsKey(type))
                    {
                        // Construction happens inside the lock. An "extends" attribute re-enters
                        // GetMappingInfo on the same thread, and the lock is re-entrant, so this
                        // does not deadlock. Circular "extends" chains would recurse without end.
                        _mappings.TryAdd(type, new MappingInfo(type));
                    }
                }
            }
            return _mappings[type];
        }
        #endregion

        #region Constructor
        /// <summary>
        /// Private constructor used to build from mapping xml file data
        /// </summary>
        MappingInfo(Type type)
        {
            //Prepare mapping xml namespace
            for (int index = 0; index < _mappingXmlDocumentList.Count; index++)
            {
                XmlDocument doc = _mappingXmlDocumentList[index];
                XmlNamespaceManager nsMgr = new XmlNamespaceManager(doc.NameTable);
                nsMgr.AddNamespace("dm", "http://velletecsoftware.com/schemas/datamapper/1.0");
                
                // Get mapping info node
                XmlNode typeNode = doc.SelectSingleNode(string.Format("/dm:map/dm:type[@name='{0}']", type.FullName), nsMgr);
                if (typeNode == null)
                {
                    //next try to find node of base type...
                    // Falls back through base classes, so a subclass with no entry of its own
                    // reuses the mapping of its nearest mapped ancestor.
                    Type t = type.BaseType;
                    while (t != null && typeNode == null)
                    {
                        typeNode = doc.SelectSingleNode(string.Format("/dm:map/dm:type[@name='{0}']", t.FullName), nsMgr);
                        t = t.BaseType;
                    }
                    if (typeNode == null) 
                        continue; //in order to find definition in another xml file
                }
                //Find the values...
                foreach (XmlNode subNode in typeNode.ChildNodes)
                {
                    if (subNode.Name == "mappings")
                    {
                        foreach (XmlNode propertyMapping in subNode.ChildNodes)
                        {
                            // The member, column and dbType attributes are required. A missing one
                            // causes a NullReferenceException when it is read.
                            string member = propertyMapping.Attributes["member"].Value;
                            string column = propertyMapping.Attributes["column"].Value;
                            bool inTable = propertyMapping.Attributes["notInTable"] == null;
                            bool readOnly = propertyMapping.Attributes["readOnly"] != null;
                            string dbType = propertyMapping.Attributes["dbType"].Value;
                            string size = propertyMapping.Attributes["size"] != null ? propertyMapping.Attributes["size"].Value : null;
                            MemberMapping pMapping = MemberMapping.Create(member, column, dbType, size, inTable, readOnly);
                            // A member listed twice in one type makes Dictionary.Add throw.
                            _memberMappings.Add(member, pMapping);
                        }
                    }
                    if (subNode.Name == "joins")
                    {
                        //<join column="CITY_ID" type="Model.City" />
                        foreach (XmlNode joinNode in subNode.ChildNodes)
                        {
                            string typeName = null;
                            string column = joinNode.Attributes["column"].Value;
                            try
                            {
                                typeName = joinNode.Attributes["type"].Value;
                                Type foreignType = GetForeignType(type, typeName);
                                JoinMapping pJoin = JoinMapping.Create(column, foreignType);
                                _joinMapping.Add(foreignType, pJoin);
                            }
                            catch (Exception ex)
                            {
                                // A missing type attribute leaves typeName null, shown as "<unknown>".
                                string message = string.Format("Error occured in mapping xml file. Cannot find type {0}.", typeName == null ? "<unknown>" : typeName);
                                throw new ObjectDataAccessException(message, ex);
                            }
                        }
                    }
                }
                _type = type;
                if (typeNode.Attributes["extends"] != null)
                {   //Copy mapping of base class...
                    // Base mappings are copied after the type's own entries are added. A member or
                    // join defined both here and in the base type keeps this type's mapping.
                    MappingInfo mi = GetMappingInfo(GetForeignType(type, typeNode.Attributes["extends"].Value));
                    foreach (Type t in mi._joinMapping.Keys)
                    {
                        if (!_joinMapping.ContainsKey(t))
                            _joinMapping.Add(t, mi._joinMapping[t]);
                    }
                    foreach (string s in mi._memberMappings.Keys)
                    {
                        if (!_memberMappings.ContainsKey(s))
                            _memberMappings.Add(s, mi._memberMappings[s]);
                    }
                    _tableName = mi.TableName;
                    _primaryKeyMember = mi.PrimaryKeyMember;
                }
                // These are applied after the copy from the base type, so this type's own
                // tableName and primaryKeyMember take precedence.
                if (typeNode.Attributes["tableName"] != null)//overwrites base class setting...
                {
                    _tableName = typeNode.Attributes["tableName"].Value;
                }
                if (typeNode.Attributes["primaryKeyMember"] != null)//overwrites base class setting...
                {
                    _primaryKeyMember = typeNode.Attributes["primaryKeyMember"].Value;
                }

                return;
            }
            // Reached only when no document maps the type or any of its base types.
            throw new Exception("There is no mapping defined for type: " + type.FullName);
        }
        #endregion

        #region Identity Members
        /// <summary>
        /// Gets the mapping for member.
        /// </summary>
        /// <param name="memberName">Name of the member.</param>
        public MemberMapping GetMappingForMember(string memberName, bool mustBeInTable, bool canBeReadOnly)
        {
            if (this.ContainsMappingForMember(memberName, mustBeInTable, canBeReadOnly))
            {
                return _memberMappings[memberName];
            }
            throw new ObjectDataAccessException(string.Format("There is no mapping defined for member: {0}.", memberName));
        }

        /// <summary>
        /// Checks whether there is mapping for a given member.
        /// </summary>
        /// <param name="memberName">Name of the member.</param>
        /// <param name="mustBeInTable">Member must be listed as available in the table.</param>
        /// <param name="canBeReadOnly">Indicated whether a member can be reported as read only.</param>
        /// <returns>
        /// True if a member has a mapping defined.
        /// </returns>
        public bool ContainsMappingForMember(string memberName, bool mustBeInTable, bool canBeReadOnly)
        {
            // A member counts only if it exists and passes both filters. With mustBeInTable and
            // !canBeReadOnly, a notInTable or readOnly member is reported as absent.
            bool contains = _memberMappings.ContainsKey(memberName);
            //must be in table and exists
            if (contains && mustBeInTable)
            {
                contains = _memberMappings[memberName].InTable;
            }
            //can not be read only or is read only
            if (contains && !canBeReadOnly)
            {
                contains = !_memberMappings[memberName].ReadOnly;
            }
            return contains;
        }
        #endregion

        #region Join Mappings
        /// <summary>
        /// Gets the join.
        /// </summary>
        /// <param name="joinType">Join type.</param>
        public JoinMapping GetJoin(Type joinType)
        {
            // An exact match is tried first, then base classes of the requested type. This lets a
            // join declared for a base type serve its subclasses.
            if (_joinMapping.ContainsKey(joinType))
            {
                return _joinMapping[joinType];
            }
            else
            {
                Type t = joinType.BaseType;
                while (t != null)
                {
                    if(_joinMapping.ContainsKey(t))
                    {
                        return _joinMapping[t];
                    }
                    t = t.BaseType;
                }
                throw new ObjectDataAccessException(string.Format("There is no related type defined for : {0}.", joinType.Name));
            }
        }
        #endregion 

        #region Private Methods
        /// <summary>
        /// Looks in the primary type's own assembly first, then in each directly referenced
        /// assembly. Transitive references are not searched, and each referenced assembly is loaded
        /// on demand.
        /// </summary>
        private Type GetForeignType(Type primaryType, string foreginTypeName)
        {
            Type foreignType = primaryType.Assembly.GetType(foreginTypeName);
            if (foreignType != null)
            {
                return foreignType;
            }
            else
            {
                AssemblyName[] refAssemblyNameList = primaryType.Assembly.GetReferencedAssemblies();
                for (int i = 0; i < refAssemblyNameList.Length; i++)
                {
                    foreignType = Assembly.Load(refAssemblyNameList[i]).GetType(foreginTypeName);
                    if (foreignType != null)
                    {
                        return foreignType;
                    }
                }
            }
            string message = string.Format("Cannot find foreign type {0} for primary type {1}.", foreginTypeName, primaryType.FullName);
            throw new ObjectDataAccessException(message);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the Type on which mapping is defined on.
        /// </summary>
        public Type Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Gets or sets the name of the table.
        /// </summary>
        /// <value>Name of the table.</value>
        public string TableName
        {
            get { return _tableName; }
            set { _tableName = value; }
        }

        /// <summary>
        /// Gets or sets the primary key member.
        /// </summary>
        public string PrimaryKeyMember
        {
            get { return _primaryKeyMember; }
            set { _primaryKeyMember = value; }
        }

        /// <summary>
        /// Gets the mapped table columns.
        /// </summary>
        public string[] MappedTableColumns
        {
            // Column names are wrapped in square brackets. Only members without notInTable are
            // included, in dictionary enumeration order.
            get
            {
                List<string> list = new List<string>();
                foreach (MemberMapping mapping in this._memberMappings.Values)
                {
                    if (mapping.InTable)
                        list.Add("[" + mapping.ColumnName + "]");
                }
                return list.ToArray();
            }
        }
        #endregion

        #region Static Public Members
        /// <summary>
        /// Method to add data mapping document.
        /// </summary>
        /// <param name="mappingXml">Mapping xml document.</param>
        public static void AddMappingXmlDocument(XmlDocument mappingXml)
        {
            lock (_locker)
            {
                // The same document instance is added only once. Equal content in a separate
                // instance is added again.
                if (!_mappingXmlDocumentList.Contains(mappingXml))
                {
                    _mappingXmlDocumentList.Add(mappingXml);
                }
            }
        }
        #endregion

        #region Overrides
        public override string ToString()
        {
            return string.Format("MappingInfo for type:{0} and table:{1}", this.Type.ToString(), this.TableName);
        }
        #endregion
    }
}
