/*
 * One comparison used as a constraint: a member name, a binary operator and a value. All three are
 * set once by the internal constructor and are read-only afterwards.
 */
using System.Data;
using System.Data.SqlClient;

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
	/// <summary>
	/// Represents unit for creating objects for DB.
	/// </summary>
	public class LeafConstraint : Constraint
	{
		private string _memberName;
		private object _value;
		private BinaryOperator _binaryOperator;

		internal LeafConstraint(BinaryOperator binaryOperator, string memberName, object value)
		{
			_binaryOperator = binaryOperator;
			_memberName = memberName;
			_value = value;
		}

		public string MemberName
		{
			get { return _memberName; }
		}

		public object Value
		{
			get { return _value; }
		}

		public BinaryOperator BinaryOperator
		{
			get { return _binaryOperator; }
		}

		/// <summary>
		/// For example, member Age, operator GreaterThan and value 30 give "LeafConstraint
		/// member:Age operator:GreaterThan value:30", and a null value prints as empty.
		/// </summary>
		public override string ToString()
		{
			return string.Format("LeafConstraint member:{0} operator:{1} value:{2}", MemberName,
				BinaryOperator, Value);
		}
	}
}
