using System;

namespace Velletec.Library.DataAccess.ObjectDataAccess {
	/// <summary>
	/// A constraint on a joined type, tied to the current query by join clauses under an alias.
	/// </summary>
	public class JoinConstraint : Constraint {
		private Constraint _constraint;
		private Type _joinType;
		private JoinClause[] _joinClauses;
		private string _joinAlias;

		internal JoinConstraint(Type joinType, string joinAlias, Constraint constraint, JoinClause[] joinClauses) {
			_joinType = joinType;
			_constraint = constraint;
			_joinClauses = joinClauses;
			_joinAlias = joinAlias;
		}

		/// <summary>
		/// Gets locale constrint.
		/// </summary>
		public Constraint Constraint {
			get {
				return _constraint;
			}
		}

		/// <summary>
		/// Gets type of the join object.
		/// </summary>
		public Type JoinType {
			get {
				return _joinType;
			}
		}

		/// <summary>
		/// Gets join clauses.
		/// </summary>
		public JoinClause[] JoinClauses {
			get {
				return _joinClauses;
			}
		}

		/// <summary>
		/// Sets or gets join alias.
		/// </summary>
		public string JoinAlias {
			get {
				return _joinAlias;
			}
			set {
				_joinAlias = value;
			}
		}
	}
}
