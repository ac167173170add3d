/*
 * Holds the settings for one command parameter: name, value, DbType, size, direction, source
 * column and row version. The name is fixed once constructed, while every other setting can be
 * changed through its property.
 */
using System;using System.Data;

namespace Velletec.Library.DataAccess
{
    [Serializable]
    public class Parameter
    {
        private DataRowVersion _sourceVersion;
        private string _name;
        private DbType? _dbType;
        private int? _size;
        private string _sourceColumnName;
        private ParameterDirection _direction;
        private object _value;

        /// <summary>
        /// The constructors are internal, so only code in this assembly can create parameters.
        /// </summary>
        internal Parameter(string name, object value, DbType? dbType, string sourceColumnName, int? size, ParameterDirection direction, DataRowVersion sourceVersion)
        {
            _name = name;
            _value = value;
            _dbType = dbType;
            _sourceColumnName = sourceColumnName;
            _size = size;
            _direction = direction;
            _sourceVersion = sourceVersion;
        }

        /// <summary>
        /// Direction defaults to Input and SourceVersion to Current, while value, type, size and
        /// source column start as null.
        /// </summary>
        internal Parameter(string name)
            : this(name, null, null, null, null, ParameterDirection.Input, DataRowVersion.Current)
        {
        }

        public DataRowVersion SourceVersion
        {
            get { return (_sourceVersion); }
            set { _sourceVersion = value; }
        }

        public string Name
        {
            get { return (_name); }
        }

        public DbType? DbType
        {
            get { return (_dbType); }
            set { _dbType = value; }
        }

        public int? Size
        {
            get { return (_size); }
            set { _size = value; }
        }

        public string SourceColumnName
        {
            get { return (_sourceColumnName); }
            set { _sourceColumnName = value; }
        }

        public ParameterDirection Direction
        {
            get { return (_direction); }
            set { _direction = value; }
        }

        public object Value
        {
            get { return (_value); }
            set { _value = value; }
        }

        public override string ToString()
        {
            // ToString returns just the name, so a parameter shows as its name in lists and
            // debugging.
            return (_name);
        }

        public Parameter Clone()
        {
            // The copy is shallow: the clone holds the same Value object reference, while its
            // settings can then change independently.
            return new Parameter(_name, _value, _dbType, _sourceColumnName, _size, _direction, _sourceVersion);
        }
    }
}
