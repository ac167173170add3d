using System;
using System.Data;
using System.Collections.Generic;

namespace Velletec.Library.DataAccess
{
    /// <summary>
    /// Collection of SQL/ADO.NET Command Parameters
    /// </summary>
    [Serializable]
    public class ParameterCollection :IEnumerable<Parameter>
    {
        #region Fields
        /// <summary>
        /// A lazily created copy of the parameters. It holds per-call values that leave the
        /// permanent set untouched.
        /// </summary>
        ParameterCollection _temporary;
        List<Parameter> _parameters;
        #endregion Fields

        #region Constructors
        /// <summary>
        ///  Default Constructor.
        /// </summary>
        public ParameterCollection()
        {
            _parameters = new List<Parameter>();
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Empty parameter collection
        /// </summary>
        public static ParameterCollection Empty
        {
            get { return new ParameterCollection(); }
        }

        /// <summary>
        /// The clone is taken on first access, so parameters added to the main collection
        /// afterwards do not appear in an existing temporary set until ResetTemporary is called.
        /// </summary>
        internal ParameterCollection Temporary
        {
            get
            {
                if (_temporary == null) _temporary = this.Clone();
                return _temporary;
            }
        }

        /// <summary>
        /// Get parameter by name.
        /// </summary>
        public Parameter this[Enum name]
        {
            get
            {
                // Enum keys are looked up with an "@" prefix. For example, Id is looked up as
                // "@Id", matching names created through the enum overloads.
                return this[getParamName(name)]; 
            }
        }

        /// <summary>
        /// Get parameter by name.
        /// </summary>
        public Parameter this[string name]
        {
            // This is a linear scan with case-sensitive comparison. It returns null rather than
            // throwing when the name is absent.
            get
            {
                foreach (Parameter p in this)
                    if (p.Name == name)
                        return p;
                return null;
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Returns the existing parameter of that name, or appends a new one. Names therefore stay
        /// unique when added through Set.
        /// </summary>
        internal Parameter Set(string name)
        {
            Parameter parameter = this[name];
            if (parameter == null)
            {
                parameter = new Parameter(name);
                _parameters.Add(parameter);
            }
            return parameter;
        }

        /// <summary>
        /// Create and/or set parameter 
        /// </summary>
        public void Set(string name, object value)
        {
            Parameter parameter = Set(name);
            parameter.Value = value;
        }

        /// <summary>
        /// Create and/or set parameter 
        /// </summary>
        internal void Set(string name, DbType dbType, int? size, object value)
        {
            Parameter parameter = Set(name);
            parameter.DbType = dbType;
            parameter.Value = value;
            parameter.Size = size;
        }

        /// <summary>
        /// Create and/or set parameter.
        /// </summary>
        public Parameter Set(Enum name)
        {
            return Set(getParamName(name));
        }
        /// <summary>
        /// Create and/or set parameter 
        /// </summary>
        public void Set(Enum name, object value)
        {
            Parameter parameter = Set(name);
            parameter.Value = value;
        }

        /// <summary>
        /// Create and/or set parameter 
        /// </summary>
        public void Set(Dictionary<Enum, object> values)
        {
            foreach (KeyValuePair<Enum, object> keyValue in values)
            {
                this.Set(keyValue.Key, keyValue.Value);
            }
        }

        /// <summary>
        /// Create and/or set parameter 
        /// </summary>
        public void Set(Enum name, object value, DbType dbType)
        {
            Parameter parameter = Set(name);
            parameter.Value = value;
            parameter.DbType = dbType;
        }

        /// <summary>
        /// Create and/or set parameter 
        /// </summary>
        public void Set(Enum name, object value, DbType dbType, int size, ParameterDirection direction)
        {
            Parameter parameter = Set(name);
            parameter.Value = value;
            parameter.DbType = dbType;
            parameter.Direction = direction;
            parameter.Size = size;
        }

        /// <summary>
        /// Create and/or set parameter 
        /// </summary>
        public void Set(Enum name, DbType dbType, string sourceColumn)
        {
            Parameter parameter = this.Set(name);
            parameter.DbType = dbType;
            parameter.SourceColumnName = sourceColumn;
        }
        
        /// <summary>
        /// Create and/or set parameter 
        /// </summary>
        public void Set(Enum name, DbType dbType, int size, string sourceColumn)
        {
            Parameter parameter = Set(name);
            parameter.DbType = dbType;
            parameter.SourceColumnName = sourceColumn;
            parameter.Size = size;
        }

        /// <summary>
        /// Set the parameter if it doesn't exist.
        /// </summary>
        public void Set(Parameter parameter)
        {
            // An existing parameter with the same name is kept, and the argument is silently
            // ignored rather than replacing it.
            if (this[parameter.Name] == null) _parameters.Add(parameter);
        }

        /// <summary>
        /// Set the temporary parameter.
        /// Temporary parameters reset all settings which come from values passed as parameter.
        /// </summary>
        public void SetTemporary(Enum name, object value)
        {
            // Values go to the cloned set, so the permanent parameters keep their values.
            this.Temporary.Set(name, value);
        }

        /// <summary>
        /// Set the temporary parameters.
        /// Temporary parameters reset all settings which come from values passed as parameter.
        /// </summary>
        public void SetTemporary(Dictionary<Enum, object> values)
        {
            foreach (KeyValuePair<Enum, object> kVp in values)
            {
                this.SetTemporary( kVp.Key, kVp.Value);
            }
        }

        /// <summary>
        /// Set the temporary parameter.
        /// Temporary parameters reset all settings which come from values passed as parameter.
        /// </summary>
        public void SetTemporary(Enum name, object value, DbType dbType)
        {
            Temporary.Set(name, value, dbType);
        }

        /// <summary>
        /// Reset the temporary collection.
        /// </summary>
        public void ResetTemporary()
        {
            // After this the next Temporary access clones the current permanent parameters again.
            _temporary = null; //Garbage Collection happens in any case. Value can no longer be accessed.
        }

        /// <summary>
        /// Set all parameters to null, ex. before command is executed.
        /// </summary>
        public void SetAllToNull()
        {
            // Clears values in both the permanent and any temporary set, but keeps the parameters
            // and their types.
            foreach (Parameter p in _parameters)
                p.Value = null;
            if (_temporary != null)
            {
                foreach (Parameter p in _temporary)
                {
                    p.Value = null;
                }

            }
        }

        /// <summary>
        /// Clear the current collection
        /// </summary>
        public void Clear()
        {
            // The temporary set is not cleared here and may still hold clones of the removed
            // parameters.
            _parameters.Clear();
        }
        /// <summary>
        /// Check whether parameter already exists.
        /// </summary>
        internal bool Contains(string name)
        {
            return this[name] != null;
        }

        /// <summary>
        /// Check whether parameter already exists.
        /// </summary>
        public bool Contains(Enum name)
        {
            return this.Contains(getParamName(name));
        }

        /// <summary>
        /// Clone current Parameter collection
        /// </summary>
        public ParameterCollection Clone()
        {
            ParameterCollection parameterCollection = new ParameterCollection();
            foreach (Parameter p in this._parameters)
            {
                // Each parameter is cloned, so changing values on the copy does not affect this
                // collection.
                parameterCollection.Set(p.Clone());
            }
            return parameterCollection;
        }

        private string getParamName(Enum name)
        {
            return '@' + name.ToString();
        }
        #endregion Methods

        #region Implements interface

        /// <summary>
        /// Returns an enumerator that iterates through a collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"/> object that can be used to iterate through the collection.
        /// </returns>
        /// <filterpriority>1</filterpriority>
        public IEnumerator<Parameter> GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _parameters.GetEnumerator();
        }
        #endregion
    }
}
