/*
 * Pairs a column name with the type it joins to. The constructor is private, so instances come
 * only from Create, and neither value changes afterward.
 */
using System;

namespace Velletec.Library.DataAccess.ObjectDataAccess {
	internal class JoinMapping {
		private string _columnName;
		private Type _foreginType;

		private JoinMapping() { }

		internal static JoinMapping Create(string columnName, Type foreginType) {
			JoinMapping joinMapping = new JoinMapping();
			joinMapping._columnName = columnName;
			joinMapping._foreginType = foreginType;
			return joinMapping;
		}

		public string ColumnName {
			get {
				return _columnName;
			}
		}

		public Type ForeignType {
			get {
				return _foreginType;
			}
		}

		public override string ToString() {
			return string.Format( "JoinMapping column:{0} foreign type:{1}", ColumnName, _foreginType.ToString() );
		}
	}
}
