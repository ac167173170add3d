/*
 * Top level of a query description: an inner constraint, ordering by member name, a start index
 * and count, an alias and a distinct flag. After the internal constructor, only Alias, IsDistinct
 * and the ordering entries can change.
 */
#region using
using System.Collections.Generic;
#endregion

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
	/// <summary>
	/// Represents a piece of information for object access.
	/// </summary>
	public class RootConstraint : Constraint
	{
		private Dictionary<string, OrderDirections> _memberOrderList;
		private string _alias;
		private int _startIndex, _count;
		private bool _isDistinct;
		Constraint _constraint;

		internal RootConstraint(Dictionary<string, OrderDirections> memberOrderList, int startIndex, int count,
			Constraint constraint, string alias, bool distinct)
		{
			_memberOrderList = memberOrderList;
			_startIndex = startIndex;
			_count = count;
			_constraint = constraint;
			_alias = alias;
			_isDistinct = distinct;
		}

		/// <summary>
		/// Creates an empty dictionary on first read when none was given, so it never returns null.
		/// A dictionary passed in is returned itself, so the caller shares it.
		/// </summary>
		public Dictionary<string, OrderDirections> MemberOrderList
		{
			get
			{
				if (_memberOrderList == null)
				{
					_memberOrderList = new Dictionary<string, OrderDirections>();
				}
				return _memberOrderList;
			}
		}

		public string Alias
		{
			get { return _alias; }
			set { _alias = value; }
		}

		public int StartIndex
		{
			get { return _startIndex; }
		}

		public int Count
		{
			get { return _count; }
		}

		public bool IsDistinct
		{
			get { return _isDistinct; }
			set { _isDistinct = value; }
		}

		public Constraint Constraint
		{
			get { return _constraint; }
		}
	}
}
