using System;

namespace Velletec.Library.DataAccess.ObjectDataAccess {
	/// <summary>
	/// Base constraint class.
	/// </summary>
	public abstract class CustomConstraint : Constraint {
		/// <summary>
		/// Must be set before Get is called, because GetColumnName reads it.
		/// </summary>
		internal MappingInfo mappingInfo;
		private string _currentTableAlias;

		/// <summary>
		/// Gets/sets alias of current table.
		/// </summary>
		public string CurrentTableAlias {
			get {
				return _currentTableAlias;
			}
			internal set {
				_currentTableAlias = value;
			}
		}

		/// <summary>
		/// Delegate used as a parameter of Get method.
		/// </summary>
		public delegate string GetUniqueParameterNameDelegate(string columnName);

		/// <summary>
		/// Gets SQL definition of constraint.
		/// </summary>
		/// <param name="currentParameterCollection">Parameters collection.</param>
		/// <param name="getUniqueParameterName">Delegate used to get parameter unique name.</param>
		/// <returns>SQL definition of constraint.</returns>
		public abstract string Get(ref ParameterCollection currentParameterCollection, GetUniqueParameterNameDelegate getUniqueParameterName);

		/// <summary>
		/// Gets a column name for memeber name, with table alias. If there is more than one member
		/// mapped on the same column name and one of them is not in the table only in select, members
		/// missing in table are excluded.
		/// </summary>
		protected string GetColumnName(string memberName) {
			MemberMapping memberMapping = mappingInfo.GetMappingForMember( memberName, true, true );
			// With no alias, the bare bracketed column is used. Example: alias t and column Name
			// give t.[Name].
			if (!string.IsNullOrEmpty( CurrentTableAlias )) {
				return string.Format( "{0}.[{1}]", CurrentTableAlias, memberMapping.ColumnName );
			}
			else
				return string.Format( "[{0}]", memberMapping.ColumnName );
		}
	}
}
