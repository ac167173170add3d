/*
 * Describes how one member maps to a column: its DbType, an optional size, and whether it is in
 * the table and read-only. Values are fixed once Create builds the instance.
 */
using System;
using System.Data;

namespace Velletec.Library.DataAccess.ObjectDataAccess {
	internal class MemberMapping {
		private string _memberName;
		private string _columnName;
		private DbType _dbType;
		private int? _size;
		private bool _inTable;
		private bool _readonly;

		internal static MemberMapping Create(string memberName, string columnName, string dbType, string size, bool inTable, bool readOnly) {
			MemberMapping memberMapping = new MemberMapping();
			memberMapping._memberName = memberName;
			memberMapping._columnName = columnName;
			memberMapping._inTable = inTable;
			// dbType must name a DbType member, for example Int32; an unknown name makes
			// Enum.Parse throw. A null size leaves Size null, and a size such as "50" is parsed to
			// 50.
			memberMapping._dbType = (DbType) Enum.Parse( typeof( DbType ), dbType );
			if (size != null)
				memberMapping._size = int.Parse( size );
			memberMapping._readonly = readOnly;
			return memberMapping;
		}

		private MemberMapping() { }

		public string MemberName {
			get {
				return _memberName;
			}
		}

		public string ColumnName {
			get {
				return _columnName;
			}
		}

		public DbType DbType {
			get {
				return _dbType;
			}
		}

		public int? Size {
			get {
				return _size;
			}
		}

		public bool InTable {
			get {
				return _inTable;
			}
		}

		public bool ReadOnly {
			get {
				return _readonly;
			}
		}

		public override string ToString() {
			return string.Format( "Member: {0}, Column: {1}, DbType: {2}, Size: {3}, InTable: {4}, ReadOnly: {5}", _memberName, _columnName, _dbType, _size, _inTable, _readonly );
		}
	}
}
