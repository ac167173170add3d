/*
 * Operator enums for building query constraints: binary comparisons, And/Or combination, Not, and
 * sort directions.
 */
using System.Data.SqlClient;

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
	public enum BinaryOperator
	{
		Like,
		NotEqual,
		Equal,
		LessThan,
		LessOrEqual,
		GreaterOrEqual,
		GreaterThan
	}

	public enum NaryOperator
	{
		And,
		Or
	}

	public enum OrderDirections
	{
		Asc,
		Desc
	}

	public enum UnaryOperator
	{
		Not
	}
}
